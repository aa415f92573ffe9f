// Stand-in for the socket library ZENRETIX.Conciliator.NetLib (not in this repository): the client that
// SSLTwoSockets drives and the server that ends such connections, written from their callers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ZENRETIX.Conciliator.NetLib.Sockets
{
    /// <summary>What a connector or listener gives its connections.</summary>
    public abstract class SocketCreator
    {
        internal SocketCreator(SocketHost host, string name, IPEndPoint endPoint)
        {
            Host = host;
            Name = name;
            EndPoint = endPoint;
        }

        internal SocketHost Host { get; private set; }
        public string Name { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public ICryptoService CryptoService { get; set; }
        public CompressionType CompressionType { get; set; }
        public EncryptType EncryptType { get; set; }

        internal abstract void Start();
        internal virtual void Stop() { }
    }

    /// <summary>Connects to EndPoint when its SocketClient starts.</summary>
    public class SocketConnector : SocketCreator
    {
        private int mAttempts;

        internal SocketConnector(SocketHost host, string name, IPEndPoint endPoint) : base(host, name, endPoint) { }

        /// <summary>How often a failed connect is tried again, ReconnectAttemptInterval ms apart.</summary>
        public int ReconnectAttempts { get; set; }
        public int ReconnectAttemptInterval { get; set; }

        internal override void Start()
        {
            Socket socket = new Socket(EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            Host.SetBuffers(socket);
            socket.BeginConnect(EndPoint, delegate (IAsyncResult ar)
            {
                try
                {
                    socket.EndConnect(ar);
                    if (Host.Stopped)
                        socket.Close();
                    else
                        new SocketConnection(this, socket, true).Open();
                }
                catch (Exception ex)
                {
                    socket.Close();
                    if (!Host.Stopped && mAttempts++ < ReconnectAttempts)
                    {
                        Thread.Sleep(ReconnectAttemptInterval);
                        Start();
                    }
                    else
                        Host.Raise(delegate { Host.Service.OnException(new ExceptionEventArgs(null, ex)); });
                }
            }, null);
        }
    }

    /// <summary>Accepts connections on EndPoint while its SocketServer runs.</summary>
    public class SocketListener : SocketCreator
    {
        private Socket mSocket;

        internal SocketListener(SocketHost host, string name, IPEndPoint endPoint) : base(host, name, endPoint) { }

        internal override void Start()
        {
            mSocket = new Socket(EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            mSocket.Bind(EndPoint);
            mSocket.Listen(100);
            Accept();
        }

        private void Accept()
        {
            mSocket.BeginAccept(delegate (IAsyncResult ar)
            {
                Socket socket;
                try
                {
                    socket = mSocket.EndAccept(ar);
                }
                catch (Exception ex)
                {
                    if (!Host.Stopped)
                        Host.Raise(delegate { Host.Service.OnException(new ExceptionEventArgs(null, ex)); });
                    return;
                }
                Accept();
                Host.SetBuffers(socket);
                new SocketConnection(this, socket, false).Open();
            }, null);
        }

        internal override void Stop()
        {
            if (mSocket != null)
                mSocket.Close();
        }
    }

    /// <summary>Settings, the service and the open connections of a SocketClient or SocketServer.</summary>
    public abstract class SocketHost : IDisposable
    {
        private readonly List<SocketCreator> mCreators = new List<SocketCreator>();
        private readonly List<SocketConnection> mConnections = new List<SocketConnection>();
        private long mLastId;

        protected SocketHost(CallbackThreadType callbackThreadType, ISocketService socketService)
        {
            Service = socketService;
            SocketBufferSize = 8192;
            MessageBufferSize = 8192;
        }

        internal ISocketService Service { get; private set; }
        internal bool Stopped { get; private set; }

        public byte[] Delimiter { get; set; }
        public DelimiterType DelimiterType { get; set; }
        public int SocketBufferSize { get; set; }
        public int MessageBufferSize { get; set; }
        /// <summary>Kept for the callers, which set 0 (off); this stand-in has no idle check.</summary>
        public int IdleCheckInterval { get; set; }
        public int IdleTimeOutValue { get; set; }

        protected T Add<T>(T creator) where T : SocketCreator
        {
            lock (mCreators) mCreators.Add(creator);
            return creator;
        }

        public void Start()
        {
            Stopped = false;
            lock (mCreators)
                foreach (SocketCreator creator in mCreators)
                    creator.Start();
        }

        /// <summary>Stops listening and closes every connection, without events.</summary>
        public void Stop()
        {
            Stopped = true;
            SocketConnection[] open;
            lock (mCreators)
                foreach (SocketCreator creator in mCreators)
                    creator.Stop();
            lock (mConnections)
            {
                open = mConnections.ToArray();
                mConnections.Clear();
            }
            foreach (SocketConnection connection in open)
                connection.Shut();
        }

        public void Dispose()
        {
            Stop();
        }

        internal void SetBuffers(Socket socket)
        {
            socket.ReceiveBufferSize = SocketBufferSize;
            socket.SendBufferSize = SocketBufferSize;
        }

        internal long Register(SocketConnection connection)
        {
            lock (mConnections) mConnections.Add(connection);
            return Interlocked.Increment(ref mLastId);
        }

        internal void Unregister(SocketConnection connection)
        {
            lock (mConnections) mConnections.Remove(connection);
        }

        internal void Raise(WaitCallback call)
        {
            ThreadPool.QueueUserWorkItem(call);
        }
    }

    public class SocketClient : SocketHost
    {
        public SocketClient(CallbackThreadType callbackThreadType, ISocketService socketService) : base(callbackThreadType, socketService) { }

        public SocketConnector AddConnector(string name, IPEndPoint remoteEndPoint)
        {
            return Add(new SocketConnector(this, name, remoteEndPoint));
        }
    }

    /// <summary>The receiving end: accepts the connections of SocketClients and ends their encryption.</summary>
    public class SocketServer : SocketHost
    {
        public SocketServer(CallbackThreadType callbackThreadType, ISocketService socketService) : base(callbackThreadType, socketService) { }

        public SocketListener AddListener(string name, IPEndPoint localEndPoint)
        {
            return Add(new SocketListener(this, name, localEndPoint));
        }
    }
}
