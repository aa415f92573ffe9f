using System;

namespace ObbenixRest.Models
{
    /// <summary>
    /// One line of a transaction; amount is in the home currency, fcAmount in the foreign one.
    /// </summary>
    public class Posting
    {
        public DateTime date { get; set; }
        public string accountCode { get; set; }
        public decimal amount { get; set; }
        public decimal fcAmount { get; set; }
        public decimal exchangeRate { get; set; }
        public string vatCode { get; set; }
        public bool isInclusive { get; set; }
        public decimal vatAmount { get; set; }
        public decimal vatFcAmount { get; set; }
    }
}
