using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ZENRETIX.Conciliator.Configurator.Tests
{
    /// <summary>
    /// The configurator's shipped exe.config, read through its own section classes as
    /// UILogic reads it, after hosts and clients were registered in it in the shape UILogic and
    /// the importer write.
    /// </summary>
    public class ConfigSectionTests
    {
        const string Default = "12345678-1234-1234-1234-123456789012";

        static string Shipped()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZENRETIX.Conciliator.Configurator.exe.config");
        }

        [Fact]
        public void ShippedConfigHoldsEveryKeyTheConfiguratorReads()
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = Shipped() }, ConfigurationUserLevel.None);
            foreach (string key in new[] { "ClientID", "ClientPlace", "KeepAliveInterval", "WCFForwarderHost", "WCFForwarderBrokerHost",
                                           "WCFForwarderBrokerModus", "UseHttpforProxy", "CertThumb", "CertDMZThumb", "NamedInstance" })
                Assert.NotNull(config.AppSettings.Settings[key]);
            Guid id = new Guid(config.AppSettings.Settings["ClientID"].Value);
            Assert.False(bool.Parse(config.AppSettings.Settings["WCFForwarderBrokerModus"].Value));
            Assert.StartsWith("127.0.0.1:", config.AppSettings.Settings["WCFForwarderHost"].Value);
        }

        [Fact]
        public void RegisteredHostsAndClientsAreReadBesideTheDefaultEntry()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Shipped());
            string hostID = Guid.NewGuid().ToString(), clientID = Guid.NewGuid().ToString();
            XmlElement host = doc.CreateElement("HostEntry");
            host.SetAttribute("hostID", hostID);
            host.SetAttribute("certThumb", new string('A', 40));
            host.SetAttribute("name", "");
            doc.SelectSingleNode("//configuration/HostSection/HostEntries").AppendChild(host);
            XmlElement client = doc.CreateElement("ClientEntry");
            client.SetAttribute("clientID", clientID);
            client.SetAttribute("certThumb", new string('B', 40));
            client.SetAttribute("name", "Client 1");
            doc.SelectSingleNode("//configuration/ClientSection/ClientEntries").AppendChild(client);
            string path = Path.Combine(Path.GetTempPath(), "configurator-" + Guid.NewGuid().ToString("N") + ".config");
            doc.Save(path);

            try
            {
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                    new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);

                HostEntry[] hosts = ((HostSection)config.GetSection("HostSection")).HostEntries.Cast<HostEntry>().ToArray();
                Assert.Equal(new[] { Default, hostID }, hosts.Select(h => h.HostID.ToString()));
                Assert.Equal(new string('A', 40), hosts[1].CertThumb);

                ClientEntry[] clients = ((ClientSection)config.GetSection("ClientSection")).ClientEntries.Cast<ClientEntry>().ToArray();
                Assert.Equal(new[] { Default, clientID }, clients.Select(c => c.ClientID.ToString()));
                Assert.Equal(new string('B', 40), clients[1].CertThumb);
                Assert.Equal("Client 1", clients[1].Name);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
