/*
 * Sends request bodies to two configured bank endpoints, either as text/plain strings or as
 * EncryptedRequest objects serialized to JSON. All four public methods go through PostAsync, which
 * joins the base URL and the merchant id. The raw answer text is returned whatever the HTTP
 * status, so callers must read the body to tell success from failure.
 */
using DQR_API.Models;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DQR_API.Services
{
    /// <summary>
    /// Posts prepared requests to the bank's QR and transaction-status APIs, whose base URLs come
    /// from the ICICI_QRAPI_URL and ICICI_TxnStatusAPI_URL settings; the merchant id ends the URL.
    /// </summary>
    public class ICICIApiService
    {
        private readonly string _qrApiUrl;
        private readonly string _txnStatusApiUrl;

        /// <summary>
        /// Settings are read once per instance. A missing key leaves the field null, and PostAsync
        /// then throws at TrimEnd.
        /// </summary>
        public ICICIApiService()
        {
            _qrApiUrl = ConfigurationManager.AppSettings["ICICI_QRAPI_URL"];
            _txnStatusApiUrl = ConfigurationManager.AppSettings["ICICI_TxnStatusAPI_URL"];
        }

        public Task<string> CallQRAPI(string body, string merchantId)
        {
            return PostAsync(_qrApiUrl, merchantId, new StringContent(body, Encoding.UTF8, "text/plain"));
        }

        public Task<string> CallQRAPIWithMerchantId(EncryptedRequest request, string merchantId)
        {
            // JsonMediaTypeFormatter writes the object as JSON with an application/json content
            // type, unlike the text/plain overloads.
            return PostAsync(_qrApiUrl, merchantId, new ObjectContent<EncryptedRequest>(request, new System.Net.Http.Formatting.JsonMediaTypeFormatter()));
        }

        public Task<string> CallTransactionStatusAPI(string body, string merchantId)
        {
            return PostAsync(_txnStatusApiUrl, merchantId, new StringContent(body, Encoding.UTF8, "text/plain"));
        }

        public Task<string> CallTransactionStatusAPI(EncryptedRequest request, string merchantId)
        {
            return PostAsync(_txnStatusApiUrl, merchantId, new ObjectContent<EncryptedRequest>(request, new System.Net.Http.Formatting.JsonMediaTypeFormatter()));
        }

        private static async Task<string> PostAsync(string baseUrl, string merchantId, HttpContent content)
        {
            using (var client = new HttpClient())
            {
                HttpResponseMessage response = await client.PostAsync(baseUrl.TrimEnd('/') + "/" + merchantId, content);
                // The body is read even for non-success statuses. Network failures surface as
                // exceptions from PostAsync.
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
