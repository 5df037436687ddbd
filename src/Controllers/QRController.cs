/*
 * Builds dynamic payment QR codes and queries transaction status against a remote API over
 * encrypted JSON. Each endpoint reads merchant settings from app config and builds an anonymous
 * request body. It saves that body through _jsonSaveService, encrypts it, sends it through
 * _apiService, decrypts the reply with the configured private key and saves that as well. The v0
 * and v2 routes then turn the reply's refId into a UPI payment URI with GenerateUpiQrString and
 * render it as a base64 QR image, while v1 returns the encrypted reply untouched. v2 and
 * CheckTransaction use CryptoService with a key, IV and data envelope, while v0 and v1 use
 * EncryptionService.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using DQR_API.Data;
using DQR_API.Logger;
using DQR_API.Models;
using DQR_API.Services;
using Newtonsoft.Json;

namespace DQR_API.Controllers
{
    [RoutePrefix("api/icici/dqr")]
    public class QRController : ApiController
    {
        private readonly ICICIApiService _apiService;
        private readonly EncryptionService _encryptionService;
        /// <summary>
        /// _privateKeyPath and _privateKeyPassword are used in every reply decryption and are read
        /// from the ClientID and ClientSecret settings.
        /// </summary>
        private readonly string _privateKeyPath;
        private readonly string _privateKeyPassword;
        private Logger.Logger logger;
        private readonly JsonSaveService _jsonSaveService;
        /// <summary>
        /// Static, so it is shared by all controller instances, and each constructor call replaces
        /// it with a new DbAccess.
        /// </summary>
        static DbAccess dbAccess;

        /// <summary>
        /// Web API builds a controller per request, so settings are read from config and the
        /// services are created anew for every call.
        /// </summary>
        public QRController()
        {
            _encryptionService =
                new EncryptionService(ConfigurationManager.AppSettings["ICICIPublicKeyPath"]); // Public key for encryption
            _apiService = new ICICIApiService();
            _privateKeyPath = ConfigurationManager.AppSettings["ClientID"];
            _privateKeyPassword = ConfigurationManager.AppSettings["ClientSecret"];
            logger = new Logger.Logger(Constants.logDirectory);
            _jsonSaveService = new JsonSaveService();
            dbAccess = new DbAccess();
        }

        [HttpPost]
        [Route("v0/GetDynamicQr")]
        public async Task<IHttpActionResult> GenerateQROld(QRCodeRequestFromLane request)
        {
            try
            {
                // Load configuration values
                var txnIdPrefix = ConfigurationManager.AppSettings["TxnIdPrefix"] ?? "EFK";
                var merchantId = ConfigurationManager.AppSettings["ICICIMerchantId"] ?? "YOUR_MERCHANT_ID";
                var terminalId = ConfigurationManager.AppSettings["ICICITerminalId"] ?? "YOUR_TERMINAL_ID";
                var merchantVPA = ConfigurationManager.AppSettings["MerchantVPA"];
                var merchantName = ConfigurationManager.AppSettings["MerchantName"];
                // The amount is fixed to two decimals with the invariant culture, so 150 becomes
                // 150.00 and 99.999 becomes 100.00, always with a dot.
                var formattedAmount = Convert.ToDouble(request.amount).ToString("0.00", CultureInfo.InvariantCulture);
                // Local HHmmss is appended to the lane's txnId, so requests for the same txnId
                // made in different seconds get different IDs: txnId 12345 at 10:15:30 gives
                // EFK12345T101530.
                var hhmmss = DateTime.Now.ToString("HHmmss");
                // A separate timestamp with milliseconds names the saved request and response
                // files, and both calls below pass the same value so the two files pair up.
                string timeStampForJson = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                // merchantTranId, billNumber and orgTranId all carry the same prefixed,
                // time-suffixed ID.
                var requestBody = new
                {
                    amount = formattedAmount,
                    merchantId = merchantId,
                    terminalId = terminalId,
                    merchantTranId = $"{txnIdPrefix}{request.txnId}T{hhmmss}",
                    billNumber = $"{txnIdPrefix}{request.txnId}T{hhmmss}",
                    orgTranId = $"{txnIdPrefix}{request.txnId}T{hhmmss}"
                };

                logger.Log($"Request Body for ICICI QR Generation: {requestBody}", Constants.LogLevel.Info);

                // The request is saved before encryption, so the plain body is on record even if
                // the API call later fails.
                await _jsonSaveService.SaveJsonAsync(requestBody, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Request");

                // Step 2: Serialize and encrypt request
                string payload = JsonConvert.SerializeObject(requestBody, Formatting.None);
                string encryptedPayload = _encryptionService.EncryptPayload(payload);

                // Step 3: Call ICICI API
                string encryptedResponse = await _apiService.CallQRAPI(encryptedPayload, merchantId);

                // Step 4: Decrypt and parse response
                string decryptedString = _encryptionService.DecryptBase64WithPrivateKey(
               encryptedResponse, _privateKeyPath, _privateKeyPassword);

                // The decrypted reply is saved before it is parsed, so a body that fails to
                // deserialize is still kept.
                await _jsonSaveService.SaveJsonAsync(decryptedString, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Response");

                var iciciResponse = JsonConvert.DeserializeObject<ICICIQRResponse>(decryptedString);

                // A duplicate ID is detected only by exact message text, and the caller then gets
                // the bare string DPLMCTXNID instead of a GetDynamicQrResponse.
                if (iciciResponse.message == "Duplicate Merchant Transaction ID")
                {
                    return Ok("DPLMCTXNID");
                }
                else
                {
                    // Step 5: Generate UPI string
                    string qrData = GenerateUpiQrString(merchantVPA, merchantName, iciciResponse.refId, Convert.ToDouble(request.amount), iciciResponse.terminalId);    // add terminal id 

                    // Step 6: Generate QR image
                    string qrImage = QRGeneratorService.GenerateQRCodeBase64(qrData);

                    // Step 8: Return structured response
                    var result = new GetDynamicQrResponse
                    {
                        status = 200,
                        message = "OK",
                        error = "00",
                        reqId = iciciResponse.refId,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        qrData = qrData,
                        qrImage = qrImage,
                        actualTrnId = Convert.ToString(request.txnId)
                    };

                    // reqId is the refId that was also placed in the tr field of the QR string,
                    // and actualTrnId echoes the lane's txnId without prefix or time.
                    return Ok(result);

                }

            }
            catch (Exception ex)
            {
                // Any exception from amount conversion, encryption, the API call, decryption or QR
                // rendering becomes a 500 that carries the exception.
                return InternalServerError(ex);
            }
        }

        

        [HttpPost]
        [Route("v1/GetDynamicQr")]
        public async Task<IHttpActionResult> GenerateQR(QRCodeRequestFromLane request)
        {

            try
            {

                // Load configuration values
                var txnIdPrefix = ConfigurationManager.AppSettings["TxnIdPrefix"] ?? "EFK";
                var merchantId = ConfigurationManager.AppSettings["ICICIMerchantId"] ?? "YOUR_MERCHANT_ID";
                var terminalId = ConfigurationManager.AppSettings["ICICITerminalId"] ?? "YOUR_TERMINAL_ID";
                var formattedAmount = Convert.ToDouble(request.amount).ToString("0.00", CultureInfo.InvariantCulture);

                // Unlike v0 and v2, there is no time suffix: txnId 12345 is sent as EFK12345, so
                // repeating a txnId repeats the merchantTranId.
                var requestBody = new
                {
                    amount = formattedAmount,
                    merchantId = merchantId,
                    terminalId = terminalId,
                    merchantTranId = $"{txnIdPrefix}{request.txnId}",
                    billNumber = $"{txnIdPrefix}{request.txnId}"
                };
                string payload = JsonConvert.SerializeObject(requestBody, Formatting.None);
                // EncryptionService wraps the payload into an EncryptedRequest tagged with the
                // QRGeneration service name.
                EncryptedRequest encryptedRequest = _encryptionService.CreateEncryptedRequest(payload, "QRGeneration");
                var encryptedResponse = await _apiService.CallQRAPIWithMerchantId(encryptedRequest, merchantId);

                // The reply goes back to the caller still encrypted; nothing in this action
                // decrypts, saves or parses it.
                return Ok(encryptedResponse);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost]
        [Route("v2/GetDynamicQR")]
        public async Task<IHttpActionResult> GenerateQr(QRCodeRequestFromLane request)
        {
            var merchantVPA = ConfigurationManager.AppSettings["MerchantVPA"];
            var merchantName = ConfigurationManager.AppSettings["MerchantName"];
            // Load configuration values
            var txnIdPrefix = ConfigurationManager.AppSettings["TxnIdPrefix"] ?? "EFK";
            var merchantId = ConfigurationManager.AppSettings["ICICIMerchantId"] ?? "YOUR_MERCHANT_ID";
            var terminalId = ConfigurationManager.AppSettings["ICICITerminalId"] ?? "YOUR_TERMINAL_ID";
            var rsaPublicKeyPath = ConfigurationManager.AppSettings["ICICIPublicKeyPath"];
            // Same two-decimal invariant formatting as v0; the value is later parsed back with
            // Convert.ToDecimal for the database row.
            var formattedAmount = Convert.ToDouble(request.amount).ToString("0.00", CultureInfo.InvariantCulture);
            var hhmmss = DateTime.Now.ToString("HHmmss");
            string timeStampForJson = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            var requestBody = new
            {
                amount = formattedAmount,
                merchantId,
                terminalId,
                merchantTranId = $"{txnIdPrefix}{request.txnId}T{hhmmss}",
                billNumber = $"{txnIdPrefix}{request.txnId}T{hhmmss}"
            };
            // Serialized once and reused for both the database row and encryption, so the stored
            // payload matches what is sent.
            var myPayload = JsonConvert.SerializeObject(requestBody, Formatting.None);

            try
            {
                // A PENDING row keyed by merchantTranId and the lane's txnId is written before the
                // API call. If the insert fails, the error is only logged and QR generation
                // continues.
                await dbAccess.InsertDqrUpiTransactionAsync(
                               "ICICI",
                               Convert.ToDecimal(requestBody.amount),
                               "INR",
                               requestBody.merchantId,
                               requestBody.terminalId,
                               requestBody.merchantTranId,
                               requestBody.billNumber,
                               myPayload,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               null,
                               "SYSTEM",
                               "PENDING",
                               0,
                               null,
                               null,
                               null,
                               Convert.ToString(request.txnId));
            }
            catch (Exception ex)
            {
                logger.Log("========ICICI error inserting request in database===========", Constants.LogLevel.Info);
                logger.LogException(ex);
            }

            logger.Log($"Request Body for ICICI QR Generation: {requestBody}", Constants.LogLevel.Info);

            await _jsonSaveService.SaveJsonAsync(requestBody, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Request");

            // Step 2: Serialize and encrypt request
            EncryptionResult encResult = CryptoService.EncryptRequest(
               myPayload,
               rsaPublicKeyPath
            );

            // The envelope carries CryptoService output as separate fields (encrypted session key,
            // IV and encrypted body), with a fresh GUID as RequestId on each call.
            var apiRequest = new ApiRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                Service = "QRCreation",

                EncryptedKey = encResult.EncryptedKey,
                Iv = encResult.Iv,
                EncryptedData = encResult.EncryptedData,

                OaepHashingAlgorithm = "NONE",  // Hardcoded to NONE as confirmed
                ClientInfo = "",
                OptionalParam = ""
            };

            // Indented formatting only changes whitespace in the envelope, not the field values.
            var requestContent = JsonConvert.SerializeObject(apiRequest, Formatting.Indented);


            // No try block covers this action after the database insert, so failures in the call,
            // decryption or parsing leave the action as exceptions rather than through
            // InternalServerError.
            var httpResponse = await _apiService.CallQRAPI(requestContent, merchantId);

            // The reply has the same envelope shape, but only EncryptedData and EncryptedKey are
            // passed on; no separate IV is read from it.
            var response = JsonConvert.DeserializeObject<EncryptionResult>(httpResponse);

            // Step 4: Decrypt and parse response
            string decryptedString = CryptoService.DecryptResponseWithPrependedIv(response.EncryptedData,
            response.EncryptedKey, _privateKeyPath, _privateKeyPassword);

            // Saved with the same name and timestamp key as the request above, so both files pair
            // up.
            await _jsonSaveService.SaveJsonAsync(decryptedString, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Response");

            // Step 5: Convert API response to custom response using mapper
            var iciciResponse = JsonConvert.DeserializeObject<ICICIQRResponse>(decryptedString);
            // Step 6: Generate UPI string
            if (iciciResponse.message == "Duplicate Merchant Transaction ID")
            {
                // A duplicate ID yields the bare DPLMCTXNID string, as in v0.
                return Ok("DPLMCTXNID");
            }
            else
            {
                // The terminalId from the reply fills the mc parameter of the UPI string.
                string qrData = GenerateUpiQrString(merchantVPA, merchantName, iciciResponse.refId, Convert.ToDouble(request.amount), iciciResponse.terminalId);    // add terminal id 

                // Step 6: Generate QR image
                string qrImage = QRGeneratorService.GenerateQRCodeBase64(qrData);

                // Step 8: Return structured response
                var result = new GetDynamicQrResponse
                {
                    status = 200,
                    message = "OK",
                    error = "00",
                    reqId = iciciResponse.refId,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    qrData = qrData,
                    qrImage = qrImage,
                    actualTrnId = Convert.ToString(request.txnId)
                };
                // Same response shape as v0, with reqId set to the refId embedded in qrData.
                return Ok(result);
            }
        }

        /// <summary>
        /// orgTxnId is sent unchanged as merchantTranId, so it must be the full prefixed ID, for
        /// example EFK12345T101530.
        /// </summary>
        [HttpPost]
        [Route("CheckTransaction")]
        public async Task<IHttpActionResult> CheckTransaction(string orgTxnId)
        {
            // Load configuration values
            var txnIdPrefix = ConfigurationManager.AppSettings["TxnIdPrefix"] ?? "EFK";
            var merchantId = ConfigurationManager.AppSettings["ICICIMerchantId"] ?? "YOUR_MERCHANT_ID";
            var terminalId = ConfigurationManager.AppSettings["ICICITerminalId"] ?? "YOUR_TERMINAL_ID";
            var rsaPublicKeyPath = ConfigurationManager.AppSettings["ICICIPublicKeyPath"];

            string timeStampForJson = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            // subMerchantId and merchantId both take the configured merchant ID.
            var requestBody = new
            {
                subMerchantId = merchantId,
                merchantId,
                terminalId,
                merchantTranId = orgTxnId
            };
            var myPayload = JsonConvert.SerializeObject(requestBody, Formatting.None);

            logger.Log($"Request Body for ICICI QR Generation: {requestBody}", Constants.LogLevel.Info);

            // Saved under the same GetDynamicQr_ name prefix as QR requests, keyed by the queried
            // ID.
            await _jsonSaveService.SaveJsonAsync(requestBody, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Request");

            EncryptionResult encResult = CryptoService.EncryptRequest(
               myPayload,
               rsaPublicKeyPath
            );

            var apiRequest = new ApiRequest
            {
                RequestId = Guid.NewGuid().ToString(),
                Service = "TransactionStatus",

                EncryptedKey = encResult.EncryptedKey,
                Iv = encResult.Iv,
                EncryptedData = encResult.EncryptedData,

                OaepHashingAlgorithm = "NONE",  // Hardcoded to NONE as confirmed
                ClientInfo = "",
                OptionalParam = ""
            };

            var requestContent = JsonConvert.SerializeObject(apiRequest, Formatting.Indented);

            // Step 3: Call ICICI API
            var httpResponse = await _apiService.CallTransactionStatusAPI(requestContent, merchantId);

            // The reply is read into the same envelope type, and its encrypted key and data are
            // decrypted as in v2.
            var response = JsonConvert.DeserializeObject<EncryptionResult>(httpResponse);

            // Step 4: Decrypt and parse response
            string decryptedString = CryptoService.DecryptResponseWithPrependedIv(response.EncryptedData,
            response.EncryptedKey, _privateKeyPath, _privateKeyPassword);

            await _jsonSaveService.SaveJsonAsync(decryptedString, "GetDynamicQr_" + requestBody.merchantTranId, timeStampForJson, "Response");

            // Step 5: Convert API response to custom response using mapper
            var iciciResponse = JsonConvert.DeserializeObject<ICICITransactionCheckModel>(decryptedString);
            // Recovers the lane's txnId by cutting at the first T and removing the prefix:
            // EFK12345T101530 splits to EFK12345, and removing EFK leaves 12345.
            iciciResponse.actualTxnId = orgTxnId.Split('T')[0].Replace(txnIdPrefix, "");
            return Ok(iciciResponse);
        }

        /// <summary>
        /// Builds a UPI pay URI from the VPA, the reference ID, the amount and the mccCode value; a
        /// split parameter is added only when both splitName and splitValue are non-empty.
        /// </summary>
        public static string GenerateUpiQrString(string merchantVpa, string merchantName, string refId, double amount, string mccCode, string splitName = null, string splitValue = null)
        {
            var formattedAmount = amount.ToString("0.00", CultureInfo.InvariantCulture);

            string upiString = "upi://pay?pa=" + merchantVpa + "&tr=" + refId + "&am=" + formattedAmount + "&cu=INR&mc=" + mccCode;
            if (!string.IsNullOrEmpty(splitName) && !string.IsNullOrEmpty(splitValue))
            {
                upiString += "&split=" + splitName + ":" + splitValue;
            }

            return upiString;
        }

    }
}
