/*
 * A plain settable data holder with no logic: a reference-number switch, index and length pairs
 * for invoice and party numbers, free-number and trim flags, and day, discount and write-off
 * tolerances.
 */
namespace Obbenix.Core.Domain.Shared.ValueObjects
{
    using System;
    public class ReferenceNumberSettings
    {
        public Boolean UseReferenceNumber { get; set; }
        public int InvoiceNumIndex { get; set;}
        public int InvoiceNumLength { get; set; }
        public int PartyNumIndex { get; set; }
        public int PartyNumLength { get; set; }
        public bool UsePartyFreeNumber { get; set; }
        public bool UseInvoiceFreeNumber { get; set; }
        public bool TrimInvoiceFreeNumber { get; set; }
        public bool TrimPartyFreeNumber { get; set; }

        //Calculation tolerance for special case
        public int ToleranceDays { get; set; }
        public decimal ToleranceDiscount { get; set; }
        public decimal ToleranceWriteOff { get; set; }
    }
}
