namespace Obbenix.Core.Application.Services.Accounting.Synchronization.Entities
{
    /// <summary>
    /// A posting of the source that the analyzer compares.
    /// </summary>
    public interface ISourcePosting
    {
    }
}
