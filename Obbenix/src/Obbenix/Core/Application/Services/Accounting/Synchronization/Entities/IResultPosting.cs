namespace Obbenix.Core.Application.Services.Accounting.Synchronization.Entities
{
    /// <summary>
    /// A posting as it resulted from the synchronization.
    /// </summary>
    public interface IResultPosting
    {
    }
}
