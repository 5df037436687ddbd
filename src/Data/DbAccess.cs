/*
 * Writes and reads payment callback and UPI transaction rows through Oracle stored procedures.
 * Each method opens its own connection from the DefaultConnection string and disposes it when
 * done. InsertCallbackResponse normalizes the bank's response description according to the
 * BankName app setting before calling PROC_INS_MERCHANT_CALLBACK_API, and FetchCallbackDetails
 * reads one row back through SP_FETCH_CALLBACK_DETAILS. InsertDqrUpiTransactionAsync records a new
 * transaction request, and UpdateCheckTxnStatusAsync later updates it by bank-specific
 * identifiers. Each method takes its result from an output parameter or cursor of the procedure.
 * The two callback methods and the insert log failures and return a sentinel, while the update
 * lets exceptions reach the caller.
 */
namespace DQR_API.Data
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Threading.Tasks;
    using DQR_API.Logger;
    using DQR_API.Models;
    using Oracle.ManagedDataAccess.Client;
    using Oracle.ManagedDataAccess.Types;

    public class DbAccess
    {
        /// <summary>
        /// Each callback method replaces this with a new Logger before it logs, so it carries no
        /// state from an earlier call; InsertDqrUpiTransactionAsync only creates it inside its
        /// catch block and UpdateCheckTxnStatusAsync never uses it.
        /// </summary>
        private Logger logger;
        /// <summary>
        /// Read once per DbAccess instance at construction; ConnectionStrings returns null for an
        /// absent name, so a missing DefaultConnection entry makes constructing DbAccess throw
        /// rather than the first query.
        /// </summary>
        string connectionString = ConfigurationManager.ConnectionStrings["DefaultConnection"].ConnectionString;
        public DbAccess()
        {

        }
        /// <summary>
        /// Stores one bank callback through PROC_INS_MERCHANT_CALLBACK_API and returns the id from
        /// P_OUT_ID. The BankName setting, compared case-insensitively, picks which nested object
        /// supplies the columns: idfc uses ResponseRequest, icici uses ICICIResponseRequest. Any
        /// other bank name runs no command and returns -1. Description fields on the passed-in
        /// object are overwritten in place, so the caller sees the normalized value afterwards.
        /// </summary>
        public long InsertCallbackResponse(MasterResponse responseRequest)
        {
            // Created before the try so the catch block always has a logger to write to.
            logger = new Logger(Constants.logDirectory);
            long newId = -1;
            try
            {
                using (OracleConnection con = new OracleConnection(connectionString))
                {
                    con.Open();

                    using (OracleCommand cmd = new OracleCommand("PROC_INS_MERCHANT_CALLBACK_API", con))
                    {
                        // ODP.NET binds parameters by position unless BindByName is set, so in
                        // every method of this class the order of the Add calls, not their names,
                        // must match the procedure's parameter list.
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (Convert.ToString(ConfigurationManager.AppSettings["BankName"]).ToLower() == "idfc")
                        {
                            // Collapses any description containing approved in any case to the
                            // single value Approved, e.g. "Transaction APPROVED" becomes
                            // "Approved", so the stored RES_DESC has one form for success.
                            if (responseRequest.ResponseRequest.ResDesc.ToLower().Contains("approved"))
                            {
                                responseRequest.ResponseRequest.ResDesc = "Approved";
                            }
                            // Input Parameters
                            cmd.Parameters.Add("P_PLAZA_CODE", responseRequest.PlazaCode);
                            cmd.Parameters.Add("P_LANE_NO", responseRequest.LaneNo);
                            cmd.Parameters.Add("P_HMAC", responseRequest.ResponseRequest.HMAC);
                            cmd.Parameters.Add("P_OPERATION_NAME", responseRequest.ResponseRequest.OperationName);
                            cmd.Parameters.Add("P_RES_CODE", responseRequest.ResponseRequest.ResCode);
                            cmd.Parameters.Add("P_RES_DESC", responseRequest.ResponseRequest.ResDesc);
                            // The timestamp is the server's local time at insert, not a value from
                            // the callback, and is typed as Oracle DATE, which keeps no fractional
                            // seconds.
                            cmd.Parameters.Add("P_TIMESTAMP_VALUE", OracleDbType.Date).Value = DateTime.Now;
                            cmd.Parameters.Add("P_TXN_ID", responseRequest.ResponseRequest.ActualTxnId);
                            cmd.Parameters.Add("P_IS_USED_IN_LANE", responseRequest.IsUsedInLane);
                            // A null Remarks is sent as DBNull so the column receives SQL NULL.
                            cmd.Parameters.Add("P_REMARKS", responseRequest.Remarks ?? (object)DBNull.Value);
                            cmd.Parameters.Add("P_CREATED_BY", "SYSTEM");
                            // P_JSON_RESPONSE receives an empty string in both bank branches.
                            cmd.Parameters.Add("P_JSON_RESPONSE", "");
                            cmd.Parameters.Add("P_EXTRA_1", responseRequest.Extra1);
                            cmd.Parameters.Add("P_EXTRA_2", responseRequest.Extra2);
                            cmd.Parameters.Add("P_EXTRA_3", responseRequest.Extra3);

                            // Output Parameter
                            OracleParameter outParam = new OracleParameter("P_OUT_ID", OracleDbType.Int64, ParameterDirection.Output);
                            cmd.Parameters.Add(outParam);

                            cmd.ExecuteNonQuery();

                            // The Int64 output comes back as an Oracle provider type, so it is
                            // read through its string form and parsed into a long before being
                            // returned.
                            newId = Convert.ToInt64(outParam.Value.ToString());
                            logger.Log($"Callback Response Inserted successfully. New ID = {outParam.Value}", Constants.LogLevel.Info);
                        }
                        else if (Convert.ToString(ConfigurationManager.AppSettings["BankName"]).ToLower() == "icici")
                        {
                            // Maps wording that contains approved or completed successfully to
                            // Approved, matching on the lowercased description.
                            if (responseRequest.ICICIResponseRequest.RespCodeDescription != null)
                            {
                                if (responseRequest.ICICIResponseRequest.RespCodeDescription.ToLower().Contains("approved") ||
                                    responseRequest.ICICIResponseRequest.RespCodeDescription.ToLower().Contains("completed successfully") ||
                                    responseRequest.ICICIResponseRequest.RespCodeDescription.ToLower().Contains("APPROVED OR COMPLETED SUCCESSFULLY "))
                                {
                                    responseRequest.ICICIResponseRequest.RespCodeDescription = "Approved";
                                }
                            }
                            // The final RES_DESC is decided by TxnStatus: success in any case,
                            // e.g. "SUCCESS", gives Approved, and any other status is copied as
                            // the description, e.g. "FAILURE" is stored as FAILURE.
                            if (responseRequest.ICICIResponseRequest.TxnStatus.ToLower() == "success")
                            {
                                responseRequest.ICICIResponseRequest.RespCodeDescription = "Approved";
                            }
                            else
                            {
                                responseRequest.ICICIResponseRequest.RespCodeDescription = responseRequest.ICICIResponseRequest.TxnStatus;
                            }
                            // Input Parameters
                            cmd.Parameters.Add("P_PLAZA_CODE", responseRequest.PlazaCode);
                            cmd.Parameters.Add("P_LANE_NO", responseRequest.LaneNo);
                            // For ICICI the payer virtual address goes into the P_HMAC slot and
                            // the operation name is the fixed text ICICI, so the same procedure
                            // and parameter order serve both banks.
                            cmd.Parameters.Add("P_HMAC", responseRequest.ICICIResponseRequest.PayerVA);
                            cmd.Parameters.Add("P_OPERATION_NAME", "ICICI");
                            cmd.Parameters.Add("P_RES_CODE", responseRequest.ICICIResponseRequest.ResponseCode);
                            cmd.Parameters.Add("P_RES_DESC", responseRequest.ICICIResponseRequest.RespCodeDescription);
                            cmd.Parameters.Add("P_TIMESTAMP_VALUE", OracleDbType.Date).Value = DateTime.Now;
                            cmd.Parameters.Add("P_TXN_ID", responseRequest.ICICIResponseRequest.ActualTxnId);
                            cmd.Parameters.Add("P_IS_USED_IN_LANE", responseRequest.IsUsedInLane);
                            cmd.Parameters.Add("P_REMARKS", responseRequest.Remarks);
                            cmd.Parameters.Add("P_CREATED_BY", "SYSTEM");
                            cmd.Parameters.Add("P_JSON_RESPONSE", "");
                            cmd.Parameters.Add("P_EXTRA_1", responseRequest.Extra1);
                            cmd.Parameters.Add("P_EXTRA_2", responseRequest.Extra2);
                            cmd.Parameters.Add("P_EXTRA_3", responseRequest.Extra3);

                            // Output Parameter
                            OracleParameter outParam = new OracleParameter("P_OUT_ID", OracleDbType.Int64, ParameterDirection.Output);
                            cmd.Parameters.Add(outParam);

                            cmd.ExecuteNonQuery();

                            newId = Convert.ToInt64(outParam.Value.ToString());
                            logger.Log($"Callback Response Inserted successfully. New ID = {outParam.Value}", Constants.LogLevel.Info);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; the caller gets whatever newId holds,
                // which is -1 if the insert did not complete.
                logger.LogException(ex);
            }
            return newId;

        }

        /// <summary>
        /// Looks up a stored callback by plaza, lane and transaction id and maps the first returned
        /// row to a ResponseRequest. Returns null both when no row matches and when any exception
        /// occurs, so a caller cannot tell the two apart from the result.
        /// </summary>
        public ResponseRequest FetchCallbackDetails(int plazaCode, int laneNo, string txnId)
        {
            logger = new Logger(Constants.logDirectory);
            ResponseRequest response = null;
            try
            {
                using (OracleConnection conn = new OracleConnection(connectionString))
                {
                    conn.Open();

                    using (OracleCommand cmd = new OracleCommand("SP_FETCH_CALLBACK_DETAILS", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        cmd.Parameters.Add("P_PLAZA_CODE", plazaCode);
                        cmd.Parameters.Add("P_LANE_NO", laneNo);
                        cmd.Parameters.Add("P_TXN_ID", txnId);

                        // The procedure hands its rows back through this REF CURSOR output
                        // parameter.
                        OracleParameter outParam =
                            new OracleParameter("P_CURSOR", OracleDbType.RefCursor, ParameterDirection.Output);

                        cmd.Parameters.Add(outParam);

                        cmd.ExecuteNonQuery();

                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            // Only the first row is mapped and further rows are ignored; each
                            // column is checked with IsDBNull so SQL NULL becomes a null string
                            // instead of making GetString throw.
                            if (reader.Read())
                            {
                                response = new ResponseRequest
                                {
                                    HMAC = reader.IsDBNull(reader.GetOrdinal("HMAC")) ? null : reader.GetString(reader.GetOrdinal("HMAC")),
                                    OperationName = reader.IsDBNull(reader.GetOrdinal("OPERATION_NAME")) ? null : reader.GetString(reader.GetOrdinal("OPERATION_NAME")),
                                    ResCode = reader.IsDBNull(reader.GetOrdinal("RES_CODE")) ? null : reader.GetString(reader.GetOrdinal("RES_CODE")),
                                    ResDesc = reader.IsDBNull(reader.GetOrdinal("RES_DESC")) ? null : reader.GetString(reader.GetOrdinal("RES_DESC")),
                                    TxnId = reader.IsDBNull(reader.GetOrdinal("TXN_ID")) ? null : reader.GetString(reader.GetOrdinal("TXN_ID"))
                                };
                            }
                        }
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the new row id, or 0 on any failure. Exceptions are logged, not thrown, so
        /// callers can only treat 0 as an error.
        /// </summary>
        public async Task<long> InsertDqrUpiTransactionAsync(
       string bankName,
       decimal? amount,
       string currency,
       string merchantId,
       string terminalId,
       string iciciMerchantTranId,
       string billNumber,
       string iciciJsonRequest,
       string reqId,
       string userId,
       string version,
       string clientId,
       string channel,
       DateTime? timestamp,
       string qrNote,
       string virPayAddr,
       string qrInitiationMode,
       string idfcQrRefId,
       string qrRefUrl,
       string qrRefCategory,
       DateTime? qrExpire,
       string idfcJsonRequest,
       string sourceSystem = "SYSTEM",
       string status = "PENDING",
       int? checkTxnStatus = 0,
       string extra1 = null,
       string extra2 = null,
       string extra3 = null,
       string actualTxnId = null)
        {
            // Nullable inputs are turned into DBNull so the procedure receives SQL NULL; bankName,
            // merchantId, terminalId, sourceSystem, status and checkTxnStatus are passed as given.
            try
            {
                using (OracleConnection conn = new OracleConnection(connectionString))
                {
                    using (OracleCommand cmd = new OracleCommand("PROC_INSERT_DQR_UPI_TXN_REQ", conn))
                    {
                        // Binding is positional here too, so p_actual_txn_id, added second and
                        // left out of the numbered labels below, must be the procedure's second
                        // parameter.
                        cmd.CommandType = CommandType.StoredProcedure;

                        // ---------- INPUT PARAMETERS ----------
                        // 1 BANK_NAME
                        cmd.Parameters.Add("p_bank_name", OracleDbType.Varchar2, bankName, ParameterDirection.Input);
                        cmd.Parameters.Add("p_actual_txn_id", OracleDbType.Varchar2, actualTxnId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 2 AMOUNT
                        cmd.Parameters.Add("p_amount", OracleDbType.Decimal, amount ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 3 CURRENCY
                        cmd.Parameters.Add("p_currency", OracleDbType.Varchar2, currency ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 4 MERCHANT_ID
                        cmd.Parameters.Add("p_merchant_id", OracleDbType.Varchar2, merchantId, ParameterDirection.Input);

                        // 5 TERMINAL_ID
                        cmd.Parameters.Add("p_terminal_id", OracleDbType.Varchar2, terminalId, ParameterDirection.Input);

                        // 6 ICICI_MERCHANT_TRAN_ID
                        cmd.Parameters.Add("p_icici_merchant_tran_id", OracleDbType.Varchar2, iciciMerchantTranId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 7 BILL_NUMBER
                        cmd.Parameters.Add("p_bill_number", OracleDbType.Varchar2, billNumber ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 8 ICICI_JSON_REQUEST (CLOB)
                        cmd.Parameters.Add("p_icici_json_request", OracleDbType.Clob, iciciJsonRequest ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 9 REQ_ID
                        cmd.Parameters.Add("p_req_id", OracleDbType.Varchar2, reqId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 10 USER_ID
                        cmd.Parameters.Add("p_user_id", OracleDbType.Varchar2, userId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 11 VERSION
                        cmd.Parameters.Add("p_version", OracleDbType.Varchar2, version ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 12 CLIENT_ID
                        cmd.Parameters.Add("p_client_id", OracleDbType.Varchar2, clientId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 13 CHANNEL
                        cmd.Parameters.Add("p_channel", OracleDbType.Varchar2, channel ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 14 TIMESTAMP_VALUE
                        cmd.Parameters.Add("p_timestamp_value", OracleDbType.TimeStamp, timestamp ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 15 QR_NOTE
                        cmd.Parameters.Add("p_qr_note", OracleDbType.Varchar2, qrNote ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 16 VIR_PAY_ADDR
                        cmd.Parameters.Add("p_vir_pay_addr", OracleDbType.Varchar2, virPayAddr ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 17 QR_INITIATION_MODE
                        cmd.Parameters.Add("p_qr_initiation_mode", OracleDbType.Varchar2, qrInitiationMode ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 18 IDFC_QR_REF_ID
                        cmd.Parameters.Add("p_idfc_qr_ref_id", OracleDbType.Varchar2, idfcQrRefId ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 19 QR_REF_URL
                        cmd.Parameters.Add("p_qr_ref_url", OracleDbType.Varchar2, qrRefUrl ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 20 QR_REF_CATEGORY
                        cmd.Parameters.Add("p_qr_ref_category", OracleDbType.Varchar2, qrRefCategory ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 21 QR_EXPIRE
                        cmd.Parameters.Add("p_qr_expire", OracleDbType.TimeStamp, qrExpire ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 22 IDFC_JSON_REQUEST (CLOB)
                        cmd.Parameters.Add("p_idfc_json_request", OracleDbType.Clob, idfcJsonRequest ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 23 SOURCE_SYSTEM
                        cmd.Parameters.Add("p_source_system", OracleDbType.Varchar2, sourceSystem, ParameterDirection.Input);

                        // 24 STATUS
                        cmd.Parameters.Add("p_status", OracleDbType.Varchar2, status, ParameterDirection.Input);

                        // 25 CHECK_TXN_STATUS
                        cmd.Parameters.Add("p_check_txn_status", OracleDbType.Decimal, checkTxnStatus, ParameterDirection.Input);

                        // 26 EXTRA_1
                        cmd.Parameters.Add("p_extra_1", OracleDbType.Varchar2, extra1 ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 27 EXTRA_2
                        cmd.Parameters.Add("p_extra_2", OracleDbType.Varchar2, extra2 ?? (object)DBNull.Value, ParameterDirection.Input);

                        // 28 EXTRA_3
                        cmd.Parameters.Add("p_extra_3", OracleDbType.Varchar2, extra3 ?? (object)DBNull.Value, ParameterDirection.Input);

                        // ---------- OUTPUT PARAMETER ----------
                        OracleParameter outParam = new OracleParameter("p_out_id", OracleDbType.Decimal, ParameterDirection.Output);
                        // Declared as Decimal, so the provider returns the value as OracleDecimal,
                        // which is why it is cast to that type before ToInt64.
                        cmd.Parameters.Add(outParam);

                        // The connection is opened only after all parameters are built, so it
                        // stays open just for the procedure call.
                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();

                        // Return generated ID
                        if (outParam.Value != null && outParam.Value != DBNull.Value)
                        {
                            var insertedId = (OracleDecimal)outParam.Value;
                            return insertedId.ToInt64();
                        }

                        // Reached when the output is null or DBNull; the exception is caught
                        // below, logged and turned into a return of 0.
                        throw new Exception("Procedure did not return an output ID.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is only created on failure and replaces the shared field.
                logger = new Logger(Constants.logDirectory);
                logger.LogException(ex);
            }
            return 0; // Return 0 if insert failed
        }

        /// <summary>
        /// Updates the check-status counter plus the optional status and extra fields of a stored
        /// transaction, found by bank name and the id that fits that bank, and returns the row
        /// count the procedure reports. There is no try/catch, so connection, procedure or
        /// conversion errors propagate to the awaiting caller, and a return of 0 comes from the
        /// procedure's own count.
        /// </summary>
        public async Task<int> UpdateCheckTxnStatusAsync(
        string bankName,
        string actualTxnId,
        string iciciMerchantTranId,
        string idfcQrRefId,
        int checkTxnStatus,
        string status = null,
        string extra1 = null,
        string extra2 = null,
        string extra3 = null)
        {

            using (OracleConnection conn = new OracleConnection(connectionString))
            using (OracleCommand cmd = new OracleCommand("PROC_UPD_DQR_UPI_TXN_STATUS", conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;

                // Values are added without explicit Oracle types, so ODP.NET infers each type from
                // the .NET value, and null optional arguments are sent as DBNull.
                cmd.Parameters.Add("p_bank_name", bankName);
                cmd.Parameters.Add("p_actual_txn_id", actualTxnId ?? (object)DBNull.Value);
                cmd.Parameters.Add("p_icici_merchant_tran_id", iciciMerchantTranId ?? (object)DBNull.Value);
                cmd.Parameters.Add("p_idfc_qr_ref_id", idfcQrRefId ?? (object)DBNull.Value);
                cmd.Parameters.Add("p_check_txn_status", checkTxnStatus);

                cmd.Parameters.Add("p_status", status ?? (object)DBNull.Value);

                cmd.Parameters.Add("p_extra_1", extra1 ?? (object)DBNull.Value);
                cmd.Parameters.Add("p_extra_2", extra2 ?? (object)DBNull.Value);
                cmd.Parameters.Add("p_extra_3", extra3 ?? (object)DBNull.Value);

                OracleParameter outParam = new OracleParameter("p_rows_updated", OracleDbType.Decimal, ParameterDirection.Output);
                cmd.Parameters.Add(outParam);

                await conn.OpenAsync();
                await cmd.ExecuteNonQueryAsync();

                // The Decimal output is read through its string form, e.g. one updated row gives
                // "1" and returns 1.
                int rows = Convert.ToInt32(outParam.Value.ToString());
                return rows;
            }
        }

    }
}
