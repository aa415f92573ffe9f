using System;
using System.Globalization;
using TordaVo.Core.DTO;

namespace TordaVo.Core.Parsers
{
    /// <summary>
    /// Reads the payload of a Swiss QR-bill's QR code: "SPC", version 02xx, one field a line.
    /// </summary>
    public class QrBillParser
    {
        private readonly IFormatProvider _formatProvider;

        /// <param name="formatProvider">Parses the amount; null takes the invariant culture that the QR-bill prescribes.</param>
        public QrBillParser(IFormatProvider formatProvider)
        {
            _formatProvider = formatProvider ?? CultureInfo.InvariantCulture;
        }

        public Invoice Parse(string payload)
        {
            var lines = (payload ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (lines[0].Trim() != "SPC" || lines.Length < 31)
            {
                throw new FormatException("Not a QR-bill: the QR code does not hold an SPC payload");
            }
            if (!lines[1].StartsWith("02"))
            {
                throw new FormatException("Unsupported QR-bill version " + lines[1]);
            }

            // Field n of the payload, 1-based as in the QR-bill's field list.
            Func<int, string> field = n => n <= lines.Length && !string.IsNullOrWhiteSpace(lines[n - 1]) ? lines[n - 1].Trim() : null;
            var amount = field(19);
            return new Invoice
            {
                InvoiceType = InvoiceType.QrBill,
                Iban = field(4),
                Creditor = ParseParty(field, 5),
                Amount = amount == null ? (decimal?)null : decimal.Parse(amount, NumberStyles.AllowDecimalPoint, _formatProvider),
                Currency = field(20),
                Debtor = ParseParty(field, 21),
                ReferenceType = field(28),
                Reference = field(29),
                Message = field(30),
                BillInformation = field(32),
                Metadata = new Metadata { MetaDataSource = "QR code" }
            };
        }

        // Seven fields from the first: address type, name, street or line 1, house number or line 2,
        // postal code, town, country.
        private static Party ParseParty(Func<int, string> field, int first)
        {
            if (field(first + 1) == null)
            {
                return null;
            }
            return new Party
            {
                AddressType = field(first),
                Name = field(first + 1),
                Street = field(first + 2),
                HouseNumber = field(first + 3),
                PostalCode = field(first + 4),
                Town = field(first + 5),
                Country = field(first + 6)
            };
        }
    }
}
