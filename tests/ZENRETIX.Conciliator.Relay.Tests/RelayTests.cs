using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using ZENRETIX.Conciliator.ClientService;
using ZENRETIX.Conciliator.HostService;
using ZENRETIX.Conciliator.Shared;
using ClientTarget = ZENRETIX.Conciliator.ClientService.TargetEntry;
using WCFClient = ZENRETIX.Conciliator.ClientService.WCFClient;

namespace ZENRETIX.Conciliator.Relay.Tests
{
    /// <summary>
    /// The host (009) with App.config's TargetSection, an echo server as the target (127.0.0.1:42112) and the
    /// certificate of App.config (CN=localhost) in Mono's machine store, trusted for the client's SSL check.
    /// </summary>
    public class RelayFixture : IDisposable
    {
        private const string cPfx = "MIIJSQIBAzCCCQ8GCSqGSIb3DQEHAaCCCQAEggj8MIII+DCCA68GCSqGSIb3DQEHBqCCA6AwggOcAgEAMIIDlQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQI5JFRsMiydwwCAggAgIIDaJvJ13JGOzCU36+vy/XhnrHViH58C1v2y0Sm0OHJs/M9Lu5GxIJ+6IRVjFaCtAlA8ODu/W0yKMAU2QBMuiXrt/F3NKrP84j2BAvDmcGZs/OXWMyzNLKi3JdiiV2SX6GO+NqpKJzfXeRwsHN7lljKHyICu6WNEe6WBWf2U954RnfMvri1oVSt5KvZxhWoAvCB2x4XHz12jqpYwbEZUvYRnSX8jfepk3s+bETV7jCTcDacAZ1HcZoUzUKZnxmfXRo6V7YgT/W3yTygI4X9KiCwmux42VPsSzisR89ZVdiynlK4a/UTucebeVOmZOEvgNgYXIWDFBv/dwrZSmoN4GyAEFrFcwh4Bnu30Jf0hy7MF2tSWm5vBoQJ1UzhArdy+xFLdCdcFoMkYGxj3wDoZ+68lQt+S59tMBA9PIl9fBQ5YPwJEaF3GN9dHdytUi/nOeJcHXwHF1YO9gpKOeTeorro5DvRqifdY2F5djd4shPGzidYmQ8fdwipBA1q7aEG7yKCbpzPtfmgv7IcRF96NiBfTB+PdoO+MyS9P7p7Tq5+28dckeDI9xVz01BAT8Du5LFjTeh9BGiPRiwOLea9vZtFP5eutaMelazC2iXMSXPVnC09aR0H7ntf5afX7dcnqm8Dk7777PjEnA2e6yO+WcS3ZQtAdFV92xmPox3ZJom09QbJMnSE8evmQEJNptleEKNm8YOvJoarkAOJnHPS1boF14LVUq/BDHcWE7wJprwk23NDBln3PzvAHheVAqRuodSoKFItNPk0trJn7FZ2emkiniF17RBFwYw5hX+OsxEImKCbubBedHMQh7vyL6mDd1zpb8gYSYvvbTo4oKU++aUSlOaDKiX/hdgXFY0FZMpWfz7TD4E2nphcWS8oRqA9r7JCeVbE1W4AKgf2b9J2VY8Y55Y5/E7Q+bpU4o1X2QD3K0rkBVfWMsZwP2JdwWGQOX3wUqKIiww64HBxeSPVM3F7bjLTOZo/MI5fcOKoirW6YsBbyS3ETXs4he+jiwExV4LKDOBs0rKJrUE0rMGjba793m92coV/Wu1hR2cbalXaaVqYAbLPEcLPGcdlPDaHvXJ2EU1WfFxU8z/xav2OVfo1HZGQsaT+5IDV5oLCl2NkpHqQU0TLhk3ltKe3oZecO4n0YEP4YmPnooFJMIIFQQYJKoZIhvcNAQcBoIIFMgSCBS4wggUqMIIFJgYLKoZIhvcNAQwKAQKgggTuMIIE6jAcBgoqhkiG9w0BDAEDMA4ECIs3ddFo0dzwAgIIAASCBMiX0J2gTQWAjLnoBFtRwGciUAbQW1BUtNEycffXS448XFRQMq+TQ3NSbzKhfOfQg8loQZaq0wiIG1Kz4W9j4QQ66ebdmIbjBMY8A+3KITGOYvu9KA5tYH/+9DXcgpgIkkk4HICtUxf76SdrDIcB55jB1dgmt7hH2L/y/KU+01iIETdAFzp0ueb4nt6fww2RpUeaRx1anq4xKV9pJ8JecivLvdA7xm+qOrZrnNivitujEQkyEBTjwBSjATURpUI2qCQgR3+cpY+MY4eO7fpwc74zoGHSe+VCEFUTQkxlDAILEu+T+Jir7bGYmWBtxCtNcS1tG2iK0tG6C45GYsryyj5NlE2li2MoP1PU4efFGaYLMrD3kBQ3TdNqgiVfRxzZ/Tn9Fjl6ElcpIzye4ijdYx81wVME5Lg+qWPXjVcLDLedq/K5nszIkh6RMGOduGNtgJmwcYFMN3U4U2+SzBKwX4R3uyq+AXdwNNB9K3ZnsWMftv7fWI9jxD8qiMoRJcUT0ZgR85hKoJ134pErEtzPIiqxjkwZSXWKYPPlzI2Pkc9M8LbZY7R045uejJjEAQ8Hi8N7+8KXXBiL3jfk3Pe+WfjkBkH9cp9BflAMET9Uao8EvNdISes4SuraYs7RKiLc+rq73EmARiabCAFEvuMt6XIZCCgu+wzvEVutJDgCZHreubZHYloQCvLS4RPqUxBgjpe0VSnPcEPfuCKHii1Vg1zd0IRmMxQW4TKKVovmpUYW95Kn7Gz09ZfDXbzQWs2d+z7tKHJLnaAp7j2aMu34f7b/sx7cZLKnhTxQ8055WrL5kjOt/q6zOvMkTaD0S4/Q69ZugpH5s0GGi1HbvyorTpVg9pdqMJb+w7/0ZbT2rMTGtZtrvd525iEs93UKJeMnYdn2hX55X0oDUGCQ/Rl1u2C6Y+9RAtTbtj3cbng1YX/quraQzc26SXWT0FBlprQKlkHrn0vluhtnIZibOpJY00wtON4/jwhi7yvYmYHv//5ly7NwZfxAdkh3o/x+RrwRU1e+uavv/Fzul2pGvmKTeYmkwSrSTa2N63hCe9IbayGdKTqfSX0WLwDZxC/ZBN07qy86lofgdAohDPOpMDo3Wd4k5mNuSFqF1+y/wYIlm+Xk6vslcJk2plG0m/zbS5mKAz0okZgQt7L+DTUx4yC2HZpZScDO684tdEtfYRKPyL951bqS1wKTADpUkmkB5obJD/h/iMUbFHnfj3S9nsK/cIOxThHIwyf6Wlo73w8dYv/ov0tXrEoVqjHlHM47aZ8Aj5iD9CpSx9UbF22e3bdy+wH9r95KTiqDjcZ7jTi+mDFxYgks4LMjQVeTIkddzGdFFQ8wPV3GSp8/nIzkGpdvpj0X9+3ZavEpB+BEtNXS3kIgft6IC2Ss72yoTfl6IElJuZbmeT9B7EIU0+eO1dprjzHzO71AC8i+QQudfCH5BtB99EIKyGyznxxpSejAQ1nXwXU9XG2Ci6LVYoUhBHhweTk/sCp8d/x7p6B+jhlKmlIhl/arW59s6niAhEaFxdXL0tmTL4yvsQoKRugh2ctM6rmzu+ugJzddKwAPeNn2PyOEx/ec8CfCQ5jMqpwNwz8hQVQG4c4zIv8THePRrDkXx3U3sKVbxPvgiPUxJTAjBgkqhkiG9w0BCRUxFgQUShIh095pfOC3/NVfKNZ6uWeA3IswMTAhMAkGBSsOAwIaBQAEFHRie32PkV4Z3eYMJd/wzEgpUlq7BAhE9dhdD9dJ3QICCAA=";
        public readonly WCFHost Host = new WCFHost();
        public readonly EchoServer Target = new EchoServer(42112);
        public readonly ArrayList Services = new ArrayList();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
        private string mTrustFile;

