/*
 * Keeps a duplex WCF channel open to the forwarder service and answers the service's callbacks
 * with this program's own config file. StartHost builds the client name once, sets up a keep-alive
 * timer and connects through InitProxy. InitProxy is also the only reconnect path, used both by
 * the channel's Faulted event and by the timer tick, and it replaces mProxy, which the keep-alive
 * and the callbacks read. Host, binding mode and certificates are read from appSettings on every
 * connect; the timer period is read once. The service can pull the config file through
 * RequestClientConfig and overwrite it through SaveClientConfig.
 */
using System;
using System.Linq;

using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;

using System.ServiceModel.Description;
using System.ServiceModel.Security.Tokens;
using System.ServiceModel.Security;

using ZENRETIX.Conciliator;
using ZENRETIX.Conciliator.UtilityLayer;
using ZENRETIX.Conciliator.Shared;

using System.Timers;
using System.Reflection;
using System.Threading;

//For xml apis
using System.Xml;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Callbacks run on WCF's own threads, not the UI thread. Reentrant lets a callback be
    /// dispatched while this object waits on an outgoing call, and lets a callback such as
    /// RequestClientConfig make its own call to the service.
    /// </summary>
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false, ValidateMustUnderstand = true, ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Reentrant)]
    public class WCFClient : IWCFForwarderCallback
    {
        /// <summary>
        /// The current channel. Each InitProxy replaces it, it is null between the abort and
        /// CreateChannel, and the timer thread and the callbacks read it without a lock.
        /// </summary>
        private IWCFForwarder mProxy;
        private string mClient;
        private System.Timers.Timer mTimer;
        private string mPublicIP;
        private string mHostID;
        /// <summary>
        /// True only after a complete InitProxy run. ChannelFaulted reconnects only while it is
        /// true, so faults during a connect attempt are left to the keep-alive tick.
        /// </summary>
        private bool mConnected;

        public IWCFForwarder WCFForwarder { get { return mProxy; } }

        /// <summary>
        /// Null until StartHost has run.
        /// </summary>
        public System.Timers.Timer KeepAliveTimer { get { return mTimer; } }



        public string Client { get { return mClient; } set { mClient = value; } }

        public string HostID { get { return mHostID; } set { mHostID = value; } }

        public WCFClient()
        {

        }

        /// <summary>
        /// The client name is built once here, so every reconnect reuses it. Errors are logged, not
        /// thrown. The finally starts the timer even when the first connect failed, so a later tick
        /// retries; if reading the interval failed or gave 0, interval stays 0 and the timer never
        /// starts.
        /// </summary>
        public void StartHost()
        {
            int interval = 0;

            try
            {
                //Generate the unique Client Name
                Client = GetClient();


                mTimer = new System.Timers.Timer();
                interval = GetKeepAliveInterval();
                if (interval != 0)
                {
                    mTimer.Elapsed += new ElapsedEventHandler(KeepAliveCheck);
                    // The setting is in seconds, e.g. 30 becomes 30000 ms. The handler is wired
                    // only for a non-zero value.
                    mTimer.Interval = interval * 1000;
                }
                else
                {
                    mTimer.Enabled = false;
                }

                InitProxy();
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
            finally
            {
                if (interval != 0)
                {
                    mTimer.Start();
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread raised the event. The type check skips other communication
        /// objects, and the mConnected check skips channels that never finished connecting.
        /// </summary>
        private void ChannelFaulted(object sender, EventArgs args)
        {
            try
            {
                //only restart if the Faulted channel was our forwarder proxy
                if (sender is System.ServiceModel.IDuplexContextChannel)
                {
                    //only if forwarder was connected
                    if (mConnected)
                    {
                        string faultedSessionID = ((System.ServiceModel.IDuplexContextChannel)sender).SessionId;
                        // If this reconnect fails, InitProxy throws into the catch below and
                        // leaves mConnected false. Further faults are then ignored until the
                        // keep-alive tick connects again.
                        InitProxy();
                        string info = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
                        Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, info);
                    }
                }
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
        }

        /// <summary>
        /// Every reconnect goes through here and creates a new factory and channel; mConnected
        /// stays false until the whole sequence succeeds. A fault and a keep-alive tick may both
        /// reconnect: one at a time, and the channel of the earlier connect is given up first.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void InitProxy()
        {
            try
            {
                mConnected = false;
                // Abort, unlike Close, drops the old channel at once without waiting on a service
                // that may no longer answer.
                if (mProxy != null)
                    ((System.ServiceModel.ICommunicationObject)mProxy).Abort();
                mProxy = null;

                //Normal usage
                EndpointAddress address;
                string host;
                if (GetWCFForwarderBrokerModus())
                {
                    host = GetWCFForwarderBrokerHost();
                }
                else
                {
                    host = GetWCFForwarderHost();
                }
                
                string wcfForwarderThumb = GetCertDMZThumb();
                X509Certificate2 cert = SecurityHelper.GetCert(wcfForwarderThumb);

                // The service must present the certificate with the CertDMZThumb thumbprint, or
                // WCF rejects the connection.
                EndpointIdentity identity = EndpointIdentity.CreateX509CertificateIdentity(cert);

                bool useHttpProxy = GetProxyMode();

                Binding binding;
                if (!useHttpProxy)
                {
                    address = new EndpointAddress(new Uri("net.tcp://" + host + "/WCFForwarder"), identity);
                    binding = SharedInfos.CreateBinding();
                }
                else
                {
                    // HTTP mode keeps the host name and forces port 80, e.g. name:9000 becomes
                    // name:80. A host without a colon gives IndexOf -1, Substring throws, and the
                    // connect fails with the wrapped exception.
                    int idx = host.IndexOf(":");
                    host = host.Substring(0, idx);
                    host += ":80";
                    address = new EndpointAddress(new Uri("http://" + host + "/WCFForwarder"), identity);
                    binding = SharedInfos.CreateWSBinding();
                }

                // InstanceContext(this) makes this object the callback target, so the service's
                // calls arrive at the IWCFForwarderCallback members below.
                DuplexChannelFactory<IWCFForwarder> factory = new DuplexChannelFactory<IWCFForwarder>(new System.ServiceModel.InstanceContext(this), binding, address);
                
                string wcfClientThumb = GetCertThumb();
                X509Certificate2 certClient = SecurityHelper.GetCert(wcfClientThumb);

                factory.Credentials.ClientCertificate.Certificate = certClient;
                // PeerTrust accepts the service certificate only if it is in the TrustedPeople
                // store, without a chain check.
                factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerTrust;

                // CreateChannel does not contact the service; the first call below opens the
                // channel.
                mProxy = factory.CreateChannel();
                //sets a warner if an channel broke

                ((System.ServiceModel.IDuplexContextChannel)mProxy).Faulted += new EventHandler(ChannelFaulted);

                //Normal timeout
                ((System.ServiceModel.IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);

                // This first call runs under the 30-second timeout, so an unreachable service
                // fails quickly instead of waiting out the long timeout set next. Its value is
                // unused; only its success matters.
                bool res = mProxy.IsAlive;
                // A day, in place of no limit: under Mono a duplex call after TimeSpan.MaxValue fails
                ((System.ServiceModel.IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromDays(1);
                //init session
                mPublicIP = mProxy.GetPublicIP();

                // The session starts on a second thread, and this call waits two seconds before
                // mConnected is set.
                StartSession(Client);

                mConnected = true;
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                // Rethrown to StartHost, ChannelFaulted or KeepAliveCheck, each of which logs it;
                // mConnected stays false.
                throw new Exception(theException, ex);
            }
        }



        /// <summary>
        /// A missing key makes AppSettings return null and ToString throw. Otherwise only true or
        /// false, in any case, parse; anything else throws and the connect fails.
        /// </summary>
        private bool GetProxyMode()
        {
            try
            {
                string proxyMode = System.Configuration.ConfigurationManager.AppSettings["UseHttpforProxy"].ToString();
                return bool.Parse(proxyMode);
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        private string GetCertThumb()
        {
            string certThumb = "";

            try
            {
                certThumb = System.Configuration.ConfigurationManager.AppSettings["CertThumb"].ToString();

            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }

            return certThumb;
        }

        private string GetCertDMZThumb()
        {
            string certThumb = "";

            try
            {
                certThumb = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();

            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }

            return certThumb;
        }

        /// <summary>
        /// The timer is stopped for the whole check and restarted in finally, so ticks never
        /// overlap, even when a reconnect takes longer than the period.
        /// </summary>
        private void KeepAliveCheck(object sender, ElapsedEventArgs args)
        {
            try
            {
                mTimer.Stop();
                if (mProxy != null)
                {
                    // The probes get the normal timeout, so a host that no longer answers ends
                    // them; finally gives the channel its day again.
                    ((System.ServiceModel.IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromSeconds(30);
                    bool online;
                    try
                    {
                        // Up to two probes, each failure followed by a 500 ms wait; a success
                        // leaves the loop at once.
                        for (int i = 1; i <= 2; i++)
                        {
                            try
                            {
                                online = mProxy.IsAlive;
                                break;
                            }
                            catch
                            {
                                Thread.Sleep(500);
                            }
                        }
                        // This probe decides the outcome. False reconnects, and an exception goes
                        // to the catch below, which also reconnects; a service that has stopped
                        // answering makes all three probes throw.
                        online = mProxy.IsAlive;

                        if (!online)
                        {
                            InitProxy();
                            string info = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
                            Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, info);
                        }
                    }
                    catch
                    {
                        //trying again with new channel
                        InitProxy();
                        string info = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, "Conntection to DMZ restarted");
                        Logging.WriteInfo(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, info);
                    }

                }
                else
                {
                    // no channel since a failed connect: try again
                    InitProxy();
                }
            }
            catch (Exception ex)
            {
                // Reached when a reconnect from either branch throws. It is only logged, and
                // finally still restarts the timer so the next tick retries.
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
            finally
            {
                // mProxy may be a new channel by now, and it gets the long timeout too. It is null
                // if a reconnect failed before CreateChannel.
                if (mProxy != null)
                    ((System.ServiceModel.IDuplexContextChannel)mProxy).OperationTimeout = TimeSpan.FromDays(1);
                mTimer.Start();
            }

        }

        private string GetWCFForwarderHost()
        {
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings["WCFForwarderHost"].ToString();
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        private string GetWCFForwarderID()
        {
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings["WCFForwarderID"].ToString();
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        private string GetWCFForwarderBrokerHost()
        {
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings["WCFForwarderBrokerHost"].ToString();
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        /// <summary>
        /// The same rule as GetProxyMode applies: only true or false parse.
        /// </summary>
        private bool GetWCFForwarderBrokerModus()
        {
            try
            {
                string brokerModus = System.Configuration.ConfigurationManager.AppSettings["WCFForwarderBrokerModus"].ToString();

                return bool.Parse(brokerModus);
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        /// <summary>
        /// Seconds between keep-alive checks. 0 turns the check off, and non-numeric text throws,
        /// which StartHost logs.
        /// </summary>
        private int GetKeepAliveInterval()
        {
            try
            {
                string keepAlive = System.Configuration.ConfigurationManager.AppSettings["KeepAliveInterval"].ToString();

                return Convert.ToInt32(keepAlive);
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        private string GetClient()
        {
            string uniqueID;
            string clientPlace;
            string clientID;

            try
            {
                uniqueID = Guid.NewGuid().ToString();
                clientID = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString();
                clientPlace = System.Configuration.ConfigurationManager.AppSettings["ClientPlace"].ToString();
                // Gives uniqueID;ClientPlace;ClientID with a new GUID on each call, so two
                // instances with the same settings still get different names.
                return uniqueID + ";" + clientPlace + ";" + clientID;
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(theException, ex);
            }
        }

        public void StopHost()
        {
            try
            {
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
        }

        /// <summary>
        /// The thread runs bo.StartSession with the channel and the client name. The catch here
        /// only sees failures to create or start the thread, not errors inside it. The two-second
        /// sleep runs while InitProxy holds its lock, which delays any other reconnect.
        /// </summary>
        private void StartSession(string client)
        {
            try
            {
                Thread t;

                //delegate from thread to pass paramter
                BroadcastObject bo = new BroadcastObject(mProxy, client);
                t = new Thread(new ThreadStart(bo.StartSession));
                t.Start();
                Thread.Sleep(2000);
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
        }

        #region IWCFForwarderCallback Members

        public void EndConnect(Guid socketGuid)
        {
           
        }


        public void EndReceive(Guid socketGuid, int read, byte[] bout)
        {
           
        }


        public void EndSend(Guid socketGuid, int send)
        {
        }

        /// <summary>
        /// Only ConfigType.Forwarder loads a file: this executable's .config from the application
        /// base directory. For other types the document stays empty and OuterXml is an empty
        /// string; load errors are logged and also give an empty string.
        /// </summary>
        public string GetClientConfig(ZENRETIX.Conciliator.Shared.ConfigType configType, string client)
        {
             

            XmlDocument xmldoc;
            string xmlContent = "";

            try
            {
                xmldoc = new XmlDocument();
                // With no resolver, DTDs and external entities in the file are not fetched.
                xmldoc.XmlResolver = null;
                switch (configType)
                {
                    case ConfigType.Forwarder:
                        xmldoc.Load(Thread.GetDomain().BaseDirectory + "\\" + "ZENRETIX.Conciliator.Configurator.exe.config");
                        break;
                }
                xmlContent = xmldoc.OuterXml;
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
            return xmlContent;
        }

        /// <summary>
        /// The XML is parsed first, so malformed input throws before anything is written and the
        /// file stays as it was. Only ConfigType.Forwarder writes, overwriting this executable's
        /// .config. Values this process already read through ConfigurationManager keep their cached
        /// state.
        /// </summary>
        public void SaveClientConfig(string configXML, ZENRETIX.Conciliator.Shared.ConfigType configType, string client)
        {


            XmlDocument xmldoc;

            try
            {
                xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(configXML);



                switch (configType)
                {
                    case ConfigType.Forwarder:
                        xmldoc.Save(Thread.GetDomain().BaseDirectory + "\\" + "ZENRETIX.Conciliator.Configurator.exe.config");
                        break;
                }
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }

        }



        public void RestartClient(string client)
        {
        }

        /// <summary>
        /// Callback: the relay asks for a config document; the answer goes back as a call of its
        /// own, ReturnClientConfig, with GetClientConfig's result.
        /// </summary>
        public void RequestClientConfig(Guid requestID, ZENRETIX.Conciliator.Shared.ConfigType configType, string client)
        {
            try
            {
                // GetClientConfig catches its own errors, so a failure here comes from the call to
                // the service or from mProxy being null during a reconnect. Either is only logged,
                // and the request goes unanswered.
                mProxy.ReturnClientConfig(requestID, GetClientConfig(configType, client));
            }
            catch (Exception ex)
            {
                string theException = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, theException);
            }
        }

        #endregion
    }

    
}
