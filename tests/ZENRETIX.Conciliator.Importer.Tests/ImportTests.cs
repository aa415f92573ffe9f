using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Importer.Tests
{
    /// <summary>
    /// Packages made here with ZipHelp.Zip go through ImportHelper as Step3 starts it; the install
    /// folder and the DES key are the test's own (App.config). One class: every import unzips
    /// into the same temp folder, so the tests must not run side by side.
    /// </summary>
    public class ImportTests
    {
        const string Root = "/tmp/conciliator-importer-tests";
        const string HostID = "0f8fad5b-d9cb-469f-a165-70867728950e";
        const string CertDer = "MIICFDCCAX2gAwIBAgIUIQlOhhi2F4BupvLwIlwvnI9mqkUwDQYJKoZIhvcNAQELBQAwGzEZMBcGA1UEAwwQQ29uY2lsaWF0b3IgVGVzdDAgFw0yNjEyMTMxOTMyMTZaGA8yMTI2MTExOTE5MzIxNlowGzEZMBcGA1UEAwwQQ29uY2lsaWF0b3IgVGVzdDCBnzANBgkqhkiG9w0BAQEFAAOBjQAwgYkCgYEA3iZtkKsJ4hvdGuNUAwXA+K0e9R87ce5+nYDtMrX8Wxf75YHg8MRmKVJG5OjaLGMox9dmEhrvAiG2B6Z3h5yqLO0BEgnHuXDH/AKbAWk3RmI0g1BuESzyBBpJAixw22r/pve6Ss0nKbc+XvOFmWG/bJRaIbTP3K/FJtlLLww2SSkCAwEAAaNTMFEwHQYDVR0OBBYEFNlSSOq8aUIK3OPjRcN8oAMFqC2CMB8GA1UdIwQYMBaAFNlSSOq8aUIK3OPjRcN8oAMFqC2CMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADgYEAr8EgKuZs8T5sScCfahpXhFBVVsKuuVoBV2af0Y+zzPBioY4GNkz0JTKT8tdciCqqIhPA/IA/FlGg/gRFeN70wHGyFfb5At7eYkOkgxO5nq5zS5Ts15ndLRbu0TluIJEd+M/p5DNc6IHVILQIRbsV9ng+ANXfTeJc1wF0wCrioYw=";

        class Recorder : IImportStep
        {
            public bool HasError { get; set; }
            public int Finished;
            public void ImportFinished() { Finished++; }
        }

        static string Installed(string part, string exe)
        {
            return Path.Combine(Root, "ZENRETIX Software", "Conciliator", part, exe + ".exe.config");
        }

        static void Install(string part, string exe, string xml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Installed(part, exe)));
            File.WriteAllText(Installed(part, exe), xml);
        }

        static Recorder Import(string extension, string autoConf, string certName = null)
        {
            string dir = Path.Combine(Root, "package" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string content = Path.Combine(dir, autoConf == null ? "readme.txt" : "AutoConf.xml");
            File.WriteAllText(content, autoConf ?? "no configuration");
            string[] files = { content };
            if (certName != null)
            {
                File.WriteAllBytes(Path.Combine(dir, certName), Convert.FromBase64String(CertDer));
                files = new[] { content, Path.Combine(dir, certName) };
            }
            string package = Path.Combine(dir, "package" + extension);
            ZipHelp.Zip(files, package, 4096);
            string temp = Path.Combine(Path.GetTempPath(), "Conciliator");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);

            Recorder step = new Recorder();
            ImportHelper helper = new ImportHelper();
            helper.Step3 = step;
            helper.ImportFile = package;
            helper.StartImport();
            Directory.Delete(dir, true);
            Assert.Equal(1, step.Finished);
            return step;
        }

        static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        static string Value(XmlDocument doc, string key)
        {
            XmlNode node = doc.SelectSingleNode("configuration/appSettings/add[@key='" + key + "']");
            return node == null ? null : node.Attributes["value"].Value;
        }

        [Fact]
        public void ClientPackageMergesTargetsAndKeysAndInstallsItsCertificate()
        {
            Install("Conciliator.ClientService", "ZENRETIX.Conciliator.ClientService",
                "<configuration><appSettings><add key='ClientPlace' value='old' /></appSettings><TargetSection><TargetEntries>" +
                "<TargetEntry sourceIP='127.0.0.1' sourcePort='43001' targetIP='10.0.0.5' targetPort='3389' description='old' targetSSL='false' sourceSSLPort='0' bufferSize='8192' targetCompress='false' active='false' hostID='" + HostID + "' />" +
                "</TargetEntries></TargetSection></configuration>");
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(CertDer));
            string pw = SecurityHelper.DesEncrypt("secret", "TestKey1");

            Recorder step = Import(".ccf",
                "<Installation><Certificates><TrustedPeople><Certificate isClient='true' name='client.cer' thumb='" + cert.Thumbprint + "' pw='" + pw + "' /></TrustedPeople></Certificates>" +
                "<Configuration><Client><appSettings><add key='ClientPlace' value='Zurich' /><add key='ClientID' value='c1' /></appSettings><TargetEntries>" +
                "<TargetEntry sourceIP='127.0.0.1' sourcePort='43001' targetIP='10.0.0.5' targetPort='3389' description='rdp' targetSSL='false' sourceSSLPort='0' bufferSize='8192' targetCompress='false' active='true' hostID='" + HostID + "' />" +
                "<TargetEntry sourceIP='127.0.0.1' sourcePort='43002' targetIP='10.0.0.6' targetPort='5900' description='vnc' targetSSL='false' sourceSSLPort='0' bufferSize='8192' targetCompress='false' active='true' hostID='" + HostID + "' />" +
                "</TargetEntries></Client></Configuration></Installation>", "client.cer");

            // the package's certificate is in Mono's machine store; the test takes it out again
            X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection installed = store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
            store.RemoveRange(installed);
            store.Close();
            Assert.Single(installed);

            Assert.False(step.HasError);
            foreach (string exe in new[] { "ZENRETIX.Conciliator.ClientService", "ZENRETIX.Conciliator.ClientProcess" })
            {
                XmlDocument doc = Load(Installed("Conciliator.ClientService", exe));
                Assert.Equal("Zurich", Value(doc, "ClientPlace"));
                Assert.Equal("c1", Value(doc, "ClientID"));
                XmlNodeList entries = doc.SelectNodes("configuration/TargetSection/TargetEntries/TargetEntry");
                Assert.Equal(2, entries.Count);
                Assert.Equal("rdp", entries[0].Attributes["description"].Value);
                Assert.Equal("true", entries[0].Attributes["active"].Value);
                Assert.Equal("5900", entries[1].Attributes["targetPort"].Value);
                Assert.Equal(HostID, entries[1].Attributes["hostID"].Value);
            }
        }

        [Fact]
        public void HostPackageMergesTargetsAndKeys()
        {
            Install("Conciliator.HostService", "ZENRETIX.Conciliator.HostService",
                "<configuration><appSettings><add key='HostPlace' value='old' /></appSettings><TargetSection><TargetEntries /></TargetSection></configuration>");

            Recorder step = Import(".hcf",
                "<Installation><Configuration><Host><appSettings><add key='HostPlace' value='Bern' /></appSettings><TargetEntries>" +
                "<TargetEntry targetIP='10.0.0.7' targetPort='1433' description='sql' targetSSL='false' sourceSSLPort='0' targetCompress='true' bufferSize='4096' active='true' />" +
                "</TargetEntries></Host></Configuration></Installation>");

            Assert.False(step.HasError);
            XmlDocument doc = Load(Installed("Conciliator.HostService", "ZENRETIX.Conciliator.HostService"));
            Assert.Equal("Bern", Value(doc, "HostPlace"));
            XmlNode entry = doc.SelectSingleNode("configuration/TargetSection/TargetEntries/TargetEntry[@targetIP='10.0.0.7' and @targetPort='1433']");
            Assert.Equal("true", entry.Attributes["targetCompress"].Value);
        }

        [Fact]
        public void ConfiguratorPackageAddsHostAndClientEntries()
        {
            Install("Conciliator.Configurator", "ZENRETIX.Conciliator.Configurator",
                "<configuration><appSettings /><HostSection><HostEntries /></HostSection><ClientSection><ClientEntries>" +
                "<ClientEntry clientID='" + HostID + "' certThumb='AA' name='old' /></ClientEntries></ClientSection></configuration>");

            Recorder step = Import(".acf",
                "<Installation><Configuration><Configurator><appSettings><add key='CertThumb' value='BB' /></appSettings>" +
                "<ClientEntries><ClientEntry clientID='" + HostID + "' certThumb='AA' name='Client 1' /></ClientEntries>" +
                "<HostEntries><HostEntry hostID='" + HostID + "' certThumb='CC' name='Host 1' /></HostEntries>" +
                "</Configurator></Configuration></Installation>");

            Assert.False(step.HasError);
            XmlDocument doc = Load(Installed("Conciliator.Configurator", "ZENRETIX.Conciliator.Configurator"));
            Assert.Equal("BB", Value(doc, "CertThumb"));
            Assert.Equal("Client 1", doc.SelectSingleNode("configuration/ClientSection/ClientEntries/ClientEntry").Attributes["name"].Value);
            Assert.Equal("CC", doc.SelectSingleNode("configuration/HostSection/HostEntries/HostEntry").Attributes["certThumb"].Value);
        }

        [Fact]
        public void PackageWithoutAutoConfEndsWithError()
        {
            Recorder step = Import(".ccf", null);
            Assert.True(step.HasError);
        }
    }
}
