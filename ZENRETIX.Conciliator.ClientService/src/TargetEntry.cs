/*
 * Describes one forwarding target as a configuration element. It holds the remote target's IP,
 * port, SSL and compression flags, the local source IP and ports, a host identifier, the receive
 * buffer size and an active flag. Every attribute is a static ConfigurationProperty marked
 * required, and the constructor registers all eleven in one property collection that the
 * Properties override hands to the configuration system. Each typed property reads or writes its
 * value through the element indexer under the same attribute name. TwoSockets reads these values
 * to size its buffers, log on and open the remote socket, and TargetEntryCollection builds its key
 * from four of them.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.ClientService
{
    public sealed class TargetEntry : ConfigurationElement
    {

        /// <summary>
        /// Required attribute that, with target IP, port and host ID, forms the key
        /// TargetEntryCollection uses, so entries sharing those three need different descriptions
        /// to get distinct keys.
        /// </summary>
        private static readonly ConfigurationProperty mDescription =
            new ConfigurationProperty("description",
                                      typeof(string),
                                      "default",
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mTargetIP =
            new ConfigurationProperty("targetIP",
                                      typeof(string),
                                      "127.0.0.1",
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mTargetPort =
            new ConfigurationProperty("targetPort",
                                      typeof(int),
                                      1,
                                      ConfigurationPropertyOptions.IsRequired);

        /// <summary>
        /// When true, TwoSockets asks the forwarder for a socket to "SSL" followed by the target IP
        /// instead of the plain IP.
        /// </summary>
        private static readonly ConfigurationProperty mTargetSSL =
            new ConfigurationProperty("targetSSL",
                                      typeof(bool),
                                      false,
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mTargetCompress =
            new ConfigurationProperty("targetCompress",
                                      typeof(bool),
                                      false,
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mSourceIP =
            new ConfigurationProperty("sourceIP",
                                      typeof(string),
                                      "127.0.0.1",
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mSourcePort =
            new ConfigurationProperty("sourcePort",
                                      typeof(int),
                                      1,
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mSourceSSLPort =
            new ConfigurationProperty("sourceSSLPort",
                                      typeof(int),
                                      1,
                                      ConfigurationPropertyOptions.IsRequired);

        /// <summary>
        /// Sent with the target IP and port to the forwarder's logon call, and included in the
        /// collection key.
        /// </summary>
        private static readonly ConfigurationProperty mHostID =
        new ConfigurationProperty("hostID",
                                    typeof(string),
                                    "00000000-0000-0000-0000-000000000000",
                                    ConfigurationPropertyOptions.IsRequired);

        /// <summary>
        /// Used by TwoSockets both as the local socket's ReceiveBufferSize and as the length of
        /// each receive buffer, so one local read yields at most this many bytes (65536 by
        /// default).
        /// </summary>
        private static readonly ConfigurationProperty mBufferSize =
            new ConfigurationProperty("bufferSize",
                                      typeof(int),
                                      65536,
                                      ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mActive =
            new ConfigurationProperty("active",
                                      typeof(bool),
                                      true,
                                      ConfigurationPropertyOptions.IsRequired);

        /// <summary>
        /// Static, so it is shared by every TargetEntry; each constructor call replaces it with a
        /// new collection filled with the same eleven static properties, leaving every instance
        /// with an equivalent set.
        /// </summary>
        private static ConfigurationPropertyCollection mProperties;

        public TargetEntry()
        {
            mProperties = new ConfigurationPropertyCollection();

            mProperties.Add(mDescription);
            mProperties.Add(mTargetIP);
            mProperties.Add(mTargetPort); 
            mProperties.Add(mTargetSSL); 
            mProperties.Add(mTargetCompress); 
            mProperties.Add(mSourceIP);
            mProperties.Add(mSourcePort);
            mProperties.Add(mSourceSSLPort);
            mProperties.Add(mHostID); 
            mProperties.Add(mBufferSize); 
            mProperties.Add(mActive);
        }
        /// <summary>
        /// Overriding this supplies the element's attribute set from the static definitions above.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return mProperties;
            }
        }

        public string Description
        {
            get 
            {
                return (string)this["description"];
            }
            set 
            {
                this["description"] = value;
            }
        }

        [StringValidator(InvalidCharacters = " abcdefghijklmnopqrstuvwxyz~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 15)]
        public string TargetIP
        {
            get 
            {
                return (string)this["targetIP"];
            }
            set 
            {
                this["targetIP"] = value; 
            }
        }

        /// <summary>
        /// Declared range is 1 to 50000 inclusive, since ExcludeRange is false; the default of 1
        /// lies inside it.
        /// </summary>
        [IntegerValidator(ExcludeRange = false, MaxValue = 50000, MinValue = 1)]
        public int TargetPort
        {
            get 
            {
                return (int)this["targetPort"];
            }
            set 
            {
                this["targetPort"] = value; 
            }
        }

        public bool TargetSSL
        {
            get
            {
                return (bool)this["targetSSL"];
            }
            set
            {
                this["targetSSL"] = value;
            }
        }

        public bool TargetCompress
        {
            get
            {
                return (bool)this["targetCompress"];
            }
            set
            {
                this["targetCompress"] = value;
            }
        }


        /// <summary>
        /// Same declared character and length limits as TargetIP.
        /// </summary>
        [StringValidator(InvalidCharacters = " abcdefghijklmnopqrstuvwxyz~!@#$%^&*()[]{}/;'\"|\\", MinLength = 1, MaxLength = 15)]
        public string SourceIP
        {
            get 
            {
                return (string)this["sourceIP"];
            }
            set 
            {
                this["sourceIP"] = value; 
            }
        }

        [IntegerValidator(ExcludeRange = false, MaxValue = 50000, MinValue = 1)]
        public int SourcePort
        {
            get 
            {
                return (int)this["sourcePort"];
            }
            set 
            {
                this["sourcePort"] = value; 
            }
        }

        [IntegerValidator(ExcludeRange = false, MaxValue = 50000, MinValue = 1)]
        public int SourceSSLPort
        {
            get
            {
                return (int)this["sourceSSLPort"];
            }
            set
            {
                this["sourceSSLPort"] = value;
            }
        }

        public string HostID
        {
            get
            {
                return (string)this["hostID"];
            }
            set {
                
                this["hostID"] = value;
            }
        }

        /// <summary>
        /// Declared range is 1 to 2048000; TwoSockets allocates two buffers of this many bytes per
        /// connection once cbConnect runs.
        /// </summary>
        [IntegerValidator(ExcludeRange = false, MaxValue = 2048000, MinValue = 1)]
        public int bufferSize
        {
            get 
            {
                return (int)this["bufferSize"];
            }
            set 
            {
                this["bufferSize"] = value; 
            }
        }

        public bool Active
        {
            get
            {
                return (bool)this["active"];
            }
            set
            {
                this["active"] = value;
            }
        }
    }
}
