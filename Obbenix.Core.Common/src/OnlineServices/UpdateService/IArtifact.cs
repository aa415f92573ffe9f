namespace Obbenix.Core.Common.OnlineServices.UpdateService
{
    /// <summary>
    /// Interface for all artifacts to be downloaded from update service feed 
    /// </summary>
    public interface IArtifact
    {
        string Version { get; set; }
        string Name { get; }

        /// <summary>
        /// The path is where the artifact was made available locally.
        /// </summary>
        void Install(string path);
    }
}
