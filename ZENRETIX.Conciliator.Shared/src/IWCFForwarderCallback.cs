using System;
using System.ServiceModel;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>
    /// What a host calls back on a client's (or configurator's) session. All are one-way: under Mono's duplex
    /// net.tcp the reply of a two-way callback reaches the host's dispatcher instead of the waiting call and
    /// breaks the session. So the config a client returns travels as a call of its own:
    /// the host sends RequestClientConfig(requestID, ...), the client answers with
    /// IWCFForwarder.ReturnClientConfig(requestID, GetClientConfig(configType, client)), and the host's
    /// IWCFForwarder.GetClientConfig waits for that answer.
    /// </summary>
    [ServiceContract]
    public interface IWCFForwarderCallback
    {
        [OperationContract(IsOneWay = true)]
        void EndConnect(Guid socketGuid);

        [OperationContract(IsOneWay = true)]
        void EndReceive(Guid socketGuid, int read, byte[] bout);

        [OperationContract(IsOneWay = true)]
        void EndSend(Guid socketGuid, int send);

        /// <summary>The client's config document, encrypted; called by the client's RequestClientConfig, not on the wire.</summary>
        string GetClientConfig(ConfigType configType, string client);

        [OperationContract(IsOneWay = true)]
        void RequestClientConfig(Guid requestID, ConfigType configType, string client);

        // Name: IWCFForwarder has two-way operations of the same names; under Mono the host's callback proxy takes
        // their description, waits for a reply that never comes and loses the session.
        [OperationContract(IsOneWay = true, Name = "SaveClientConfigCallback")]
        void SaveClientConfig(string configXML, ConfigType configType, string client);

        [OperationContract(IsOneWay = true, Name = "RestartClientCallback")]
        void RestartClient(string client);
    }
}
