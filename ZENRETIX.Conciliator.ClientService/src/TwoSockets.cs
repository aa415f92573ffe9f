/*
 * Relays one accepted local TCP connection to a remote target reached through the forwarder web
 * service held by WCFClient. Start logs the client on with the TargetEntry's host ID, target IP
 * and port, asks the forwarder to open a socket to the target, registers this object under the
 * returned GUID and requests the connect. Once cbConnect runs, two loops run side by side: local
 * bytes arrive in cbRecvF and go to the forwarder with BeginSend, while target bytes arrive in
 * cbRecvT and are written to the local socket, completing in cbSendF. cbSendT handles counts
 * reported for forwarder sends. A zero or failed read on either side ends the relay, closing the
 * local socket and, on a separate thread, the forwarder socket.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.ClientService
{
    public class TwoSockets
    {
        /// <summary>
        /// Must be assigned through the WCFClient property before Start, which dereferences it to
        /// log on and open the forwarder socket.
        /// </summary>
        private WCFClient mWCFClient;
        /// <summary>
        /// Local socket; set to null once closed, and the relay paths check it before sending or
        /// receiving again.
        /// </summary>
        private Socket mSfrom;
        /// <summary>
        /// Buffer the local receive loop fills; each BeginReceive reuses it, so data must be copied
        /// out before the next receive is posted.
        /// </summary>
        private byte[] mBin;
        /// <summary>
        /// Staging buffer for data from the target, allocated in cbConnect with bufferSize bytes.
        /// </summary>
        private byte[] mBout;
        /// <summary>
        /// Bytes read locally and handed to the forwarder but not yet confirmed by cbSendT.
        /// </summary>
        private int mPendingT;
        /// <summary>
        /// Bytes received from the target and passed to the local socket but not yet confirmed by
        /// cbSendF.
        /// </summary>
        private int mPendingF;
        private Guid mGuid;            // socket GUID for Forwarder Webservice
        private TargetEntry mTargetEntry;
        /// <summary>
        /// Any value above zero enables the info log entry written after a successful connect
        /// request.
        /// </summary>
        private int mLogMode;

        public WCFClient WCFClient
        {
            get { return mWCFClient; }
            set { mWCFClient = value; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="from">source socket</param>
        /// <param name="to">target socket</param>
        public TwoSockets(Socket from, Socket to, TargetEntry targetEntry, int logMode)
        {
            mTargetEntry = targetEntry;
            mSfrom = from;
            // Sizes the socket's receive buffer to match the bufferSize used for every
            // BeginReceive in cbConnect and cbRecvF.
            mSfrom.ReceiveBufferSize = mTargetEntry.bufferSize;

            mPendingT = 0;
            mPendingF = 0;

            mLogMode = logMode;
        }

        /// <summary>
        /// start the data exchange
        /// </summary>
        public void Start()
        {
            try
            {
                // Get current Host name
                var hostName = Dns.GetHostName();
                var ipLocalHost = getLocalIP();
                var windowsUser = ""; // Get current user for computer
                if (WindowsIdentity.GetCurrent() != null)
                {
                    windowsUser = WindowsIdentity.GetCurrent().Name.ToString();
                }
                // Throws if ClientID is missing from appSettings; the catch logs it and closes the
                // local socket.
                var clientId = ConfigurationManager.AppSettings["ClientID"].ToString();

                // Autorisation can be realized here
                var authorized = mWCFClient.WCFForwarder.LogonDMZClient(clientId.ToLower(), ipLocalHost, hostName, windowsUser,
                                                                        mTargetEntry.HostID, mTargetEntry.TargetIP, mTargetEntry.TargetPort.ToString());
                // The forwarder's logon answer decides whether a remote socket is opened at all; a
                // refusal only closes the local socket.
                if (authorized)
                {
                    // Tell web service to, now use a socket to connect to target
                    if (!mTargetEntry.TargetSSL)
                    {
                        mGuid = mWCFClient.WCFForwarder.StartSocket(mTargetEntry.TargetIP, mTargetEntry.TargetPort);
                    }
                    else
                    {
                        mGuid = mWCFClient.WCFForwarder.StartSocket("SSL" + mTargetEntry.TargetIP, mTargetEntry.TargetPort);
                    }

                    // Stores this object under the new GUID before the connect is requested, so
                    // the GUID is registered by the time BeginConnect is sent.
                    mWCFClient.AddSocket(mGuid, this);

                    // Send remote target -- source IPEndPoint to owner of Forwarder Webservice          
                    var clientHostName = ScanIPHostName(mSfrom.RemoteEndPoint.ToString());
                    mWCFClient.WCFForwarder.BeginConnect(mGuid, mSfrom.RemoteEndPoint.ToString(), clientHostName, windowsUser);

                    // Create logging event
                    if (mLogMode > 0)
                        ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo((Assembly.GetExecutingAssembly()).ManifestModule.Name, String.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                                        (Assembly.GetExecutingAssembly()).ManifestModule.Name,
                                                                        MethodBase.GetCurrentMethod().DeclaringType.Name,
                                                                        MethodBase.GetCurrentMethod().Name,
                                                                        "Connected Socket " + mGuid + " for Target " + mTargetEntry.TargetIP + ":" + mTargetEntry.TargetPort));
                }
                else
                {
                    var message =
                        "You don't have the corresponding authorisation for hostid: " + mTargetEntry.HostID + " Target IP: " + mTargetEntry.TargetIP + " Target Port: " +
                        mTargetEntry.TargetPort + "!";
                    message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                    ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
                    // No forwarder socket was opened in this branch, so only the local socket
                    // needs closing.
                    mSfrom.Close();            
                }
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
                // Covers failures at any step, including after StartSocket, so both the forwarder
                // socket under mGuid and the local socket are closed.
                CloseBoth(mGuid);
            }
        }

        /// <summary>
        /// Get Local IPAdress  
        /// </summary>
        private string getLocalIP()
        {
            var ipLocalHost = "";
            try
            {
                string hostName = Dns.GetHostName();
                var ipHostEntry = Dns.GetHostEntry(hostName);

                foreach (var ipAddress in ipHostEntry.AddressList)
                {
                    if (ipAddress.ToString() != "127.0.0.1" && ipAddress.ToString().Substring(0, 3) != "169")
                    {
                        ipLocalHost = ipAddress.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                // Wraps the failure with assembly, class and method names and rethrows, so the
                // caller decides how to handle it.
                throw new Exception(message, ex);
            }
            return ipLocalHost;
        }

        public string ScanIPHostName(string remoteEndPoint)
        {
            // Falls back to the input, so a failed lookup still yields a usable text after
            // logging.
            var result = remoteEndPoint;
            try
            {
                var index = remoteEndPoint.IndexOf(":");
                if (index != -1)
                {
                    remoteEndPoint = remoteEndPoint.Substring(0, index);
                    result = remoteEndPoint;
                }
                // Reverse lookup; the resolved host name replaces the address when one comes back.
                var hostEntry = Dns.GetHostEntry(remoteEndPoint);
                if (hostEntry.HostName != null)
                    result = hostEntry.HostName;
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
            return result;
        }

        /// <summary>
        /// Closes both WebService et local Socket
        /// </summary>
        /// <param name="socketGuid"></param>
        private void CloseBoth(Guid socketGuid)
        {
            try
            {
                if (mWCFClient.WCFForwarder != null)
                {
                    // The forwarder close runs on its own thread through ThreadObject, so this
                    // method returns without waiting on the forwarder network.
                    var threadObject = new ThreadObject(mWCFClient.WCFForwarder, socketGuid);
                    var threadClose = new Thread(threadObject.Close);
                    threadClose.Start();
                }

                if (mSfrom != null)
                {
                    mSfrom.Close();
                    // Nulling the field lets the relay callbacks see the socket is gone and skip
                    // further sends and receives.
                    mSfrom = null;
                }
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// connected to Forwarder service
        /// </summary>
        /// <param name="socketGuid">Guid</param>
        public void cbConnect(Guid socketGuid)
        {
            try
            {
                // Fresh buffers of bufferSize bytes per connection; the local receive loop starts
                // here and keeps itself going from cbRecvF.
                mBin = new byte[mTargetEntry.bufferSize]; // reinit buffer
                mSfrom.BeginReceive(mBin, 0, mTargetEntry.bufferSize, SocketFlags.None, new AsyncCallback(cbRecvF), this);

                // Get data from TARGET and MAP to SOURCE
                mBout = new byte[mTargetEntry.bufferSize]; // reinit buffer
                byte[] empty = new byte[0];

                // Starts receiving on the forwarder side with an empty array and zero count;
                // cbRecvT, the target-data path, posts each later receive with the data it got.
                mWCFClient.WCFForwarder.BeginReceive(socketGuid, empty, 0); // Keep alive
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }

        #region Receive Data from SOURCE (local) and MAP to TARGET (via WebService)

        /// <summary>
        /// data received from F
        /// </summary>
        /// <param name="ar"></param>
        private void cbRecvF(IAsyncResult ar)
        {
            var read = 0;
            try
            {
                try
                {
                    // A failed EndReceive is swallowed and leaves read at 0, so an error takes the
                    // same path as an orderly close from the peer.
                    read = mSfrom.EndReceive(ar);
                }
                catch
                {
                }
                if (read > 0)
                {
                    // Copying into a buffer of exactly read bytes is needed because mBin goes
                    // straight back to the next BeginReceive and could be overwritten while the
                    // send still uses it.
                    var buffer = new byte[read];
                    System.Buffer.BlockCopy(mBin, 0, buffer, 0, read);

                    // Raised here and lowered again in cbSendT by the count reported for the send.
                    mPendingT += read;
                    if (mWCFClient.WCFForwarder != null && mSfrom != null)
                    {
                        mWCFClient.WCFForwarder.BeginSend(mGuid, buffer, read);
                        // The next local receive is posted only after this chunk is passed on, so
                        // at most one local receive is outstanding.
                        mSfrom.BeginReceive(mBin, 0, mTargetEntry.bufferSize, SocketFlags.None,
                                            new AsyncCallback(cbRecvF), this);
                    }
                    else
                    {
                        // Reached when the local socket was already nulled on another path or the
                        // forwarder proxy is gone.
                        CloseBoth(mGuid);
                    }
                }
                else
                {                           
                    // Zero bytes means the local peer closed or the receive failed: the local
                    // socket is closed and nulled first, then the forwarder socket is shut down on
                    // a separate thread.
                    try
                    {
                        var info = "";
                        try
                        {
                            var endpoint = (IPEndPoint)mSfrom.LocalEndPoint;
                            info = endpoint.ToString();
                        }
                        catch 
                        {
                        }
                        mSfrom.Close();
                        mSfrom = null;
                    }
                    catch
                    {
                    }

                    // Now shutdown remote socket (If connection has not already been shutdown by remote)
                    try
                    {
                        // Create a threaded Shutdown to avoid to wait question to forwarder network
                        var threadObject = new ThreadObject(mWCFClient.WCFForwarder, mGuid);
                        var threadShutdown = new Thread(threadObject.Shutdown);
                        threadShutdown.Start();
                    }
                    catch
                    {
                    }         
                }
            }
            catch (Exception ex)
            {
                // Any other failure here is only logged; the local receive is not re-posted, so
                // this direction stops.
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }

        #endregion

        #region Receive Data from TARGET (via WebService) and MAP to SOURCE (local)

        /// <summary>
        /// data received from T
        /// </summary>
        public void cbRecvT(Guid socketGuid, int read, byte[] resbout)
        {
            try
            {
                // read<0 == Timeout
                if (read > 0)
                {
                    var buffer = new byte[read];
                    // Data goes through mBout into a new array of exactly read bytes; if read
                    // exceeds bufferSize the copy throws, the outer catch logs it, and no next
                    // receive is posted.
                    Buffer.BlockCopy(resbout, 0, mBout, 0, read);
                    Buffer.BlockCopy(mBout, 0, buffer, 0, read);

                    // Lowered again in cbSendF by the bytes the local socket actually sent.
                    mPendingF += read;
                    if (mSfrom != null && mWCFClient.WCFForwarder != null)
                    {
                        // The local send completes in cbSendF, which closes both sides if it sent
                        // nothing.
                        mSfrom.BeginSend(buffer, 0, read, SocketFlags.None, new AsyncCallback(cbSendF), this);

                        mWCFClient.WCFForwarder.BeginReceive(socketGuid, resbout, read);// Keep the loop on , as if it where a socket
                    }
                    else
                    {
                        // Same teardown as in cbRecvF when one side is already gone.
                        CloseBoth(socketGuid);
                    }
                }
                else
                {
                    // Close WCF socket properly as it is now closed by source
                    try
                    {
                        // Create a threaded close to avoid to wait question to forwarder network
                        var threadObject = new ThreadObject(mWCFClient.WCFForwarder, socketGuid);
                        var threadClose = new Thread(threadObject.Close);
                        threadClose.Start();
                    }
                    catch 
                    {
                    }

                    // Shutdown Local socket if connection has not been shutdown before (should never happend here)
                    try
                    {
                        // If cbRecvF or CloseBoth already nulled mSfrom, this throws and the empty
                        // catch ignores it.
                        mSfrom.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }

        #endregion

        #region Send data to SOURCE (local)
        /// <summary>
        /// data sent to F
        /// </summary>
        /// <param name="ar"></param>
        public void cbSendF(IAsyncResult ar)
        {
            var sent = 0;
            try
            {
                try
                {
                    // A failed EndSend leaves sent at 0, which the check below treats like a send
                    // that moved nothing.
                    sent = mSfrom.EndSend(ar);                
                    mPendingF -= sent;
                }
                catch
                {
                }

                // Closes if error
                if (sent < 1)
                {
                    // A send that moved no bytes tears down both the forwarder socket and the
                    // local socket.
                    CloseBoth(mGuid);
                }
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }

        #endregion

        #region Send data to TARGET (via WebService)
        /// <summary>
        /// data sent to T
        /// </summary>
        public void cbSendT(Guid socketGuid, int sent)
        {
            try
            {
                try
                {
                    // Balances the increase in cbRecvF; the count comes from the reported send
                    // rather than from the local socket.
                    mPendingT -= sent;
                }
                catch
                {
                }

                // Closes if error
                if (sent < 1)
                {
                    // A reported count below 1 is treated as a failed forwarder send and closes
                    // both sides.
                    CloseBoth(socketGuid);
                }
            }
            catch (Exception ex)
            {
                var message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", (Assembly.GetExecutingAssembly()).ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError((Assembly.GetExecutingAssembly()).ManifestModule.Name, message);
            }
        }
        #endregion
    }
}
