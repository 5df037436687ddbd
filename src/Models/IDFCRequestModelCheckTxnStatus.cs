/*
 * Request and response shapes for a transaction status check. The request names an earlier
 * transaction through OrgTxnId and carries an HMAC field. The response repeats that transaction's
 * details under Org-prefixed fields and adds its own result code, description, timestamp and HMAC.
 * Complaint details are nested two levels deep: the response holds a wrapper object, and the
 * wrapper holds a list of entries.
 */
namespace DQR_API.Models
{
    public class MerchantCheckTxnStatusRequestIDFC
    {
        public string OperationName { get; set; }
        public string TxnId { get; set; }
        public string MobileNo { get; set; }
        public string OrgTxnId { get; set; }
        public string DeviceID { get; set; }
        public string Channel { get; set; }
        public string AppVersion { get; set; }
        public string TimeStamp { get; set; }
        public string MerchantID { get; set; }
        public string SubMerchantID { get; set; }
        public string TerminalID { get; set; }
        public string MerchantCredential { get; set; }
        /// <summary>
        /// Travels in the same object as the fields it would sign, so whoever fills it has to build
        /// the string it covers without this field.
        /// </summary>
        public string HMAC { get; set; }
    }

    public class MerchantCheckTxnStatusResponseIDFC
    {
        public string OperationName { get; set; }
        public string TxnId { get; set; }
        public string OrgTxnType { get; set; }
        public string OrgTxnId { get; set; }
        public string OrgTxnRefId { get; set; }
        public string OrgCustRefId { get; set; }
        public string OrgTxnPayerAddr { get; set; }
        public string OrgTxnPayerAccNo { get; set; }
        public string OrgTxnPayeeAddr { get; set; }
        public string OrgTxnPayeeAccNo { get; set; }
        public string OrgTxnAmount { get; set; }
        public string OrgTxnRemarks { get; set; }
        public string OrgTxnDesc { get; set; }
        public string OrgTxnStatus { get; set; }
        public string OrgResCode { get; set; }
        public string OrgResDesc { get; set; }
        public string OrgTxnTimeStamp { get; set; }
        /// <summary>
        /// ResCode and ResDesc describe this status call, while OrgResCode and OrgResDesc describe
        /// the original transaction. Both pairs can be present at once.
        /// </summary>
        public string ResCode { get; set; }
        public string ResDesc { get; set; }
        public string ComplaintCategory { get; set; }
        public string ComplaintRefNo { get; set; }
        public string TxnTranModeType { get; set; }
        public string OnusFlag { get; set; }
        /// <summary>
        /// A wrapper object, not a list. In JSON the entries sit under
        /// ComplaintDescListArray.ComplaintDescList.
        /// </summary>
        public ComplaintDescListArrayIDFC ComplaintDescListArray { get; set; }
        public string TimeStamp { get; set; }
        public string HMAC { get; set; }
    }

    public class ComplaintDescListArrayIDFC
    {
        /// <summary>
        /// Stays null unless the source holds the list, so readers should check it before
        /// iterating.
        /// </summary>
        public System.Collections.Generic.List<ComplaintDescListIDFC> ComplaintDescList { get; set; }
    }

    public class ComplaintDescListIDFC
    {
        public string ComplaintDesc { get; set; }
        public string ComplaintCode { get; set; }
        public string ComplaintType { get; set; }
        public string ComplaintURCSDesc { get; set; }
    }

}
