using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.HostService
{
    /// <summary>
    /// The host's end of one relayed connection: the socket to the target, driven by the client's
    /// Begin calls (through WCFForwarder) and answered with the End calls of the client's callback.
    /// </summary>
    public class TwoSockets
    {
        private Socket mSto;
        private IPEndPoint mTarget;
        private byte[] mBout;
        private Guid mGuid;
        private TargetEntry mTargetEntry;
        private WCFForwarder mWCFForwarder;
        private IWCFForwarderCallback mCallback;

        public Guid Guid
        {
            get { return mGuid; }
        }

        public WCFForwarder WCFForwarder
        {
            get { return mWCFForwarder; }
            set { mWCFForwarder = value; }
        }

        /// <summary>Where the End calls go: the client's callback channel, or the broker in broker mode.</summary>
        public IWCFForwarderCallback Callback
        {
            get { return mCallback; }
            set { mCallback = value; }
        }

        public TwoSockets(Socket to, IPEndPoint forwardTo, TargetEntry targetEntry)
        {
            mGuid = Guid.NewGuid();
            mTargetEntry = targetEntry;
            mTarget = forwardTo;
            mSto = to;
            mSto.ReceiveBufferSize = mTargetEntry.bufferSize;
            mBout = new byte[mTargetEntry.bufferSize];
        }

        public void BeginConnect()
        {
            try
            {
                mSto.BeginConnect(mTarget, new AsyncCallback(cbConnect), this);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
                mCallback.EndReceive(mGuid, 0, new byte[0]);
            }
        }

        private void cbConnect(IAsyncResult ar)
        {
            try
            {
                mSto.EndConnect(ar);
                mCallback.EndConnect(mGuid);
            }
            catch (Exception ex)
            {
                // a target that can't be reached ends the client's connection
                LogError(MethodBase.GetCurrentMethod(), ex);
                try { mCallback.EndReceive(mGuid, 0, new byte[0]); } catch { }
            }
        }

        public void BeginReceive()
        {
            try
            {
                mSto.BeginReceive(mBout, 0, mBout.Length, SocketFlags.None, new AsyncCallback(cbRecvT), this);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
                try { mCallback.EndReceive(mGuid, 0, new byte[0]); } catch { }
            }
        }

        private void cbRecvT(IAsyncResult ar)
        {
            int read = 0;
            try
            {
                try
                {
                    read = mSto.EndReceive(ar);
                }
                catch { }

                // read 0: the target closed, and the client closes its side
                byte[] bout = new byte[read];
                Buffer.BlockCopy(mBout, 0, bout, 0, read);
                mCallback.EndReceive(mGuid, read, bout);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>Sends in the order of the calls; the client hears the count through EndSend.</summary>
        public void BeginSend(byte[] buffer, int size)
        {
            int sent = 0;
            try
            {
                lock (this)
                {
                    sent = mSto.Send(buffer, 0, size, SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }

            try
            {
                mCallback.EndSend(mGuid, sent);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        public void Shutdown()
        {
            try
            {
                mSto.Shutdown(SocketShutdown.Both);
            }
            catch { }
        }

        public void Close()
        {
            try
            {
                mSto.Close();
            }
            catch { }
        }

        private static void LogError(MethodBase method, Exception ex)
        {
            string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                Assembly.GetExecutingAssembly().ManifestModule.Name, method.DeclaringType.Name, method.Name, ex.Message);
            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
        }
    }
}
