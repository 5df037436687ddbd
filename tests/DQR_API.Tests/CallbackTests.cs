/*
 * Posts bank callbacks to each site's receive endpoints and checks the reply and the row that
 * Site.Stored reads back. IDFC callbacks go either encrypted with the key read from aes.hex, or in
 * plain form where only a correct HMAC is accepted. ICICI callbacks are encrypted for client.crt
 * with a prepended IV. The receiveold endpoint is tried with no, wrong and right Basic
 * credentials, and a site for neither bank must refuse to store.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using DQR_API.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DQR_API.Tests
{
    public class CallbackTests
    {
        /// <summary>
        /// HMAC holds "H" plus the lane id so the stored row can be tied to this call. OrgTxnRefId
        /// has the EFK{id}T{six digits} shape a QR reference takes, and the stored TxnId becomes
        /// the bare lane id.
        /// </summary>
        private static JObject IdfcCallback(long txnId, string resDesc) => JObject.FromObject(new
        {
            HMAC = "H" + txnId, OperationName = "MerchantStatusUpdate", ResCode = "00", ResDesc = resDesc,
            TimeStamp = "141226101010", TxnId = "IDF" + txnId, OrgTxnRefId = $"EFK{txnId}T101010"
        });

        private static string IciciCallback(long txnId, string txnStatus)
        {
            var callback = JObject.FromObject(new { merchantTranId = $"EFK{txnId}T101010", PayerVA = "payer@upi", ResponseCode = "00", RespCodeDescription = "APPROVED OR COMPLETED SUCCESSFULLY", TxnStatus = txnStatus });
            // The callback JSON is encrypted for client.crt, and the resulting object is
            // serialized as the request body. A null TxnStatus is kept in the JSON as null.
            return JObject.FromObject(Site.EncryptWithPrependedIv(callback.ToString(), "client.crt")).ToString();
        }

        /// <summary>
        /// The key text is read once for the class and trimmed of any surrounding whitespace such
        /// as a trailing newline.
        /// </summary>
        private static readonly string AesKey = File.ReadAllText(Site.Key("aes.hex")).Trim();

        /// <summary>
        /// Encodes "user:password" as UTF-8 and Base64, the form BasicAuthAttribute decodes.
        /// </summary>
        private static AuthenticationHeaderValue Basic(string credentials) =>
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));

        [Fact]
        public async Task IdfcEncryptedCallbackIsSavedStoredAndAnswered()
        {
            long txnId = Site.NewTxnId();
            var (status, body) = await Site.Post(Site.Idfc + "/api/dqr/receive", JwtGeneratorIDFC.Encrypt(IdfcCallback(txnId, "Transaction APPROVED").ToString(), AesKey));
            Assert.Equal(HttpStatusCode.OK, status);
            var answer = JObject.Parse(body);
            Assert.Equal("MerchantStatusUpdateResponse", (string)answer["OperationName"]);
            Assert.Equal("IDF" + txnId, (string)answer["TxnId"]);

            var stored = await Site.Stored(txnId);
            Assert.Equal("H" + txnId, (string)stored["HMAC"]);
            Assert.Equal("MerchantStatusUpdate", (string)stored["OperationName"]);
            // "Transaction APPROVED" is stored as "Approved", while TxnId is stored without the
            // IDF prefix.
            Assert.Equal("Approved", (string)stored["ResDesc"]);
            Assert.Equal(txnId.ToString(), (string)stored["TxnId"]);
            // Each callback also leaves a log file named Callback_IDF{id}_*.json.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Site.Dir("idfc"), "App_Data", "JsonLogs"), $"Callback_IDF{txnId}_*.json"));
        }

        [Fact]
        public async Task IdfcPlainCallbackIsStoredOnlyWithItsHmacAndKeepsADescriptionThatIsNotApproved()
        {
            long txnId = Site.NewTxnId();
            var callback = IdfcCallback(txnId, "Transaction DECLINED");
            // On the plain site a callback whose HMAC does not verify gets 401, and nothing is
            // stored, so Stored reads a JSON null.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Site.Post(Site.IdfcPlain + "/api/dqr/receive", callback.ToString())).status);
            Assert.Equal(JTokenType.Null, (await Site.Stored(txnId)).Type);

            // The HMAC is computed over the compact JSON of the other fields, then added back as
            // the last key.
            callback.Remove("HMAC");
            callback["HMAC"] = JwtGeneratorIDFC.ComputeHmac(callback.ToString(Formatting.None), AesKey);
            var (status, _) = await Site.Post(Site.IdfcPlain + "/api/dqr/receive", callback.ToString());
            Assert.Equal(HttpStatusCode.OK, status);
            // A description without approval is kept exactly as sent.
            Assert.Equal("Transaction DECLINED", (string)(await Site.Stored(txnId))["ResDesc"]);
        }

        [Fact]
        public async Task EmptyCallbackIsRejected()
        {
            // An empty body is answered 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Site.Post(Site.Idfc + "/api/dqr/receive", "")).status);
        }

        [Fact]
        public async Task IciciCallbackIsDecryptedAndStoredAsApproved()
        {
            long txnId = Site.NewTxnId();
            var (status, body) = await Site.Post(Site.Icici + "/api/dqr/receive", IciciCallback(txnId, "SUCCESS"));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(true, (bool)JObject.Parse(body)["success"]);

            var stored = await Site.Stored(txnId);
            // For ICICI the HMAC column holds the payer VA, OperationName is "ICICI", and
            // TxnStatus "SUCCESS" is stored as "Approved".
            Assert.Equal("payer@upi", (string)stored["HMAC"]);
            Assert.Equal("ICICI", (string)stored["OperationName"]);
            Assert.Equal("Approved", (string)stored["ResDesc"]);
        }

        [Fact]
        public async Task IciciDescriptionIsTheTxnStatusAndNoStatusIsNotStored()
        {
            long txnId = Site.NewTxnId();
            await Site.Post(Site.Icici + "/api/dqr/receive", IciciCallback(txnId, "FAILURE"));
            Assert.Equal("FAILURE", (string)(await Site.Stored(txnId))["ResDesc"]);

            // A callback with no TxnStatus is refused with 400.
            var (status, _) = await Site.Post(Site.Icici + "/api/dqr/receive", IciciCallback(Site.NewTxnId(), null));
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task ReceiveOldStoresTheCallbackOnlyWithTheBasicCredentials()
        {
            long txnId = Site.NewTxnId();
            string callback = JObject.FromObject(new { HMAC = "OLD", OperationName = "MerchantStatusUpdate", ResCode = "00", ResDesc = "APPROVED", TimeStamp = "141226101010", TxnId = txnId.ToString() }).ToString();

            Assert.Equal(HttpStatusCode.Unauthorized, (await Site.Send(HttpMethod.Post, Site.Idfc + "/api/dqr/receiveold", callback)).status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Site.Send(HttpMethod.Post, Site.Idfc + "/api/dqr/receiveold", callback, auth: Basic("bankcallback:wrong"))).status);
            // Only the configured user and password, as read from the site's settings, are let
            // through.
            var (status, _) = await Site.Send(HttpMethod.Post, Site.Idfc + "/api/dqr/receiveold", callback, auth: Basic(Site.Setting("BasicAuthUsername") + ":" + Site.Setting("BasicAuthPassword")));
            Assert.Equal(HttpStatusCode.OK, status);

            var stored = await Site.Stored(txnId, 0, 0);
            Assert.Equal("OLD", (string)stored["HMAC"]);
            // "APPROVED" in capitals is also stored as "Approved".
            Assert.Equal("Approved", (string)stored["ResDesc"]);
        }

        [Fact]
        public async Task CallbackIsNotStoredWhereTheBankIsNeitherIdfcNorIcici()
        {
            string callback = JObject.FromObject(new { HMAC = "SBI", ResDesc = "APPROVED", TxnId = "1" }).ToString();
            var (status, body) = await Site.Send(HttpMethod.Post, Site.Sbi + "/api/dqr/receiveold", callback,
                auth: Basic(Site.Setting("BasicAuthUsername") + ":" + Site.Setting("BasicAuthPassword")));
            // The SBI site refuses to store with 400 and says so in the body.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Contains("Failed to insert response in Database.", body);
        }
    }
}
