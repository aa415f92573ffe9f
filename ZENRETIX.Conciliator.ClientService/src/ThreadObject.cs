/*
 * Packs an IWCFForwarder proxy, a session Guid and the arguments of one call, so that the call can
 * run as a parameterless void method, the shape ThreadStart takes. Each constructor fills the
 * fields for one kind of call: the two-argument one for Close and Shutdown, the one with endpoint,
 * host and user for BeginConnect, and the one with buffer and size for BeginReceive and BeginSend.
 * Every method makes a single proxy call with the stored Guid and logs any exception instead of
 * throwing it. Fields that a constructor does not set keep null or zero and are passed on as such.
 */
namespace ZENRETIX.Conciliator.ClientService
{
    using ZENRETIX.Conciliator.Shared;
    using ZENRETIX.Conciliator.UtilityLayer;
    using System;
    using System.Reflection;
    using System.ServiceModel;

    public class ThreadObject
    {
        private IWCFForwarder mProxy;
        /// <summary>
        /// Passed as the first argument of every proxy call.
        /// </summary>
        private Guid mGuid;

        private string mRemoteEndpoint;
        private string mRemoteHost;
        private string mUser;
        /// <summary>
        /// Handed to BeginReceive or BeginSend together with mBsize, exactly as given; nothing here
        /// checks mBsize against the array length.
        /// </summary>
        private byte[] mBout;
        private int mBsize;

        public ThreadObject(IWCFForwarder proxy, Guid guid) 
        {
            this.mProxy = proxy;
            this.mGuid = guid;
        }

        public ThreadObject(IWCFForwarder proxy, Guid guid, string remoteEndPoint, string remoteHost, string user)
        {
            this.mProxy = proxy;
            this.mGuid = guid;
            this.mRemoteEndpoint = remoteEndPoint;
            this.mRemoteHost = remoteHost;
            this.mUser = user;
        }

        public ThreadObject(IWCFForwarder proxy, Guid guid, byte[] bout, int bsize)
        {
            this.mProxy = proxy;
            this.mGuid = guid;
            this.mBout = bout;
            this.mBsize = bsize;
        }

        public void BeginConnect()
        {
            try
            {
                // Sends the stored endpoint, host and user, which are null if the object was built
                // without them.
                mProxy.BeginConnect(mGuid, mRemoteEndpoint, mRemoteHost, mUser);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        public void BeginReceive()
        {
            try
            {
                // A failed call is only logged, so a thread running this method ends normally and
                // its starter is not told of the failure.
                mProxy.BeginReceive(mGuid, mBout, mBsize);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        public void BeginSend()
        {
            try
            {
                mProxy.BeginSend(mGuid, mBout, mBsize);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }

        public void Close()
        {
            try
            {
                // Close and Shutdown send only the Guid.
                mProxy.Close(mGuid);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }

        }

        public void Shutdown()
        {
            try
            {
                mProxy.Shutdown(mGuid);
            }
            catch (Exception ex)
            {
                string sMessage = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                sMessage = String.Format(sMessage, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, sMessage);
            }
        }
    }

}
