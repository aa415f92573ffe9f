/*
 * Declares a service that posts system information asynchronously and returns customer license
 * information synchronously.
 */
using Obbenix.Online.Client.Services.CustomerLicense.DTO;
using System.Threading;
using System.Threading.Tasks;

namespace Obbenix.Core.Common.OnlineServices.SystemInfo
{
    public interface ISystemInfoService
    {
        Task PostSystemInfo(CancellationToken token);
        CustomerLicenseInfo GetSystemInfo();
    }
}
