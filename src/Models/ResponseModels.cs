/*
 * Response and record shapes. ResponseRequest holds the common fields of a callback reply, and
 * IDFCCallbackResponse adds two identifiers on top of them. MasterResponse stores one callback per
 * plaza and lane, with the raw JSON, remarks and spare text columns. It can hold either callback
 * shape.
 */
using System;
using System.Web;

namespace DQR_API.Models
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public class ResponseModels
    {
    }

    public class GetDynamicQrResponse
    {
        public int status { get; set; }
        public string message { get; set; }
        public string error { get; set; }
        public string reqId { get; set; }
        public string timestamp { get; set; }
        public string qrData { get; set; }
        public string qrImage { get; set; }
        public string actualTrnId { get; set; }
    }

    public class EncryptedRequest
    {
        public string requestId { get; set; }
        public string service { get; set; }
        public string encryptedKey { get; set; }
        public string oaephashingAlgorithm { get; set; }
        public string iv { get; set; }
        public string encryptedData { get; set; }
        public string clientInfo { get; set; }
        public string optionalParam { get; set; }
    }

    public class ResponseRequest
    {
        public string HMAC { get; set; }
        public string OperationName { get; set; }
        public string ResCode { get; set; }
        public string ResDesc { get; set; }
        public string TimeStamp { get; set; }
        public string TxnId { get; set; }
    }

    /// <summary>
    /// Inherits HMAC, OperationName, ResCode, ResDesc, TimeStamp and TxnId, so it serializes as
    /// those six fields plus the two declared here.
    /// </summary>
    public class IDFCCallbackResponse : ResponseRequest
    {
        public string OrgTxnRefId { get; set; }
        public string ActualTxnId { get; set; }
    }

    public class MasterResponse
    {
        public int PlazaCode { get; set; }
        public int LaneNo { get; set; }
        /// <summary>
        /// Starts at 0 for each new object, and callers change it as needed.
        /// </summary>
        public int IsUsedInLane { get; set; } = 0;
        public string Remarks { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Set to the server's local time when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime UpdatedOn { get; set; } = DateTime.Now;
        public string JsonResponse { get; set; }

        public string Extra1 { get; set; }
        public string Extra2 { get; set; }
        public string Extra3 { get; set; }

        /// <summary>
        /// The property shares its name with the ResponseRequest class but holds the derived
        /// IDFCCallbackResponse type.
        /// </summary>
        public IDFCCallbackResponse ResponseRequest { get; set; }

        public ICICICallbackApiResponse ICICIResponseRequest { get; set; }
    }
}
