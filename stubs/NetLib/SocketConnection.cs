// Stand-in for the socket library ZENRETIX.Conciliator.NetLib (not in this repository): one connection,
// with TLS, per-message compression and delimiter framing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ZENRETIX.Conciliator.NetLib.Sockets
{
    internal class SocketConnection : ISocketConnection
    {
        private const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls;

        private readonly SocketCreator mCreator;
        private readonly SocketHost mHost;
        private readonly Socket mSocket;
        private readonly bool mIsClient;
        private readonly object mLock = new object();
        private readonly Queue<byte[]> mReceived = new Queue<byte[]>();
        private readonly Queue<byte[]> mToSend = new Queue<byte[]>();
        private Stream mStream;
        private byte[] mReadBuffer;
        private MemoryStream mPartial = new MemoryStream();
        private int mWanted;
        private bool mReading;
        private bool mSending;
        private bool mClosed;
        private bool mClosing;
        private long mId;

        public SocketConnection(SocketCreator creator, Socket socket, bool isClient)
        {
            mCreator = creator;
            mHost = creator.Host;
            mSocket = socket;
            mIsClient = isClient;
        }

        public long ConnectionId { get { return mId; } }

        private bool Framed
        {
            get { return mHost.DelimiterType == DelimiterType.UserSpecifiedDelimiter && mHost.Delimiter != null && mHost.Delimiter.Length > 0; }
        }

        /// <summary>Handshake (when encrypted) on a pool thread, then OnConnected.</summary>
        public void Open()
        {
            mId = mHost.Register(this);
            mReadBuffer = new byte[Math.Max(mHost.MessageBufferSize, 1)];
            mHost.Raise(delegate
            {
                try
                {
                    NetworkStream network = new NetworkStream(mSocket, true);
                    mStream = mCreator.EncryptType == EncryptType.ThreeWayHandshake ? Authenticate(network) : network;
                }
                catch (Exception ex)
                {
                    Fail(ex);
                    return;
                }
                mHost.Service.OnConnected(new ConnectionEventArgs(this));
            });
        }

        private Stream Authenticate(NetworkStream network)
        {
            ICryptoService crypto = mCreator.CryptoService;
            bool checkRevocation = false;
            if (mIsClient)
            {
                string serverName;
                X509Certificate2Collection certs = new X509Certificate2Collection();
                crypto.OnSSLClientAuthenticate(this, out serverName, ref certs, ref checkRevocation);
                X509CertificateCollection clientCerts = new X509CertificateCollection();
                if (certs != null)
                    foreach (X509Certificate2 cert in certs)
                        if (cert != null)
                            clientCerts.Add(cert);
                SslStream ssl = new SslStream(network, false, delegate (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    bool accept;
                    crypto.OnSSLClientValidateServerCertificate(certificate, chain, errors, out accept);
                    return accept;
                });
                ssl.AuthenticateAsClient(serverName, clientCerts, Protocols, checkRevocation);
                return ssl;
            }
            else
            {
                X509Certificate2 certificate;
                bool clientAuthenticate;
                crypto.OnSSLServerAuthenticate(this, out certificate, out clientAuthenticate, ref checkRevocation);
                // A client certificate is asked for only when the service says so; it must then pass the chain check.
                SslStream ssl = new SslStream(network, false, delegate (object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
                {
                    return !clientAuthenticate || errors == SslPolicyErrors.None;
                });
                ssl.AuthenticateAsServer(certificate, clientAuthenticate, Protocols, checkRevocation);
                return ssl;
            }
        }

        /// <summary>Asks for the next message: one OnReceived follows.</summary>
        public void BeginReceive()
        {
            lock (mLock) mWanted++;
            Pump();
        }

        private void Pump()
        {
            byte[] message = null;
            bool read = false;
            lock (mLock)
            {
                if (mClosed || mWanted == 0)
                    return;
                if (mReceived.Count > 0)
                {
                    mWanted--;
                    message = mReceived.Dequeue();
                }
                else if (!mReading)
                    read = mReading = true;
            }
            if (message != null)
                mHost.Raise(delegate { mHost.Service.OnReceived(new MessageEventArgs(this, message)); });
            else if (read)
            {
                try
                {
                    // ReadAsync and WriteAsync, not BeginRead and BeginWrite: Mono's SslStream lets a BeginWrite wait
                    // for a pending BeginRead to end.
                    mStream.ReadAsync(mReadBuffer, 0, mReadBuffer.Length).ContinueWith(Read);
                }
                catch (Exception ex)
                {
                    Fail(ex);
                }
            }
        }

        private void Read(Task<int> task)
        {
            int read;
            try
            {
                read = task.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Fail(ex);
                return;
            }
            if (read <= 0)
            {
                if (Shut())
                    mHost.Raise(delegate { mHost.Service.OnDisconnected(new ConnectionEventArgs(this)); });
                return;
            }
            try
            {
                lock (mLock)
                {
                    mReading = false;
                    if (Framed)
                        Split(read);
                    else
                    {
                        byte[] message = new byte[read];
                        Buffer.BlockCopy(mReadBuffer, 0, message, 0, read);
                        mReceived.Enqueue(Unpack(message));
                    }
                }
            }
            catch (Exception ex)
            {
                Fail(ex);
                return;
            }
            Pump();
        }

        /// <summary>Adds the bytes read to the partial message and queues each message that a delimiter ends.</summary>
        private void Split(int read)
        {
            byte[] delimiter = mHost.Delimiter;
            mPartial.Write(mReadBuffer, 0, read);
            byte[] data = mPartial.ToArray();
            int start = 0;
            // a delimiter may have begun in an earlier read, so the search starts before the new bytes
            for (int i = Math.Max(0, data.Length - read - delimiter.Length + 1); i <= data.Length - delimiter.Length; i++)
            {
                int j = 0;
                while (j < delimiter.Length && data[i + j] == delimiter[j])
                    j++;
                if (j < delimiter.Length)
                    continue;
                byte[] message = new byte[i - start];
                Buffer.BlockCopy(data, start, message, 0, message.Length);
                mReceived.Enqueue(Unpack(message));
                start = i + delimiter.Length;
                i = start - 1;
            }
            mPartial = new MemoryStream();
            mPartial.Write(data, start, data.Length - start);
        }

        private byte[] Unpack(byte[] message)
        {
            if (mCreator.CompressionType != CompressionType.Compress)
                return message;
            using (DeflateStream inflate = new DeflateStream(new MemoryStream(message), CompressionMode.Decompress))
            using (MemoryStream result = new MemoryStream())
            {
                inflate.CopyTo(result);
                return result.ToArray();
            }
        }

        private byte[] Pack(byte[] message)
        {
            MemoryStream result = new MemoryStream();
            if (mCreator.CompressionType == CompressionType.Compress)
                using (DeflateStream deflate = new DeflateStream(result, CompressionMode.Compress, true))
                    deflate.Write(message, 0, message.Length);
            else
                result.Write(message, 0, message.Length);
            if (Framed)
                result.Write(mHost.Delimiter, 0, mHost.Delimiter.Length);
            return result.ToArray();
        }

        /// <summary>Queues the message; messages go out in order, each followed by OnSent.</summary>
        public void BeginSend(byte[] buffer)
        {
            lock (mLock)
            {
                if (mClosed)
                    return;
                mToSend.Enqueue(buffer);
                if (mSending)
                    return;
                mSending = true;
            }
            SendNext();
        }

        private void SendNext()
        {
            byte[] message;
            lock (mLock)
            {
                if (mClosed || mToSend.Count == 0)
                {
                    mSending = false;
                    message = null;
                }
                else
                    message = mToSend.Peek();
            }
            if (message == null)
            {
                if (mClosing)
                    Close();
                return;
            }
            try
            {
                byte[] packed = Pack(message);
                mStream.WriteAsync(packed, 0, packed.Length).ContinueWith(delegate (Task task)
                {
                    try
                    {
                        task.GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Fail(ex);
                        return;
                    }
                    lock (mLock) mToSend.Dequeue();
                    mHost.Raise(delegate { mHost.Service.OnSent(new MessageEventArgs(this, message)); });
                    SendNext();
                });
            }
            catch (Exception ex)
            {
                Fail(ex);
            }
        }

        public void Close()
        {
            lock (mLock)
            {
                // what BeginSend queued goes out first: SendNext closes once the queue is empty
                mClosing = true;
                if (mSending)
                    return;
            }
            if (Shut())
                mHost.Raise(delegate { mHost.Service.OnDisconnected(new ConnectionEventArgs(this)); });
        }

        private void Fail(Exception ex)
        {
            if (Shut())
                mHost.Raise(delegate { mHost.Service.OnException(new ExceptionEventArgs(this, ex)); });
        }

        /// <summary>Closes the socket once; true for the call that closed it.</summary>
        internal bool Shut()
        {
            lock (mLock)
            {
                if (mClosed)
                    return false;
                mClosed = true;
            }
            mHost.Unregister(this);
            try
            {
                if (mStream != null)
                    mStream.Close();
                mSocket.Close();
            }
            catch (Exception)
            {
            }
            return true;
        }
    }
}
