using System;
using System.IO;
using Xunit;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.UtilityLayer.Tests
{
    public class UtilityLayerTests
    {
        [Fact]
        public void ZipThenUnZipWithItsPasswordGivesTheFilesBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string dst = Path.Combine(dir, "out");
            Directory.CreateDirectory(dst);
            string a = Path.Combine(dir, "a.xml"), b = Path.Combine(dir, "b.cer");
            File.WriteAllText(a, "<AutoConf><Key value=\"1\" /></AutoConf>");
            File.WriteAllBytes(b, new byte[] { 0, 1, 2, 250, 251, 252 });

            ZipHelp.Zip(new[] { a, b }, Path.Combine(dir, "p.ccf"), 4);
            ZipHelp.UnZip(Path.Combine(dir, "p.ccf"), dst, 4);

            Assert.Equal(File.ReadAllText(a), File.ReadAllText(Path.Combine(dst, "a.xml")));
            Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(dst, "b.cer")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void DesEncryptThenDecryptGivesTheTextBackAndAWrongKeyFails()
        {
            string secret = SecurityHelper.DesEncrypt("certificate password", "k3y4DES!");

            Assert.NotEqual("certificate password", secret);
            Assert.Equal("certificate password", SecurityHelper.DesDecrypt(secret, "k3y4DES!"));
            Assert.Throws<Exception>(() => SecurityHelper.DesDecrypt(secret, "otherKey"));
        }
    }
}
