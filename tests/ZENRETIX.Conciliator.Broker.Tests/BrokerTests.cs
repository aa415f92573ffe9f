using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using ZENRETIX.Conciliator.ClientService;
using ZENRETIX.Conciliator.Shared;

namespace ZENRETIX.Conciliator.Broker.Tests
{
    /// <summary>A DMZ broker on 127.0.0.1:44510-44512, its files under broker-tests/, and the DMZ certificate in LocalMachine\My.</summary>
    public class BrokerFixture : IDisposable
    {
        // a self-signed public certificate (CN=Conciliator DMZ test), thumbprint AA746F32...D6DE as in App.config
        private const string cDMZ_CERT = "MIIBkjCCATmgAwIBAgIUcFvdlaLGAk27GMPnlsyHPr5Xfv4wCgYIKoZIzj0EAwIwHzEdMBsGA1UEAwwUQ29uY2lsaWF0b3IgRE1aIHRlc3QwHhcNMjYxMjEzMTkzODU0WhcNMzYxMjEwMTkzODU0WjAfMR0wGwYDVQQDDBRDb25jaWxpYXRvciBETVogdGVzdDBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABFqSENKg79qJFxiXc25BLNds0YeOFTA1aCYdGhNrXsQZObLXbgZ47N8gNc4HsuCUTk+FJihDpln8vds7us2kZSqjUzBRMB0GA1UdDgQWBBT+o437MlitcnrPAo/iKftZfeLD+zAfBgNVHSMEGDAWgBT+o437MlitcnrPAo/iKftZfeLD+zAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0cAMEQCIFX/Z4Zq5k+uRX7JTcUzB348U/HYJQAdUPB8Dkw1TdiCAiBIa22L8cuyWp2sA7wVOWDVJX/N78iIRvSVLF9FxTiTKw==";

        public readonly string Root = Path.GetFullPath("broker-tests");
        public readonly DMZBroker.DMZBroker Broker;
        private readonly X509Certificate2 mCert = new X509Certificate2(Convert.FromBase64String(cDMZ_CERT));

        public BrokerFixture()
        {
            Store(store => store.Add(mCert));

            if (Directory.Exists(Root))
                Directory.Delete(Root, true);
            Directory.CreateDirectory(Root);
            Broker = new DMZBroker.DMZBroker(Path.Combine(Root, "DMZAuth.xml"), Path.Combine(Root, "updates"));
            Broker.Start("127.0.0.1:44510", "127.0.0.1:44511", "127.0.0.1:44512");
        }

        public void Dispose()
        {
            Broker.Stop();
            Store(store => store.Remove(mCert));
        }