        public RelayFixture()
        {
            Directory.CreateDirectory(Dir);
            string pfx = Path.Combine(Dir, "relay.pfx");
            File.WriteAllBytes(pfx, Convert.FromBase64String(cPfx));
            Process.Start(new ProcessStartInfo("certmgr", "-add -c -m -p relay My " + pfx) { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit(30000);

            // Mono's TLS (btls) trusts the certificates of this hashed folder; ce275665 is the hash of CN=localhost
            byte[] raw = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(cPfx), "relay").RawData;
            StringBuilder pem = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
            string b64 = Convert.ToBase64String(raw);
            for (int i = 0; i < b64.Length; i += 64)
                pem.Append(b64.Substring(i, Math.Min(64, b64.Length - i))).Append('\n');
            pem.Append("-----END CERTIFICATE-----\n");
            string trust = "/usr/share/.mono/new-certs/Trust";
            Directory.CreateDirectory(trust);
            for (int n = 0; ; n++)
            {
                string file = Path.Combine(trust, "ce275665." + n);
                if (!File.Exists(file))
                {
                    File.WriteAllText(file, pem.ToString());
                    mTrustFile = file;
                    break;
                }
                if (File.ReadAllText(file) == pem.ToString())
                    break;
            }

            // host and client share this process, and each blocks pool threads in calls to the other
            ThreadPool.SetMinThreads(64, 64);
            Host.StartHosts();
            Thread.Sleep(1000);
        }

        /// <summary>
        /// The sessions of the tests stay open to the end: under Mono, a client session aborted while the host
        /// still calls back can stop the host's listener from taking new sessions in the same process.
        /// </summary>
        public void Dispose()
        {
            foreach (Process service in Services)
                if (!service.HasExited)
                {
                    service.Kill();
                    service.WaitForExit(10000);
                }
            Target.Stop();

            // the certificate, its key and the trusted copy leave Mono's stores; the service copies leave the temp folder
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(cPfx), "relay");
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            store.Close();
            string modulus = Convert.ToBase64String(((System.Security.Cryptography.RSA)cert.PublicKey.Key).ExportParameters(false).Modulus);
            foreach (string key in Directory.GetFiles("/usr/share/.mono/keypairs").Where(f => File.ReadAllText(f).Contains(modulus)))
                File.Delete(key);
            if (mTrustFile != null)
                File.Delete(mTrustFile);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Answers "echo:" and the first line it reads, then closes; counts its connections.</summary>
    public class EchoServer
    {
        private readonly TcpListener mListener;
        public int Connections;

        public EchoServer(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            new Thread(delegate ()
            {
                try
                {
                    while (true)
                    {
                        Socket s = mListener.AcceptSocket();
                        Interlocked.Increment(ref Connections);
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            using (NetworkStream stream = new NetworkStream(s, true))
                            {
                                stream.ReadTimeout = 10000;
                                string line = new StreamReader(stream).ReadLine();
                                byte[] answer = Encoding.ASCII.GetBytes("echo:" + line);
                                stream.Write(answer, 0, answer.Length);
                            }
                        });
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }
    }

    public class RelayTests : IClassFixture<RelayFixture>
    {
        private const string cAllowAll = "<Accessibility><Activation defaultAllow=\"true\" /></Accessibility>";
        private readonly RelayFixture mFixture;

        public RelayTests(RelayFixture fixture)
        {
            mFixture = fixture;
        }

        private static string ClientAccPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientAcc.xml"); }
        }

        private static ClientTarget Entry(int sourcePort, bool ssl, int sourceSSLPort)
        {
            ClientTarget entry = new ClientTarget();
            entry.Description = "echo";
            entry.SourceIP = "127.0.0.1";
            entry.SourcePort = sourcePort;
            entry.TargetIP = "127.0.0.1";
            entry.TargetPort = 42112;
            entry.TargetSSL = ssl;
            entry.SourceSSLPort = sourceSSLPort;
            entry.HostID = "host1";
            return entry;
        }

        /// <summary>What the client process (006) does with its arguments: log on, then Forward (and SSLForward).</summary>
        private static Forward StartRelay(ClientTarget entry, string clientAcc)
        {
            File.WriteAllText(ClientAccPath, clientAcc);
            WCFClient wcfClient = new WCFClient();
            wcfClient.TargetEntry = entry;
            wcfClient.StartHost();
            Assert.True(wcfClient.IsAuth(entry));
            Hashtable macList = new Hashtable();
            Forward forward = new Forward(entry, macList, wcfClient);
            forward.Start();
            if (entry.TargetSSL)
                new SSLForward(entry, macList).Start();
            return forward;
        }

        /// <summary>Sends a line from fromIP to a source port and returns what comes back ("" for nothing).</summary>
        private static string Exchange(int port, string text, string fromIP = "127.0.0.1", int timeout = 10000)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Parse(fromIP), 0));
                socket.Connect(IPAddress.Loopback, port);
                socket.ReceiveTimeout = timeout;
                socket.Send(Encoding.ASCII.GetBytes(text + "\n"));
                MemoryStream answer = new MemoryStream();
                byte[] buffer = new byte[1024];
                try
                {
                    int read;
                    while ((read = socket.Receive(buffer)) > 0)
                        answer.Write(buffer, 0, read);
                }
                catch (SocketException) { }
                return Encoding.ASCII.GetString(answer.ToArray());
            }
        }

