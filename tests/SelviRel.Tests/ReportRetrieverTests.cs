using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Obbenix.Core.Application.Services.CamtReports.Reports;
using OBBENIX_ISO20022;
using ObbenixBCL;
using Xunit;

namespace SelviRel.Tests
{
    public class ReportRetrieverTests
    {
        private class TestLog : ILogger<ReportRetriever>
        {
            public readonly List<Exception> Exceptions = new List<Exception>();

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (exception != null)
                    Exceptions.Add(exception);
            }
        }

        [Fact]
        public async Task GetsTheCamtReportsOfTheDateRangeFromSerializedSettings()
        {
            using (var bank = new Bank())
            {
                bank.Put("camt.053", "a.xml", Bank.Doc("urn:iso:std:iso:20022:tech:xsd:camt.053.001.04", "S-1")
                    + Bank.Doc("urn:iso:std:iso:20022:tech:xsd:camt.053.001.04", "S-2"), new DateTime(2026, 5, 4));
                bank.Put("camt.054", "b.xml", Bank.Doc("urn:iso:std:iso:20022:tech:xsd:camt.054.001.04", "N-1"), new DateTime(2026, 5, 5));
                bank.Put("camt.054", "c.xml", Bank.Doc("urn:example:other", "O-1"), new DateTime(2026, 5, 5));
                var log = new TestLog();

                var reports = (await new ReportRetriever(log).GetReports(new CustomSerializer().Serialize(bank.Settings()),
                    new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), CancellationToken.None)).ToList();

                Assert.Equal(new[] { "camt_053_001Manager", "camt_053_001Manager", "camt_054_001Manager" }, reports.Select(r => r.GetType().Name));
                Assert.Empty(log.Exceptions);
            }
        }

        [Fact]
        public async Task AFailureIsLoggedWithItsExceptionAndReachesTheCaller()
        {
            var log = new TestLog();

            var error = await Assert.ThrowsAsync<NullReferenceException>(() => new ReportRetriever(log).GetReports(new CustomSerializer().Serialize(new SFTPServerSettings()),
                new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), CancellationToken.None));

            Assert.Same(error, log.Exceptions.Single());
        }
    }
}
