/*
 * Checks the sites' plain endpoints: the health string, the home page, raw callback files under
 * App_Data, the demo QR, and the details lookup. DecodeQr is shared with BankTests to read QR
 * images back to text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using ZXing;

namespace DQR_API.Tests
{
    public class SiteTests
    {
        [Fact]
        public async Task TestEndpointAnswers()
        {
            var (status, body) = await Site.Send(HttpMethod.Get, Site.Idfc + "/api/dqr/test");
            Assert.Equal(HttpStatusCode.OK, status);
            // The string comes back JSON-quoted.
            Assert.Equal("\"API is working!\"", body);
        }

        [Fact]
        public async Task HomePageShowsItsTitle()
        {
            var (status, body) = await Site.Send(HttpMethod.Get, Site.Idfc + "/");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<h1>Home Page</h1>", body);
        }

        [Fact]
        public async Task CallbackIsWrittenToAppDataAndAWriteThatFailsIsAnError()
        {
            // As on a deployment that has no callbacks folder yet.
            string callbacks = Path.Combine(Site.Dir("sbi"), "App_Data", "callbacks");
            // Directory.Delete throws if the folder is absent, so the folder must exist before the
            // test. The finally block recreates it for later runs.
            Directory.Delete(callbacks, true);
            string body = "callback-" + Guid.NewGuid();
            var (status, answer) = await Site.Post(Site.Sbi + "/api/callback/receive", body);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"status\":\"SUCCESS\"", answer);
            Assert.Contains(Directory.GetFiles(callbacks, "callback_*.json"), file => File.ReadAllText(file) == body);

            Directory.Delete(callbacks, true);
            // A file with the folder's name stops the folder from being created, so the write
            // fails and the endpoint must answer 500.
            File.WriteAllText(callbacks, "");
            try
            {
                Assert.Equal(HttpStatusCode.InternalServerError, (await Site.Post(Site.Sbi + "/api/callback/receive", body)).status);
            }
            finally
            {
                File.Delete(callbacks);
                Directory.CreateDirectory(callbacks);
            }
        }

        [Fact]
        public async Task DemoQrCarriesTheAmountAndDecodes()
        {
            // The demo request nests reqId under header and the amount under amount.value.
            var qr = await Site.PostJson(Site.Idfc + "/api/dqr/v0/GetDynamicQr", new { header = new { reqId = "R1" }, amount = new { value = "25.50" } });
            Assert.Equal(200, (int)qr["status"]);
            Assert.Equal("R1", (string)qr["reqId"]);
            Assert.Contains("am=25.50", (string)qr["qrData"]);
            Assert.Equal((string)qr["qrData"], DecodeQr((string)qr["qrImage"]));
        }

        [Fact]
        public async Task DemoQrWithoutAmountIsRejected()
        {
            var (status, _) = await Site.Post(Site.Idfc + "/api/dqr/v0/GetDynamicQr", "{\"header\":{\"reqId\":\"R1\"}}");
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }

        [Fact]
        public async Task UnknownCallbackDetailsAreNullWithoutAnError()
        {
            var (_, body) = await Site.Send(HttpMethod.Get, Site.Sbi + "/api/dqr/fetchdetails?plazaCode=9&laneNo=99&txnId=9999999");
            Assert.Equal("{\"IsSuccess\":true,\"result\":null}", body);
            // Path.Combine returns its second argument when that is rooted, so the logs are read
            // from D:\DQR_APILogs whatever the site directory is.
            var logs = Directory.GetFiles(Path.Combine(Site.Dir("sbi"), "D:\\DQR_APILogs"), "*.log", SearchOption.AllDirectories);
            Assert.DoesNotContain(logs, file => File.ReadAllText(file).Contains("[ERROR]"));
        }

        internal static string DecodeQr(string dataUri)
        {
            Assert.StartsWith("data:image/png;base64,", dataUri);
            var png = Convert.FromBase64String(dataUri.Substring("data:image/png;base64,".Length));
            using (var bitmap = new Bitmap(new MemoryStream(png)))
            {
                // Decode returns null when no code is found, and the null propagates as the
                // result.
                return new BarcodeReader().Decode(bitmap)?.Text;
            }
        }
    }
}
