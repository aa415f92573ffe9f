namespace Obbenix.Core.Common.DTO.Accounting.Syncronization
{
    /// <summary>
    /// A problem that a posting analyzer found.
    /// </summary>
    public interface IPostingError
    {
    }
}
