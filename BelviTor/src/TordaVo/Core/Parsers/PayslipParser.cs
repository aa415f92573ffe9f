using System;
using System.Globalization;
using System.Text.RegularExpressions;
using TordaVo.Core.DTO;

namespace TordaVo.Core.Parsers
{
    /// <summary>
    /// Reads the coding line of a Swiss orange payment slip (ESR/BVR):
    /// "[type 2][amount 10][check]>[reference 27 or 16 digits]+ [account 9 digits]>"; the amount is
    /// left out on slips without one. Every block ends in a modulo 10 recursive check digit.
    /// </summary>
    public class PayslipParser
    {
        private static readonly int[] CarryTable = { 0, 9, 4, 6, 8, 2, 7, 1, 3, 5 };
        private static readonly Regex CodingLine = new Regex(@"(\d{2})(\d{10})?(\d)>(\d{27}|\d{16})\+(\d{9})>");

        private static int CheckDigit(string digits)
        {
            int carry = 0;
            foreach (var c in digits)
            {
                carry = CarryTable[(carry + c - '0') % 10];
            }
            return (10 - carry) % 10;
        }

        /// <summary>
        /// Returns null when the text holds no coding line; throws FormatException on a wrong check digit.
        /// </summary>
        public Invoice Parse(string text)
        {
            var match = CodingLine.Match(Regex.Replace(text ?? string.Empty, @"\s", ""));
            if (!match.Success)
            {
                return null;
            }

            var type = match.Groups[1].Value;
            var amount = match.Groups[2].Value;
            Check(type + amount + match.Groups[3].Value, "amount");
            var reference = match.Groups[4].Value;
            Check(reference, "reference");
            var account = match.Groups[5].Value;
            Check(account, "account");

            return new Invoice
            {
                InvoiceType = InvoiceType.Payslip,
                Account = account.Substring(0, 2) + "-" + int.Parse(account.Substring(2, 6), CultureInfo.InvariantCulture) + "-" + account[8],
                Amount = amount.Length == 0 ? (decimal?)null : decimal.Parse(amount, CultureInfo.InvariantCulture) / 100,
                // Types 2x and 3x are the slips in euros.
                Currency = type[0] == '2' || type[0] == '3' ? "EUR" : "CHF",
                ReferenceType = "ESR",
                Reference = reference,
                Metadata = new Metadata { MetaDataSource = "coding line" }
            };
        }

        private static void Check(string block, string name)
        {
            if (CheckDigit(block.Substring(0, block.Length - 1)) != block[block.Length - 1] - '0')
            {
                throw new FormatException("Wrong check digit in the payment slip's " + name + ": " + block);
            }
        }
    }
}
