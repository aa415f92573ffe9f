/*
 * Provides DES string encryption to and from Base64, lookup of a certificate in the local
 * machine's personal store by thumbprint, loading of a certificate from a file, and whole-document
 * XML encryption with a certificate. CertEncryptXML gets its certificate from GetCert and replaces
 * the document's root with an EncryptedData element. CertDecryptXML reverses this in place through
 * StoreKeyEncryptedXml, which calls GetCert again with the thumbprint named inside the encrypted
 * key to reach the private key. Each public method wraps a failure in a new Exception that names
 * the assembly, class and method, and keeps the original as the inner exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace ZENRETIX.Conciliator.UtilityLayer
{
    public static class SecurityHelper
    {
        /// <summary>
        /// The ASCII bytes of key serve as both the DES key and the IV, so key must give exactly 8
        /// bytes; any other length fails in CreateEncryptor and comes back as the wrapped
        /// exception. Non-ASCII characters in input become '?' before encryption.
        /// </summary>
        public static string DesEncrypt(string input, string key)
        {
            try
            {
                byte[] bytes = Encoding.ASCII.GetBytes(input);
                byte[] rgbKey = Encoding.ASCII.GetBytes(key);
                byte[] rgbIV = Encoding.ASCII.GetBytes(key);
                var mStream = new MemoryStream(4096);
                var desObj = new DESCryptoServiceProvider();
                ICryptoTransform desEncrypt = desObj.CreateEncryptor(rgbKey, rgbIV);
                var cStream = new CryptoStream(mStream, desEncrypt, CryptoStreamMode.Write);
                cStream.Write(bytes, 0, bytes.Length);
                cStream.FlushFinalBlock();
                // After FlushFinalBlock, Position is the ciphertext length: the input padded up to
                // the next multiple of 8. For example, 5 bytes give 8 and 8 bytes give 16, and 16
                // bytes come out as 24 Base64 characters.
                byte[] results = new byte[mStream.Position];
                mStream.Position = 0;
                mStream.Read(results, 0, results.Length);
                cStream.Close();
                return Convert.ToBase64String(results);
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

        public static string DesDecrypt(string input, string key)
        {
            try
            {
                // Input must be DesEncrypt output made with the same key; a wrong key or damaged
                // text usually fails the padding check and ends in the wrapped exception.
                byte[] bytes = Convert.FromBase64String(input);
                byte[] rgbKey = Encoding.ASCII.GetBytes(key);
                byte[] rgbIV = Encoding.ASCII.GetBytes(key);
                var mStream = new MemoryStream(bytes.Length);
                var desObj = new DESCryptoServiceProvider();
                ICryptoTransform desDecrypt = desObj.CreateDecryptor(rgbKey, rgbIV);
                var cStream = new CryptoStream(mStream, desDecrypt, CryptoStreamMode.Read);
                // The ciphertext is written first and the stream is rewound, because the read-mode
                // CryptoStream pulls and decrypts from mStream's current position.
                mStream.Write(bytes, 0, bytes.Length);
                mStream.Position = 0;

                // StreamReader decodes the plaintext as UTF-8 by default, which reads ASCII bytes
                // from DesEncrypt back unchanged.
                var sReader = new StreamReader(cStream);
                return sReader.ReadToEnd();
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

        /// <summary>
        /// Returns null, not an exception, when no certificate matches. Outside Mono, the true
        /// validOnly flag keeps only certificates whose chain validates.
        /// </summary>
        public static X509Certificate2 GetCert(string thumbprint)
        {
            X509Certificate2 cert = null;

            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.MaxAllowed);
                X509Certificate2Collection certs = store.Certificates;
                
                // Mono's chain check fails for the certificates its stores hold (self-signed:
                // untrusted; CA-signed: revocation unknown), so there only the validity period is checked.
                bool isMono = Type.GetType("Mono.Runtime") != null;
                X509Certificate2Collection selectCollection = certs.Find(X509FindType.FindByThumbprint, thumbprint, !isMono);
                if (isMono)
                    selectCollection = selectCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                // If several certificates match, the last one is kept; if none match, cert stays
                // null.
                foreach (X509Certificate2 cert1 in selectCollection)
                {
                    byte[] rawdata = cert1.RawData;
                    cert = cert1;
                }

                store.Close();
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }

            return cert;
        }

        public static X509Certificate2 GetCertFile(string certificateFile,string certificatePassword)
        {
            X509Certificate2 cert = null;

            try
            {
                // MachineKeySet and PersistKeySet place the imported private key in the machine
                // key store rather than the user profile, and leave it there after the object is
                // released.
                cert = new X509Certificate2(certificateFile, certificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }

            return cert;
        }

        public static X509Certificate2 GetCertFile(string certificateFile)
        {
            X509Certificate2 cert = null;

            try
            {
                // Loads the file with no password and with the default key storage flags.
                cert = new X509Certificate2(certificateFile);
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }

            return cert;
        }

        /// <summary>
        /// Decrypts in place: each EncryptedData element is replaced by its plaintext, and
        /// StoreKeyEncryptedXml supplies the key for it.
        /// </summary>
        public static void CertDecryptXML(XmlDocument xmlDoc)
        {
            try
            {
                // Create an EncryptedXml object.
                var xmlEncrypt = new StoreKeyEncryptedXml(xmlDoc);

                // Decrypt the XmlDocument.
                xmlEncrypt.DecryptDocument();
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }


        /// <summary>
        /// Mono's EncryptedXml neither looks up the certificate that an EncryptedKey names by its
        /// X509Data nor knows the xmlenc AES names. This takes the certificate's private key from
        /// where CertEncryptXML took the certificate (GetCert) and gives the AES key that
        /// EncryptedXml.Encrypt(element, certificate) made; anything else goes to EncryptedXml.
        /// </summary>
        private class StoreKeyEncryptedXml : EncryptedXml
        {
            public StoreKeyEncryptedXml(XmlDocument document) : base(document) { }

            /// <summary>
            /// Looks through the data's KeyInfo for an EncryptedKey whose own KeyInfo lists X509
            /// certificates, and looks up each listed certificate in the store by thumbprint. The
            /// first one found with a private key unwraps the session key.
            /// </summary>
            public override SymmetricAlgorithm GetDecryptionKey(EncryptedData encryptedData, string symmetricAlgorithmUri)
            {
                foreach (KeyInfoClause clause in encryptedData.KeyInfo)
                {
                    if (!(clause is KeyInfoEncryptedKey))
                        continue;
                    EncryptedKey encryptedKey = ((KeyInfoEncryptedKey)clause).EncryptedKey;
                    foreach (KeyInfoClause keyClause in encryptedKey.KeyInfo)
                    {
                        if (!(keyClause is KeyInfoX509Data))
                            continue;
                        foreach (X509Certificate2 named in ((KeyInfoX509Data)keyClause).Certificates)
                        {
                            X509Certificate2 cert = GetCert(named.Thumbprint);
                            if (cert != null && cert.HasPrivateKey)
                            {
                                var aes = new RijndaelManaged();
                                // The flag selects OAEP padding when the key algorithm is the
                                // RSA-OAEP URI and PKCS#1 v1.5 otherwise. The unwrapped key's
                                // length (16, 24 or 32 bytes) sets the AES key size.
                                aes.Key = DecryptKey(encryptedKey.CipherData.CipherValue, (RSA)cert.PrivateKey, encryptedKey.EncryptionMethod.KeyAlgorithm == XmlEncRSAOAEPUrl);
                                return aes;
                            }
                        }
                    }
                }
                // If no listed certificate is found in the store with a private key, the base
                // class resolves the key in its usual way.
                return base.GetDecryptionKey(encryptedData, symmetricAlgorithmUri);
            }
        }

        /// <summary>
        /// Encrypt(element, certificate) creates a new AES session key and encrypts the root with
        /// it. It then wraps that key with the certificate's RSA public key and puts the
        /// certificate into the EncryptedKey's KeyInfo, which is exactly what StoreKeyEncryptedXml
        /// reads back. If GetCert returns null, Encrypt throws, and the exception is wrapped below.
        /// </summary>
        public static void CertEncryptXML(XmlDocument xmlDoc, string thumb)
        {
            try
            {
                X509Certificate2 cer = GetCert(thumb);

                var xmlEncrypt = new EncryptedXml();
                XmlElement root = xmlDoc.DocumentElement;

                EncryptedData ed = xmlEncrypt.Encrypt(root, cer);
                // With content set to false, the whole root element, tag included, is replaced, so
                // the document's root becomes the EncryptedData element until it is decrypted.
                EncryptedXml.ReplaceElement(root, ed, false);
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }
    }
}
