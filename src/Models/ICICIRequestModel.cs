/*
 * Request shapes for a JSON envelope and a transaction status lookup. The JsonProperty attributes
 * make Newtonsoft.Json read and write the envelope under camelCase names while the C# properties
 * stay PascalCase.
 */
using Newtonsoft.Json;
using System.Web;

namespace DQR_API.Models
{
    /// <summary>
    /// Has no members, so serializing it gives an empty JSON object.
    /// </summary>
    public class ICICIApiRequest
    {
    }
    public class ApiRequest
    {
        [JsonProperty("requestId")] public string RequestId { get; set; }
        [JsonProperty("service")] public string Service { get; set; }
        [JsonProperty("encryptedKey")] public string EncryptedKey { get; set; }
        /// <summary>
        /// Starts as "NONE", so the envelope carries this value unless a caller sets another before
        /// serialization.
        /// </summary>
        [JsonProperty("oaepHashingAlgorithm")] public string OaepHashingAlgorithm { get; set; } = "NONE";
        [JsonProperty("iv")] public string Iv { get; set; }
        [JsonProperty("encryptedData")] public string EncryptedData { get; set; }
        [JsonProperty("clientInfo")] public string ClientInfo { get; set; }
        [JsonProperty("optionalParam")] public string OptionalParam { get; set; }

    }

    public class TransactionStatusRequest
    {
        public string subMerchantId { get; set; }
        public string merchantId { get; set; }
        public string terminalId { get; set; }
        public string merchantTranId { get; set; }
    }

}
