using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OBBENIX_ISO20022;
using ObbenixBCL.EBICS;
using Xunit;

namespace SelviRel.Tests
{
    public class EbicsServerManagerTests
    {
        private const string Camt053 = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04";
        private const string Camt054 = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.04";
        private const string Pain002 = "urn:iso:std:iso:20022:tech:xsd:pain.002.001.03";
        private const string Pain001 = "http://www.six-interbank-clearing.com/de/pain.001.001.03.ch.02.xsd";
        private const string Pain008 = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.08";

        private static BCRequest Download(DateTime? from, DateTime? until, params Type[] managers)
        {
            var request = new BCRequest { DateFrom = from, DateUntil = until };
            request.Managers.AddRange(managers);
            return request;
        }

        private static BCRequest Upload(params string[] files)
        {
            var request = new BCRequest();
            request.RequestContent.AddRange(files.Select(f => new BCContentFile { Content = f }));
            return request;
        }

        [Fact]
        public async Task DownloadsAndUnzipsTheReportsOfTheDateRange()
        {
            using (var bank = new Bank())
            {
                bank.Put("camt.053", "a.xml", Bank.Doc(Camt053, "S-IN"), new DateTime(2026, 3, 10));
                bank.Put("camt.053", "b.xml", Bank.Doc(Camt053, "S-OUT"), new DateTime(2026, 4, 1));
                bank.Put("camt.054", "c.xml", Bank.Doc(Camt054, "N-IN"), new DateTime(2026, 3, 31));
                bank.Put("pain.002", "d.xml", Bank.Doc(Pain002, "R-IN"), new DateTime(2026, 3, 1));
                var request = Download(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31),
                    typeof(camt_053_001Manager), typeof(camt_054_001Manager), typeof(pain_002_001Manager));
                request.RequestContent.Add(new BCContentFile { ID = "REQ-1" });

                var response = await bank.Connect(bank.Settings()).GetFilesRequestAsync(request);

                Assert.True(response.CommandOK);
                Assert.Equal(new[] { "N-IN", "R-IN", "S-IN" }, response.ResponseContent.Select(f => XmlDocumentManager.CreateXmlDocumentManager(f.Content)
                    .Document.Descendants().First(e => e.Name.LocalName == "MsgId").Value).OrderBy(s => s));
                Assert.All(response.ResponseContent, f => Assert.Equal("REQ-1", f.ID));
            }
        }

