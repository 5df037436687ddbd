/*
 * Plain holders for three kinds of bank JSON: a QR answer, a transaction-status answer and a
 * callback. Every value is a string and no attribute renames a property, so a JSON key maps only
 * to the property of that name, and numbers or flags arrive as text.
 */
using Newtonsoft.Json;
using System.Web;

namespace DQR_API.Models
{
    public class ICICIQRResponse
    {
        public string refId { get; set; }
        public string terminalId { get; set; }
        public string message { get; set; }
    }

    public class ICICITransactionCheckModel
    {
        public string merchantId { get; set; }
        public string terminalId { get; set; }
        public string merchantTranId { get; set; }
        /// <summary>
        /// success is text, so a caller compares it with "true" rather than reading a bool.
        /// </summary>
        public string success { get; set; }
        public string message { get; set; }
        public string status { get; set; }
        public string amount { get; set; }
        public string actualTxnId { get; set; }
    }

    public class ICICICallbackApiResponse
    {
        public string merchantTranId { get; set; }
        public string PayerVA { get; set; }
        public string ResponseCode { get; set; }
        public string RespCodeDescription { get; set; }
        public string TxnStatus { get; set; }
        public string ActualTxnId { get; set; }
    }
}
