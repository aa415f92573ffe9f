/*
 * Carries a proxy and a client string so that the remote StartSession call can be handed to a
 * thread as a parameterless entry point. Any exception that call raises is logged and swallowed,
 * so nothing propagates to the thread that runs it.
 */
using System;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.UpdaterService
{
    public class BroadcastObject
    {
        private IWCFUpdater mProxy;
        public IWCFUpdater Proxy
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
        
        
        public BroadcastObject(IWCFUpdater proxy, string client)
        {
            Proxy = proxy;
            Client = client;
        }
        /// <summary>
        /// Runs on a thread of its own when started from WCFClient.StartSession, and nothing joins
        /// that thread, so the log entry written here is the only trace a failed call leaves.
        /// </summary>
        public void StartSession()
        {
            try
            {
                Proxy.StartSession(Client);
            }
            catch (TimeoutException te)
            {
                // Timeouts get their own branch but are logged with the same text as any other
                // error; the method name resolves to StartSession at runtime.
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                        te.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
            catch (Exception ex)
            {
                string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                        System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                        System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                        System.Reflection.MethodBase.GetCurrentMethod().Name,
                                                        ex.Message);    
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
            
        }
    
    }
}
