using System;
using System.Collections;
using System.ServiceModel;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>
    /// The relay service of a host (or of the DMZ broker). Clients open a session on it: they log on, ask the
    /// host to open sockets to their targets and pump bytes through it; the configurator reads and writes
    /// configurations through it. The host answers the Begin calls with the End callbacks of
    /// IWCFForwarderCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IWCFForwarderCallback))]
    public interface IWCFForwarder
    {
        bool IsAlive { [OperationContract] get; }

        [OperationContract]
        string GetPublicIP();

        [OperationContract]
        void StartSession(string client);

        // relay and logon of a client
        [OperationContract]
        bool CheckAuthDMZClientForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID);

        [OperationContract]
        bool LogonDMZClient(string clientID, string clientIP, string clientMachine, string clientUser, string hostID, string targetIP, string targetPort);

        /// <summary>Opens a relay to ip:port on the host's side ("SSL" before the ip: the host ends an SSL stream).</summary>
        [OperationContract]
        Guid StartSocket(string ip, int port);

        [OperationContract]
        void BeginConnect(Guid socketGuid, string remoteEndPoint, string remoteHost, string user);

        [OperationContract]
        void BeginReceive(Guid socketGuid, byte[] buffer, int size);

        [OperationContract]
        void BeginSend(Guid socketGuid, byte[] buffer, int size);

        [OperationContract]
        void Close(Guid socketGuid);

        [OperationContract]
        void Shutdown(Guid socketGuid);

        // configuration
        [OperationContract]
        string GetConfig(ConfigType configType);

        [OperationContract]
        void SaveConfig(string configXML, ConfigType configType);

        /// <summary>The host asks the client's session with RequestClientConfig and waits for its ReturnClientConfig.</summary>
        [OperationContract]
        string GetClientConfig(ConfigType configType, string client);

        [OperationContract]
        void SaveClientConfig(string configXML, ConfigType configType, string client);

        /// <summary>The client's answer to IWCFForwarderCallback.RequestClientConfig (see there).</summary>
        [OperationContract(IsOneWay = true)]
        void ReturnClientConfig(Guid requestID, string configXML);

        [OperationContract]
        void RestartHost();

        [OperationContract]
        void RestartClient(string client);

        // logon of the configurator
        [OperationContract]
        bool CheckAuthDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID);

        [OperationContract]
        bool LogonDMZConfiguratorForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID);

        [OperationContract]
        bool LogonDMZConfiguratorForClient(string clientID, string clientIP, string clientMachine, string clientUser, string targetClientID);

        [OperationContract]
        bool LogonDMZConfiguratorForDMZ(string clientID, string clientIP, string clientMachine, string clientUser);

        // DMZ administration
        [OperationContract]
        string GetDMZAuth();

        [OperationContract]
        void SaveDMZAuth(string authXML);

        /// <summary>Key: host id, value: session id.</summary>
        [OperationContract]
        Hashtable GetConnectedHosts();

        /// <summary>Session ids (string).</summary>
        [OperationContract]
        ArrayList GetConnectedLoggedOnClients(string configInstance);

        /// <summary>Session ids (string).</summary>
        [OperationContract]
        ArrayList GetConnectedLoggedOnUpdaters(string configInstance);

        /// <summary>Socket guids (Guid).</summary>
        [OperationContract]
        ArrayList GetOpenSocketList(string clientID);

        [OperationContract]
        void KickClient(string sessionID);

        // sessions, as SharedInfos.Serialize gives them
        [OperationContract]
        byte[] GetSessionItemForHostSession(string sessionID);

        [OperationContract]
        byte[] GetSessionItemForSession(string sessionID);

        [OperationContract]
        byte[] GetSessionItemForUpdaterSession(string sessionID);

        [OperationContract]
        byte[] GetSessionItemForGuid(Guid socketGuid);
    }
}