        private static void Store(Action<X509Store> change)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            change(store);
            store.Close();
        }
    }

    /// <summary>Starts the host service's WCFHost in the AppDomain of host.config.</summary>
    public class HostRunner : MarshalByRefObject
    {
        public void Start()
        {
            new ZENRETIX.Conciliator.HostService.WCFHost().StartHosts();
        }
    }

    /// <summary>
    /// Runs the tests by name, so the relay runs last: after it, Mono's listener was seen to leave the next new
    /// connection to /WCFForwarder waiting for its handshake now and then.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }

    [TestCaseOrderer("ZENRETIX.Conciliator.Broker.Tests.ByNameOrderer", "ZENRETIX.Conciliator.Broker.Tests")]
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

        [Fact(Timeout = 120000)]
        public async Task UpdaterReplacesAnOlderFileWithTheBrokersNewerOneAndLeavesAnEqualOneAlone()
        {
            await Task.Run(() =>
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
            });
        }

        [Fact(Timeout = 120000)]
        public async Task UpdaterLogsASessionStartThatFails()
        {
            await Task.Run(() =>
            {
                IWCFUpdater proxy = new System.ServiceModel.ChannelFactory<IWCFUpdater>(SharedInfos.CreateBinding(), "net.tcp://127.0.0.1:44512/WCFHostUpdater").CreateChannel();
                ((System.ServiceModel.ICommunicationObject)proxy).Close();
                StringWriter log = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(log);
                try
                {
                    new ZENRETIX.Conciliator.UpdaterService.BroadcastObject(proxy, "lab;tester").StartSession();
                }
                finally
                {
                    Console.SetOut(console);
                }
                Assert.Contains("Method: StartSession", log.ToString());
            });
        }

        [Fact(Timeout = 120000)]
        public async Task DMZAuthorisationSavedThroughTheForwarderIsReadBack()
        {
            await Task.Run(() =>
            {
                ZENRETIX.Conciliator.Configurator.WCFClient configurator = new ZENRETIX.Conciliator.Configurator.WCFClient();
                configurator.StartHost();
                Assert.True(configurator.WCFForwarder.LogonDMZConfiguratorForDMZ("tester", "127.0.0.1", "machine", "user"));

                string auth = "<Authorisation><Client type=\"Updater\" id=\"tester\" name=\"Tester\" /></Authorisation>";
                configurator.WCFForwarder.SaveDMZAuth(auth);

                Assert.Equal(auth, configurator.WCFForwarder.GetDMZAuth());
                configurator.StopHost();
            });
        }

        [Fact(Timeout = 120000)]
        public async Task WithTheHostLoggedOnToTheBrokerAConnectionIsRelayedThroughClientBrokerAndHost()
        {
            await Task.Run(() =>
            {
                TcpListener server = new TcpListener(IPAddress.Loopback, 44513);
                server.Start();
                new Thread(() =>
                {
                    try
                    {
                        using (TcpClient connection = server.AcceptTcpClient())
                        {
                            NetworkStream stream = connection.GetStream();
                            byte[] buffer = new byte[256];
                            int read;
                            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                stream.Write(buffer, 0, read);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();

                string bin = AppDomain.CurrentDomain.BaseDirectory;
                AppDomain hostDomain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(bin, "host.config") });
                ((HostRunner)hostDomain.CreateInstanceAndUnwrap(typeof(HostRunner).Assembly.FullName, typeof(HostRunner).FullName)).Start();
                for (int wait = 0; wait < 100 && mFixture.Broker.GetConnectedHosts().Count == 0; wait++)
                    Thread.Sleep(200);
                Assert.Contains(mFixture.Broker.GetConnectedHosts().Keys.Cast<string>(), key => key.StartsWith("host1;"));

                // as the client service starts a target in thread mode
                TargetEntry target = new TargetEntry { Description = "echo", TargetIP = "127.0.0.1", TargetPort = 44513, SourceIP = "127.0.0.1", SourcePort = 44514, HostID = "host1", bufferSize = 65536, Active = true };
                WCFClient client = new WCFClient();
                client.TargetEntry = target;
                client.StartHost();
                Assert.True(client.IsAuth(target));
                Forward forward = new Forward(target, new Hashtable(), client);
                forward.Start();

                byte[] ping = Encoding.ASCII.GetBytes("ping through the DMZ");
                using (TcpClient local = new TcpClient("127.0.0.1", 44514))
                {
                    local.ReceiveTimeout = 20000;
                    NetworkStream stream = local.GetStream();
                    stream.Write(ping, 0, ping.Length);
                    byte[] back = new byte[ping.Length];
                    int read = 0, n;
                    while (read < back.Length && (n = stream.Read(back, read, back.Length - read)) > 0)
                        read += n;
                    Assert.Equal("ping through the DMZ", Encoding.ASCII.GetString(back, 0, read));

                    // the DMZ tab's lists show the client's session and its open socket with the bytes relayed
                    ZENRETIX.Conciliator.Configurator.WCFClient dmz = new ZENRETIX.Conciliator.Configurator.WCFClient();
                    dmz.StartHost();
                    ArrayList sessions = dmz.WCFForwarder.GetConnectedLoggedOnClients("tester");
                    Assert.Single(sessions);
                    ArrayList sockets = dmz.WCFForwarder.GetOpenSocketList((string)sessions[0]);
                    Assert.Single(sockets);
                    ISessionItem item = SharedInfos.Deserialize(dmz.WCFForwarder.GetSessionItemForGuid((Guid)sockets[0]));
                    Assert.Equal("44513", item.TargetPort);
                    Assert.Equal(ping.Length, item.SendBytes);
                    Assert.Equal(ping.Length, item.ReceiveBytes);
                }
                forward.Stop();
                server.Stop();
            });
        }
    }
}
