using System.Runtime.Serialization;

namespace TordaVo.Core.DTO
{
    /// <summary>
    /// A named option the client may send with ScanFiles.
    /// </summary>
    [DataContract]
    public class ScanOptions
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
