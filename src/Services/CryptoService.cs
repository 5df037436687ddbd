using DQR_API.Models;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DQR_API.Services
{
    /// <summary>
    /// The bank's hybrid scheme: a fresh AES session key encrypts the payload (CBC, PKCS7), and the
    /// session key itself is encrypted with RSA (PKCS#1 v1.5, as OaepHashingAlgorithm NONE says).
    /// </summary>
    public static class CryptoService
    {
        public static EncryptionResult EncryptRequest(string payload, string publicKeyPath)
        {
            using (var aes = new AesCryptoServiceProvider())
            using (var cert = new X509Certificate2(publicKeyPath))
            using (var rsa = cert.GetRSAPublicKey())
            {
                aes.KeySize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateKey();
                aes.GenerateIV();

                using (var encryptor = aes.CreateEncryptor())
                {
                    var plainBytes = Encoding.UTF8.GetBytes(payload);
                    return new EncryptionResult
                    {
                        EncryptedKey = Convert.ToBase64String(rsa.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1)),
                        Iv = Convert.ToBase64String(aes.IV),
                        EncryptedData = Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length))
                    };
                }
            }
        }

        /// <summary>
        /// The session key is decrypted with the client's PFX private key; the first 16 bytes of
        /// the data are the IV and the rest is the cipher text.
        /// </summary>
        public static string DecryptResponseWithPrependedIv(string encryptedData, string encryptedKey, string pfxPath, string pfxPassword)
        {
            using (var cert = new X509Certificate2(pfxPath, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable))
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa == null)
                    throw new Exception("Private key not found in provided certificate.");
                var sessionKey = rsa.Decrypt(Convert.FromBase64String(encryptedKey), RSAEncryptionPadding.Pkcs1);

                // The data has the layout of the IDFC AES scheme: Base64 of the IV followed by the cipher text.
                return JwtGeneratorIDFC.Decrypt(encryptedData, BitConverter.ToString(sessionKey).Replace("-", ""));
            }
        }
    }
}
