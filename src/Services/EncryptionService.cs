using DQR_API.Models;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DQR_API.Services
{
    /// <summary>
    /// Encrypts requests to the bank with its public certificate. The certificate is read only
    /// when a request is encrypted, so the service can be built where no ICICI key file is in use.
    /// </summary>
    public class EncryptionService
    {
        private readonly string _publicKeyPath;

        public EncryptionService(string publicKeyPath)
        {
            _publicKeyPath = publicKeyPath;
        }

        public EncryptedRequest CreateEncryptedRequest(string payload, string service)
        {
            EncryptionResult encResult = CryptoService.EncryptRequest(payload, _publicKeyPath);
            return new EncryptedRequest
            {
                requestId = Guid.NewGuid().ToString(),
                service = service,
                encryptedKey = encResult.EncryptedKey,
                oaephashingAlgorithm = "NONE",
                iv = encResult.Iv,
                encryptedData = encResult.EncryptedData,
                clientInfo = "",
                optionalParam = ""
            };
        }

        /// <summary>
        /// The whole payload RSA-encrypted (PKCS#1 v1.5) with the bank's public key, as Base64.
        /// </summary>
        public string EncryptPayload(string payload)
        {
            using (var cert = new X509Certificate2(_publicKeyPath))
            using (var rsa = cert.GetRSAPublicKey())
            {
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(payload), RSAEncryptionPadding.Pkcs1));
            }
        }

        public string DecryptBase64WithPrivateKey(string base64Cipher, string pfxPath, string pfxPassword)
        {
            return JwtGeneratorIDFC.DecryptBase64WithPrivateKey(base64Cipher, pfxPath, pfxPassword);
        }
    }
}
