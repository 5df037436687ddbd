/*
 * Drives each bank site's QR and status endpoints end to end through the Site helper. Each test
 * takes a fresh lane id, asks for a QR, and then checks the answer, the stored row or the log
 * files. ICICI answers that come back encrypted are opened with the client key through
 * DecryptFromBank, so those assertions read the bank's decrypted fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DQR_API.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DQR_API.Tests
{
    public class BankTests
    {
        /// <summary>
        /// The fixed amount "125.00" lets tests look for "am=125.00" in the UPI string. The
        /// anonymous property takes its name txnId from the parameter.
        /// </summary>
        private static object Lane(long txnId) => new { amount = "125.00", txnId };

        private static JObject DecryptFromBank(string answer)
        {
            // An answer may arrive as a JSON string literal that wraps the object. A leading quote
            // means it is unwrapped once with JToken.Parse before the object is parsed.
            var encrypted = JObject.Parse(answer.StartsWith("\"") ? JToken.Parse(answer).ToString() : answer);
            // encryptedData is decrypted with encryptedKey using client.pfx and its secret, and
            // the plaintext is itself JSON.
            return JObject.Parse(CryptoService.DecryptResponseWithPrependedIv((string)encrypted["encryptedData"],
                (string)encrypted["encryptedKey"], Site.Key("client.pfx"), Site.ClientSecret));
        }

        [Fact]
        public async Task IdfcQrIsAskedOfTheBankAndStored()
        {
            long txnId = Site.NewTxnId();
            var qr = await Site.PostJson(Site.Idfc + "/api/dqr/v1/GetDynamicQr", Lane(txnId));
            Assert.Equal(200, (int)qr["status"]);
            Assert.Equal(txnId.ToString(), (string)qr["actualTrnId"]);
            // The tr value must be EFK, the lane id, T and six digits, for example EFK42T101010.
            // The doubled braces in the interpolated string yield \d{6} in the regex.
            Assert.Matches($"^upi://pay\\?pa=tollplaza@bank&tr=EFK{txnId}T\\d{{6}}&am=125.00&cu=INR$", (string)qr["qrData"]);
            Assert.Equal(1, Site.CountRows("IDFC", txnId));
        }

        [Fact]
        public async Task IdfcCheckTransactionAnswersTheBanksStatus()
        {
            var qr = await Site.PostJson(Site.Idfc + "/api/dqr/v1/GetDynamicQr", Lane(Site.NewTxnId()));
            // The reference is taken from the tr parameter of the UPI string and sent back as
            // orgTxnId.
            string qrRefId = Regex.Match((string)qr["qrData"], "tr=([^&]+)").Groups[1].Value;

            var (_, issued) = await Site.Post(Site.Idfc + "/api/dqr/CheckTransaction?orgTxnId=" + qrRefId);
            // The body is a JSON string that holds JSON, so it is parsed twice.
            var status = JObject.Parse((string)JToken.Parse(issued));
            Assert.Equal(qrRefId, (string)status["OrgTxnId"]);
            Assert.Equal("PENDING", (string)status["OrgTxnStatus"]);
            Assert.Equal("125.00", (string)status["OrgTxnAmount"]);

            // EFK1T000000 has the issued shape but was never issued, so the bank reports it as not
            // found.
            var (_, unknown) = await Site.Post(Site.Idfc + "/api/dqr/CheckTransaction?orgTxnId=EFK1T000000");
            Assert.Equal("Transaction not found", (string)JObject.Parse((string)JToken.Parse(unknown))["ResDesc"]);

            // Without an id the bank answers no status, and the lane is told so.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Site.Post(Site.Idfc + "/api/dqr/CheckTransaction?orgTxnId=")).status);
        }

        [Fact]
        public async Task IciciQrComesThroughTheCentralApiAndIsStored()
        {
            long txnId = Site.NewTxnId();
            var qr = await Site.PostJson(Site.Icici + "/api/dqr/v1/GetDynamicQr", Lane(txnId));
            Assert.Equal(txnId.ToString(), (string)qr["actualTrnId"]);
            // For ICICI, tr is the returned reqId and the string ends with mc=5411. The image must
            // decode back to the same text.
            Assert.Equal($"upi://pay?pa=tollplaza@bank&tr={qr["reqId"]}&am=125.00&cu=INR&mc=5411", (string)qr["qrData"]);
            Assert.Equal((string)qr["qrData"], SiteTests.DecodeQr((string)qr["qrImage"]));
            Assert.Equal(1, Site.CountRows("ICICI", txnId));
        }

        [Fact]
        public async Task SbiQrComesFromTheCentralApi()
        {
            long txnId = Site.NewTxnId();
            var qr = await Site.PostJson(Site.Sbi + "/api/dqr/v1/GetDynamicQr", Lane(txnId));
            Assert.Equal(txnId.ToString(), (string)qr["actualTrnId"]);
            Assert.Contains("am=125.00", (string)qr["qrData"]);
        }

        [Fact]
        public async Task IciciV0AnswersTheUpiStringWithTheBanksRefId()
        {
            var qr = await Site.PostJson(Site.Icici + "/api/icici/dqr/v0/GetDynamicQr", Lane(Site.NewTxnId()));
            // The v0 reference is exactly nine digits.
            Assert.Matches("^\\d{9}$", (string)qr["reqId"]);
            Assert.Equal($"upi://pay?pa=tollplaza@bank&tr={qr["reqId"]}&am=125.00&cu=INR&mc=5411", (string)qr["qrData"]);
            Assert.StartsWith("data:image/png;base64,", (string)qr["qrImage"]);
        }

        [Fact]
        public async Task IciciV1AnswersTheBanksEncryptedAnswer()
        {
            long txnId = Site.NewTxnId();
            // The body is posted raw rather than through PostJson because the answer is encrypted
            // and not a plain JSON object.
            var (status, answer) = await Site.Post(Site.Icici + "/api/icici/dqr/v1/GetDynamicQr", JObject.FromObject(Lane(txnId)).ToString());
            Assert.Equal(HttpStatusCode.OK, status);
            var bank = DecryptFromBank(answer);
            // The bank echoes merchantTranId as EFK followed by the lane id.
            Assert.Equal("EFK" + txnId, (string)bank["merchantTranId"]);
            Assert.Equal("true", (string)bank["success"]);
        }

        [Fact]
        public async Task IciciV2AnswersDuplicateWhenTheBankSaysSo()
        {
            // The merchantTranId holds the lane's id and the time to the second: asked again within
            // the same second, the bank calls it a duplicate.
            long txnId = Site.NewTxnId();
            string answer = null;
            // Up to ten identical requests are sent, stopping at the first DPLMCTXNID. The answer
            // is compared with its JSON quotes included.
            for (int i = 0; i < 10 && answer != "\"DPLMCTXNID\""; i++)
                (_, answer) = await Site.Post(Site.Icici + "/api/icici/dqr/v2/GetDynamicQR", JObject.FromObject(Lane(txnId)).ToString());
            Assert.Equal("\"DPLMCTXNID\"", answer);
        }

        [Fact]
        public async Task IciciCheckTransactionAnswersTheStatusWithTheActualId()
        {
            long txnId = Site.NewTxnId();
            await Site.Post(Site.Icici + "/api/icici/dqr/v1/GetDynamicQr", JObject.FromObject(Lane(txnId)).ToString());

            // orgTxnId here is EFK plus the lane id with no T suffix, and the answer's actualTxnId
            // gives back the bare lane id.
            var issued = JObject.Parse((await Site.Post(Site.Icici + "/api/icici/dqr/CheckTransaction?orgTxnId=EFK" + txnId)).body);
            Assert.Equal("PENDING", (string)issued["status"]);
            Assert.Equal(txnId.ToString(), (string)issued["actualTxnId"]);
            // The QR call must have written a log named GetDynamicQr_EFK{id}_*.json that reaches
            // the response end marker.
            Assert.Contains(Directory.GetFiles(Path.Combine(Site.Dir("icici"), "App_Data", "JsonLogs"), $"GetDynamicQr_EFK{txnId}_*.json"),
                file => File.ReadAllText(file).Contains("===================Response END"));

            // For an unknown id such as EFK123456T101010, actualTxnId is still the digits between
            // EFK and T, here 123456.
            var unknown = JObject.Parse((await Site.Post(Site.Icici + "/api/icici/dqr/CheckTransaction?orgTxnId=EFK123456T101010")).body);
            Assert.Equal("Record not found", (string)unknown["message"]);
            Assert.Equal("123456", (string)unknown["actualTxnId"]);
        }

        [Fact]
        public async Task TransactionStatusAnswersTheBanksAnswer()
        {
            long txnId = Site.NewTxnId();
            await Site.Post(Site.Icici + "/api/icici/dqr/v1/GetDynamicQr", JObject.FromObject(Lane(txnId)).ToString());
            // The status request names merchant 400660 and terminal 5411 together with the
            // merchantTranId issued just before.
            var (status, answer) = await Site.Post(Site.Icici + "/api/transaction/status",
                JObject.FromObject(new { merchantId = "400660", terminalId = "5411", merchantTranId = "EFK" + txnId }).ToString());
            Assert.Equal(HttpStatusCode.OK, status);
            // The status answer is encrypted like the v1 QR answer and is opened with the same
            // helper.
            Assert.Equal("Transaction Successful", (string)DecryptFromBank(answer)["message"]);
        }
    }
}
