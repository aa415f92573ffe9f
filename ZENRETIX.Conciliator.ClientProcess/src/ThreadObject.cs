/*
 * Holds a proxy, a connection Guid and the arguments for one proxy call, so that call can be made
 * later through a parameterless void method, a shape that fits a ThreadStart delegate. Each method
 * forwards to the matching proxy operation with the stored Guid and logs any exception instead of
 * throwing. The constructor used decides which methods get real arguments: BeginConnect reads the
 * endpoint, host and user fields, and BeginReceive and BeginSend read the buffer and size. Close
 * and Shutdown need only the Guid.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.ClientService
{
    public class ThreadObject
    {
        /// <summary>
        /// Fields not set by the chosen constructor keep their defaults: null for the strings and
        /// the buffer, 0 for the size.
        /// </summary>
        private IWCFForwarder mProxy;
        private Guid mGuid;
        private string mRemoteEndpoint;
        private string mRemoteHost;
        private string mUser;
        private byte[] mBout;
        private int mBsize;


        /// <summary>
        /// Enough for Close and Shutdown; calling BeginConnect, BeginReceive or BeginSend after
        /// this constructor passes nulls and a size of 0 to the proxy.
        /// </summary>
        public ThreadObject(IWCFForwarder proxy, Guid guid)
        {
            mProxy = proxy;
            mGuid = guid;
        }

        public ThreadObject(IWCFForwarder proxy, Guid guid, string remoteEndPoint
            , string remoteHost, string user)
        {
            mProxy = proxy;
            mGuid = guid;
            mRemoteEndpoint = remoteEndPoint;
            mRemoteHost = remoteHost;
            mUser = user;
        }

        /// <summary>
        /// Only the array reference is stored, so any changes the caller makes to the array before
        /// BeginReceive or BeginSend runs are what the proxy receives.
        /// </summary>
        public ThreadObject(IWCFForwarder proxy, Guid guid, byte[] bout, int bsize)
        {
            mProxy = proxy;
            mGuid = guid;
            mBout = bout;
            mBsize = bsize;
        }

        public void BeginConnect()
        {
            try
            {
                mProxy.BeginConnect(mGuid, mRemoteEndpoint, mRemoteHost, mUser);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                      Assembly.GetExecutingAssembly().ManifestModule.Name,
                      MethodBase.GetCurrentMethod().DeclaringType.Name,
                      MethodBase.GetCurrentMethod().Name, ex.Message);
                Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        public void BeginReceive()
        {
            try
            {
                // The size is passed alongside the buffer without being compared to the array's
                // length here.
                mProxy.BeginReceive(mGuid, mBout, mBsize);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                               Assembly.GetExecutingAssembly().ManifestModule.Name,
                               MethodBase.GetCurrentMethod().DeclaringType.Name,
                               MethodBase.GetCurrentMethod().Name, ex.Message);
                Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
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
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                               Assembly.GetExecutingAssembly().ManifestModule.Name,
                               MethodBase.GetCurrentMethod().DeclaringType.Name,
                               MethodBase.GetCurrentMethod().Name, ex.Message);
                Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }

        /// <summary>
        /// Close and Shutdown are separate proxy operations on the same Guid; this class imposes no
        /// order between them, and a failure in either is only logged.
        /// </summary>
        public void Close()
        {
            try
            {
                mProxy.Close(mGuid);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                  MethodBase.GetCurrentMethod().Name, ex.Message);
                Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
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
                string msg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                  Assembly.GetExecutingAssembly().ManifestModule.Name,
                                  MethodBase.GetCurrentMethod().DeclaringType.Name,
                                  MethodBase.GetCurrentMethod().Name, ex.Message);
                Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, msg);
            }
        }
    }
}
