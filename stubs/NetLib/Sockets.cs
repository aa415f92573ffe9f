// Stand-in for the socket library ZENRETIX.Conciliator.NetLib (not in this repository): the types that the
// Conciliator's SSLTwoSockets classes use, written from those callers.
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ZENRETIX.Conciliator.NetLib.Sockets
{
    /// <summary>ThreeWayHandshake: TLS (SslStream), certificates and checks from the ICryptoService.</summary>
    public enum EncryptType { None, ThreeWayHandshake }

    /// <summary>Compress: each message is deflated on its own; needs a delimiter to frame it.</summary>
    public enum CompressionType { None, Compress }

    /// <summary>None: a message is what one read returns. UserSpecifiedDelimiter: messages end with Delimiter.</summary>
    public enum DelimiterType { None, UserSpecifiedDelimiter }

    /// <summary>Where the ISocketService is called: on pool threads.</summary>
    public enum CallbackThreadType { ThreadPool }

    /// <summary>One connection. BeginReceive asks for the next message (one OnReceived for each call).</summary>
    public interface ISocketConnection
    {
        long ConnectionId { get; }
        void BeginReceive();
        void BeginSend(byte[] buffer);
        /// <summary>Ends the connection; the service gets OnDisconnected.</summary>
        void Close();
    }

    public interface ISocketService
    {
        void OnConnected(ConnectionEventArgs e);
        void OnReceived(MessageEventArgs e);
        void OnSent(MessageEventArgs e);
        void OnDisconnected(ConnectionEventArgs e);
        void OnException(ExceptionEventArgs e);
    }

    /// <summary>Certificates and checks of an encrypted connection, asked for at its handshake.</summary>
    public interface ICryptoService
    {
        void OnSSLClientAuthenticate(ISocketConnection connection, out string ServerName, ref X509Certificate2Collection certs, ref bool checkRevocation);
        void OnSSLClientValidateServerCertificate(X509Certificate serverCertificate, X509Chain chain, SslPolicyErrors sslPolicyErrors, out bool acceptCertificate);
        void OnSSLServerAuthenticate(ISocketConnection connection, out X509Certificate2 certificate, out bool clientAuthenticate, ref bool checkRevocation);
    }

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(ISocketConnection connection) { Connection = connection; }
        public ISocketConnection Connection { get; private set; }
    }

    public class MessageEventArgs : ConnectionEventArgs
    {
        public MessageEventArgs(ISocketConnection connection, byte[] buffer) : base(connection) { Buffer = buffer; }
        public byte[] Buffer { get; private set; }
    }

    public class ExceptionEventArgs : ConnectionEventArgs
    {
        public ExceptionEventArgs(ISocketConnection connection, Exception exception) : base(connection) { Exception = exception; }
        public Exception Exception { get; private set; }
    }
}
