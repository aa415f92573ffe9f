using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Xunit;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator.Tests
{
    /// <summary>A configurator's WCFClient with keep-alive, in an AppDomain of its own exe.config.</summary>
    public class KeepAliveRunner : MarshalByRefObject
    {
        private WCFClient mClient;
        private object mFirstProxy;

        public void Start()
        {
            mClient = new WCFClient();
            mClient.StartHost();
            mFirstProxy = mClient.WCFForwarder;
        }

        public bool TimerRuns { get { return mClient.KeepAliveTimer.Enabled; } }

        /// <summary>The keep-alive check has left the first channel for a new connect.</summary>
        public bool Reconnecting { get { return !ReferenceEquals(mClient.WCFForwarder, mFirstProxy); } }

        public void Stop()
        {
            mClient.KeepAliveTimer.Enabled = false;
            if (mClient.WCFForwarder != null)
                ((ICommunicationObject)mClient.WCFForwarder).Abort();
        }
    }

    /// <summary>
    /// The configurator's WCFClient, with this test's App.config as its exe.config, against the host
    /// service (009) started under mono-service on 43210 and a client process (006, the client
    /// service's WCFClient) connected to it; all three use the test certificate of App.config.
    /// </summary>
    public class WCFClientTests
    {
        const string Pfx = "MIIGKQIBAzCCBe8GCSqGSIb3DQEHAaCCBeAEggXcMIIF2DCCAtcGCSqGSIb3DQEHBqCCAsgwggLEAgEAMIICvQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQIE/wc8oeEWK4CAggAgIICkOLSzBbepnxuRY4ioCOBocV6eVKfjJmdSxmm1Rb8gemjvVJGdCL70f+lU+RlWcHfI9aD+/el1fqUJt2VODShK5ldBY0Z0KqBvYMDLZNPced4YRPAeJOxSNPbEpJbjcti1+FQAtP83uUAI2lmlm39MfZZ4F6Iu9jSPs7q6rnqjPfnlTp9USW5iIKne9EmE37wl931gwMX53+kyKVYy/a9q7gk1FHqSsWO933zMG7/yCatnoKZlopiQJflEbYcNWAK5YwCyKzXOugovFE76LWYKjpnqU+UluxthKwhEHPjIyhZc93yuPWn4HEc1DH4gQeAvNTgOmQ9wHcH0G33u8/7TQJlZFrSv8qLylEiAfAxyVAnpbPE61YpAk3XkjBci9mcgeUA0RlZhSaaX0cqnFDLLAoNXu7DelcHeM/GLj2ORBOai1gYRNlzU2hym6kkHjrPZtgaPuCFCSXe1brsspPof87R5L2PzP67rW0J0deyfAPktzPDH1hbZ+alrskSOXbqnm8Us/k+++eJ+dPLIOy6gX4nGaTWUf51KnzYUFeepCcDLOKRmvFjz4TizFjGN2u1Kso3RFy+jb12C6WYI0EZQIBCLlkrFUGGchVhWYP1Ps8wNT5XF18e+nHopfxib0oRk3OmdVDlplVViYC2Q2RRZn98MPYVpsaTsv+FCieyqxqHRKtNElCtCqTPYYL68UnHqQNhDXIApcICNBJCPJQ4AnyIlnJRy6h94OdI7vgLFoplBCi0H1l8IYDrwWXUvUiz9g67+HpxbXjTV140t6AA4yppQCdzPQvhftRnjgXHYfocXAZh2L0lEoVABOYdqV8+u1Yd5yUrrHu5DBWHSzorOWHj6JfdC17D+9dPllrPHzNdMIIC+QYJKoZIhvcNAQcBoIIC6gSCAuYwggLiMIIC3gYLKoZIhvcNAQwKAQKgggKmMIICojAcBgoqhkiG9w0BDAEDMA4ECHoLHR0M6aZZAgIIAASCAoDFkE5Rpj7Pam4EWTqr5VB07/8SgJdhWPDxi/5AkHJgb6Fq9Wyn2Na2MV92oeT6CQ7Sen4kwn9btvvq6GetHZIKlxxapMpcBlJr2VoG1wfDQqezz1laZhrp6GiZZnvbXG5A1rTFZ4YHx71r2HEcpOedrzR3MtbWPp4BEByg0VRZ7c4BGkYZaV5TFYKgxaS4Zw1oHvzz5hGCh0Qvs0MvIVqiLSs7aGytIuYWEYEqlQEyA70As+XT3rtQTfPSm6pA6y/0yDCb57ExErLESJfSGHJ4NzXLUfgmm8I65P7ZWjv0e/odOFDpS2j8ThkctpqbgZ1lD4kiodZwKnZHlPs4DBGVP6+o5+rYKVaFl9HGgXblOzJf6847IImW9Znw+ibcAcuaOINlMFI1JiIqLTHX4m/KegH9f7U92NmzCAdI5+RDugndAjP1a40MCXMF5IHD0+VhT761xwKcilgLVKM0aBVC/wMkt8lCb/VzH92+XzycKivblf4uvLQjcjLcRmh7DxVHzQuQn5sD3ixenUQXVWkI13BfJ/TbPE9AcAKyxTGNiK9kAE0zsle5I1DkniAri3LCIfkCNiPxCdZbWx3e56CxSDwstB1QjbvQa4A/HXDiuIkvkO3BYQz7BE4573hjl2srX2xO4YYyMbLqhqYjn5DmO7rXTxXO/UCgsms5czgQcWdY0MocKlU2p5/1tTnCzuQL1BTXJNOt7kxhXYx/LwAcek0GN3x1G9it/7ibFEzOC83t+h0dAtq1ymnID94UBxdYzVH78dyhV+UyGHPuKRMfMXfqhs481zbYN8y7UFo+IKz+FU9nwkRKHA5kL6AMzFYoLeUDKbWDMOT7swFJA8wKMSUwIwYJKoZIhvcNAQkVMRYEFPWK1sFDo4FfQZMNFvKjbgo3EDG+MDEwITAJBgUrDgMCGgUABBSdm9A+a1V4zzDVdsMI1QycL7rRBgQIHClDI5lDpHQCAggA";
        const string HostID = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";
        const string ClientID = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
        const int HostPort = 43210;

        static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        static void Run(string file, string arguments, string folder)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit(30000);
            }
        }

        /// <summary>A copy of the test's bin folder with exe's config set to the given keys.</summary>
        static string Install(string name, string exe, string[] configs, params string[] keys)
        {
            string folder = Path.Combine(Path.GetTempPath(), "configurator-tests-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Bin))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Bin, exe + ".config"));
            for (int i = 0; i < keys.Length; i += 2)
                ((XmlElement)config.SelectSingleNode("configuration/appSettings/add[@key='" + keys[i] + "']")).SetAttribute("value", keys[i + 1]);
            // one plain target, 127.0.0.1:43212 (the client's listener on 43211, for this host)
            XmlElement entry = (XmlElement)config.SelectSingleNode("configuration/TargetSection/TargetEntries/TargetEntry[@targetSSL='false']");
            foreach (XmlNode other in config.SelectNodes("configuration/TargetSection/TargetEntries/TargetEntry"))
                if (other != entry)
                    other.ParentNode.RemoveChild(other);
            entry.SetAttribute("targetIP", "127.0.0.1");
            entry.SetAttribute("targetPort", "43212");
            if (entry.HasAttribute("sourcePort"))
            {
                entry.SetAttribute("sourcePort", "43211");
                entry.SetAttribute("hostID", HostID);
            }
            foreach (string target in configs)
                config.Save(Path.Combine(folder, target));
            return folder;
        }

        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 60; i++)
            {
                if (done())
                    return true;
                Thread.Sleep(500);
            }
            return false;
        }

        static XmlDocument Decrypted(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            Assert.Equal("EncryptedData", doc.DocumentElement.LocalName);
            SecurityHelper.CertDecryptXML(doc);
            return doc;
        }

        static string Key(XmlDocument doc, string key)
        {
            return doc.SelectSingleNode("//configuration/appSettings/add[@key='" + key + "']").Attributes["value"].Value;
        }

        static void SetKey(XmlDocument doc, string key, string value)
        {
            doc.SelectSingleNode("//configuration/appSettings/add[@key='" + key + "']").Attributes["value"].Value = value;
        }

        /// <summary>The test certificate, with key, in Mono's machine store (and its files in "certs").</summary>
        static X509Certificate2 AddCert(string certs)
        {
            Directory.CreateDirectory(certs);
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(Pfx), "pw");
            File.WriteAllBytes(Path.Combine(certs, "c.pfx"), Convert.FromBase64String(Pfx));
            File.WriteAllBytes(Path.Combine(certs, "c.cer"), cert.RawData);
            Run("certmgr", "-add -c -m My c.cer", certs);
            Run("certmgr", "-importKey -c -m -p pw My c.pfx", certs);
            return cert;
        }

        /// <summary>The certificate and its key leave Mono's machine store again.</summary>
        static void RemoveCert(X509Certificate2 cert)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
            store.Close();
            string modulus = Convert.ToBase64String(cert.GetRSAPublicKey().ExportParameters(false).Modulus);
            foreach (string key in Directory.GetFiles("/usr/share/.mono/keypairs"))
                if (File.ReadAllText(key).Contains(modulus))
                    File.Delete(key);
        }

        static string InstallHost(string thumb)
        {
            return Install("host", "ZENRETIX.Conciliator.HostService.exe", new[] { "ZENRETIX.Conciliator.HostService.exe.config" },
                "HostID", HostID, "HostPlace", "Host place", "WCFForwarderHost", "127.0.0.1:" + HostPort, "WCFForwarderBrokerModus", "false",
                "CertThumb", thumb, "CertDMZThumb", thumb, "SSLCertThumb", thumb, "KeepAliveInterval", "0");
        }

        /// <summary>A KeepAliveRunner in an AppDomain whose exe.config is this test's with the given keys.</summary>
        static KeepAliveRunner StartKeepAlive(out AppDomain domain, params string[] keys)
        {
            XmlDocument config = new XmlDocument();
            config.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            for (int i = 0; i < keys.Length; i += 2)
                SetKey(config, keys[i], keys[i + 1]);
            string file = Path.Combine(Path.GetTempPath(), "configurator-tests-" + Guid.NewGuid().ToString("N") + ".config");
            config.Save(file);
            domain = AppDomain.CreateDomain("keepalive", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = file });
            KeepAliveRunner runner = (KeepAliveRunner)domain.CreateInstanceAndUnwrap(typeof(KeepAliveRunner).Assembly.FullName, typeof(KeepAliveRunner).FullName);
            runner.Start();
            // read by now: the WCFClient has its settings
            File.Delete(file);
            return runner;
        }

        [Fact]
        public void KeepAliveGoesOnAfterAConnectThatFailedBeforeAChannel()
        {
            // no certificate with this thumb: every connect fails before it has a channel
            AppDomain domain;
            KeepAliveRunner runner = StartKeepAlive(out domain, "KeepAliveInterval", "1", "CertDMZThumb", new string('0', 40));
            try
            {
                Thread.Sleep(3000);
                Assert.True(Until(() => runner.TimerRuns), "the keep-alive timer stopped");
            }
            finally
            {
                runner.Stop();
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void KeepAliveGivesUpAChannelWhoseHostNoLongerAnswers()
        {
            string certs = Path.Combine(Path.GetTempPath(), "configurator-tests-cert");
            X509Certificate2 cert = AddCert(certs);
            string host = InstallHost(cert.Thumbprint);
            Process hostService = null;
            AppDomain domain = null;
            KeepAliveRunner runner = null;
            try
            {
                hostService = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(host, "host.lock") + " -d:" + host + " ZENRETIX.Conciliator.HostService.exe") { WorkingDirectory = host, UseShellExecute = false });
                Assert.True(Until(delegate
                {
                    WCFClient configurator = new WCFClient();
                    configurator.StartHost();
                    try
                    {
                        return configurator.WCFForwarder.IsAlive;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }), "the host service does not answer");
                runner = StartKeepAlive(out domain, "KeepAliveInterval", "2");
                Thread.Sleep(5000);
                Assert.False(runner.Reconnecting);
                // the host stops answering; its connection stays open
                Run("kill", "-STOP " + hostService.Id, host);
                // up to three probes of 30 s each before the reconnect
                bool reconnecting = false;
                for (int i = 0; i < 240 && !reconnecting; i++)
                {
                    Thread.Sleep(500);
                    reconnecting = runner.Reconnecting;
                }
                Assert.True(reconnecting, "the keep-alive check still waits for the host");
            }
            finally
            {
                if (runner != null)
                    runner.Stop();
                if (hostService != null)
                {
                    Run("kill", "-CONT " + hostService.Id, host);
                    Run("kill", "-TERM " + hostService.Id, host);
                    if (!hostService.WaitForExit(30000))
                        hostService.Kill();
                }
                if (domain != null)
                    AppDomain.Unload(domain);
                Directory.Delete(host, true);
                Directory.Delete(certs, true);
                RemoveCert(cert);
            }
        }

        [Fact]
        public void FetchesAndSavesAHostsAndAClientsConfig()
        {
            string certs = Path.Combine(Path.GetTempPath(), "configurator-tests-cert");
            X509Certificate2 cert = AddCert(certs);

            string thumb = cert.Thumbprint;
            string host = InstallHost(thumb);
            string client = Install("client", "ZENRETIX.Conciliator.ClientProcess.exe", new[] { "ZENRETIX.Conciliator.ClientService.exe.config", "ZENRETIX.Conciliator.ClientProcess.exe.config" },
                "ClientID", ClientID, "ClientPlace", "Client place", "WCFForwarderHost", "127.0.0.1:" + HostPort, "WCFForwarderBrokerModus", "false",
                "CertThumb", thumb, "CertDMZThumb", thumb, "KeepAliveInterval", "5", "StartMode", "thread");
            Process hostService = null, clientProcess = null;
            WCFClient configurator = null;
            try
            {
                // with --debug, mono-service stays in the foreground as this process
                hostService = Process.Start(new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(host, "host.lock") + " -d:" + host + " ZENRETIX.Conciliator.HostService.exe") { WorkingDirectory = host, UseShellExecute = false });
                // the configurator connects as soon as the host listens (a bare TCP probe would upset Mono's listener)
                Assert.True(Until(delegate
                {
                    configurator = new WCFClient();
                    configurator.StartHost();
                    return configurator.WCFForwarder != null;
                }), "the host service does not answer");
                // a copy under another name: a client service stopped in process mode ends every process named
                // ZENRETIX.Conciliator.ClientProcess on the machine, also in other tests
                File.Copy(Path.Combine(client, "ZENRETIX.Conciliator.ClientProcess.exe"), Path.Combine(client, "ConfiguratorTestClient.exe"));
                File.Copy(Path.Combine(client, "ZENRETIX.Conciliator.ClientProcess.exe.config"), Path.Combine(client, "ConfiguratorTestClient.exe.config"));
                clientProcess = Process.Start(new ProcessStartInfo("mono", "--debug ConfiguratorTestClient.exe echo 127.0.0.1 43211 127.0.0.1 43212 false " + HostID + " 1")
                    { WorkingDirectory = client, UseShellExecute = false });

                // the host's own config, as ConnectHost and SaveHostConfig exchange it
                IWCFForwarder relay = configurator.WCFForwarder;
                Assert.True(relay.LogonDMZConfiguratorForHost("", "", "", "", HostID));
                XmlDocument hostConfig = Decrypted(relay.GetConfig(ConfigType.Application));
                Assert.Equal(HostID, Key(hostConfig, "HostID"));
                SetKey(hostConfig, "HostPlace", "Saved by the configurator");
                SecurityHelper.CertEncryptXML(hostConfig, thumb);
                relay.SaveConfig(hostConfig.OuterXml, ConfigType.Application);
                XmlDocument saved = new XmlDocument();
                saved.Load(Path.Combine(host, "ZENRETIX.Conciliator.HostService.exe.config"));
                Assert.Equal("Saved by the configurator", Key(saved, "HostPlace"));

                // the client's config, as ConnectClient asks for it (ConfigType.Client, the type the client serves)
                Assert.True(Until(() => relay.LogonDMZConfiguratorForClient("", "", "", "", ClientID)), "the client has no session at the host");
                XmlDocument clientConfig = Decrypted(relay.GetClientConfig(ConfigType.Client, ClientID));
                Assert.Equal(ClientID, Key(clientConfig, "ClientID"));
                // and saved back, as SaveCurrentClientConfig does; the client writes its exe.config
                SetKey(clientConfig, "ClientPlace", "Saved by the configurator");
                SecurityHelper.CertEncryptXML(clientConfig, thumb);
                relay.SaveClientConfig(clientConfig.OuterXml, ConfigType.Client, ClientID);
                Assert.True(Until(() => File.ReadAllText(Path.Combine(client, "ZENRETIX.Conciliator.ClientService.exe.config")).Contains("Saved by the configurator")));
            }
            finally
            {
                if (configurator != null && configurator.WCFForwarder != null)
                    ((ICommunicationObject)configurator.WCFForwarder).Abort();
                if (clientProcess != null)
                {
                    clientProcess.Kill();
                    clientProcess.WaitForExit(10000);
                }
                if (hostService != null)
                {
                    Run("kill", "-TERM " + hostService.Id, host);
                    if (!hostService.WaitForExit(30000))
                        hostService.Kill();
                }
                Directory.Delete(client, true);
                Directory.Delete(host, true);
                Directory.Delete(certs, true);
                RemoveCert(cert);
            }
        }
    }
}
