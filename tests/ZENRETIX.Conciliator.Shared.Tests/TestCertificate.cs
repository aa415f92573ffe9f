using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZENRETIX.Conciliator.Shared.Tests
{
    /// <summary>A self-signed certificate with key, made by openssl in a folder of its own (PFX in the form Mono reads).</summary>
    public sealed class TestCertificate : IDisposable
    {
        public TestCertificate(string name)
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // Mono's key store gives back no private key for a key whose private exponent is a byte shorter than
            // its modulus (about one key in twenty); such a key is made again.
            byte[] exponent;
            do
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + name + " -keyout k.pem -out c.pem");
                Run("openssl", "x509 -in c.pem -outform DER -out c.cer");
                Run("openssl", "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:pw -inkey k.pem -in c.pem -out c.pfx");
                Certificate = new X509Certificate2(Path.Combine(Folder, "c.pfx"), "pw");
                exponent = ((RSA)Certificate.PrivateKey).ExportParameters(true).D;
            }
            while (exponent.Length < 256 || exponent[0] == 0);
        }

        public string Folder { get; private set; }
        public X509Certificate2 Certificate { get; private set; }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public void Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(file + " " + arguments + ": " + output);
            }
        }
    }
}
