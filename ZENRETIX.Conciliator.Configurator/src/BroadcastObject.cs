/*
 * Holds a forwarder proxy and a client identifier so that one call can start a session for that
 * client. StartSession passes the stored Client to the proxy and logs any exception it raises.
 * Proxy and Client are plain settable properties and should both be set, normally through the
 * constructor, before StartSession runs. A null Proxy shows up only as a logged
 * NullReferenceException.
 */
using System;
using System.ServiceModel;
using ZENRETIX.Conciliator.Shared;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;

namespace ZENRETIX.Conciliator.Configurator
{
    public class BroadcastObject
    {
        private IWCFForwarder mProxy;
        private string mClient;

        public IWCFForwarder Proxy
        {
            get { return mProxy; }
            set { mProxy = value; }
        }

        public String Client
        {
            get { return mClient; }
            set { mClient = value; }
        }

        /// <summary>
        /// Nothing is checked here, so a null proxy or client is stored as given.
        /// </summary>
        public BroadcastObject(IWCFForwarder proxy, String client)
        {
            Proxy = proxy;
            Client = client;
        }

        public void StartSession()
        {
            try
            {
                // Client goes to the service unchanged, so null or empty values are left for the
                // service to handle.
                Proxy.StartSession(Client);
            }
            catch (TimeoutException timeProblem)
            {
                // Timeouts and other failures are logged; nothing leaves this method.
                string errMsg = string.Format(
                    "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    timeProblem.Message);
                // The message names the assembly module, class and method, then the exception
                // text, for example "Error in Assembly: X.dll --> Class: BroadcastObject -->
                // Method: StartSession: ...".
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
            catch (Exception timeProblem)
            {
                // Everything other than a timeout lands here, including a NullReferenceException
                // from an unset Proxy, and gets the same message format.
                string errMsg = string.Format(
                    "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                    System.Reflection.MethodBase.GetCurrentMethod().Name,
                    timeProblem.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }
    }
}
