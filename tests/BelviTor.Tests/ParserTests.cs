using System;
using TordaVo.Core.Parsers;
using Xunit;

namespace BelviTor.Tests
{
    /// <summary>
    /// The branches the scans through the host do not reach: refusals, fields left out, wrong check digits.
    /// </summary>
    public class ParserTests
    {
        [Fact]
        public void QrBillParser_RefusesOtherPayloads_AndLeavesOutWhatIsNotGiven()
        {
            Assert.Throws<FormatException>(() => new QrBillParser(null).Parse("https://example.org/invoice/42"));
            Assert.Throws<FormatException>(() => new QrBillParser(null).Parse(QrBills.Payload.Replace("SPC\n0200", "SPC\n0100")));

            var lines = QrBills.Payload.Split('\n');
            lines[18] = "";
            lines[21] = "";
            var invoice = new QrBillParser(null).Parse(string.Join("\r\n", lines));
            Assert.Null(invoice.Amount);
            Assert.Null(invoice.Debtor);
            Assert.Equal("Robert Schneider AG", invoice.Creditor.Name);
        }

        [Fact]
        public void PayslipParser_TakesASlipWithoutAmount_AndRefusesAWrongCheckDigit()
        {
            Assert.Null(new PayslipParser().Parse("Zahlteil 042>210000000003139471430009017+ 010001628>").Amount);
            Assert.Null(new PayslipParser().Parse("no coding line here"));
            Assert.Throws<FormatException>(() => new PayslipParser().Parse("0100003949753>210000000003139471430009018+ 010001628>"));
        }
    }
}
