/*
 * A configuration element for one host, holding a Guid ID, a certificate thumbprint and a name as
 * required attributes. The three attributes are defined as static ConfigurationProperty objects.
 * They are returned through the overridden Properties collection. The typed properties read and
 * write the element's values through the indexer by attribute name.
 */
using System.Configuration;
using System;

namespace ZENRETIX.Conciliator.Configurator
{
    public sealed class HostEntry : ConfigurationElement
    {
        private static ConfigurationPropertyCollection mProperties;

        private static readonly ConfigurationProperty mHostID =
            new ConfigurationProperty("hostID", typeof(Guid), "12345678-1234-1234-1234-123456789012",
            ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mCertThumb =
            new ConfigurationProperty("certThumb", typeof(string), "1234567890123456789012345678901234567890",
            ConfigurationPropertyOptions.IsRequired);

        private static readonly ConfigurationProperty mName =
            new ConfigurationProperty("name", typeof(string), "default",
            ConfigurationPropertyOptions.IsRequired);

        public HostEntry()
        {
            // Each construction replaces the shared static collection with a new one that holds
            // the same three static property objects. Every instance therefore returns whichever
            // collection was built last.
            mProperties = new ConfigurationPropertyCollection();
            mProperties.Add(mHostID);
            mProperties.Add(mCertThumb);
            mProperties.Add(mName);
        }

        /// <summary>
        /// The configuration system uses this collection to learn which attributes the element
        /// accepts.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return mProperties;
            }
        }

        public Guid HostID
        {
            get
            {
                // The indexer keys must match the names given in the ConfigurationProperty
                // definitions above, or lookups fail.
                return (Guid) this["hostID"];
            }
            set
            {
                this["hostID"] = value;
            }
        }

        public string CertThumb
        {
            get
            {
                return (string)this["certThumb"];
            }
            set
            {
                this["certThumb"] = value;
            }
        }

        public string Name
        {
            get
            {
                return (string)this["name"];
            }
            set
            {
                this["name"] = value;
            }
        }
    }
}
