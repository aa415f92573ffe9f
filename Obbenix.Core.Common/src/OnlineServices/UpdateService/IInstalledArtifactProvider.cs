using System.Collections.Generic;

namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// Service capable of querying the existing configuration for some meta data, this can be used
    /// to determine what update are needed and to decide what software is already available.
    /// </summary>
    public interface IInstalledArtifactProvider
    {
        /// <summary>
        /// The installed version as a plain string, used when deciding which updates are needed.
        /// </summary>
        string GetInstalledVersion();
        /// <summary>
        /// Artifacts already available locally, used to decide what software needs no download.
        /// </summary>
        IEnumerable<IArtifact> GetInstalledArtifacts();
    }
}
