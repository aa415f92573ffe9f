using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// A generic interface for all artifacts download services.
    /// </summary>
    public interface IArtifactDownloader
    {
        /// <summary>
        /// Checks the feed before a download, so callers can skip artifacts it does not offer.
        /// </summary>
        Task<bool> Exists(IArtifact artifact, CancellationToken cancellationToken);
        /// <summary>
        /// The caller receives the stream and should dispose it after copying.
        /// </summary>
        Task<Stream> GetDownloadStream(IArtifact artifact, CancellationToken cancellationToken);
    }
}
