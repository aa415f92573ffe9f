namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// Any service capable of installing an artifact must implement this interface.
    /// </summary>
    public interface IArtifactInstaller
    {
        /// <summary>
        /// The actuall real installation
        /// </summary>
        /// <param name="artifact">Filled with all available meta data</param>
        /// <param name="localPath">The directory where the artifact is available for install.</param>
        void Install(IArtifact artifact, string localPath);
    }
}
