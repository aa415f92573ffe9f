// Stand-in for the Conciliator DMZ broker (service Conciliator.DMZBroker), a server outside this repository.
// The wire view of /WCFForwarderBroker as the broker needs it: the host's calls (IWCFForwarderBroker with the
// End calls it inherits) and the host's callback object (IWCFForwarder) seen with one-way operations only.
// Under Mono a two-way callback's reply reaches the broker's dispatcher, not the waiting call, and breaks
// the session; so the broker sends one-way and takes the host's replies (StartSocketResponse, ...) in Reply.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.DMZBroker
{
    [ServiceContract(Name = "IWCFForwarderBroker", Namespace = "http://tempuri.org/", SessionMode = SessionMode.Required, CallbackContract = typeof(IHostCallback))]
    public interface IHostBroker
    {
        bool IsAlive { [OperationContract] get; }

        [OperationContract]
        void StartSession(string client);

        [OperationContract]
        bool LogonDMZHost(string hostID, string hostIP, string hostMachine, string hostUser);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IWCFForwarderCallback/EndConnect")]
        void EndConnect(Guid socketGuid);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IWCFForwarderCallback/EndReceive")]
        void EndReceive(Guid socketGuid, int read, byte[] bout);

        [OperationContract(IsOneWay = true, Action = "http://tempuri.org/IWCFForwarderCallback/EndSend")]
        void EndSend(Guid socketGuid, int send);

        /// <summary>Every other message of a host: the replies to the calls sent to it.</summary>
        [OperationContract(IsOneWay = true, Action = "*")]
        void Reply(Message message);
    }

    [ServiceContract(Name = "IWCFForwarder", Namespace = "http://tempuri.org/")]
    public interface IHostCallback
    {
        [OperationContract(IsOneWay = true)]
        void CheckAuthDMZClientForHost(string clientID, string clientIP, string clientMachine, string clientUser, string hostID);

        [OperationContract(IsOneWay = true)]
        void LogonDMZClient(string clientID, string clientIP, string clientMachine, string clientUser, string hostID, string targetIP, string targetPort);

        [OperationContract(IsOneWay = true)]
        void StartSocket(string ip, int port);

        [OperationContract(IsOneWay = true)]
        void BeginConnect(Guid socketGuid, string remoteEndPoint, string remoteHost, string user);

        [OperationContract(IsOneWay = true)]
        void BeginReceive(Guid socketGuid, byte[] buffer, int size);

        [OperationContract(IsOneWay = true)]
        void BeginSend(Guid socketGuid, byte[] buffer, int size);

        [OperationContract(IsOneWay = true)]
        void Close(Guid socketGuid);

        [OperationContract(IsOneWay = true)]
        void Shutdown(Guid socketGuid);

        [OperationContract(IsOneWay = true)]
        void GetConfig(ConfigType configType);

        [OperationContract(IsOneWay = true)]
        void SaveConfig(string configXML, ConfigType configType);

        [OperationContract(IsOneWay = true)]
        void RestartHost();
    }
}
