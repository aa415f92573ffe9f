/*
 * Keeps one proxy and one client string so a session start for that client can be triggered later
 * with no arguments. StartSession hands the stored client to the proxy and turns any exception
 * into a log entry instead of letting it escape. Both values can be replaced through the
 * properties between construction and the call.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.ClientService
{
    public class BroadcastObject
    {
        #region Properties
        private IWCFForwarder mProxy;
        public IWCFForwarder Proxy
        {
            get { return mProxy; }
            set { mProxy = value; }
        }

        private string mClient;
        public string Client
        {
            get { return mClient; }
            set { mClient = value; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Stores both values as given; a null proxy is not rejected here and only shows up as a
        /// logged exception when StartSession runs.
        /// </summary>
        public BroadcastObject(IWCFForwarder proxy, string client)
        {
            Proxy = proxy;
            Client = client;
        }
        #endregion

        #region Functions
        /// <summary>
        /// A timeout or any other exception from the proxy is caught and logged here and does not
        /// reach the caller.
        /// </summary>
        public void StartSession()
        {
            try
            {
                Proxy.StartSession(Client);
            }
            catch(TimeoutException err)
            {
                // The message names the executing module, this class and this method, then the
                // exception text; the same module name is also passed to the log as its source.
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, err.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
        #endregion
    }
}
