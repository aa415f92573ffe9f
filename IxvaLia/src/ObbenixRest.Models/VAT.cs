using System;

namespace ObbenixRest.Models
{
    /// <summary>
    /// A VAT code with its rate in percent, its account and the dates it is valid.
    /// </summary>
    public class VAT
    {
        public int id { get; set; }
        public string code { get; set; }
        public string description { get; set; }
        public decimal rate { get; set; }
        public string accountCode { get; set; }
        public DateTime validFrom { get; set; }
        public DateTime? validTo { get; set; }
    }
}
