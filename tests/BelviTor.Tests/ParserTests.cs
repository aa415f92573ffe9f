using System;
using TordaVo.Core.DTO;
using TordaVo.Core.Parsers;
using Xunit;

namespace BelviTor.Tests
{
    public class ParserTests
    {
        [Fact]
        public void QrBillParser_ReadsTheFieldsAndRefusesOtherPayloads()
        {
            var invoice = new QrBillParser(null).Parse(QrBills.Payload.Replace("\n", "\r\n"));
            Assert.Equal(QrBills.Iban, invoice.Iban);
            Assert.Equal(1949.75m, invoice.Amount);
            Assert.Equal("Robert Schneider AG", invoice.Creditor.Name);
            Assert.Equal("Rorschach", invoice.Debtor.Town);
            Assert.Equal("QRR", invoice.ReferenceType);

            Assert.Throws<FormatException>(() => new QrBillParser(null).Parse("https://example.org/invoice/42"));
            Assert.Throws<FormatException>(() => new QrBillParser(null).Parse(QrBills.Payload.Replace("SPC\n0200", "SPC\n0100")));
        }

        [Fact]
        public void QrBillParser_LeavesOutAnAmountThatIsNotGiven()
        {
            var lines = QrBills.Payload.Split('\n');
            lines[18] = "";
            lines[21] = "";
            var invoice = new QrBillParser(null).Parse(string.Join("\n", lines));
            Assert.Null(invoice.Amount);
            Assert.Null(invoice.Debtor);
        }

        [Fact]
        public void PayslipParser_ChecksEveryBlock()
        {
            Assert.Equal(7, PayslipParser.CheckDigit("21000000000313947143000901"));
            Assert.Equal(8, PayslipParser.CheckDigit("01000162"));

            var invoice = new PayslipParser().Parse("0100003949753>210000000003139471430009017+ 010001628>");
            Assert.Equal(InvoiceType.Payslip, invoice.InvoiceType);
            Assert.Equal(3949.75m, invoice.Amount);
            Assert.Equal("CHF", invoice.Currency);
            Assert.Equal("01-162-8", invoice.Account);
            Assert.Equal("210000000003139471430009017", invoice.Reference);

            var noAmount = new PayslipParser().Parse("Zahlteil 042>210000000003139471430009017+ 010001628>");
            Assert.Null(noAmount.Amount);

            Assert.Null(new PayslipParser().Parse("no coding line here"));
            Assert.Throws<FormatException>(() => new PayslipParser().Parse("0100003949753>210000000003139471430009018+ 010001628>"));
            Assert.Throws<FormatException>(() => new PayslipParser().Parse("0100003949754>210000000003139471430009017+ 010001628>"));
        }
    }
}