        [Fact]
        public void PlainConnectionIsRelayedThroughClientAndHost()
        {
            StartRelay(Entry(42111, false, 1), cAllowAll);
            Assert.Equal("echo:plain", Exchange(42111, "plain"));
        }

        [Fact]
        public void ClientAccRefusesAnAddressItDoesNotList()
        {
            StartRelay(Entry(42116, false, 1),
                "<Accessibility><Activation defaultAllow=\"false\" /><Ranges /><Masks /><SingleIPs><SingleIP ip=\"127.0.0.1\" /></SingleIPs></Accessibility>");
            Assert.Equal("echo:listed", Exchange(42116, "listed"));
            int connections = mFixture.Target.Connections;
            Assert.Equal("", Exchange(42116, "not listed", "127.0.0.2", 3000));
            Assert.Equal(connections, mFixture.Target.Connections);
        }

        /// <summary>True when the source port closes a connection from fromIP, unanswered, within ten seconds.</summary>
        private static bool ClosedAtOnce(int port, string fromIP)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Parse(fromIP), 0));
                socket.Connect(IPAddress.Loopback, port);
                socket.ReceiveTimeout = 10000;
                try { return socket.Receive(new byte[16]) == 0; }
                catch (SocketException ex) { return ex.SocketErrorCode == SocketError.ConnectionReset; }
            }
        }

        [Fact]
        public void ClientAccClosesTheConnectionItRefuses()
        {
            StartRelay(Entry(42113, false, 1),
                "<Accessibility><Activation defaultAllow=\"false\" /><Ranges /><Masks /><SingleIPs><SingleIP ip=\"127.0.0.1\" /></SingleIPs></Accessibility>");
            Assert.True(ClosedAtOnce(42113, "127.0.0.2"));
        }

        /// <summary>A client not connected to the host (it is unreachable, or reconnecting) can't start the relay.</summary>
        [Fact]
        public void ConnectionIsClosedWhenTheRelayCannotStart()
        {
            File.WriteAllText(ClientAccPath, cAllowAll);
            new Forward(Entry(42114, false, 1), new Hashtable(), new WCFClient()).Start();
            Assert.True(ClosedAtOnce(42114, "127.0.0.1"));
        }

        [Fact]
        public void SSLRelaysAddTheUnhandledExceptionHandlerOnce()
        {
            FieldInfo handlers = typeof(AppDomain).GetField("UnhandledException", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<int> count = () => ((Delegate)handlers.GetValue(AppDomain.CurrentDomain) ?? (Action)delegate { }).GetInvocationList().Length;
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int[] counts = new int[2];
            for (int i = 0; i < 2; i++)
                using (TcpClient local = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    new ZENRETIX.Conciliator.ClientService.SSLTwoSockets(listener.AcceptSocket(), Entry(42122, true, 1)).Start();
                    counts[i] = count();
                }
            listener.Stop();
            Assert.Equal(counts[0], counts[1]);
        }

        /// <summary>The session call on a channel that is gone (aborted, as StopHost leaves it) fails, and that is logged.</summary>
        [Fact]
        public void AFailedStartSessionIsLogged()
        {
            DuplexChannelFactory<IWCFForwarder> factory = new DuplexChannelFactory<IWCFForwarder>(new InstanceContext(new Configurator()),
                SharedInfos.CreateBinding(), new EndpointAddress("net.tcp://127.0.0.1:42110/WCFForwarder"));
            IWCFForwarder proxy = factory.CreateChannel();
            ((ICommunicationObject)proxy).Abort();
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                new BroadcastObject(proxy, "client1").StartSession();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Class: BroadcastObject --> Method: StartSession", log.ToString());
        }

        [Fact]
        public void LicencesRefuseASecondMachine()
        {
            StartRelay(Entry(42117, false, 1), cAllowAll);
            Assert.Equal("echo:first", Exchange(42117, "first"));
            int connections = mFixture.Target.Connections;
            Assert.Equal("", Exchange(42117, "second machine", "127.0.0.2", 3000));
            Assert.Equal(connections, mFixture.Target.Connections);
            Assert.Equal("echo:first again", Exchange(42117, "first again"));
        }

        /// <summary>
        /// Starts the client service (007) as the README does, in a copy of its build folder, with its shipped
        /// config pointed at the host of these tests and holding the given target.
        /// </summary>
        private static Process StartClientService(string startMode, string targetEntry, string dir)
        {
            string testBin = AppDomain.CurrentDomain.BaseDirectory;
            string clientBin = Path.GetFullPath(Path.Combine(testBin, "../../../../../ZENRETIX.Conciliator.ClientService/bin",
                new DirectoryInfo(testBin).Parent.Name, "net48"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(clientBin))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            string config = File.ReadAllText(Path.Combine(dir, "ZENRETIX.Conciliator.ClientService.exe.config"))
                .Replace("\"thread\"", "\"" + startMode + "\"").Replace("127.0.0.1:42810", "127.0.0.1:42110")
                .Replace("CERT_THUMB", "4A1221D3DE697CE0B7FCD55F28D67AB96780DC8B");
            config = Regex.Replace(config, "<TargetEntries>.*</TargetEntries>", "<TargetEntries>" + targetEntry + "</TargetEntries>", RegexOptions.Singleline);
            File.WriteAllText(Path.Combine(dir, "ZENRETIX.Conciliator.ClientService.exe.config"), config);
            File.WriteAllText(Path.Combine(dir, "ZENRETIX.Conciliator.ClientProcess.exe.config"), config);

            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "-c \"exec mono-service --debug -l:" + dir + "/lock -d:" + dir +
                " ZENRETIX.Conciliator.ClientService.exe > " + dir + "/out.log 2>&1\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = dir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        /// <summary>Sends a line to the source port until the relay is up (60 s at most); "" when nothing came back.</summary>
        private static string AnswerOnceUp(int port, string text)
        {
            string answer = "";
            for (int i = 0; i < 60 && answer == ""; i++)
            {
                Thread.Sleep(1000);
                try { answer = Exchange(port, text, "127.0.0.1", 5000); }
                catch (SocketException) { }
            }
            return answer;
        }

        private static void StopService(Process service)
        {
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            service.WaitForExit(30000);
        }


        /// <summary>The client service in thread mode relays an SSL target: SSLForward wraps, the host ends the SSL.</summary>
        [Fact]
        public void SSLConnectionIsRelayedAndEndedOnTheHost()
        {
            Process service = StartClientService("thread", "<TargetEntry description=\"echossl\" targetIP=\"127.0.0.1\" targetPort=\"42112\" " +
                "targetSSL=\"true\" targetCompress=\"false\" sourceIP=\"127.0.0.1\" sourcePort=\"42123\" sourceSSLPort=\"42124\" hostID=\"host1\" " +
                "bufferSize=\"65536\" active=\"true\" />", Path.Combine(mFixture.Dir, "ssl"));
            mFixture.Services.Add(service);
            Assert.Equal("echo:over ssl", AnswerOnceUp(42124, "over ssl"));
        }

        /// <summary>
        /// In process mode the worker (006) must read the command line that the service builds, and relay;
        /// stopping the service ends the worker.
        /// </summary>
        [Fact]
        public void ProcessModeWorkerReadsItsCommandLineAndRelays()
        {
            string dir = Path.Combine(mFixture.Dir, "process");
            Process service = StartClientService("process", "<TargetEntry description=\"echo\" targetIP=\"127.0.0.1\" targetPort=\"42112\" " +
                "targetSSL=\"false\" targetCompress=\"false\" sourceIP=\"127.0.0.1\" sourcePort=\"42121\" sourceSSLPort=\"1\" hostID=\"host1\" " +
                "bufferSize=\"65536\" active=\"true\" />", dir);
            Func<bool> workerRuns = () => Directory.GetDirectories("/proc").Any(d =>
            {
                try { return File.ReadAllText(d + "/cmdline").Contains(dir + "/ZENRETIX.Conciliator.ClientProcess.exe"); }
                catch (Exception) { return false; }
            });
            try
            {
                Assert.Equal("echo:worker", AnswerOnceUp(42121, "worker"));
                Assert.True(workerRuns());
            }
            finally
            {
                StopService(service);
            }
            Assert.True(service.HasExited);
            Assert.False(workerRuns());
        }

        /// <summary>A configurator's session on the host, which gets no callbacks here.</summary>
        private class Configurator : IWCFForwarderCallback
        {
            public void EndConnect(Guid socketGuid) { }
            public void EndReceive(Guid socketGuid, int read, byte[] bout) { }
            public void EndSend(Guid socketGuid, int send) { }
            public string GetClientConfig(ConfigType configType, string client) { return ""; }
            public void RequestClientConfig(Guid requestID, ConfigType configType, string client) { }
            public void SaveClientConfig(string configXML, ConfigType configType, string client) { }
            public void RestartClient(string client) { }
        }

        [Fact]
        public void ClientConfigIsFetchedAndSavedThroughTheHost()
        {
            File.WriteAllText(ClientAccPath, cAllowAll);
            WCFClient client = new WCFClient();
            client.TargetEntry = Entry(42118, false, 1);
            client.StartHost();
            DuplexChannelFactory<IWCFForwarder> factory = new DuplexChannelFactory<IWCFForwarder>(new InstanceContext(new Configurator()),
                SharedInfos.CreateBinding(), new EndpointAddress("net.tcp://127.0.0.1:42110/WCFForwarder"));
            IWCFForwarder configurator = factory.CreateChannel();
            try
            {
                Assert.True(configurator.LogonDMZConfiguratorForClient("admin", "", "", "", "client1"));
                Assert.Contains("EncryptedData", configurator.GetClientConfig(ConfigType.clientAcc, "client1"));
                Assert.Equal("", configurator.GetClientConfig(ConfigType.clientAcc, "nobody"));

                configurator.SaveClientConfig("<Accessibility><Activation defaultAllow=\"false\" /><SingleIPs><SingleIP ip=\"10.1.2.3\" /></SingleIPs></Accessibility>",
                    ConfigType.clientAcc, "client1");
                for (int i = 0; i < 50 && !File.ReadAllText(ClientAccPath).Contains("10.1.2.3"); i++)
                    Thread.Sleep(200);
                Assert.Contains("10.1.2.3", File.ReadAllText(ClientAccPath));
            }
            finally
            {
                ((ICommunicationObject)configurator).Abort();
            }
        }
    }
}
