using System;

namespace ZENRETIX.Conciliator.Shared
{
    /// <summary>A relay session as the configurator shows it; SessionItem implements it.</summary>
    public interface ISessionItem
    {
        Guid SocketGuid { get; }
        string SessionID { get; }
        string ClientUser { get; }
        string ClientMachine { get; }
        string ClientIP { get; }
        string ClientID { get; }
        string ClientName { get; }
        string ClientThumb { get; }
        string RoleName { get; }
        string TargetID { get; }
        string TargetName { get; }
        string TargetIP { get; }
        string TargetPort { get; }
        DateTime ConnectionStart { get; }
        long SendBytes { get; }
        long ReceiveBytes { get; }
    }
}
