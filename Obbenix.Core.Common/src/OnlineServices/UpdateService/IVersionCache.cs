/*
 * Declares a cache that saves versions asynchronously and looks up or checks artifacts by name.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    public interface IVersionCache
    {
        Task SaveVersion(string version, CancellationToken cancellationToken);
        string GetArtifactPath(string artifactName);
        bool IsExists(string artifactName);
    }
}
