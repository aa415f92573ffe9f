/*
 * Starts the forwarding service in one of two modes, chosen by the WCFForwarderBrokerModus app
 * setting. In local mode it hosts a WCFForwarder as a certificate-secured net.tcp WCF service. In
 * broker mode it starts a WCFClient that holds a back reference to this host. In both modes the
 * forwarder gets this host and the mode flag, and StartForwarder runs on its own thread. StopHosts
 * tears down whichever part was started. The config readers wrap failures in an Exception whose
 * message names the assembly, class and method. StartHosts logs such failures instead of passing
 * them on.
 */
using System;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using ZENRETIX.Conciliator.NetLib.TCP.WCF;

namespace ZENRETIX.Conciliator.HostService
{
    public class WCFHost
    {
        /// <summary>
        /// Set only in local mode by StartLocalHost. StopHosts closes it when present.
        /// </summary>
        private ServiceHost mTCPHost;
        private IWCFForwarder mWCFForwarder;
        /// <summary>
        /// Created only in broker mode. It is given this host as its Host before StartHost is
        /// called.
        /// </summary>
        private WCFClient mWCFClient;

        public IWCFForwarder WCFForwarder
        {
            get
            {
                return mWCFForwarder;
            }
        }

        public WCFClient WCFClient
        {
            get
            {
                return mWCFClient;
            }
        }
        
        /// <summary>
        /// Initializes a new instance of WCFHost
        /// </summary>
        public WCFHost()
        {
        }

        /// <summary>
        /// Method to start host for local instance and remote connection
        /// </summary>
        public void StartHosts()
        {
            try 
            {
                // The forwarder is created in both modes. It is hosted as the WCF service only in
                // local mode, but it runs on its own thread either way.
                mWCFForwarder = new ZENRETIX.Conciliator.HostService.WCFForwarder();

                bool brokerModus = GetWCFForwarderBrokerModus();
                // false opens a local service endpoint for the forwarder. true starts a WCFClient
                // instead and opens no local endpoint.
                if (brokerModus == false)
                {
                    StartLocalHost(mWCFForwarder);
                }
                else
                {
                    mWCFClient = new WCFClient();
                    mWCFClient.Host = this;
                    mWCFClient.StartHost();
                }

                ((WCFForwarder)mWCFForwarder).WCFHost = this;
                ((WCFForwarder)mWCFForwarder).BrokerModus = brokerModus;
                // The back reference and mode flag are set before the thread starts, so
                // StartForwarder sees them. StartHosts returns without waiting for the thread.
                Thread proc = new Thread(((WCFForwarder)mWCFForwarder).StartForwarder);
                proc.Start();
            }
            catch (Exception ex)
            {
                // Exceptions rethrown by StartLocalHost or the config readers are caught and
                // logged here, not passed on. A failed start therefore leaves the forwarder thread
                // unstarted.
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void StartLocalHost(IWCFForwarder wcfForwarder)
        {
            try
            {
                Type contractType;

                string host = GetWCFForwarderHost();

                // Passing an instance makes this one forwarder object serve every call to the
                // endpoint. It is the same object StartHosts later runs on a thread.
                mTCPHost = new ServiceHost(wcfForwarder);
                contractType = typeof(IWCFForwarder);
                var tcpBinding = SharedInfos.CreateBinding();
                var throttlingBehavior = new ServiceThrottlingBehavior();
                // Setting all three limits to int.MaxValue lifts WCF's default throttling of
                // concurrent calls, instances and sessions.
                throttlingBehavior.MaxConcurrentCalls = int.MaxValue;
                throttlingBehavior.MaxConcurrentInstances = int.MaxValue;
                throttlingBehavior.MaxConcurrentSessions = int.MaxValue;

                mTCPHost.Description.Behaviors.Add(throttlingBehavior);

                // PeerTrust accepts a client certificate only if it is in the TrustedPeople store,
                // without chain validation.
                mTCPHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerTrust;
                string certThumb = this.GetCertThumb();
                // The service certificate is looked up by the thumbprint in the CertThumb app
                // setting. A missing setting throws from GetCertThumb before any endpoint is
                // added.
                var cert = SecurityHelper.GetCert(certThumb);
                mTCPHost.Credentials.ServiceCertificate.Certificate = cert;

                // The endpoint address is the WCFForwarderHost setting placed between the net.tcp
                // scheme and the /WCFForwarder path. It uses the binding from SharedInfos.
                mTCPHost.AddServiceEndpoint(contractType, tcpBinding, "net.tcp://" + host + "/WCFForwarder");
                mTCPHost.Open();
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                // A host that failed to open is aborted, so StopHosts can close it later.
                if (mTCPHost != null)
                    mTCPHost.Abort();

                // Wrapping keeps the original exception as InnerException and adds a message
                // naming the assembly, class and method.
                throw new Exception(message, ex);
            }
        }

        private string GetCertThumb()
        {
            string result = "";

            try
            {
                // A missing key makes the indexer return null. ToString on null then throws, and
                // that exception is wrapped and rethrown, so the method returns only a configured
                // value.
                result = System.Configuration.ConfigurationManager.AppSettings["CertThumb"].ToString();
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                throw new Exception(message, ex);
            }

            return result;
        }

        private string GetCertDMZThumb()
        {
            string result = "";

            try
            {
                // Read the same way as CertThumb, from the CertDMZThumb key.
                result = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                throw new Exception(message, ex);
            }

            return result;
        }

        private bool GetWCFForwarderBrokerModus()
        {
            try
            {
                string wcfForwarderBrokerModus = System.Configuration.ConfigurationManager.AppSettings["WCFForwarderBrokerModus"].ToString();
                // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other text
                // throws FormatException, which is wrapped just like a missing key.
                return Convert.ToBoolean(wcfForwarderBrokerModus);
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                throw new Exception(message, ex);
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
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Method to dispose hosts for local instance and remote connection
        /// </summary>
        public void StopHosts()
        {
            try
            {
                // The client is stopped before the TCP host is closed. If StopHost throws, closing
                // the host is skipped.
                if (mWCFClient != null)
                {
                    mWCFClient.StopHost();
                }

                if (mTCPHost != null)
                {
                    // Any failure here is wrapped and rethrown to the caller, unlike in
                    // StartHosts, which logs instead.
                    mTCPHost.Close();
                }
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                throw new Exception(message, ex);
            }
        }
    }
}
