using System;
using System.Reflection;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.HostService
{
    /// <summary>
    /// Opens the host's session at the broker (StartSession with "HostID;HostPlace") on a thread of its own.
    /// </summary>
    public class BrokerBroadcastObject
    {
        private IWCFForwarderBroker mProxy;
        private string mClient;

        public BrokerBroadcastObject(IWCFForwarderBroker proxy, string client)
        {
            mProxy = proxy;
            mClient = client;
        }

        public void StartSession()
        {
            try
            {
                mProxy.StartSession(mClient);
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }
    }
}
