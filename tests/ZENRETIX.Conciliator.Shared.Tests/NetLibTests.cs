using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;
using ZENRETIX.Conciliator.NetLib.Sockets;

namespace ZENRETIX.Conciliator.Shared.Tests
{
    public class NetLibTests : IClassFixture<NetLibTests.Certificate>
    {
        private static readonly byte[] Delimiter = { 255, 0, 254, 1, 253, 2 };
        private readonly X509Certificate2 mCertificate;

        public NetLibTests(Certificate certificate)
        {
            mCertificate = certificate.Made.Certificate;
        }

        public sealed class Certificate : IDisposable
        {
            public readonly TestCertificate Made = new TestCertificate("localhost");
            public void Dispose() { Made.Dispose(); }
        }

        [Fact]
        public void PlainMessageIsEchoed()
        {
            using (var pair = new Pair(41320, EncryptType.None, CompressionType.None, null, null))
            {
                pair.Client.Connection.BeginSend(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\n\r\n"));
                pair.Client.Connection.BeginReceive();

                Assert.Equal("GET / HTTP/1.0\r\n\r\n", Encoding.ASCII.GetString(pair.Client.Next()));
            }
        }

        /// <summary>
        /// TLS after the certificate callbacks, and compressed messages framed by the delimiter: three sent at once
        /// come back as three, in order.
        /// </summary>
        [Fact]
        public void EncryptedCompressedMessagesAreEchoedWhole()
        {
            var clientCrypto = new Crypto(mCertificate);
            var serverCrypto = new Crypto(mCertificate);
            using (var pair = new Pair(41322, EncryptType.ThreeWayHandshake, CompressionType.Compress, clientCrypto, serverCrypto))
            {
                // random bytes hardly compress, so this message spans many reads of 4096 bytes
                byte[] large = new byte[200000];
                new Random(7).NextBytes(large);
                pair.Client.Connection.BeginSend(Encoding.ASCII.GetBytes("one"));
                pair.Client.Connection.BeginSend(large);
                pair.Client.Connection.BeginSend(Encoding.ASCII.GetBytes("three"));

                pair.Client.Connection.BeginReceive();
                Assert.Equal("one", Encoding.ASCII.GetString(pair.Client.Next()));
                pair.Client.Connection.BeginReceive();
                Assert.Equal(large, pair.Client.Next());
                pair.Client.Connection.BeginReceive();
                Assert.Equal("three", Encoding.ASCII.GetString(pair.Client.Next()));
                Assert.Equal("ClientAuthenticate Validate", clientCrypto.Calls);
                Assert.Equal("ServerAuthenticate", serverCrypto.Calls);
            }
        }

        private static SocketServer StartServer(int port, Service service, EncryptType encrypt, CompressionType compression, ICryptoService crypto)
        {
            var server = new SocketServer(CallbackThreadType.ThreadPool, service);
            if (compression == CompressionType.Compress)
            {
                server.Delimiter = Delimiter;
                server.DelimiterType = DelimiterType.UserSpecifiedDelimiter;
            }
            SocketListener listener = server.AddListener("test", new IPEndPoint(IPAddress.Loopback, port));
            listener.EncryptType = encrypt;
            listener.CompressionType = compression;
            listener.CryptoService = crypto;
            server.Start();
            return server;
        }

        private static SocketClient StartClient(int port, Service service, EncryptType encrypt, CompressionType compression, ICryptoService crypto)
        {
            var client = new SocketClient(CallbackThreadType.ThreadPool, service);
            if (compression == CompressionType.Compress)
            {
                client.Delimiter = Delimiter;
                client.DelimiterType = DelimiterType.UserSpecifiedDelimiter;
            }
            client.SocketBufferSize = 4096;
            client.MessageBufferSize = 4096;
            SocketConnector connector = client.AddConnector("test", new IPEndPoint(IPAddress.Loopback, port));
            connector.EncryptType = encrypt;
            connector.CompressionType = compression;
            connector.CryptoService = crypto;
            client.Start();
            return client;
        }

        /// <summary>An echoing server and a connected client.</summary>
        private sealed class Pair : IDisposable
        {
            private readonly SocketServer mServer;
            private readonly SocketClient mClient;

            public Pair(int port, EncryptType encrypt, CompressionType compression, ICryptoService clientCrypto, ICryptoService serverCrypto)
            {
                Server = new Service(true);
                Client = new Service(false);
                mServer = StartServer(port, Server, encrypt, compression, serverCrypto);
                mClient = StartClient(port, Client, encrypt, compression, clientCrypto);
                Assert.True(Client.Connected.Wait(10000), "not connected: " + Client.Error);
            }

            public Service Server { get; private set; }
            public Service Client { get; private set; }

            public void Dispose()
            {
                mClient.Stop();
                mServer.Stop();
            }
        }

        private sealed class Service : ISocketService
        {
            private readonly bool mEcho;
            private readonly BlockingCollection<byte[]> mReceived = new BlockingCollection<byte[]>();

            public Service(bool echo) { mEcho = echo; }

            public ISocketConnection Connection;
            public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
            public Exception Error;

            public byte[] Next()
            {
                byte[] message;
                Assert.True(mReceived.TryTake(out message, 10000), "nothing received: " + Error);
                return message;
            }

            public void OnConnected(ConnectionEventArgs e)
            {
                Connection = e.Connection;
                Connected.Set();
                if (mEcho)
                    e.Connection.BeginReceive();
            }

            public void OnReceived(MessageEventArgs e)
            {
                if (!mEcho)
                {
                    mReceived.Add(e.Buffer);
                    return;
                }
                e.Connection.BeginSend(e.Buffer);
                e.Connection.BeginReceive();
            }

            public void OnSent(MessageEventArgs e) { }
            public void OnDisconnected(ConnectionEventArgs e) { }
            public void OnException(ExceptionEventArgs e) { Error = e.Exception; }
        }

        /// <summary>Both ends use the test certificate; the client accepts the server when it is that certificate.</summary>
        private sealed class Crypto : ICryptoService
        {
            private readonly X509Certificate2 mCertificate;

            public Crypto(X509Certificate2 certificate)
            {
                mCertificate = certificate;
            }

            public string Calls = "";

            public void OnSSLClientAuthenticate(ISocketConnection connection, out string ServerName, ref X509Certificate2Collection certs, ref bool checkRevocation)
            {
                Calls = (Calls + " ClientAuthenticate").Trim();
                ServerName = "localhost";
                checkRevocation = false;
            }

            public void OnSSLClientValidateServerCertificate(X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out bool acceptCertificate)
            {
                Calls = (Calls + " Validate").Trim();
                acceptCertificate = serverCertificate.GetCertHashString() == mCertificate.Thumbprint;
            }

            public void OnSSLServerAuthenticate(ISocketConnection connection, out X509Certificate2 certificate, out bool clientAuthenticate, ref bool checkRevocation)
            {
                Calls = (Calls + " ServerAuthenticate").Trim();
                certificate = mCertificate;
                clientAuthenticate = false;
            }
        }
    }
}
