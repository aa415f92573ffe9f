using System;
using System.Collections.Generic;

namespace ObbenixRest.Models
{
    /// <summary>
    /// An accounting transaction; id is Guid.Empty and docNumber 0 until it is saved.
    /// </summary>
    public class Transaction
    {
        public Guid id { get; set; }
        public int docNumber { get; set; }
        public int transactionTypeFID { get; set; }
        public DateTime date { get; set; }
        public string text { get; set; }
        public List<Posting> postings { get; set; } = new List<Posting>();
        public Guid? documentFID { get; set; }
    }
}
