/*
 * Turns an RSA key read by KeyProvider into an SSH.NET PrivateKeyFile, and creates, exports, saves
 * and loads such keys for SFTP settings. The settings keep the key base64-encoded in KeyContent
 * together with KeyPassword, and each export first decodes it with that password.
 */
using Renci.SshNet;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Obbenix.Core.Bcl.EBICS.Keys;
using ObbenixBCL.EBICS.Keys;
using Renci.SshNet.Common;
using System.IO;

namespace SelviRel
{
    public static class SFTPHelper
    {
        #region Constructors
        private static readonly FieldInfo _keyField;
        private static readonly PropertyInfo _hostKeyProperty;
        /// <summary>
        /// Resolved once by name on PrivateKeyFile, for use when building key files.
        /// </summary>
        static SFTPHelper()
        {
            _keyField = typeof(PrivateKeyFile).GetField("_key");
            _hostKeyProperty = typeof(PrivateKeyFile).GetProperty("HostKey");
        }
        #endregion
        #region Static methods
        /// <summary>
        /// Builds the PrivateKeyFile with GetUninitializedObject, so no constructor runs, then
        /// exports the private RSA parameters, wraps them as an "ssh-rsa" host key and writes it
        /// into HostKey through reflection.
        /// </summary>
        public static PrivateKeyFile CreatePrivateKeyFile(byte[] bytes, string pass)
        {
            PrivateKeyFile result = FormatterServices.GetUninitializedObject(typeof(PrivateKeyFile)) as PrivateKeyFile;
            var key = KeyProvider.GetKeyFromBytes(bytes, pass);
            RSAParameters parameters = key.PrivateKey.ExportParameters(true);
            var rsaKey = new Renci.SshNet.Security.RsaKey(GetBigInteger(parameters.Modulus), GetBigInteger(parameters.Exponent),
                GetBigInteger(parameters.D), GetBigInteger(parameters.P), GetBigInteger(parameters.Q), GetBigInteger(parameters.InverseQ));
            Renci.SshNet.Security.KeyHostAlgorithm hostKey = new Renci.SshNet.Security.KeyHostAlgorithm("ssh-rsa", rsaKey);
            _hostKeyProperty.SetValue(result, hostKey);
            return result;
        }
        /// <summary>
        /// RSAParameters hold unsigned big-endian bytes, while BigInteger reads little-endian two's
        /// complement; reversing fixes the order and the added zero byte keeps the value positive.
        /// Example: {0x80} becomes {0x80, 0x00}, which reads as 128, not -128.
        /// </summary>
        private static BigInteger GetBigInteger(byte[] bytes)
        {
            return new BigInteger(bytes.Reverse().Concat(new byte[] { 0 }).ToArray());
        }
        /// <summary>
        /// Generates the key on a background task, with a new GUID string as its password. Any
        /// exception yields null, and then the settings are left unchanged.
        /// </summary>
        public static async Task GenerateKeyAsync(this SFTPServerSettings settings, int keySize)
        {
            string password = Guid.NewGuid().ToString();
            var bytes = await Task.Factory.StartNew(() =>
            {
                try
                {
                    RSACryptoServiceProvider csp = new RSACryptoServiceProvider(keySize);
                    csp.PersistKeyInCsp = false;
                    KeyWriter keyWriter = new KeyWriter();
                    string result = keyWriter.ExportPrivateKey(csp, password, null);
                    return Encoding.UTF8.GetBytes(result);
                }
                catch
                {
                    return null;
                }
            });
            if (bytes == null)
                return;
            settings.KeyContent = Convert.ToBase64String(bytes);
            settings.KeyPassword = password;
        }
        public static string GenerateKeyFile(this SFTPServerSettings settings, string password)
        {
            var key = KeyProvider.GetKeyFromBytes(Convert.FromBase64String(settings.KeyContent), settings.KeyPassword);
            KeyWriter keyWriter = new KeyWriter();
            return keyWriter.ExportPrivateKey(key, password, null);
        }
        public static string GeneratePublicKeyFile(this SFTPServerSettings settings)
        {
            var key = KeyProvider.GetKeyFromBytes(Convert.FromBase64String(settings.KeyContent), settings.KeyPassword);
            KeyWriter keyWriter = new KeyWriter();
            return keyWriter.ExportPublicKey(key);
        }
        public static void SaveKeyFile(this SFTPServerSettings settings,string path, string password)
        {
            File.WriteAllText(path, GenerateKeyFile(settings, password), Encoding.ASCII);
        }
        public static void SavePubKeyFile(this SFTPServerSettings settings, string path)
        {
            File.WriteAllText(path, GeneratePublicKeyFile(settings), Encoding.ASCII);
        }
        /// <summary>
        /// CreatePrivateKeyFile only checks that the bytes and password yield a key; its result is
        /// dropped, and a failure there throws before the settings change.
        /// </summary>
        public static void LoadKeyFile(this SFTPServerSettings settings, string path, string password)
        {
            var bytes = File.ReadAllBytes(path);
            CreatePrivateKeyFile(bytes, password);
            settings.KeyContent = Convert.ToBase64String(bytes);
            settings.KeyPassword = password;
        }
        #endregion
    }
}
