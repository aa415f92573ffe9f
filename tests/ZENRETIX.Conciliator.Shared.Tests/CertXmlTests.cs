using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Shared.Tests
{
    public class CertXmlTests
    {
        /// <summary>
        /// The client config that travels to the configurator: encrypted for the machine certificate
        /// (LocalMachine\My, found by thumbprint) and decrypted with that certificate's key.
        /// </summary>
        [Fact]
        public void ConfigEncryptedForTheStoreCertificateDecryptsBack()
        {
            var made = new TestCertificate("ConciliatorXmlTest");
            string thumb = made.Certificate.Thumbprint;
            try
            {
                made.Run("certmgr", "-add -c -m My c.cer");
                made.Run("certmgr", "-importKey -c -m -p pw My c.pfx");
                var doc = new XmlDocument();
                doc.LoadXml("<configuration><appSettings><add key=\"WCFForwarderHost\" value=\"127.0.0.1:41330\" /></appSettings></configuration>");
                string plain = doc.OuterXml;

                SecurityHelper.CertEncryptXML(doc, thumb);
                Assert.DoesNotContain("WCFForwarderHost", doc.OuterXml);
                Assert.Equal("EncryptedData", doc.DocumentElement.LocalName);

                SecurityHelper.CertDecryptXML(doc);
                Assert.Equal(plain, doc.OuterXml);
            }
            finally
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(made.Certificate);
                store.Close();
                // the key that certmgr stored for this certificate (Mono keeps machine keys as files holding the modulus)
                string modulus = System.Convert.ToBase64String(((RSA)made.Certificate.PublicKey.Key).ExportParameters(false).Modulus);
                foreach (string key in Directory.GetFiles("/usr/share/.mono/keypairs").Where(f => File.ReadAllText(f).Contains(modulus)))
                    File.Delete(key);
                made.Dispose();
            }
        }
    }
}
