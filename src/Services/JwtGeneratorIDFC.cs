/*
 * Client-side helpers for an OAuth exchange and payload protection. GenerateJwt signs a
 * short-lived assertion with the RSA key from a PFX file. GetBearerTokenAsync sends that assertion
 * to the token URL and returns the access token, so the JWT has to be generated first. Encrypt and
 * Decrypt use AES-CBC with a hex key and a random IV prefixed to the ciphertext, ComputeHmac gives
 * lowercase hex SHA-256 HMACs, and DecryptBase64WithPrivateKey unwraps RSA-encrypted text with the
 * certificate's key.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace DQR_API.Services
{
    public static class JwtGeneratorIDFC
    {
        public static string GenerateJwt(string clientId, string kid)
        {
            // The ClientID setting supplies the PFX file path and ClientSecret supplies its
            // password. The issuer comes in as the clientId parameter instead.
            string pfxPath = ConfigurationManager.AppSettings["ClientID"];
            string pfxPassword = ConfigurationManager.AppSettings["ClientSecret"];
            // The audience is the same URL that GetBearerTokenAsync posts to.
            string audience = ConfigurationManager.AppSettings["IDFC_OAUTHAPI_URL"];

            File.ReadAllText(pfxPath);

            using (var cert = new X509Certificate2(pfxPath, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable))
            using (var rsa = cert.GetRSAPrivateKey())
            {
                var tokenHandler = new JwtSecurityTokenHandler();

                if (rsa == null)
                    throw new Exception("Private key not found in provided certificate.");

                // The kid is written into the JWT header so the server can pick the matching
                // public key.
                var rsaKey = new RsaSecurityKey(rsa) { KeyId = kid };

                var credentials = new SigningCredentials(rsaKey, SecurityAlgorithms.RsaSha256);
                // The key is disposed at the end of this call, so no cached signature provider may keep it for the next.
                credentials.CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false };

                var now = DateTimeOffset.UtcNow;

                // The token is valid from now until five minutes later. Calling code needs a fresh
                // token after that.
                var token = new JwtSecurityToken(
                    issuer: clientId,
                    audience: audience,
                    claims: null,
                    notBefore: now.UtcDateTime,
                    expires: now.AddMinutes(5).UtcDateTime,
                    signingCredentials: credentials
                );

                // sub repeats the issuer, and jti gets a new GUID on every call, so no two tokens
                // share an id.
                token.Payload["sub"] = clientId;
                token.Payload["jti"] = Guid.NewGuid().ToString();

                return tokenHandler.WriteToken(token);
            }

        }

        /// <summary>
        /// Posts a client-credentials grant that authenticates with the signed JWT instead of a
        /// secret.
        /// </summary>
        public static async Task<string> GetBearerTokenAsync(string clientId, string jwt)
        {
            string tokenUrl = ConfigurationManager.AppSettings["IDFC_OAUTHAPI_URL"];

            using (var http = new HttpClient())
            {
                var content = new FormUrlEncodedContent(new[]
                {
                new KeyValuePair<string, string>("grant_type", "client_credentials"),
                new KeyValuePair<string, string>("scope", "acquirer-merchant-fetch-dynamic-qr merchant-upi-services-fin"),
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"),
                new KeyValuePair<string, string>("client_assertion", jwt)
               });

                var response = await http.PostAsync(tokenUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                // Parsed dynamically. If access_token is absent the cast yields null, and a body
                // that is not JSON throws.
                dynamic parsed = Newtonsoft.Json.JsonConvert.DeserializeObject(responseBody);
                return (string)parsed.access_token;
            }
        }

        /// <summary>
        /// The key length sets the AES size: 32 hex characters give AES-128 and 64 give AES-256.
        /// Other lengths fail when the key is assigned.
        /// </summary>
        public static string Encrypt(string plainText, string hexKey)
        {
            var keyBytes = HexToBytes(hexKey);
            var iv = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(iv);
            }

            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = keyBytes;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var encryptor = aes.CreateEncryptor())
                {
                    var plainBytes = Encoding.UTF8.GetBytes(plainText);
                    var cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                    // The output is the 16-byte IV followed by the ciphertext. For "hello" (5
                    // bytes), padding gives 16 bytes, the total is 32 bytes, and the result is 44
                    // base64 characters.
                    var result = new byte[iv.Length + cipherBytes.Length];
                    Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                    Buffer.BlockCopy(cipherBytes, 0, result, iv.Length, cipherBytes.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt: it reads the first 16 bytes as the IV and the rest as ciphertext.
        /// Input under 16 bytes throws, and a wrong key usually fails at padding removal.
        /// </summary>
        public static string Decrypt(string base64, string hexKey)
        {
            var combined = Convert.FromBase64String(base64);
            var key = HexToBytes(hexKey);

            var iv = new byte[16];
            Buffer.BlockCopy(combined, 0, iv, 0, iv.Length);

            var cipherBytes = new byte[combined.Length - iv.Length];
            Buffer.BlockCopy(combined, iv.Length, cipherBytes, 0, cipherBytes.Length);

            using (var aes = new AesCryptoServiceProvider())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor())
                {
                    var decryptedBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                    return Encoding.UTF8.GetString(decryptedBytes);
                }
            }
        }

        /// <summary>
        /// Reads two characters per byte, so "0aFF" gives {0x0A, 0xFF}. With an odd length the last
        /// character is dropped, and characters that are not hex throw.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            int len = hex.Length / 2;
            var bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Always 64 lowercase hex characters. ValidateHmac compares case-insensitively, so it
        /// accepts this output.
        /// </summary>
        public static string ComputeHmac(string jsonWithoutHmac, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(jsonWithoutHmac));
                var sb = new StringBuilder();
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Undoes RSA encryption with PKCS#1 v1.5 padding using the certificate's private key. The
        /// result is read as UTF-8 text.
        /// </summary>
        public static string DecryptBase64WithPrivateKey(string base64Cipher, string pfxPath, string pfxPassword)
        {
            var cipherBytes = Convert.FromBase64String(base64Cipher);

            using (var cert = new X509Certificate2(pfxPath, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable))
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa == null)
                    throw new Exception("Private key not found in provided certificate.");

                var decryptedBytes = rsa.Decrypt(cipherBytes, RSAEncryptionPadding.Pkcs1);
                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }


    }
}
