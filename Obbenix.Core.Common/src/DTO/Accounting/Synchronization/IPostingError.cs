namespace Obbenix.Core.Common.DTO.Accounting.Synchronization
{
    /// <summary>
    /// A problem that a posting analyzer found.
    /// </summary>
    public interface IPostingError
    {
    }
}
