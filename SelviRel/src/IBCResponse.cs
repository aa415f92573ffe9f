using System.Collections.Generic;

namespace SelviRel
{
    /// <summary>
    /// Outcome of a bank command with the files it returned.
    /// </summary>
    public interface IBCResponse : IBCResult
    {
        List<IBCContentFile> ResponseContent { get; }
    }
}
