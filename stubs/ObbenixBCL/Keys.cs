// Stand-in for the key files of the ObbenixBCL library, which this repository does not hold. Private RSA keys are
// written and read as PKCS#1 PEM, with a password encrypted the OpenSSL way (Proc-Type/DEK-Info, AES-CBC or
// DES-EDE3-CBC), which SSH.NET and OpenSSH read; public keys are written as OpenSSH "ssh-rsa" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obbenix.Core.Bcl.EBICS.Keys;

namespace Obbenix.Core.Bcl.EBICS.Keys
{
    /// <summary>A key read from a key file.</summary>
    public class RsaKeyPair
    {
        public RsaKeyPair(RSA privateKey)
        {
            PrivateKey = privateKey;
        }

        public RSA PrivateKey { get; }
    }
}

namespace ObbenixBCL.EBICS.Keys
{
    public static class KeyProvider
    {
        /// <summary>Reads a PEM RSA private key file; a wrong password throws.</summary>
        public static RsaKeyPair GetKeyFromBytes(byte[] bytes, string password)
        {
            var lines = Encoding.ASCII.GetString(bytes).Split('\n').Select(l => l.Trim()).ToList();
            int begin = lines.FindIndex(l => l.StartsWith("-----BEGIN RSA PRIVATE KEY"));
            int end = lines.FindIndex(l => l.StartsWith("-----END RSA PRIVATE KEY"));
            if (begin < 0 || end < begin)
                throw new FormatException("No RSA private key");
            var body = lines.Skip(begin + 1).Take(end - begin - 1).ToList();
            var dekInfo = body.FirstOrDefault(l => l.StartsWith("DEK-Info:"));
            var der = Convert.FromBase64String(string.Concat(body.Where(l => l.Length > 0 && !l.Contains(":"))));
            if (dekInfo != null)
            {
                var parts = dekInfo.Substring(9).Trim().Split(',');
                var iv = Enumerable.Range(0, parts[1].Length / 2).Select(i => Convert.ToByte(parts[1].Substring(i * 2, 2), 16)).ToArray();
                using (var cipher = KeyWriter.Cipher(parts[0], password, iv))
                using (var decryptor = cipher.CreateDecryptor())
                    der = decryptor.TransformFinalBlock(der, 0, der.Length);
            }
            var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.ImportParameters(ReadPkcs1(der));
            return new RsaKeyPair(rsa);
        }

        private static RSAParameters ReadPkcs1(byte[] der)
        {
            int pos = 0;
            ReadHeader(der, ref pos, 0x30);
            var values = new byte[9][];
            for (int i = 0; i < values.Length; i++)
            {
                int length = ReadHeader(der, ref pos, 0x02);
                values[i] = der.Skip(pos).Take(length).SkipWhile(b => b == 0).ToArray();
                pos += length;
            }
            int size = values[1].Length, half = (size + 1) / 2;
            return new RSAParameters
            {
                Modulus = values[1], Exponent = values[2], D = Pad(values[3], size), P = Pad(values[4], half),
                Q = Pad(values[5], half), DP = Pad(values[6], half), DQ = Pad(values[7], half), InverseQ = Pad(values[8], half)
            };
        }

        private static byte[] Pad(byte[] value, int length)
        {
            return value.Length >= length ? value : new byte[length - value.Length].Concat(value).ToArray();
        }

        private static int ReadHeader(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag)
                throw new CryptographicException("Bad key data or wrong password");
            int length = der[pos++];
            if (length > 0x80)
            {
                int count = length - 0x80;
                length = 0;
                for (int i = 0; i < count; i++)
                    length = length * 256 + der[pos++];
            }
            return length;
        }
    }

    public class KeyWriter
    {
        /// <summary>PEM text of the key; with a password it is encrypted with the cipher (null: AES-128-CBC).</summary>
        public string ExportPrivateKey(RSACryptoServiceProvider key, string password, string cipherName)
        {
            return ExportPrivateKey(key.ExportParameters(true), password, cipherName);
        }

        public string ExportPrivateKey(RsaKeyPair key, string password, string cipherName)
        {
            return ExportPrivateKey(key.PrivateKey.ExportParameters(true), password, cipherName);
        }

        /// <summary>The public key as an OpenSSH authorized_keys line.</summary>
        public string ExportPublicKey(RsaKeyPair key)
        {
            var p = key.PrivateKey.ExportParameters(false);
            var blob = new MemoryStream();
            foreach (var part in new[] { Encoding.ASCII.GetBytes("ssh-rsa"), Unsigned(p.Exponent), Unsigned(p.Modulus) })
            {
                blob.Write(new[] { (byte)(part.Length >> 24), (byte)(part.Length >> 16), (byte)(part.Length >> 8), (byte)part.Length }, 0, 4);
                blob.Write(part, 0, part.Length);
            }
            return "ssh-rsa " + Convert.ToBase64String(blob.ToArray()) + "\n";
        }

        private string ExportPrivateKey(RSAParameters p, string password, string cipherName)
        {
            var der = Der(0x30, new[] { new byte[] { 0 }, p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }
                .SelectMany(v => Der(0x02, Unsigned(v))).ToArray());
            var text = new StringBuilder("-----BEGIN RSA PRIVATE KEY-----\n");
            if (!string.IsNullOrEmpty(password))
            {
                cipherName = cipherName ?? "AES-128-CBC";
                var iv = new byte[cipherName.StartsWith("AES") ? 16 : 8];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(iv);
                using (var cipher = Cipher(cipherName, password, iv))
                using (var encryptor = cipher.CreateEncryptor())
                    der = encryptor.TransformFinalBlock(der, 0, der.Length);
                text.Append("Proc-Type: 4,ENCRYPTED\nDEK-Info: " + cipherName + "," + BitConverter.ToString(iv).Replace("-", "") + "\n\n");
            }
            var base64 = Convert.ToBase64String(der);
            for (int i = 0; i < base64.Length; i += 64)
                text.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append('\n');
            return text.Append("-----END RSA PRIVATE KEY-----\n").ToString();
        }

        /// <summary>
        /// The PEM cipher: the key comes from MD5 over the password and the first 8 bytes of the IV, as OpenSSL's
        /// EVP_BytesToKey does.
        /// </summary>
        internal static SymmetricAlgorithm Cipher(string name, string password, byte[] iv)
        {
            SymmetricAlgorithm cipher;
            int keyLength;
            if (name == "DES-EDE3-CBC")
            {
                cipher = TripleDES.Create();
                keyLength = 24;
            }
            else if (name.StartsWith("AES-") && name.EndsWith("-CBC"))
            {
                cipher = Aes.Create();
                keyLength = int.Parse(name.Substring(4, 3)) / 8;
            }
            else
                throw new NotSupportedException("Key cipher " + name);
            var key = new List<byte>();
            var block = new byte[0];
            using (var md5 = MD5.Create())
                while (key.Count < keyLength)
                {
                    block = md5.ComputeHash(block.Concat(Encoding.UTF8.GetBytes(password)).Concat(iv.Take(8)).ToArray());
                    key.AddRange(block);
                }
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.PKCS7;
            cipher.Key = key.Take(keyLength).ToArray();
            cipher.IV = iv;
            return cipher;
        }

        private static byte[] Unsigned(byte[] value)
        {
            value = value.SkipWhile(b => b == 0).ToArray();
            return value.Length == 0 || value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            var header = new List<byte> { tag };
            if (content.Length < 0x80)
                header.Add((byte)content.Length);
            else
            {
                var length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                header.Add((byte)(0x80 + length.Length));
                header.AddRange(length);
            }
            return header.Concat(content).ToArray();
        }
    }
}
