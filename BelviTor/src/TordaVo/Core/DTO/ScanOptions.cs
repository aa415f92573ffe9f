using System.Runtime.Serialization;

namespace TordaVo.Core.DTO
{
    /// <summary>
    /// An option the client may send with ScanFiles; nothing reads one yet.
    /// </summary>
    [DataContract]
    public class ScanOptions
    {
    }
}
