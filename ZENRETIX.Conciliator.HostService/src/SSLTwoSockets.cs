/*
 * Relays bytes in both directions between a TCP socket to a forwarding target and an
 * ISocketConnection paired with it. A caller builds the pair from the socket, the target endpoint
 * and a TargetEntry, sets Connection, then calls BeginConnect. Once the target is connected,
 * cbConnect starts the connection's receive and this socket's receive loop. Each chunk read from
 * the target is copied out and passed to Connection.BeginSend. Data for the target arrives through
 * BeginSend. A zero-byte or failed receive closes both sides. Every error is logged with the
 * assembly, class and method name rather than thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.NetLib.Sockets;
using ZENRETIX.Conciliator.UtilityLayer;
using ZENRETIX.Conciliator.NetLib.SSL;
using ZENRETIX.Conciliator.NetLib.Targets;

namespace ZENRETIX.Conciliator.HostService
{
    public class SSLTwoSockets
    {
        /// <summary>
        /// Socket to the target. Close and Shutdown set it to null, and their null checks make a
        /// repeated close a no-op.
        /// </summary>
        private Socket mSto;
        private EndPoint mTarget;
        /// <summary>
        /// Single receive buffer of bufferSize bytes, reused by every receive on mSto.
        /// </summary>
        byte[] mBout;
        /// <summary>
        /// Random id created per instance and exposed through Guid; nothing else in this class
        /// reads it.
        /// </summary>
        Guid mGuid;
        /// <summary>
        /// The other half of the pair. cbConnect starts its receive, cbRecvT forwards target data
        /// through its BeginSend, and both close it when the target side ends.
        /// </summary>
        ISocketConnection mConnection;
        /// <summary>
        /// Supplies bufferSize, which sizes the socket's receive buffer, mBout and every receive
        /// request.
        /// </summary>
        TargetEntry mTargetEntry;

        public Socket ToSocket
        {
            get
            {
                return mSto;
            }
        }

        public Guid Guid
        {
            get
            {
                return mGuid;
            }
        }

        public ISocketConnection Connection
        {
            get
            {
                return mConnection;
            }
            set
            {
                mConnection = value;
            }
        }

        public SSLTwoSockets(Socket to, EndPoint ipeForwardTo, TargetEntry targetEntry)
        {
            mTargetEntry = targetEntry;
            mGuid = Guid.NewGuid(); 
            mTarget = ipeForwardTo;
            mSto = to;
            // Keeping the socket's receive buffer at bufferSize lines it up with mBout, which each
            // receive fills up to that size.
            mSto.ReceiveBufferSize = mTargetEntry.bufferSize;
            mBout = new byte[mTargetEntry.bufferSize];
        }

        public void Close()
        {
            try
            {
                if (mSto != null)
                {
                    mSto.Close();
                    mSto = null;
                }
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Shutdown also closes and nulls mSto, so Close after Shutdown has nothing left to close;
        /// later calls on this pair will fail on a null socket.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                if (mSto != null)
                {
                    // Shutting down both directions before Close signals the end of the stream to
                    // the target before the socket is released.
                    mSto.Shutdown(SocketShutdown.Both);
                    mSto.Close();
                    mSto = null;
                }
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        public void BeginConnect()
        {
            try
            {
                Console.WriteLine("Socket BeginConnect, --");
                // cbConnect ends the connect; a target that can't be reached ends the SSL
                // connection, else the two receive loops start.
                mSto.BeginConnect(mTarget, new AsyncCallback(cbConnect), this);
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Connection must be set before connecting completes, or BeginReceive on it throws; the
        /// error is logged and the pair closed.
        /// </summary>
        private void cbConnect(IAsyncResult ar)
        {
            try
            {
                Console.WriteLine("Socket cbConnect, Connection BeginReceive, Socket BeginReceive");
                // EndConnect throws if the connect failed, so neither receive starts and control
                // goes to the catch that closes both sides.
                mSto.EndConnect(ar);
                // Both receive loops start only after the target is connected, so nothing is read
                // before it can be forwarded.
                mConnection.BeginReceive();

                byte[] bout = new byte[mTargetEntry.bufferSize];
                // Passing bufferSize as the count copies the whole fresh array into mBout, which
                // has the same length, so the copy fits.
                BeginReceive(bout, mTargetEntry.bufferSize);
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                // Closing both sides on any error in the connect phase means a failed connect does
                // not leave the connection open with nothing to forward to.
                Close();
                if (mConnection != null)
                    mConnection.Close();
            }
        }

        public void BeginReceive(byte[] bout, int read)
        {
            try
            {
                Console.WriteLine("Socket BeginReceive, --");

                // read must not exceed the length of either array. Otherwise BlockCopy throws, the
                // error is logged and no receive is started.
                Buffer.BlockCopy(bout, 0, mBout, 0, read);
                // The callback reads from mBout, so only one receive may be pending at a time.
                // cbRecvT arms the next one only after copying the data out.
                mSto.BeginReceive(mBout, 0, mTargetEntry.bufferSize, SocketFlags.None, new AsyncCallback(cbRecvT), this);
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void cbRecvT(IAsyncResult ar)
        {
            int read = 0;
            try
            {
                Console.WriteLine("Socket cbRecvT, Connection BeginSend");

                try
                {
                    // Any exception from EndReceive, including one from a socket already closed,
                    // is swallowed and leaves read at 0.
                    read = mSto.EndReceive(ar);
                }
                catch { }

                // A closed target (or a failed EndReceive) ends the SSL connection.
                if (read == 0)
                {
                    mConnection.Close();
                    Close();
                    return;
                }

                // An exact-length copy lets mBout take the next receive while the connection
                // sends. For example, 300 bytes received into an 8192-byte buffer give a 300-byte
                // array.
                byte[] tosend = new byte[read];
                Buffer.BlockCopy(mBout, 0, tosend, 0, read);
                mConnection.BeginSend(tosend);

                byte[] bout = new byte[mTargetEntry.bufferSize];
                // Re-arms the receive after forwarding.
                BeginReceive(bout, mTargetEntry.bufferSize);
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        public void BeginSend(byte[] tosend, int read)
        {
            try
            {
                Console.WriteLine("Socket BeginSend, --");

                // read may be smaller than tosend.Length, and only that prefix is sent.
                mSto.BeginSend(tosend, 0, read, SocketFlags.None, new AsyncCallback(cbSendT), this);        
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void cbSendT(IAsyncResult ar)
        {
            int written = 0;
            try
            {
                Console.WriteLine("Socket cbSendT");

                try
                {
                    // Exceptions from EndSend are swallowed, so a failed send is neither logged
                    // nor closes the pair.
                    written = mSto.EndSend(ar);
                }
                catch { }
            }
            catch (Exception ex)
            {
                string message =
                    String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name,
                    MethodBase.GetCurrentMethod().Name,
                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }
    }
}
