namespace Obbenix.Online.Client.Services.CustomerLicense.DTO
{
    /// <summary>
    /// The customer's licence data that ISystemInfoService.GetSystemInfo returns.
    /// </summary>
    public class CustomerLicenseInfo
    {
    }
}
