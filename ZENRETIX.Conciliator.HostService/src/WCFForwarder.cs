using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using ZENRETIX.Conciliator.NetLib.Sockets;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.HostService
{
    /// <summary>
    /// The host's relay: the service of the WCFForwarder endpoint, or in broker mode the callback object
    /// that the broker calls. StartSocket pairs a Guid with a socket (TwoSockets) to an active target of the
    /// host's TargetSection; the End calls go to the caller's callback channel, in broker mode to the broker.
    /// An SSL target ("SSL" before its ip) is relayed to the NetLib listener that StartForwarder opens on the
    /// entry's sourceSSLPort; it ends the SSL with the certificate SSLCertThumb and connects to the target
    /// through an SSLTwoSockets. Client configs are asked of the client's session (see IWCFForwarderCallback).
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class WCFForwarder : IWCFForwarder
    {
        private WCFHost mWCFHost;
        private bool mBrokerModus;
        private Hashtable mSockets = Hashtable.Synchronized(new Hashtable());    // Guid -> TwoSockets
        private Hashtable mSessions = Hashtable.Synchronized(new Hashtable());   // session id -> client name
        private Hashtable mCallbacks = Hashtable.Synchronized(new Hashtable());  // session id -> callback
        private Hashtable mRequests = Hashtable.Synchronized(new Hashtable());   // request id -> ManualResetEvent
        private Hashtable mAnswers = Hashtable.Synchronized(new Hashtable());    // request id -> config xml
        private ArrayList mSSLEnds = new ArrayList();

        public WCFHost WCFHost
        {
            get { return mWCFHost; }
            set { mWCFHost = value; }
        }

        public bool BrokerModus
        {
            get { return mBrokerModus; }
            set { mBrokerModus = value; }
        }

        #region forwarder

        /// <summary>Opens the SSL listener of each active SSL target.</summary>
        public void StartForwarder()
        {
            foreach (TargetEntry entry in GetTargets())
            {
                try
                {
                    if (entry.Active && entry.TargetSSL)
                        mSSLEnds.Add(new SSLEnd(entry));
                }
                catch (Exception ex)
                {
                    LogError(MethodBase.GetCurrentMethod(), ex);
                }
            }
        }

        /// <summary>Closes the SSL listeners and every relayed socket.</summary>
        public void StopForwarder()
        {
            foreach (SSLEnd end in mSSLEnds)
                end.Stop();
            mSSLEnds.Clear();
            foreach (TwoSockets ts in new ArrayList(mSockets.Values))
                ts.Close();
            mSockets.Clear();
        }

        private static TargetEntryCollection GetTargets()
        {
            return ((TargetSection)ConfigurationManager.GetSection("TargetSection")).TargetEntries;
        }

        private static TargetEntry FindTarget(string ip, int port, bool anySSL, bool ssl)
        {
            foreach (TargetEntry entry in GetTargets())
            {
                if (entry.Active && entry.TargetIP == ip && entry.TargetPort == port && (anySSL || entry.TargetSSL == ssl))
                    return entry;
            }
            return null;
        }

        private static bool IsOwnHost(string hostID)
        {
            return string.Equals(hostID, ConfigurationManager.AppSettings["HostID"], StringComparison.OrdinalIgnoreCase);
        }

        private IWCFForwarderCallback GetCallback()
        {
            if (mBrokerModus)
                return mWCFHost.WCFClient.Proxy;
            return OperationContext.Current.GetCallbackChannel<IWCFForwarderCallback>();
        }

        private TwoSockets GetSocket(Guid socketGuid)
        {
            return (TwoSockets)mSockets[socketGuid];
        }

        #endregion

        #region relay and logon of a client

        public bool IsAlive
        {
            get { return true; }
        }

        public string GetPublicIP()
        {
            try
            {
                RemoteEndpointMessageProperty remote = (RemoteEndpointMessageProperty)OperationContext.Current.IncomingMessageProperties[RemoteEndpointMessageProperty.Name];
                return remote.Address;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Keeps the caller's name ("guid;place;clientID") and callback for the config calls.</summary>
        public void StartSession(string client)
        {
            try
            {
                if (mBrokerModus)
                    return;
                string sessionID = OperationContext.Current.SessionId;
                mSessions[sessionID] = client;
                mCallbacks[sessionID] = GetCallback();
                OperationContext.Current.Channel.Closed += delegate { mSessions.Remove(sessionID); mCallbacks.Remove(sessionID); };
                OperationContext.Current.Channel.Faulted += delegate { mSessions.Remove(sessionID); mCallbacks.Remove(sessionID); };
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        public bool CheckAuthDMZClientForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            return IsOwnHost(hostID);
        }

        /// <summary>A client may use a target that the host's TargetSection holds as active.</summary>
        public bool LogonDMZClient(string clientID, string clientIP, string clientMachine, string clientUser, string hostID, string targetIP, string targetPort)
        {
            int port;
            return IsOwnHost(hostID) && int.TryParse(targetPort, out port) && FindTarget(targetIP, port, true, false) != null;
        }

        public Guid StartSocket(string ip, int port)
        {
            try
            {
                bool ssl = ip.StartsWith("SSL");
                if (ssl)
                    ip = ip.Substring(3);
                TargetEntry entry = FindTarget(ip, port, false, ssl);
                if (entry == null)
                    throw new Exception("No active target " + (ssl ? "SSL " : "") + ip + ":" + port);

                IPEndPoint forwardTo = ssl ? new IPEndPoint(IPAddress.Loopback, entry.SourceSSLPort) : new IPEndPoint(IPAddress.Parse(ip), port);
                Working working = new Working(forwardTo, entry);
                working.WCFForwarder = this;
                working.Accept();
                TwoSockets ts = working.TwoSockets;
                ts.Callback = GetCallback();
                mSockets[ts.Guid] = ts;
                return ts.Guid;
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
                return Guid.Empty;
            }
        }

        public void BeginConnect(Guid socketGuid, string remoteEndPoint, string remoteHost, string user)
        {
            TwoSockets ts = GetSocket(socketGuid);
            if (ts != null)
                ts.BeginConnect();
        }

        public void BeginReceive(Guid socketGuid, byte[] buffer, int size)
        {
            TwoSockets ts = GetSocket(socketGuid);
            if (ts != null)
                ts.BeginReceive();
        }

        public void BeginSend(Guid socketGuid, byte[] buffer, int size)
        {
            TwoSockets ts = GetSocket(socketGuid);
            if (ts != null)
                ts.BeginSend(buffer, size);
        }

        public void Close(Guid socketGuid)
        {
            TwoSockets ts = GetSocket(socketGuid);
            mSockets.Remove(socketGuid);
            if (ts != null)
                ts.Close();
        }

        public void Shutdown(Guid socketGuid)
        {
            TwoSockets ts = GetSocket(socketGuid);
            if (ts != null)
                ts.Shutdown();
        }

        #endregion

        #region configuration

        /// <summary>The host's own exe.config, encrypted with the certificate CertThumb.</summary>
        public string GetConfig(ConfigType configType)
        {
            try
            {
                if (configType != ConfigType.Application)
                    return "";
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
                SecurityHelper.CertEncryptXML(xmlDoc, ConfigurationManager.AppSettings["CertThumb"].ToString());
                return xmlDoc.OuterXml;
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
                return "";
            }
        }

        /// <summary>Writes the host's exe.config (decrypted when it comes encrypted); RestartHost applies it.</summary>
        public void SaveConfig(string configXML, ConfigType configType)
        {
            try
            {
                if (configType != ConfigType.Application)
                    return;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = true;
                xmlDoc.LoadXml(configXML);
                SecurityHelper.CertDecryptXML(xmlDoc);
                xmlDoc.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>The callback of a session of the client "client" (its ClientID, or its whole session name).</summary>
        private IWCFForwarderCallback FindClient(string client)
        {
            if (mBrokerModus)
                return mWCFHost.WCFClient.Proxy;
            foreach (DictionaryEntry session in new Hashtable(mSessions))
            {
                string name = (string)session.Value;
                string clientID = name.Substring(name.LastIndexOf(';') + 1);
                IWCFForwarderCallback callback = (IWCFForwarderCallback)mCallbacks[session.Key];
                if (callback != null && (string.Equals(clientID, client, StringComparison.OrdinalIgnoreCase) || name == client)
                    && ((ICommunicationObject)callback).State == CommunicationState.Opened)
                    return callback;
            }
            return null;
        }

        /// <summary>Asks the client's session for the document and waits up to 30 s for its ReturnClientConfig.</summary>
        public string GetClientConfig(ConfigType configType, string client)
        {
            Guid requestID = Guid.NewGuid();
            try
            {
                IWCFForwarderCallback callback = FindClient(client);
                if (callback == null)
                    return "";
                ManualResetEvent answered = new ManualResetEvent(false);
                mRequests[requestID] = answered;
                callback.RequestClientConfig(requestID, configType, client);
                answered.WaitOne(TimeSpan.FromSeconds(30));
                return (string)mAnswers[requestID] ?? "";
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
                return "";
            }
            finally
            {
                mRequests.Remove(requestID);
                mAnswers.Remove(requestID);
            }
        }

        public void ReturnClientConfig(Guid requestID, string configXML)
        {
            ManualResetEvent answered = (ManualResetEvent)mRequests[requestID];
            if (answered != null)
            {
                mAnswers[requestID] = configXML;
                answered.Set();
            }
        }

        public void SaveClientConfig(string configXML, ConfigType configType, string client)
        {
            try
            {
                IWCFForwarderCallback callback = FindClient(client);
                if (callback != null)
                    callback.SaveClientConfig(configXML, configType, client);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>Stops the host and starts it again with the config as saved, after this call returned.</summary>
        public void RestartHost()
        {
            Thread restart = new Thread(delegate ()
            {
                try
                {
                    Thread.Sleep(1000);
                    StopForwarder();
                    mWCFHost.StopHosts();
                    ConfigurationManager.RefreshSection("appSettings");
                    ConfigurationManager.RefreshSection("TargetSection");
                    mWCFHost.StartHosts();
                }
                catch (Exception ex)
                {
                    LogError(MethodBase.GetCurrentMethod(), ex);
                }
            });
            restart.Start();
        }

        public void RestartClient(string client)
        {
            try
            {
                IWCFForwarderCallback callback = FindClient(client);
                if (callback != null)
                    callback.RestartClient(client);
            }
            catch (Exception ex)
            {
                LogError(MethodBase.GetCurrentMethod(), ex);
            }
        }

        #endregion

        #region logon of the configurator

        public bool CheckAuthDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            return IsOwnHost(hostID);
        }

        public bool LogonDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID)
        {
            return IsOwnHost(hostID);
        }

        public bool LogonDMZConfiguratorForClient(string clientID, string clientIP, string clientMachine, string clientUser, string targetClientID)
        {
            return FindClient(targetClientID) != null;
        }

        /// <summary>The host is no DMZ broker.</summary>
        public bool LogonDMZConfiguratorForDMZ(string clientID, string clientIP, string clientMachine, string clientUser)
        {
            return false;
        }

        #endregion

        #region DMZ administration and sessions: the broker's, the host has none

        public string GetDMZAuth() { return ""; }

        public void SaveDMZAuth(string authXML) { }

        public Hashtable GetConnectedHosts() { return new Hashtable(); }

        public ArrayList GetConnectedLoggedOnClients(string configInstance) { return new ArrayList(); }

        public ArrayList GetConnectedLoggedOnUpdaters(string configInstance) { return new ArrayList(); }

        public ArrayList GetOpenSocketList(string clientID) { return new ArrayList(); }

        public void KickClient(string sessionID) { }

        public byte[] GetSessionItemForHostSession(string sessionID) { return null; }

        public byte[] GetSessionItemForSession(string sessionID) { return null; }

        public byte[] GetSessionItemForUpdaterSession(string sessionID) { return null; }

        public byte[] GetSessionItemForGuid(Guid socketGuid) { return null; }

        #endregion

        private static void LogError(MethodBase method, Exception ex)
        {
            string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                Assembly.GetExecutingAssembly().ManifestModule.Name, method.DeclaringType.Name, method.Name, ex.Message);
            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
        }

        /// <summary>
        /// The SSL listener of one SSL target (loopback, sourceSSLPort): each connection that the relay opens
        /// is ended here and handed to an SSLTwoSockets connected to the target.
        /// </summary>
        private class SSLEnd : ISocketService, ICryptoService
        {
            private TargetEntry mEntry;
            private SocketServer mServer;
            private Hashtable mPairs = Hashtable.Synchronized(new Hashtable());   // connection id -> SSLTwoSockets

            public SSLEnd(TargetEntry entry)
            {
                mEntry = entry;
                mServer = new SocketServer(CallbackThreadType.ThreadPool, this);
                if (entry.TargetCompress)
                {
                    // the client's delimiter (SSLTwoSockets.StartSSLCon)
                    mServer.Delimiter = new byte[] { 255, 0, 254, 1, 253, 2 };
                    mServer.DelimiterType = DelimiterType.UserSpecifiedDelimiter;
                }
                mServer.SocketBufferSize = entry.bufferSize;
                mServer.MessageBufferSize = entry.bufferSize;
                SocketListener listener = mServer.AddListener("SSL " + entry.Description, new IPEndPoint(IPAddress.Loopback, entry.SourceSSLPort));
                listener.CryptoService = this;
                listener.EncryptType = EncryptType.ThreeWayHandshake;
                listener.CompressionType = entry.TargetCompress ? CompressionType.Compress : CompressionType.None;
                mServer.Start();
            }

            public void Stop()
            {
                mServer.Stop();
                mServer.Dispose();
            }

            public void OnConnected(ConnectionEventArgs e)
            {
                SSLTwoSockets pair = new SSLTwoSockets(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                    new IPEndPoint(IPAddress.Parse(mEntry.TargetIP), mEntry.TargetPort), mEntry);
                pair.Connection = e.Connection;
                mPairs[e.Connection.ConnectionId] = pair;
                pair.BeginConnect();
            }

            public void OnReceived(MessageEventArgs e)
            {
                SSLTwoSockets pair = (SSLTwoSockets)mPairs[e.Connection.ConnectionId];
                if (pair != null && e.Buffer != null)
                {
                    pair.BeginSend(e.Buffer, e.Buffer.Length);
                    e.Connection.BeginReceive();
                }
            }

            public void OnSent(MessageEventArgs e)
            {
            }

            public void OnDisconnected(ConnectionEventArgs e)
            {
                SSLTwoSockets pair = (SSLTwoSockets)mPairs[e.Connection.ConnectionId];
                mPairs.Remove(e.Connection.ConnectionId);
                if (pair != null)
                    pair.Close();
            }

            public void OnException(ExceptionEventArgs e)
            {
                LogError(MethodBase.GetCurrentMethod(), e.Exception);
            }

            public void OnSSLClientAuthenticate(ISocketConnection connection, out string ServerName, ref X509Certificate2Collection certs, ref bool checkRevocation)
            {
                ServerName = "";
            }

            public void OnSSLClientValidateServerCertificate(X509Certificate serverCertificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors, out bool acceptCertificate)
            {
                acceptCertificate = false;
            }

            public void OnSSLServerAuthenticate(ISocketConnection connection, out X509Certificate2 certificate, out bool clientAuthenticate, ref bool checkRevocation)
            {
                certificate = SecurityHelper.GetCert(ConfigurationManager.AppSettings["SSLCertThumb"].ToString());
                clientAuthenticate = false;
                checkRevocation = false;
            }
        }
    }
}
