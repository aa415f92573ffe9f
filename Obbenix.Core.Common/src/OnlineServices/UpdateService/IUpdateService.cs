using System.Threading;
using System.Threading.Tasks;

namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// Interface for the overall update service.
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Brings the installation up to the given version; the token can abandon it.
        /// </summary>
        Task Update(string version, CancellationToken cancellationToken);
    }
}
