/*
 * Plain data shapes for a dynamic QR request and an encryption result, with every value held as a
 * string. GetDynamicQrRequest nests one Header and one Amount object, so callers fill all three
 * before sending. The header carries its own hmac field next to the request identifiers.
 */
using System.Web;

namespace DQR_API.Models
{
    /// <summary>
    /// Groups the three base64 or text pieces of one encryption under a single object: the key, the
    /// data and the IV.
    /// </summary>
    public class EncryptionResult
    {
        public string EncryptedKey { get; set; }
        public string EncryptedData { get; set; }
        public string Iv { get; set; }
    }

    public class GetDynamicQrRequest
    {
        public Header header { get; set; }
        public string qrNote { get; set; }
        public string virPayAddr { get; set; }
        public string qrInitiationMode { get; set; }
        public string qrPurpose { get; set; }
        public string qrMedium { get; set; }
        public string qrRefId { get; set; }
        public string qrRefUrl { get; set; }
        public string qrRefCategory { get; set; }
        public string qrExpire { get; set; }
        public string enableTips { get; set; }
        /// <summary>
        /// The amount is nested rather than flat, so a value and its currency travel together as
        /// the object's two string fields.
        /// </summary>
        public Amount amount { get; set; }
    }

    public class Header
    {
        public string reqId { get; set; }
        public string userId { get; set; }
        public string version { get; set; }
        public string clientID { get; set; }
        public string channel { get; set; }
        public string timestamp { get; set; }
        public string hmac { get; set; }
    }

    public class Amount
    {
        public string value { get; set; }
        public string curr { get; set; }
    }

}
