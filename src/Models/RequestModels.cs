/*
 * Input shapes for QR creation. One carries a string amount with a numeric transaction id, and one
 * carries typed merchant, terminal and amount fields.
 */
using System.Web;

namespace DQR_API.Models
{
    public class QRCodeRequestFromLane
    {
        public string amount { get; set; }

        /// <summary>
        /// A 64-bit id, so values above the int range fit.
        /// </summary>
        public long txnId { get; set; }

    }
    public class RequestModels
    {
    }

    public class QRRequest
    {
        public int merchantId { get; set; }

        public int terminalId { get; set; }

        /// <summary>
        /// Stored as a double, so amounts like 0.1 are binary approximations until a caller formats
        /// them.
        /// </summary>
        public double amount { get; set; }

        public string merchantTranId { get; set; }

        public string billNumber { get; set; }

        public string validatePayerAccFlag { get; set; }

        public string payerAccount { get; set; }

        public string payerIFSC { get; set; }

        public string splitName { get; set; }

        public string splitValue { get; set; }
    }
}