        [Fact]
        public async Task BeforeEbics25APlainXmlAnswerIsOneFile()
        {
            using (var bank = new Bank())
            {
                bank.Put("camt.053", "a.xml", Bank.Doc(Camt053, "S-1"), new DateTime(2026, 3, 10));

                var response = await bank.Connect(bank.Settings(EBICSVersions.Version_24))
                    .GetFilesRequestAsync(Download(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), typeof(camt_053_001Manager)));

                Assert.True(response.CommandOK);
                Assert.Equal(Bank.Doc(Camt053, "S-1"), response.ResponseContent.Single().Content);
            }
        }

        [Fact]
        public async Task ADownloadTheBankRefusesGivesNoFiles()
        {
            using (var bank = new Bank())
            {
                var manager = bank.Connect(bank.Settings());

                var response = await manager.GetFilesRequestAsync(Download(new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), typeof(camt_053_001Manager)));

                Assert.False(response.CommandOK);
                Assert.Empty(response.ResponseContent);
                await Assert.ThrowsAsync<ArgumentException>(() => manager.GetFilesRequestAsync(Download(null, null, typeof(pain_001_001Manager))));
            }
        }

        [Fact]
        public async Task PerBankOrderTypeFdlDownloadsByFileFormatAndNeedsBothDates()
        {
            using (var bank = new Bank())
            {
                bank.Put("camt.053", "a.xml", Bank.Doc(Camt053, "S-1"), new DateTime(2026, 3, 10));
                var settings = bank.Settings();
                settings.camt53OrderType = "FDL";
                var manager = bank.Connect(settings);

                var response = await manager.GetFilesRequestAsync(Download(new DateTime(2026, 3, 10), new DateTime(2026, 3, 10), typeof(camt_053_001Manager)));

                Assert.True(response.CommandOK);
                Assert.Single(response.ResponseContent);
                await Assert.ThrowsAsync<ArgumentNullException>(() => manager.GetFilesRequestAsync(Download(new DateTime(2026, 3, 10), null, typeof(camt_053_001Manager))));
            }
        }

        [Fact]
        public async Task UploadsPaymentFilesByTheirDocumentType()
        {
            using (var bank = new Bank())
            {
                var response = await bank.Connect(bank.Settings()).SendFilesRequestAsync(Upload(Bank.Doc(Pain001, "P1"), Bank.Doc(Pain008, "D1")));

                Assert.True(response.CommandOK);
                Assert.Contains("P1", File.ReadAllText(Directory.GetFiles(Path.Combine(bank.Folder, "pain.001")).Single()));
                Assert.Contains("D1", File.ReadAllText(Directory.GetFiles(Path.Combine(bank.Folder, "pain.008")).Single()));
            }
        }

        [Fact]
        public async Task ADirectDebitIsUploadedWithTheDirectDebitService()
        {
            using (var bank = new Bank())
            {
                var response = await bank.Connect(bank.Settings()).SendFilesRequestAsync(Upload(Bank.Doc(Pain008, "D1")));

                Assert.True(response.CommandOK);
                Assert.Contains("D1", File.ReadAllText(Directory.GetFiles(Path.Combine(bank.Folder, "pain.008")).Single()));
            }
        }

        [Fact]
        public async Task UploadStopsAtTheFirstFileTheBankRefuses()
        {
            using (var bank = new Bank())
            {
                // With CHV3_9 the order announces pain.001 version 09, which the 03 document is not.
                var publicSettings = new PublicSettings { Pain001Settings = new SpecificationSettings(SpecificationVersion.CHV3_9) };

                var response = await bank.Connect(bank.Settings(), publicSettings).SendFilesRequestAsync(Upload(Bank.Doc(Pain001, "P1"), Bank.Doc(Pain008, "D1")));

                Assert.False(response.CommandOK);
                Assert.False(Directory.Exists(Path.Combine(bank.Folder, "pain.008")));
            }
        }

        [Fact]
        public async Task AFileOfAnUnknownDocumentTypeIsNotUploaded()
        {
            using (var bank = new Bank())
            {
                var manager = bank.Connect(bank.Settings());

                var error = await Assert.ThrowsAsync<ArgumentException>(() => manager.SendFilesRequestAsync(Upload(Bank.Doc("urn:example:invoice", "X"))));
                await Assert.ThrowsAsync<ArgumentException>(() => manager.SendFilesRequestAsync(Upload(Bank.Doc(Camt053, "S"))));

                Assert.Equal("Unsupported file format", error.Message);
                Assert.Equal(new[] { "subscribers" }, Directory.GetDirectories(bank.Folder).Select(Path.GetFileName));
            }
        }

        [Fact]
        public async Task KeyOrdersInitialiseTheSubscriberAndFetchTheBankKeys()
        {
            using (var bank = new Bank())
            {
                var settings = bank.Settings();
                var manager = bank.Connect(settings);

                Assert.Contains((await manager.GetHEVAsync()).VersionNumber, v => v.ProtocolVersion == "H004");
                var early = await Assert.ThrowsAsync<Exception>(() => manager.SendHPBAsync());
                Assert.Contains("091002", early.Message);
                Assert.True(await manager.SendINIAsync());
                Assert.True(await manager.SendHIAAsync());
                Assert.True(await manager.SendHPBAsync());

                Assert.Contains("<Modulus>", settings.BankAuthenticationKey);
                Assert.Contains("<Modulus>", settings.BankEncryptionKey);
            }
        }
    }
}
