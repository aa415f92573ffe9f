namespace Obbenix.Core.Application.Services.Accounting.Synchronization.Entities
{
    /// <summary>
    /// The posting of the target that the analyzer compares the source posting with.
    /// </summary>
    public interface ITargetPosting
    {
    }
}
