using System;
using System.Collections.Generic;

namespace SelviRel
{
    /// <summary>
    /// A download (document manager types and a date range) or an upload (RequestContent).
    /// </summary>
    public interface IBCRequest
    {
        List<Type> Managers { get; }
        DateTime? DateFrom { get; set; }
        DateTime? DateUntil { get; set; }
        List<IBCContentFile> RequestContent { get; }
    }
}
