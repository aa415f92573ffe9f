using System;

namespace ObbenixRest.Models
{
    /// <summary>
    /// A stored document; transactionFID is null while no transaction links it.
    /// </summary>
    public class Document
    {
        public Guid id { get; set; }
        public string fileName { get; set; }
        public long size { get; set; }
        public Guid? transactionFID { get; set; }
    }
}
