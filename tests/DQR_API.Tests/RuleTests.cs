/*
 * Checks that each encryption path used with the banks decrypts back to the payload only with the
 * matching key, and that UPI payment strings are built exactly. Key files, the client PFX and its
 * password all come from Site, so the tests need the key material under the repository's .run/keys
 * folder. Attempt turns a CryptographicException into null, so a wrong key counts as a mismatch
 * whether it throws or yields garbage text.
 */
using System;
using System.Security.Cryptography;
using DQR_API.Controllers;
using DQR_API.Services;
using Xunit;

namespace DQR_API.Tests
{
    public class RuleTests
    {
        private const string Payload = "{\"merchantTranId\":\"EFK123456T101010\",\"amount\":\"125.00\"}";

        private static string Attempt(Func<string> decrypt)
        {
            try { return decrypt(); }
            catch (CryptographicException) { return null; }
        }

        /// <summary>
        /// Encrypts to the given certificate in the form with the IV prepended, then decrypts with
        /// client.pfx. Only client.crt pairs with that private key, so the test expects bank.crt to
        /// give no match.
        /// </summary>
        private static string DecryptHybrid(string publicKeyFile)
        {
            var encrypted = Site.EncryptWithPrependedIv(Payload, publicKeyFile);
            return Attempt(() => CryptoService.DecryptResponseWithPrependedIv(encrypted.EncryptedData, encrypted.EncryptedKey, Site.Key("client.pfx"), Site.ClientSecret));
        }

        [Fact]
        public void HybridEncryptionRoundTripsOnlyWithTheMatchingKey()
        {
            Assert.Equal(Payload, DecryptHybrid("client.crt"));
            Assert.NotEqual(Payload, DecryptHybrid("bank.crt"));
        }

        [Fact]
        public void WholePayloadEncryptionRoundTripsOnlyWithTheMatchingKey()
        {
            var toClient = new EncryptionService(Site.Key("client.crt")).EncryptPayload(Payload);
            var toBank = new EncryptionService(Site.Key("bank.crt")).EncryptPayload(Payload);
            var service = new EncryptionService(null);
            Assert.Equal(Payload, service.DecryptBase64WithPrivateKey(toClient, Site.Key("client.pfx"), Site.ClientSecret));
            Assert.NotEqual(Payload, Attempt(() => service.DecryptBase64WithPrivateKey(toBank, Site.Key("client.pfx"), Site.ClientSecret)));
        }

        [Fact]
        public void IdfcAesRoundTripsOnlyWithTheSameKey()
        {
            string key = System.IO.File.ReadAllText(Site.Key("aes.hex")).Trim();
            string encrypted = JwtGeneratorIDFC.Encrypt(Payload, key);
            Assert.Equal(Payload, JwtGeneratorIDFC.Decrypt(encrypted, key));
            Assert.NotEqual(Payload, Attempt(() => JwtGeneratorIDFC.Decrypt(encrypted, new string('0', 64))));
        }

        [Fact]
        public void UpiStringCarriesTheBanksRefIdAndAddsASplitOnlyWhenGiven()
        {
            // The payee name argument does not appear in either expected string. The amounts 25.5
            // and 0.1 are expected with two decimals (25.50, 0.10), and the split parameter is
            // expected only in the second case, where GST and 18 are passed.
            Assert.Equal("upi://pay?pa=toll@bank&tr=708714552&am=25.50&cu=INR&mc=5411",
                QRController.GenerateUpiQrString("toll@bank", "Toll", "708714552", 25.5, "5411"));
            Assert.Equal("upi://pay?pa=toll@bank&tr=1&am=0.10&cu=INR&mc=5411&split=GST:18",
                QRController.GenerateUpiQrString("toll@bank", "Toll", "1", 0.1, "5411", "GST", "18"));
        }
    }
}
