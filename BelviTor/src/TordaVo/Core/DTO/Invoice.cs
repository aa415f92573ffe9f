namespace TordaVo.Core.DTO
{
    public enum InvoiceType
    {
        /// <summary>Swiss QR-bill: the "SPC" payload of its QR code.</summary>
        QrBill,
        /// <summary>Swiss orange payment slip: its OCR-B coding line.</summary>
        Payslip
    }

    public class Invoice
    {
        public InvoiceType InvoiceType { get; set; }

        /// <summary>The creditor's IBAN or QR-IBAN (QR-bill).</summary>
        public string Iban { get; set; }

        /// <summary>The creditor's participant number, e.g. "01-162-8" (payment slip).</summary>
        public string Account { get; set; }

        public decimal? Amount { get; set; }
        public string Currency { get; set; }

        /// <summary>QRR, SCOR or NON on a QR-bill; ESR on a payment slip.</summary>
        public string ReferenceType { get; set; }
        public string Reference { get; set; }

        public Party Creditor { get; set; }
        public Party Debtor { get; set; }
        public string Message { get; set; }
        public string BillInformation { get; set; }

        public Metadata Metadata { get; set; }
    }

    public class Party
    {
        /// <summary>S: structured (street and house number); K: two free address lines.</summary>
        public string AddressType { get; set; }
        public string Name { get; set; }
        public string Street { get; set; }
        public string HouseNumber { get; set; }
        public string PostalCode { get; set; }
        public string Town { get; set; }
        public string Country { get; set; }
    }

    public class Metadata
    {
        /// <summary>Where the data was read, e.g. "QR code, page 1".</summary>
        public string MetaDataSource { get; set; }
    }
}
