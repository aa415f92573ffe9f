using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Renci.SshNet;
using Xunit;

namespace SelviRel.Tests
{
    public class SftpHelperTests
    {
        [Fact]
        public async Task GeneratedKeyTravelsThroughFilesIntoSshNet()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var settings = new SFTPServerSettings();
            await settings.GenerateKeyAsync(2048);
            settings.SaveKeyFile(Path.Combine(folder, "id_rsa"), "secret");
            settings.SavePubKeyFile(Path.Combine(folder, "id_rsa.pub"));

            // SSH.NET reads the exported file with its own reader.
            using (var sshKey = new PrivateKeyFile(Path.Combine(folder, "id_rsa"), "secret"))
                Assert.Equal(2048, ((Renci.SshNet.Security.RsaKey)((Renci.SshNet.Security.KeyHostAlgorithm)sshKey.HostKey).Key).KeyLength);
            var loaded = new SFTPServerSettings();
            Assert.ThrowsAny<CryptographicException>(() => loaded.LoadKeyFile(Path.Combine(folder, "id_rsa"), "wrong"));
            Assert.Null(loaded.KeyContent);
            loaded.LoadKeyFile(Path.Combine(folder, "id_rsa"), "secret");
            var keyFile = SFTPHelper.CreatePrivateKeyFile(System.Convert.FromBase64String(loaded.KeyContent), loaded.KeyPassword);
            var authentication = new PrivateKeyAuthenticationMethod("user", keyFile);

            Assert.Equal(File.ReadAllText(Path.Combine(folder, "id_rsa.pub")), loaded.GeneratePublicKeyFile());
            Assert.StartsWith("ssh-rsa AAAAB3NzaC1yc2E", loaded.GeneratePublicKeyFile());
            Assert.Same(keyFile, authentication.KeyFiles.Single());
            Assert.NotNull(keyFile.HostKey);
            Directory.Delete(folder, true);
        }
    }
}
