using System.Threading;
using System.Threading.Tasks;

namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    ///  Any service capable of searching for updates must implement this interface.
    /// </summary>
    public interface IUpdateProvider
    {
        /// <summary>
        /// Searches for updates and returns the outcome as a CheckForUpdateResult.
        /// </summary>
        Task<CheckForUpdateResult> GetUpdates(CancellationToken cancellationToken);
    }
}
