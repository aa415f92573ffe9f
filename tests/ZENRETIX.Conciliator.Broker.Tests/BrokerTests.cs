using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using ZENRETIX.Conciliator.DMZBroker;

namespace ZENRETIX.Conciliator.Broker.Tests
{
    /// <summary>A DMZ broker on 127.0.0.1:44510-44512, its files under broker-tests/, and the DMZ certificate in LocalMachine\My.</summary>
    public class BrokerFixture : IDisposable
    {
        // a self-signed public certificate (CN=Conciliator DMZ test), thumbprint AA746F32...D6DE as in App.config
        private const string cDMZ_CERT = "MIIBkjCCATmgAwIBAgIUcFvdlaLGAk27GMPnlsyHPr5Xfv4wCgYIKoZIzj0EAwIwHzEdMBsGA1UEAwwUQ29uY2lsaWF0b3IgRE1aIHRlc3QwHhcNMjYxMjEzMTkzODU0WhcNMzYxMjEwMTkzODU0WjAfMR0wGwYDVQQDDBRDb25jaWxpYXRvciBETVogdGVzdDBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABFqSENKg79qJFxiXc25BLNds0YeOFTA1aCYdGhNrXsQZObLXbgZ47N8gNc4HsuCUTk+FJihDpln8vds7us2kZSqjUzBRMB0GA1UdDgQWBBT+o437MlitcnrPAo/iKftZfeLD+zAfBgNVHSMEGDAWgBT+o437MlitcnrPAo/iKftZfeLD+zAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0cAMEQCIFX/Z4Zq5k+uRX7JTcUzB348U/HYJQAdUPB8Dkw1TdiCAiBIa22L8cuyWp2sA7wVOWDVJX/N78iIRvSVLF9FxTiTKw==";

        public readonly string Root = Path.GetFullPath("broker-tests");
        public readonly DMZBroker.DMZBroker Broker;

        public BrokerFixture()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(Convert.FromBase64String(cDMZ_CERT)));
            store.Close();

            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            Broker = new DMZBroker.DMZBroker(Path.Combine(Root, "DMZAuth.xml"), Path.Combine(Root, "updates"));
            Broker.Start("127.0.0.1:44510", "127.0.0.1:44511", "127.0.0.1:44512");
        }

        public void Dispose()
        {
            Broker.Stop();
        }
    }

    public class BrokerTests : IClassFixture<BrokerFixture>
    {
        private readonly BrokerFixture mFixture;

        public BrokerTests(BrokerFixture fixture)
        {
            mFixture = fixture;
        }

        private static void WriteFile(string path, string text, DateTime lastWrite)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTime(path, lastWrite);
        }

        [Fact]
        public void UpdaterReplacesAnOlderFileWithTheBrokersNewerOneAndLeavesAnEqualOneAlone()
        {
            DateTime day1 = new DateTime(2024, 1, 1, 10, 0, 0), day2 = day1.AddDays(1);
            string served = Path.Combine(mFixture.Root, "updates", "ConciliatorClient");
            string local = Path.GetFullPath("broker-tests/client");
            WriteFile(Path.Combine(served, "older.txt"), "served", day2);
            WriteFile(Path.Combine(local, "older.txt"), "local", day1);
            WriteFile(Path.Combine(served, "equal.txt"), "served", day1);
            WriteFile(Path.Combine(local, "equal.txt"), "local", day1);

            new ZENRETIX.Conciliator.UpdaterService.UpdateLogic().StartUpdateCheck();

            Assert.Equal("served", File.ReadAllText(Path.Combine(local, "older.txt")));
            Assert.Equal("local", File.ReadAllText(Path.Combine(local, "equal.txt")));
        }

        [Fact]
        public void DMZAuthorisationSavedThroughTheForwarderIsReadBack()
        {
            ZENRETIX.Conciliator.Configurator.WCFClient configurator = new ZENRETIX.Conciliator.Configurator.WCFClient();
            configurator.StartHost();
            Assert.True(configurator.WCFForwarder.LogonDMZConfiguratorForDMZ("tester", "127.0.0.1", "machine", "user"));

            string auth = "<Authorisation><Client type=\"Updater\" id=\"tester\" name=\"Tester\" /></Authorisation>";
            configurator.WCFForwarder.SaveDMZAuth(auth);

            Assert.Equal(auth, configurator.WCFForwarder.GetDMZAuth());
            Assert.Equal(auth, new DMZBroker.DMZBroker(Path.Combine(mFixture.Root, "DMZAuth.xml"), "").GetDMZAuth());
            configurator.StopHost();
        }
    }
}
