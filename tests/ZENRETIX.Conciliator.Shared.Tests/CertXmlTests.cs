using System;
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
        /// (LocalMachine\My, found by thumbprint) and decrypted with that certificate's key. An expired
        /// certificate in the store is not found (Mono's store hands it out like any other).
        /// </summary>
        [Fact]
        public void ConfigEncryptedForTheStoreCertificateDecryptsBack()
        {
            var made = new TestCertificate("ConciliatorXmlTest");
            string thumb = made.Certificate.Thumbprint;
            RSA expiredKey = RSA.Create();
            var builder = new Mono.Security.X509.X509CertificateBuilder(3) { SerialNumber = new byte[] { 1 }, IssuerName = "CN=ConciliatorExpiredTest", SubjectName = "CN=ConciliatorExpiredTest", NotBefore = DateTime.Now.AddDays(-10), NotAfter = DateTime.Now.AddDays(-1), SubjectPublicKey = expiredKey };
            var expired = new X509Certificate2(builder.Sign(expiredKey));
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

                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(expired);
                    Assert.NotEmpty(store.Certificates.Find(X509FindType.FindByThumbprint, expired.Thumbprint, false));
                }
                Assert.Null(SecurityHelper.GetCert(expired.Thumbprint));
            }
            finally
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Remove(made.Certificate);
                store.Remove(expired);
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
