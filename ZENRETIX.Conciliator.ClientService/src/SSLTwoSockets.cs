/*
 * Relays bytes both ways between an accepted socket and a second connection that a socket-client
 * library opens to the loopback address on the entry's SourcePort, with encryption and compression
 * when the entry asks for them. Start builds and starts that client. When the library reports the
 * connection, OnConnected stores it and cbConnect arms one receive on each side. Chunks from the
 * socket pass through cbRecvF to the connection, and messages from the connection pass through
 * OnReceived and cbRecvT to the socket; each handler re-arms its own receive. A zero-length read,
 * a zero-byte send, or a library disconnect or exception tears down both sides, and the crypto
 * callbacks supply the client certificate and judge the server's certificate.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.Mail;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Configuration;
using System.Timers;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Principal;
using ZENRETIX.Conciliator.NetLib.Sockets;
using ZENRETIX.Conciliator.UtilityLayer;
using System.Security.Cryptography.X509Certificates;


namespace ZENRETIX.Conciliator.ClientService
{
    /// <summary>
    /// One instance serves the single socket given to the constructor. It passes itself to its
    /// SocketClient as the event sink and to the connector as the crypto service, so the library
    /// calls back into the On* methods below.
    /// </summary>
    public class SSLTwoSockets : ISocketService, ICryptoService
    {
        #region Variables

        #region Private

        /// <summary>
        /// Settings for this relay: buffer size, loopback SourcePort, SSL and compression flags.
        /// The log lines also report TargetIP and TargetPort.
        /// </summary>
        private TargetEntry mTargetEntry = null;
        /// <summary>
        /// The accepted socket. Teardown sets it to null, and the send paths check for null before
        /// using it.
        /// </summary>
        private Socket mSfrom = null;

        /// <summary>
        /// Receive buffer for the accepted socket. It is reused by every BeginReceive, so each
        /// chunk is copied out before the next receive is armed.
        /// </summary>
        private byte[] mBin = null;
        /// <summary>
        /// Staging buffer for data from the connection. It holds bufferSize bytes and is allocated
        /// in cbConnect.
        /// </summary>
        private byte[] mBout = null;

        /// <summary>
        /// Bytes handed to the connection's BeginSend and not yet reported sent. cbRecvF adds to it
        /// and cbSendT subtracts.
        /// </summary>
        private int mPendingT = 0;
        /// <summary>
        /// Bytes handed to the socket's BeginSend and not yet completed. cbRecvT adds to it and
        /// cbSendF subtracts.
        /// </summary>
        private int mPendingF = 0;
        /// <summary>
        /// Identity of this relay, created once in the constructor and passed to the callbacks as
        /// their socketGuid.
        /// </summary>
        private Guid mGuid;
        
        #endregion Private

        #region Protected

        /// <summary>
        /// Created in StartSSLCon. Teardown stops, disposes and nulls it.
        /// </summary>
        private SocketClient mSocketClient;
        /// <summary>
        /// The live library connection. It is set only in OnConnected, so cbConnect and the relay
        /// callbacks must not run before that.
        /// </summary>
        private ISocketConnection mConnection;
        /// <summary>
        /// The single connector added to mSocketClient, configured in StartSSLCon before the client
        /// is started.
        /// </summary>
        private SocketConnector mConnector = null;

        #endregion Protected

        #endregion Variables

        #region Constructor & Destructor

        public SSLTwoSockets(Socket from, TargetEntry targetEntry)
        {
            this.mGuid = Guid.NewGuid();
            this.mTargetEntry = targetEntry;
            this.mSfrom = from;
            // Sizes the OS receive buffer to the same bufferSize used for mBin, so a single
            // receive can return up to one full application buffer.
            this.mSfrom.ReceiveBufferSize = mTargetEntry.bufferSize;
            this.mPendingT = 0;
            this.mPendingF = 0;
        }
        #endregion Constructor & Destructor

        /// <summary>
        /// Entry point. Host name, local address and user name are gathered here but not used any
        /// further in this method. Any failure, including in StartSSLCon, is logged and never
        /// rethrown; the accepted socket is then closed.
        /// </summary>
        public void Start()
        {
            try
            {
                string ComputerName = Dns.GetHostName();
                string stringIpAddress = this.getLocalIP();
                string UserName = "";
                if (WindowsIdentity.GetCurrent() != null)
                {
                    UserName = WindowsIdentity.GetCurrent().Name.ToString();
                }     

                // StartSSLCon catches and logs its own errors. Exceptions that reach the catch
                // below therefore come from the steps before it, such as the rethrow in
                // getLocalIP.
                this.StartSSLCon();

            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
                // Closes the accepted socket when setup fails. No relay exists yet, so nothing
                // else needs releasing.
                this.mSfrom.Close();
            }
        }

        private string getLocalIP()
        {
            // Stays empty if DNS returns no address that passes the filter.
            string vstrIp = "";
            try
            {
                string strHostName = System.Net.Dns.GetHostName();
                IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(strHostName);
                IPAddress[] addr = ipEntry.AddressList;
                for (int i = 0; i < addr.Length; i++)
                {
                    IPAddress ip = addr[i];
                    if (ip.ToString() != "127.0.0.1" && ip.ToString().Substring(0, 3) != "169")
                    {
                        vstrIp = ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                // Unlike the other handlers, this one rethrows with the formatted message and
                // keeps the original exception as the inner one, so Start's catch logs it and
                // closes the socket.
                throw new Exception(errorMessage, ex);
            }
            return vstrIp;
        }
        /// <summary>
        /// Retrieves the IP host name for the specified remote end point.
        /// </summary>
        /// <param name="remoteEndPoint">Remote end point string representation.</param>
        /// <returns>IP host name of the remote end point.</returns>
        public string ScanIPHostName(string remoteEndPoint)
        {
            // Starts as the raw input, so a failed lookup still returns a usable value: the
            // address with any port cut off, or the input unchanged when it has no colon.
            string socketHostName = remoteEndPoint;
            try
            {
                int socketPos = remoteEndPoint.IndexOf(":");
                if (socketPos != -1)
                {
                    remoteEndPoint = remoteEndPoint.Substring(0, socketPos);
                    socketHostName = remoteEndPoint;
                }
                
                IPHostEntry hostName = System.Net.Dns.GetHostEntry(remoteEndPoint);
                if (hostName.HostName != null)
                {
                    socketHostName = hostName.HostName;
                }
            }
            catch (Exception ex)
            {
                // Lookup and parse failures are only logged. The caller still gets the fallback
                // value set above.
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
            return socketHostName; 
        }

        /// <summary>
        /// Tears down both sides: first the library client, then the accepted socket. If the first
        /// step throws, for example because the client was already nulled by an earlier teardown,
        /// the socket close is skipped and only the error is logged.
        /// </summary>
        private void CloseBoth(Guid socketGuid)
        {
            try
            {
                this.mSocketClient.Stop();
                this.mSocketClient.Dispose();
                this.mSocketClient = null;

                if (this.mSfrom != null)
                {
                    this.mSfrom.Close();
                    this.mSfrom = null;
                }

            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }

        /// <summary>
        /// Runs from OnConnected once mConnection is set, and arms the first receive in each
        /// direction.
        /// </summary>
        public void cbConnect(System.Guid socketGuid)
        {
            try
            {
                Console.WriteLine("Socket cbConnect, Socket BeginReceive, Connection BeginReceive");
                // The receive buffer is allocated here rather than in the constructor, so no bytes
                // are read from the socket until the loopback side is connected.
                this.mBin = new byte[this.mTargetEntry.bufferSize];
                this.mSfrom.BeginReceive(this.mBin, 0,
                    this.mTargetEntry.bufferSize, SocketFlags.None,
                    new AsyncCallback(cbRecvF), this);
                // mBout must exist before the connection's first receive is armed on the next
                // line, because cbRecvT copies into it.
                this.mBout = new byte[this.mTargetEntry.bufferSize];
                mConnection.BeginReceive();

            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }

        /// <summary>
        /// This method is the service handler for data sent from conciliator client to local client
        /// </summary>
        /// <param name="ar"></param>
        private void cbRecvF(IAsyncResult ar)
        {
            // Stays 0 if EndReceive throws, so a failed receive takes the same teardown path as an
            // orderly close by the peer.
            int read = 0;    
            try
            {
                Console.WriteLine("Socket cbRecvF, Connection BeginSend, Socket BeginReceive");
                try
                {
                    // Also throws if mSfrom was nulled by another teardown. The empty catch turns
                    // that into read 0.
                    read = this.mSfrom.EndReceive(ar);
                }
                catch { }

                if (read > 0)
                {
                    byte[] resbin;
                    // A fresh array of exactly read bytes is needed, because mBin is overwritten
                    // by the receive armed just below while BeginSend may still hold the data.
                    // Example: bufferSize 8192 and read 300 give a 300-byte array.
                    resbin = new byte[read];
                    Buffer.BlockCopy(this.mBin, 0, resbin, 0, read);

                    // Counts the 300 bytes as handed to the connection. cbSendT subtracts them
                    // when OnSent reports the send.
                    this.mPendingT += read;

                    // The socket can be closed by another callback between EndReceive and here. In
                    // that case, both sides are released instead of re-arming.
                    if (this.mSfrom != null)
                    {
                        // Sends first, then re-arms the receive, so only one receive on the socket
                        // is outstanding at any time.
                        this.mConnection.BeginSend(resbin);
                        this.mSfrom.BeginReceive(this.mBin, 0,
                            this.mTargetEntry.bufferSize, SocketFlags.None,
                            new AsyncCallback(cbRecvF), this);
                    }
                    else
                    {
                        this.CloseBoth(mGuid);
                        return;
                    }
                }
                else
                {
                    // read is 0: the socket is closed and nulled first, then the client is
                    // stopped. Each step has its own empty catch, so a failure in one does not
                    // skip the other.
                    try
                    {
                        this.mSfrom.Close();
                        this.mSfrom = null;
                    }
                    catch { }

                    try
                    {
                        this.mSocketClient.Stop();
                        this.mSocketClient.Dispose();
                        this.mSocketClient = null;
                    
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// This method is the service handler for data sent from conciliator server to target conciliator listener
        /// </summary>
        /// <param name="socketGuid"></param>
        /// <param name="read"></param>
        /// <param name="resbout"></param>
        public void cbRecvT(System.Guid socketGuid, int read, byte[] resbout)    
        {
            try
            {
                Console.WriteLine("Socket cbRecvT, Socket BeginSend, Connection BeginReceive");
                // read comes from OnReceived as the message length. An empty message takes the
                // teardown branch below.
                if (read > 0)
                {
                    byte[] response;
                    response = new byte[read];
                    // The data passes through mBout into a new array of exactly read bytes.
                    // Example: read 512 copies 512 bytes into mBout and then into response. Since
                    // mBout holds bufferSize bytes, a read larger than that throws here, and the
                    // exception is logged by the catch below.
                    Buffer.BlockCopy(resbout, 0, this.mBout, 0, read);
                    Buffer.BlockCopy(this.mBout, 0, response, 0, read);
                    // Counts bytes queued toward the socket. cbSendF subtracts what EndSend
                    // reports.
                    this.mPendingF += read;

                    if (this.mSfrom != null)
                    {
                        // The send completes in cbSendF. The connection's receive is re-armed
                        // right after, without waiting for that completion.
                        this.mSfrom.BeginSend(response, 0, read, SocketFlags.None,
                            new AsyncCallback(cbSendF), this);

                        this.mConnection.BeginReceive();
                    }
                    else
                    {
                        // The socket was already released elsewhere, so the remaining client is
                        // torn down too.
                        this.CloseBoth(socketGuid);
                        return;
                    }
                }
                else
                {
                    // Empty message from the connection: the client is stopped and the socket is
                    // shut down for both directions. Unlike cbRecvF, the socket is not closed or
                    // nulled here.
                    try
                    {
                        this.mSocketClient.Stop();
                        this.mSocketClient.Dispose();
                        this.mSocketClient = null;
                    }
                    catch { }

                    try
                    {
                        this.mSfrom.Shutdown(SocketShutdown.Both);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// This method processes the send notification
        /// </summary>
        /// <param name="ar"></param>
        public void cbSendF(IAsyncResult ar)
        {
            // Remains 0 if EndSend throws, which routes a failed send into the teardown below.
            int sent = 0;
            try
            {
                Console.WriteLine("Socket cbSendF, Socket EndSend");
                try
                {
                    sent = this.mSfrom.EndSend(ar);
                    // Example: 512 queued and 512 sent brings mPendingF back to 0.
                    this.mPendingF -= sent;
                }
                catch { }

                // A zero-byte or failed send ends the relay for both sides.
                if (sent < 1)
                {
                    this.CloseBoth(this.mGuid);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// This method processes the send notification
        /// </summary>
        /// <param name="socketGuid"></param>
        /// <param name="sent"></param>
        public void cbSendT(System.Guid socketGuid, int sent)
        {
            // Reached through OnSent with the length of the buffer the library reports as sent.
            try
            {
                try
                {
                                       
                    // Balances the increment made in cbRecvF. Example: 300 queued, then OnSent
                    // with a 300-byte buffer leaves 0.
                    this.mPendingT -= sent;
                }
                catch { }

                // OnSent with an empty buffer is treated as a failed send and closes both sides.
                if (sent < 1)
                {
                    this.CloseBoth(socketGuid);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }

        private void StartSSLCon()
        {
            // Both default to None, so a target with neither flag set runs plain and uncompressed.
            EncryptType cryptoType = EncryptType.None;
            CompressionType compressionType = CompressionType.None;
            string finalMessage;
            string errorMessage;

            try
            {
                // Subscribes to the domain-wide unhandled exception event. The handler is static and
                // taken off before it is added, so the domain holds it once and no instance.
                AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                
                // TargetSSL selects the library's ThreeWayHandshake encryption. The certificate
                // callbacks in the crypto region then take part in setting up the connection.
                if (mTargetEntry.TargetSSL)
                    cryptoType = EncryptType.ThreeWayHandshake;
                if (mTargetEntry.TargetCompress)
                    compressionType = CompressionType.Compress;


                //Instance socket client object
                this.mSocketClient = new SocketClient(CallbackThreadType.ThreadPool, this);
                // With compression on, messages are framed by this fixed six-byte user delimiter.
                // Without compression the library's default framing applies.
                if (mTargetEntry.TargetCompress)
                {
                    this.mSocketClient.Delimiter = new byte[] { 255, 0, 254, 1, 253, 2 };
                    this.mSocketClient.DelimiterType = DelimiterType.UserSpecifiedDelimiter;
                }

                // Both library buffers use the same bufferSize as mBin and mBout.
                this.mSocketClient.SocketBufferSize = mTargetEntry.bufferSize;
                this.mSocketClient.MessageBufferSize = mTargetEntry.bufferSize;            
                // Both values are set to 0 to leave idle checking to the library's handling of
                // zero.
                this.mSocketClient.IdleCheckInterval = 0;
                this.mSocketClient.IdleTimeOutValue = 0;

                //Add a new connector to the socket client using the specified name and remote endpoint
                this.mConnector = this.mSocketClient.AddConnector("Connector ",	new IPEndPoint(IPAddress.Loopback, mTargetEntry.SourcePort) );
                // The connector calls back into this object for certificates and server
                // validation, and uses the chosen compression and encryption.
                this.mConnector.CryptoService = this;
                this.mConnector.CompressionType = compressionType;
                this.mConnector.EncryptType = cryptoType;

                // No reconnects: once the loopback connection is lost, the relay ends through
                // OnDisconnected or OnException.
                this.mConnector.ReconnectAttempts = 0;
                this.mConnector.ReconnectAttemptInterval = 0;
                
                //Start the socket client, which initializes all the configured connectors and listeners and starts all the processing threads.
                this.mSocketClient.Start();

                // The log line reports TargetIP and TargetPort from the entry. The connector
                // itself dials the loopback address on SourcePort.
                finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                       MethodInfo.GetCurrentMethod().Name, "StartSSLCon started " + mTargetEntry.TargetIP + ":" + mTargetEntry.TargetPort.ToString() + " SSL " + mTargetEntry.TargetSSL.ToString() + " Compress " + mTargetEntry.TargetCompress.ToString());
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
                // On setup failure only the accepted socket is closed here. A partly built
                // mSocketClient is not stopped in this path.
                this.mSfrom.Close();
            }
        }


        #region SocketService interface implementation

        /// <summary>
        /// Called from the connection thread when a connection is connected to the connection.
        /// The parameter is a ConnectionEventArgs indicating the connection, which connected to its peer.
        /// </summary>
        /// <param name="e">ConnectionEventArgs indicating the connection, which connected to its peer.</param>
        public void OnConnected(ConnectionEventArgs e)
        {
            try
            {
                // The connection must be stored before cbConnect, because cbConnect calls
                // BeginReceive on it.
                this.mConnection = e.Connection;
                this.cbConnect(mGuid);

            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// Called from the connection thread when data is received in the connection.
        /// The parameter is a MessageEventArgs indicating the connection and the buffer, which holds the data received.
        /// </summary>
        /// <param name="e">MessageEventArgs indicating the connection and the buffer, which holds the data received.</param>
        public void OnReceived(MessageEventArgs e)
        {
            try
            {
                // A null buffer is ignored and leaves no receive re-armed. A zero-length buffer
                // reaches cbRecvT and tears down both sides.
                if (e.Buffer != null)
                {
                    this.cbRecvT(mGuid, e.Buffer.Length, e.Buffer);
                }

            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }

        /// <summary>
        /// Called from the connection thread when data is sent in the connection.
        /// The parameter is a MessageEventArgs indicating the connection and the buffer, which holds the data sent.
        /// </summary>
        /// <param name="e">MessageEventArgs indicating the connection and the buffer, which holds the data sent.</param>
        public void OnSent(MessageEventArgs e)
        {
            try
            {
                // The sent length comes from the buffer, so an empty buffer counts as zero bytes
                // sent and closes the relay in cbSendT.
                if (e.Buffer != null)
                {
                    this.cbSendT(mGuid, e.Buffer.Length);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// Called from the connection thread when a connection is disconnected from the connection.
        /// The parameter is a ConnectionEventArgs indicating the connection, which disconnected from its peer.
        /// </summary>
        /// <param name="e">ConnectionEventArgs indicating the connection, which disconnected from its peer.</param>
        public void OnDisconnected(ConnectionEventArgs e)
        {
            string finalMessage;
            string errorMessage;

            try
            {
                // Releases both sides before logging, so an exception from the log text, such as a
                // null Connection, cannot keep them open.
                this.CloseBoth(mGuid);

                finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                       MethodInfo.GetCurrentMethod().Name, "OnDisconnected " + e.Connection.ConnectionId + mTargetEntry.TargetIP + ":" + mTargetEntry.TargetPort.ToString());
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        /// <summary>
        /// Called from the connection thread when an exception occurs in the connection.
        /// The parameter is an ExceptionEventArgs indicating the connection and the exception occured in the connection.
        /// </summary>
        /// <param name="e">ExceptionEventArgs indicating the connection and the exception occured in the connection.</param>
        public void OnException(ExceptionEventArgs e)
        {
            string errorMessage;

            try
            {
                // Teardown comes first. The library's exception is then logged with the same
                // format as locally caught errors.
                this.CloseBoth(mGuid);
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, e.Exception.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }
        }
        #endregion

        #region CryptoService interface implementation

        /// <summary>
        /// No RSA key is supplied, so this object offers nothing for symmetric authentication.
        /// </summary>
        public void OnSymmetricAuthenticate(ISocketConnection connection, out System.Security.Cryptography.RSACryptoServiceProvider serverKey)
        {
            serverKey = null;
        }

        /// <summary>
        /// Supplies the client certificate and the expected server name for the SSL handshake. Both
        /// come from application settings.
        /// </summary>
        public void OnSSLClientAuthenticate(ISocketConnection connection, out string ServerName, ref System.Security.Cryptography.X509Certificates.X509Certificate2Collection certs, ref bool checkRevocation)
        {
            string SNAME = "";
            string finalMessage;
            string errorMessage;

            try
            {
                certs = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
                X509Certificate certClientElement = null;

                // The CertThumb setting is looked up through SecurityHelper.GetCert. If the
                // setting is missing, calling ToString on null throws, and the method ends with an
                // empty collection and an empty ServerName.
                string value = System.Configuration.ConfigurationManager.AppSettings["CertThumb"].ToString();
                certClientElement = SecurityHelper.GetCert(value);

                certs.Add(certClientElement);
                // The ServerName setting becomes the expected server name. It is assigned to the
                // out parameter only after the try block, so a failure anywhere above leaves it as
                // "".
                SNAME = System.Configuration.ConfigurationManager.AppSettings["ServerName"].ToString();
                Console.WriteLine("Client Element issuer name: {0}", certClientElement.Issuer);
                
                finalMessage = string.Format("Client Element issuer name: {0}", certClientElement.Issuer);
                finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                       MethodInfo.GetCurrentMethod().Name, finalMessage);
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                finalMessage = string.Format("Client Element subject name: {0}", certClientElement.Subject);
                finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                       MethodInfo.GetCurrentMethod().Name, finalMessage);
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);
                
                finalMessage = string.Format("Client Element certificate valid until: {0}", certClientElement.GetExpirationDateString());
                finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                       Assembly.GetExecutingAssembly().ManifestModule.Name,
                       MethodInfo.GetCurrentMethod().DeclaringType.Name,
                       MethodInfo.GetCurrentMethod().Name, finalMessage);
                Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }

            
            // Out parameters are set after the try so they are assigned even when the body fails.
            // Revocation checking is switched off on every path.
            ServerName = SNAME;
            checkRevocation = false;
        }

        /// <summary>
        /// Logs every certificate in the chain. It accepts the server only when the platform
        /// reports no policy errors and some chain element has the same serial number as the
        /// presented certificate.
        /// </summary>
        public void OnSSLClientValidateServerCertificate(System.Security.Cryptography.X509Certificates.X509Certificate serverCertificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors, out bool acceptCertificate)
        {
            // Rejects by default: an exception, such as a null chain, or no matching element
            // leaves the certificate refused.
            bool locacceptCertificate = false;
            string finalMessage;
            string errorMessage;

            try
            {
                // Example: a chain of [leaf, root] whose leaf serial equals serverCertificate's
                // serial, with SslPolicyErrors.None, is accepted.
                foreach (X509ChainElement element in chain.ChainElements)
                {
                    finalMessage = string.Format("Server Element issuer name: {0}", element.Certificate.Issuer);
                    finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                           MethodInfo.GetCurrentMethod().Name, finalMessage);
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                    finalMessage = string.Format("Server Element subject name: {0}", element.Certificate.Subject);
                    finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                           MethodInfo.GetCurrentMethod().Name, finalMessage);
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                    finalMessage = string.Format("Server Element certificate valid until: {0}", element.Certificate.GetExpirationDateString());
                    finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                           MethodInfo.GetCurrentMethod().Name, finalMessage);
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                    // Verify runs a separate validation of the element's certificate. Its result
                    // is only logged and has no effect on acceptance.
                    finalMessage = string.Format("Server Element certificate is valid: {0}", element.Certificate.Verify());
                    finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                           Assembly.GetExecutingAssembly().ManifestModule.Name,
                           MethodInfo.GetCurrentMethod().DeclaringType.Name,
                           MethodInfo.GetCurrentMethod().Name, finalMessage);
                    Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                    // Per-element status lines are logged only when the chain reports more than
                    // one overall status entry.
                    if (chain.ChainStatus.Length > 1)
                    {
                        for (int index = 0; index < element.ChainElementStatus.Length; index++)
                        {
                            finalMessage = string.Format("Server " + element.ChainElementStatus[index].Status);
                            finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                   Assembly.GetExecutingAssembly().ManifestModule.Name,
                                   MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                   MethodInfo.GetCurrentMethod().Name, finalMessage);
                            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);

                            finalMessage = string.Format("Server " + element.ChainElementStatus[index].StatusInformation);
                            finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                   Assembly.GetExecutingAssembly().ManifestModule.Name,
                                   MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                   MethodInfo.GetCurrentMethod().Name, finalMessage);
                            Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);
                        }
                    }
                    // Any policy error, even with a serial match, blocks acceptance. A match on
                    // any element, not only the leaf, sets acceptance to true.
                    if (sslPolicyErrors == SslPolicyErrors.None && serverCertificate.GetSerialNumberString() == element.Certificate.GetSerialNumberString())
                    {
                        locacceptCertificate = true;
                        finalMessage = string.Format("AcceptCertificate Subject: {0}", element.Certificate.Subject);
                        finalMessage = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                               Assembly.GetExecutingAssembly().ManifestModule.Name,
                               MethodInfo.GetCurrentMethod().DeclaringType.Name,
                               MethodInfo.GetCurrentMethod().Name, finalMessage);
                        Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, finalMessage);
                    }
                }

                
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                        Assembly.GetExecutingAssembly().ManifestModule.Name,
                        MethodInfo.GetCurrentMethod().DeclaringType.Name,
                        MethodInfo.GetCurrentMethod().Name, ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
            }

            // Assigned after the try, so the out value is set even when logging or the chain walk
            // throws.
            acceptCertificate = locacceptCertificate;
        }

        /// <summary>
        /// Returns no certificate and asks for no client authentication. This object only takes
        /// part as the client side of SSL.
        /// </summary>
        public void OnSSLServerAuthenticate(ISocketConnection connection, out System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, out bool clientAuthenticate, ref bool checkRevocation)
        {
            certificate = null;
            clientAuthenticate = false;
        }
        #endregion

        /// <summary>
        /// Static, so the domain-wide subscription made in StartSSLCon keeps no relay instance
        /// alive. It only logs the exception message and does not stop the process from handling
        /// the exception.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            string errorMessage;

            errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name, ((Exception)(e.ExceptionObject)).Message);

            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
        }

    }
}
