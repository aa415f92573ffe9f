using System.ServiceModel;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>
    /// The DMZ broker's side for hosts: a host logs on and hands its IWCFForwarder as the callback object,
    /// so the broker relays its clients' calls to it. The host answers them with the End calls it inherits
    /// (on Mono a host can't reach the broker through its callback context).
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IWCFForwarder))]
    public interface IWCFForwarderBroker : IWCFForwarderCallback
    {
        bool IsAlive { [OperationContract] get; }

        [OperationContract]
        void StartSession(string client);

        [OperationContract]
        bool LogonDMZHost(string hostID, string hostIP, string hostMachine, string hostUser);
    }
}
