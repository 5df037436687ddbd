/*
 * Receives payment callbacks from ICICI or IDFC, generates dynamic UPI QR codes, and asks IDFC for
 * transaction status, all in one Web API controller under api/dqr. The bank is chosen once from
 * the BankName setting, held in a static field, and every action branches on it. Callbacks are
 * decrypted or HMAC-checked, then parsed into a MasterResponse with a plaza code and lane number
 * taken from the transaction id. Each callback is saved as a JSON file and inserted through
 * DbAccess. Lane QR requests go straight to IDFC through GetDynamicQrAsync, which records a
 * pending row before calling the bank; ICICI and SBI requests are forwarded to a central API.
 */
using DQR_API.Data;
using DQR_API.Logger;
using DQR_API.Models;
using DQR_API.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace DQR_API.Controllers
{
    /// <summary>
    /// All routes sit under api/dqr, and each action carries its own Route attribute, so attribute
    /// routing must be enabled for them to be reachable.
    /// </summary>
    [RoutePrefix("api/dqr")]
    public class DQRController : ApiController
    {
        /// <summary>
        /// Static members are created once per app domain and shared by every request, so the
        /// logger, database access and JSON saver are used concurrently.
        /// </summary>
        private static Logger.Logger logger = new Logger.Logger(Constants.logDirectory);
        private static DbAccess dbAccess = new DbAccess();
        /// <summary>
        /// Lowercased once, so later checks against "icici", "idfc" and "sbi" work however the
        /// setting is cased.
        /// </summary>
        private static readonly string _bankName = Convert.ToString(ConfigurationManager.AppSettings["BankName"]).ToLower();
        private static JsonSaveService _jsonSaveService = new JsonSaveService();
        /// <summary>
        /// IDFC settings are read once. The client id and key id build the JWT, and the merchant
        /// and terminal ids go into request payloads. The AES key encrypts outgoing bodies and
        /// decrypts or HMAC-checks incoming ones.
        /// </summary>
        private static readonly string _idfcClientId = ConfigurationManager.AppSettings["IDFC_ClientId"];
        private static readonly string _idfcKID = ConfigurationManager.AppSettings["IDFC_KID"];
        private static readonly string _idfcMerchantId = ConfigurationManager.AppSettings["IDFC_MerchantId"];
        private static readonly string _idfcTerminalId = ConfigurationManager.AppSettings["IDFC_TerminalId"];
        private static readonly string _idfcAesKey = ConfigurationManager.AppSettings["IDFC_AESKey"];
        private static readonly string _merchantVPA = ConfigurationManager.AppSettings["MerchantVPA"];
        private static readonly string _idfcQRAPIURL = ConfigurationManager.AppSettings["IDFC_QRAPI_URL"];

        private static readonly EncryptionService _encryptionService = new EncryptionService(ConfigurationManager.AppSettings["ICICIPublicKeyPath"]);
        /// <summary>
        /// These come from the ClientID and ClientSecret settings and are passed as the private key
        /// path and password when ICICI callbacks are decrypted.
        /// </summary>
        private static readonly string _privateKeyPath = ConfigurationManager.AppSettings["ClientID"];
        private static readonly string _privateKeyPassword = ConfigurationManager.AppSettings["ClientSecret"];
        private static readonly string _idfcCheckTxnUrl = ConfigurationManager.AppSettings["IDFC_CheckTxn_URL"];

        /// <summary>
        /// Liveness check that touches nothing beyond routing.
        /// </summary>
        [HttpGet]
        [Route("test")]
        public IHttpActionResult Test()
        {
            return Ok("API is working!");
        }

        /// <summary>
        /// Callback route that takes an IDFC body already bound to a model, under Basic
        /// authentication. Unlike Receive, it does no decryption and no transaction id parsing, and
        /// it sets no plaza code or lane number.
        /// </summary>
        [HttpPost]
        [Route("receiveold")]
        [BasicAuth]
        public async Task<IHttpActionResult> ReceiveOld([FromBody] IDFCCallbackResponse request)
        {
            // Null when the body is missing or cannot be bound to IDFCCallbackResponse.
            if (request == null)
            {
                return BadRequest("Invalid or empty request.");
            }

            try
            {
                string callbackLog = $"{Environment.NewLine} {Environment.NewLine}New Response Received!" +
                    $"\r\n----------------------------------------------------------" +
                    $"\r\nCallback Receive Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}" +
                    $"\r\nHMAC: {request.HMAC}" +
                    $"\r\nResCode: {request.ResCode}" +
                    $"\r\nResDesc: {request.ResDesc}" +
                    $"\r\nOperationName: {request.OperationName}" +
                    $"\r\nRequest Timestamp: {request.TimeStamp}" +
                    $"\r\nTxnId: {request.TxnId}" +
                    $"\r\n----------------------------------------------------------";
                logger.Log(callbackLog, Constants.LogLevel.Info);

                // The raw TxnId is stored as the actual id, so rows from this route keep the
                // bank's full id rather than the stripped form that Receive stores.
                request.ActualTxnId = request.TxnId;
                MasterResponse masterResponse = new MasterResponse { ResponseRequest = request };

                var callbackResponse = dbAccess.InsertCallbackResponse(masterResponse);

                // InsertCallbackResponse returns the new row id, so zero or a negative value
                // counts as a failed insert and is answered with 400, not 500.
                if (callbackResponse > 0)
                    logger.Log($"Callback Response Inserted successfully. New ID = {callbackResponse}", Constants.LogLevel.Info);
                else
                {
                    logger.Log("Failed to insert Callback Response. Please check logs for more info.", Constants.LogLevel.Info);
                    return BadRequest("Failed to insert response in Database.");
                }

                return Ok(new { success = true, message = "Response received successfully" });
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Main callback route. It reads the raw body instead of binding a model because the body
        /// may be an encrypted string (ICICI, or IDFC with encryption on) or plain JSON (IDFC with
        /// encryption off), and it can only be parsed after decoding.
        /// </summary>
        [HttpPost]
        [Route("receive")]
        public async Task<IHttpActionResult> Receive()
        {
             string callBackResponse = await Request.Content.ReadAsStringAsync();


            // Declared outside the bank branches so the IDFC acknowledgment built after the insert
            // can echo fields from the parsed callback.
            IDFCCallbackResponse idfcRequestGlobal = new IDFCCallbackResponse();
            // The raw body is logged before the empty check, so empty calls also leave a trace.
            logger.Log("CALLBACK RESPONSE: "+callBackResponse, Constants.LogLevel.Info);
            if (string.IsNullOrWhiteSpace(callBackResponse))
            {
                return BadRequest("Empty request body.");
            }

            try
            {
                string decryptedString = string.Empty;
                bool isICICI = _bankName == "icici";
                bool isIDFC = _bankName == "idfc";

                if (isICICI)
                {
                    // ICICI sends a JSON envelope whose EncryptedData and EncryptedKey are handed
                    // to CryptoService together with the private key path and password. A body
                    // that is not this envelope throws and ends in the 500 handler.
                    var model = JsonConvert.DeserializeObject<EncryptionResult>(callBackResponse);
                    decryptedString = CryptoService.DecryptResponseWithPrependedIv(
                        model.EncryptedData,
                        model.EncryptedKey,
                       _privateKeyPath,
                       _privateKeyPassword);
                }
                else if (isIDFC)
                {
                    // Read on every call; only the value true, in any casing, selects the decrypt
                    // path. Any other value selects the plain JSON path with the HMAC check.
                    if (Convert.ToString(ConfigurationManager.AppSettings["IDFC_IsEncryptedCallbackResponse"]).ToLower() == "true")
                    {
                        decryptedString = JwtGeneratorIDFC.Decrypt(callBackResponse, _idfcAesKey);
                        logger.Log("idfc deryptedString: " + decryptedString, Constants.LogLevel.Info);


                    }
                    else
                    {
                        decryptedString = callBackResponse;
                        // Unencrypted, only the HMAC over the rest of the callback shows that it comes from the bank.
                        JObject signedCallback = JObject.Parse(callBackResponse);
                        string receivedHmac = (string)signedCallback["HMAC"];
                        // Removing HMAC and serializing without whitespace leaves the other fields
                        // in their received order, and that string is what ValidateHmac checks
                        // with the AES key. A mismatch returns 401 before anything is parsed into
                        // models, saved or inserted.
                        signedCallback.Remove("HMAC");
                        if (!Constants.ValidateHmac(signedCallback.ToString(Formatting.None), receivedHmac, _idfcAesKey))
                            return Unauthorized();
                    }

                }

                // The decoded payload from either bank must be a JSON object; anything else throws
                // here and ends in the 500 handler.
                JObject jObjectJson = JObject.Parse(decryptedString);
                logger.Log("jObjectJson: " + jObjectJson, Constants.LogLevel.Info);
                // Indented text of the payload, used for the log, the saved file and the
                // JsonResponse column.
                string json = jObjectJson.ToString();

                logger.Log($"New Callback Received at {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{json}", Constants.LogLevel.Info);

                MasterResponse masterResponse = new MasterResponse();

                if (isICICI)
                {
                    logger.Log("ICICI Callback", Constants.LogLevel.Info);
                    var iciciRequest = jObjectJson.ToObject<ICICICallbackApiResponse>();
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                    // The file is written before the database insert, so the callback is kept on
                    // disk even when the insert fails.
                    await _jsonSaveService.SaveJsonAsync(json, "Callback_" + iciciRequest.merchantTranId, timestamp, "Callback");

                    masterResponse.ICICIResponseRequest = iciciRequest;
                    masterResponse.JsonResponse = json;
                    // Example: for a merchantTranId of EFK123T101530 with TxnIdPrefix set to EFK,
                    // splitting on T gives EFK123, and removing the prefix gives 123. The lines
                    // below then set PlazaCode to 1 and LaneNo to 23. Split and Replace sit
                    // outside the inner try, so a null merchantTranId reaches the outer 500
                    // handler.
                    var iciciTransactionIdArray = iciciRequest.merchantTranId.Split('T');
                    var iciciActualTxnId = iciciTransactionIdArray[0].Replace(ConfigurationManager.AppSettings["TxnIdPrefix"], "");
                    masterResponse.ICICIResponseRequest.ActualTxnId = iciciActualTxnId;
                    try
                    {
                        // The first digit is the plaza code and the next two are the lane number.
                        // An id shorter than three characters, or one with non-digits, throws
                        // here. That is logged and the row is still inserted without these values
                        // set.
                        masterResponse.PlazaCode = Convert.ToInt32(iciciActualTxnId.Substring(0, 1));
                        masterResponse.LaneNo = Convert.ToInt32(iciciActualTxnId.Substring(1, 2));
                    }
                    catch (Exception ex) {
                        logger.Log("Exception while assinging plaza code or lane: ", Constants.LogLevel.Info);
                        logger.LogException(ex);
                    }
                }
                else if (isIDFC)
                {
                    logger.Log("IDFC Callback", Constants.LogLevel.Info);
                    var idfcRequest = jObjectJson.ToObject<IDFCCallbackResponse>();
                    idfcRequestGlobal = idfcRequest;
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
                    await _jsonSaveService.SaveJsonAsync(json, "Callback_" + idfcRequest.TxnId, timestamp, "Callback");

                    masterResponse.ResponseRequest = idfcRequest;
                    masterResponse.JsonResponse = json;
                    // OrgTxnRefId is stored as Remarks before parsing, so it is kept even when
                    // parsing fails.
                    masterResponse.Remarks = idfcRequest.OrgTxnRefId;
                    try
                    {
                        // Same parsing as the ICICI branch, but all of it is inside the try. A
                        // null or malformed OrgTxnRefId therefore leaves ActualTxnId, PlazaCode
                        // and LaneNo unset instead of failing the request. The expected shape is
                        // the one GetDynamicQr uses for correlationId: prefix, transaction id, T,
                        // then HHmmss.
                        var idfcTransactionIdArray = idfcRequest.OrgTxnRefId.Split('T');
                      var  idfcActualTxnId = idfcTransactionIdArray[0].Replace(ConfigurationManager.AppSettings["TxnIdPrefix"], "");
                        masterResponse.ResponseRequest.ActualTxnId = idfcActualTxnId;
                        masterResponse.PlazaCode = Convert.ToInt32(idfcActualTxnId.Substring(0, 1));
                        masterResponse.LaneNo = Convert.ToInt32(idfcActualTxnId.Substring(1, 2));
                    }
                    catch (Exception ex) {
                        logger.Log("Exception while assinging plaza code or lane: ", Constants.LogLevel.Info);
                        logger.LogException(ex);
                    }
                }
                else
                {
                    logger.Log("Unknown payload format received.", Constants.LogLevel.Info);
                    return BadRequest("Unknown payload format.");
                }
                // One insert serves both banks; a non-positive id means it failed.
                long insertedId = dbAccess.InsertCallbackResponse(masterResponse);
                if (insertedId > 0)
                {
                    // IDFC gets an acknowledgment that echoes the callback's HMAC, codes,
                    // timestamp and TxnId, with OperationName set to MerchantStatusUpdateResponse.
                    // It returns before the success log below, so that log runs only for ICICI.
                    if (isIDFC)
                    {
                        ResponseRequest responseIdfc = new ResponseRequest
                        {
                            HMAC = idfcRequestGlobal.HMAC,
                            OperationName = "MerchantStatusUpdateResponse",
                            ResCode = idfcRequestGlobal.ResCode,
                            ResDesc = idfcRequestGlobal.ResDesc,
                            TimeStamp = idfcRequestGlobal.TimeStamp,
                            TxnId = idfcRequestGlobal.TxnId

                        };
                        return Ok(responseIdfc);
                    }
                    logger.Log($"Callback Response inserted successfully (ID={insertedId})", Constants.LogLevel.Info);
                    return Ok(new { success = true, message = "Response received successfully" });
                }
                else
                {
                    logger.Log("DB insert failed. Check logs for more info.", Constants.LogLevel.Info);
                    return BadRequest("Failed to insert response in Database.");
                }
            }
            catch (Exception ex)
            {
                // Any parse, decrypt or save failure lands here and is answered with 500 carrying
                // the exception.
                logger.Log($"Exception in /receive: {ex}", Constants.LogLevel.Info);
                return InternalServerError(ex);
            }
        }



        /// <summary>
        /// Demo QR route that calls no bank and stores nothing. Only the requested amount is put
        /// into a fixed UPI payment string, and that string is returned together with its PNG.
        /// </summary>
        [HttpPost]
        [Route("v0/GetDynamicQr")]
        public async Task<IHttpActionResult> GetDynamicQrDemo([FromBody] GetDynamicQrRequest request)
        {
            try
            {
                // The amount object must be present. request.header must be present too, because
                // its reqId is copied into the response; a missing header ends in the 500 handler.
                if (request.amount is null)
                {
                    logger.Log("Invalid Request! No Amount available in request body!", Constants.LogLevel.Info);
                    return BadRequest("Invalid Request");
                }

                string content = $"upi://pay?ver=01&mode=16&orgid=159992&tid=CAC0E32D90C57024DE6B8EF9258571B3E28&tr=MerRef123&tn=Merchant%20QR&category=01&url=https://referenceurl.net&pa=merchant@npci&pn=Merchant%20Name&mc=5411&am={request.amount.value}&cu=INR&mid=12343&msid=56789&mtid=12343&qrMedium=03&QRexpire=2023-01-23T4:09:11+05:30&QRts=2023-01-23T14:04:11+05:30&enTips=Y&gstBrkUp=SGST:18.00|CGST:18.00&invoiceNo=BL0051155200&invoiceDate=2023-01-23T14:04:11+05:30&invoiceName=Telephone%20Bill%20Invoice&split=SGST:18.00|CGST:18.00&gstin=GSTNUM1234567890&sign=MEYCIQDaaEAL06Vsn9aNIarP7dai8/h9cMrVvuYe+uly0rYIMwIhAPRjz6Cj1ZodDLf/NZIGYnW4gypE84DNDzRETQTY1IpM";

                string qrCodeBase64;

                using (var qrGenerator = new QRCodeGenerator())
                {
                    // ECC level Q recovers from about a quarter of the symbol being damaged.
                    // GetGraphic then draws 20 pixels per module and includes the quiet-zone
                    // border.
                    var qrCodeData = qrGenerator.CreateQrCode(content, QRCodeGenerator.ECCLevel.Q);
                    var qrCode = new PngByteQRCode(qrCodeData);
                    byte[] qrCodeBytes = qrCode.GetGraphic(20, drawQuietZones: true);
                    // The data URI prefix lets the caller use the value directly as an image
                    // source.
                    qrCodeBase64 = "data:image/png;base64," + Convert.ToBase64String(qrCodeBytes);
                    logger.Log("QR Code base64 image generated!", Constants.LogLevel.Info);
                }

                var response = new GetDynamicQrResponse
                {
                    status = 200,
                    message = "OK",
                    error = "00",
                    reqId = request.header.reqId,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    qrData = content,
                    qrImage = qrCodeBase64
                };

                logger.Log("Response sent successfully!", Constants.LogLevel.Info);
                return Ok(response);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Lane-facing QR route. For IDFC it calls the bank directly, then decrypts and reshapes
        /// the reply. For ICICI and SBI it forwards the request unchanged to the central API and
        /// passes that API's status code and JSON body back as they are.
        /// </summary>
        [HttpPost]
        [Route("v1/GetDynamicQr")]
        public async Task<IHttpActionResult> GetDynamicQr([FromBody] QRCodeRequestFromLane request)
        {
            try
            {
                string apiUrl = ConfigurationManager.AppSettings["CentralDqrApiUrl"];
                // Placeholder response; the ICICI or SBI branch replaces it.
                HttpResponseMessage httpResponseMessage = new HttpResponseMessage();

                // CentralDqrApiUrl must be set for every bank, even though the IDFC branch never
                // uses it and the other branches build their URL from CentralDqrBaseUrl.
                if (string.IsNullOrEmpty(apiUrl))
                {
                    logger.Log("CentralDqrApiUrl is empty in web config! Please configure it", Constants.LogLevel.Info);
                    return InternalServerError(new Exception("CentralDqrApiUrl not configured."));
                }



                if (_bankName == "idfc")
                {
                    // A JWT built from the client id and key id is exchanged for a bearer token,
                    // and that token authorizes the QR call.
                    string jwt = JwtGeneratorIDFC.GenerateJwt(_idfcClientId, _idfcKID);
                    // Example: txnId 123 at 10:15:30 gives EFK123T101530. This becomes the qrRefId
                    // sent to IDFC, and it has the shape Receive later splits on T to recover the
                    // transaction id.
                    string correlationId = "EFK" + request.txnId.ToString() + "T" + DateTime.Now.ToString("HHmmss");

                    string bearerToken = await JwtGeneratorIDFC.GetBearerTokenAsync(_idfcClientId, jwt);


                    logger.Log("IDFC Request Sent to DQR API: " + request.txnId.ToString(), Constants.LogLevel.Info);
                    // The amount is converted to decimal here; GetDynamicQrAsync formats it with
                    // two decimals.
                    var response = await GetDynamicQrAsync(bearerToken, _idfcMerchantId, _idfcTerminalId, _merchantVPA, Convert.ToDecimal(request.amount), "INR", _idfcAesKey, correlationId, Convert.ToString(request.txnId));
                    string content = await response.Content.ReadAsStringAsync();
                    // Only a 2xx reply is decrypted. Any other status is logged with its body and
                    // answered with a bare 500.
                    if (response.IsSuccessStatusCode)
                    {
                        logger.Log("Response Received from IDFC is: " + response, Constants.LogLevel.Info);
                        string decryptedString = JwtGeneratorIDFC.Decrypt(content, _idfcAesKey);
                        logger.Log("Response Received from IDFC is: " + decryptedString, Constants.LogLevel.Info);

                        GetDynamicQrResponse finalResponse = JsonConvert.DeserializeObject <GetDynamicQrResponse>(decryptedString);
                        // The reply to the lane sets status 200, message OK and error 00 itself
                        // rather than copying them from IDFC. It also adds the lane's own txnId as
                        // actualTrnId.
                        GetDynamicQrResponse laneResponse = new GetDynamicQrResponse()
                        {
                            status = 200,
                            message = "OK",
                            error = "00",
                            reqId = finalResponse.reqId,
                            timestamp = finalResponse.timestamp,
                            qrData = finalResponse.qrData,
                            qrImage = finalResponse.qrImage,
                            actualTrnId = Convert.ToString(request.txnId),
                        };

                        return Content(HttpStatusCode.OK, laneResponse);
                    }
                    logger.Log("Bank Service is down: " + content,
                    Constants.LogLevel.Info);

                    return InternalServerError();


                }

                if (_bankName == "icici")
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Accept.Add(
                                                    new MediaTypeWithQualityHeaderValue("application/json"));
                        // The BankName setting goes into the path exactly as configured, not
                        // lowercased. ICICI uses v2 of the central route and SBI uses v1.
                        apiUrl = ConfigurationManager.AppSettings["CentralDqrBaseUrl"] + "/api/" + ConfigurationManager.AppSettings["BankName"] + "/dqr/v2/GetDynamicQr";
                        logger.Log("Central API Url: " + apiUrl, Constants.LogLevel.Info);
                        // The lane's request is forwarded unchanged as the JSON body.
                        httpResponseMessage = await httpClient.PostAsJsonAsync(apiUrl, request);
                        logger.Log("ICICI Request Sent to DQR API: " + request.txnId.ToString(), Constants.LogLevel.Info);
                    }
                }

                if (_bankName == "sbi")
                {
                    using (var httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Accept.Add(
                                                    new MediaTypeWithQualityHeaderValue("application/json"));
                        apiUrl = ConfigurationManager.AppSettings["CentralDqrBaseUrl"] + "/api/" + ConfigurationManager.AppSettings["BankName"] + "/dqr/v1/GetDynamicQr";
                        logger.Log("Central API Url: " + apiUrl, Constants.LogLevel.Info);
                        httpResponseMessage = await httpClient.PostAsJsonAsync(apiUrl, request);
                        logger.Log("SBI Request Sent to DQR API: " + request.txnId.ToString(), Constants.LogLevel.Info);
                    }
                }
                // Both forwarding branches end here. The body must be JSON, because JToken.Parse
                // throws otherwise and the call ends in the 500 handler.
                string bankResponse = await httpResponseMessage.Content.ReadAsStringAsync();
                logger.Log("Response received from DQR API: " + bankResponse + request.txnId.ToString(), Constants.LogLevel.Info);
                logger.Log("Sending response back to lane.", Constants.LogLevel.Info);
                // The central API's status code and body pass straight through to the lane.
                return Content(httpResponseMessage.StatusCode, JToken.Parse(bankResponse));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// IDFC GetDynamic QR API Call
        /// </summary>
        public async Task<HttpResponseMessage> GetDynamicQrAsync(
            string bearerToken,
            string merchantId,
            string terminalId,
            string vpa,
            decimal amount,
            string currency,
            string secretKey,
            string correlationId,
            string actualTxnId
            )
        {
            // A new 32-character uppercase hex value is made on each call. With the IDF prefix it
            // becomes userId, which is also stored as both UserRefNumber and BankReferenceNumber.
            string txnNo = Guid.NewGuid().ToString("N").ToUpper();

            // UTC time with milliseconds in ISO 8601 form, sent as localTxnDT.
            string eventDT = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

            // Newtonsoft serializes anonymous-type properties in declaration order, so this layout
            // fixes the field order of the JSON that is encrypted and sent. qrRefId carries the
            // caller's correlationId, and the amount is written with two decimals, so 50 becomes
            // 50.00.
            var payload = new
            {
                header = new
                {
                    userId = "IDF" + txnNo,
                    clientID = merchantId,
                    reqId = "1",
                    subscriberId = terminalId,
                    channelName = "MOB",
                    localTxnDT = eventDT
                },
                txnNote = "UPI Payment",
                virPayAddr = vpa,
                qrInitiationMode = "15",
                qrRefId = correlationId,
                qrRefUrl = "https://referenceurl.net",
                qrRefCategory = "04",
                txnAmount = new
                {
                    amount = amount.ToString("0.00"),
                    currencyCode = currency
                }

            };

            // Convert to JSON
            string jsonNoHmac = JsonConvert.SerializeObject(payload);

            // The pending row is written before the bank call, so every QR request is recorded
            // even if the call fails. Its expiry is set ten minutes ahead. A failed insert is only
            // logged, and the request still goes out.
            try
            {
                await dbAccess.InsertDqrUpiTransactionAsync(
                                    "IDFC",
                                    amount,
                                    "INR",
                                    payload.header.userId,                 // UserRefNumber
                                    payload.header.clientID,               // MID
                                    null,                                  // SID
                                    null,                                  // MerchantName
                                    null,                                  // StoreName
                                    payload.header.reqId,                  // TxnRefNumber
                                    payload.header.userId,                 // BankReferenceNumber
                                    "1",                                   // TID
                                    payload.header.clientID,               // SubscriberRefNumber
                                    payload.header.channelName,            // Channel
                                    DateTime.UtcNow,                       // ReqTimestamp
                                    "UPI Payment",                         // TxnNote
                                    payload.virPayAddr,                    // VPA
                                    payload.qrInitiationMode,              // QrInitiationMode
                                    payload.qrRefId,                       // QrRefId
                                    payload.qrRefUrl,                      // QrRefUrl
                                    payload.qrRefCategory,                 // QrRefCategory
                                    DateTime.UtcNow.AddMinutes(10),        // QrExpiryTimestamp
                                    jsonNoHmac,                            // ReqPayload
                                    "SYSTEM",                              // RequestCreatedBy
                                    "PENDING",                             // Status
                                    0,                                     // RetryCount
                                    null,                                  // QrRefNumber
                                    null,                                  // QrImageUrl
                                    null,                                  // QrImageBinary
                                    actualTxnId);


            }
            catch (Exception ex)
            {
                logger.Log("========IDFC error inserting request in database===========", Constants.LogLevel.Info);
                logger.LogException(ex);
            }

            logger.Log("JSON Prepared for IDFC is: " + jsonNoHmac, Constants.LogLevel.Info);

            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
            // The plain JSON is saved to a file before encryption, so the file can be read without
            // the key.
            await _jsonSaveService.SaveJsonAsync(jsonNoHmac, "IDFCGenerateQR_" + merchantId, timestamp, "GenerateDQR");


            // The encrypted string itself becomes the request body. It is sent as UTF-8 bytes with
            // an octet-stream content type rather than as JSON.
            string encryptedJson = JwtGeneratorIDFC.Encrypt(jsonNoHmac, _idfcAesKey);
            logger.Log("Encrypted JSON for IDFC QR Generation is: " + encryptedJson, Constants.LogLevel.Info);
            // The HttpClient is disposed on return. PostAsync buffers the response content by
            // default, so the caller can still read it and owns the returned response.
            using (var client = new HttpClient())
            {

                // Add headers
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearerToken);
                // The correlationId header repeats the qrRefId sent in the payload.
                client.DefaultRequestHeaders.Add("correlationId", correlationId);
                client.DefaultRequestHeaders.Add("source", "RENREREN");
                client.DefaultRequestHeaders.Add("scope", "acquirer-merchant-fetch-dynamic-qr merchant-upi-services-fin");

                // Convert payload to byte array
                byte[] byteArray = Encoding.UTF8.GetBytes(encryptedJson);

                // Convert payload to ByteArrayContent
                var content = new ByteArrayContent(byteArray);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Send POST request
                return await client.PostAsync(_idfcQRAPIURL, content);
            }
        }


        /// <summary>
        /// Looks up stored callbacks by plaza, lane and transaction id taken from the query string;
        /// these are the same values Receive derives from the callback's transaction id. Any
        /// failure is answered with 500.
        /// </summary>
        [HttpGet]
        [Route("fetchdetails")]
        public async Task<IHttpActionResult> FetchCallbackDetails(int plazaCode, int laneNo, string txnId)
        {
            try
            {
                var details = dbAccess.FetchCallbackDetails(plazaCode, laneNo, txnId);
                return Ok(new { IsSuccess = true, result = details });
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// orgTxnId is a simple type, so Web API binds it from the query string even on POST. The
        /// method builds a MerchantCheckTxnStatus request, encrypts it, posts it to the check URL
        /// and returns IDFC's decrypted reply.
        /// </summary>
        [HttpPost]
        [Route("CheckTransaction")]
        public async Task<IHttpActionResult> MerchantCheckTxn(string orgTxnId)
        {
            logger.Log("IDFC CheckTxn Endpoint called for "+orgTxnId, Constants.LogLevel.Info);
            // A new uppercase hex value on each call. TxnId is IDF plus this value, the same form
            // GetDynamicQrAsync uses for userId.
            string reqId = Guid.NewGuid().ToString("N").ToUpper();
            string jwt = JwtGeneratorIDFC.GenerateJwt(_idfcClientId, _idfcKID);
            string correlationId = "EFK" + orgTxnId + "T" + DateTime.Now.ToString("HHmmss");

            string bearerToken = await JwtGeneratorIDFC.GetBearerTokenAsync(_idfcClientId, jwt);

            // TimeStamp is local time as day, month, two-digit year, hours, minutes and seconds.
            // MerchantCredential carries the AES key.
            MerchantCheckTxnStatusRequestIDFC request = new MerchantCheckTxnStatusRequestIDFC()
            {
                OperationName = "MerchantCheckTxnStatus",
                TxnId = "IDF"+reqId,
                MobileNo = "9000000000",
                OrgTxnId = orgTxnId,
                DeviceID = "YOUR_DEVICE_ID",
                Channel = "06",
                AppVersion = "1.0.0",
                TimeStamp = DateTime.Now.ToString("ddMMyyHHmmss"),
                MerchantID = _idfcMerchantId,
                TerminalID = _idfcTerminalId,
                MerchantCredential = _idfcAesKey,
                HMAC = "YOUR_HMAC",
            };
            string json = JsonConvert.SerializeObject(request);

            
            string encryptedJson = JwtGeneratorIDFC.Encrypt(json, _idfcAesKey);
            logger.Log("Encrypted JSON for IDFC QR Generation is: " + encryptedJson, Constants.LogLevel.Info);
            using (var client = new HttpClient())
            {

                // Add headers
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + bearerToken);
                client.DefaultRequestHeaders.Add("source", "RENREREN");
                client.DefaultRequestHeaders.Add("scope", "merchant-upi-services-fin");

                // Convert payload to byte array
                byte[] byteArray = Encoding.UTF8.GetBytes(encryptedJson);



                // Convert payload to ByteArrayContent
                var content = new ByteArrayContent(byteArray);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // Every occurrence of the AES key in the JSON, including MerchantCredential, is
                // replaced with asterisks before logging. The replacement is skipped when no key
                // is configured.
                string loggedJson = string.IsNullOrEmpty(_idfcAesKey) ? json : json.Replace(_idfcAesKey, "****");
                logger.Log("Request JSON:\n" + loggedJson, Constants.LogLevel.Info);

                try
                {
                    // The reply body is decrypted whatever the status code. A failed post or
                    // decrypt is logged by its message only and answered with a bare 500.
                    HttpResponseMessage response = await client.PostAsync(_idfcCheckTxnUrl, content);
                    string responseString = await response.Content.ReadAsStringAsync();
                    string decryptedString = JwtGeneratorIDFC.Decrypt(responseString, _idfcAesKey);

                    logger.Log("\nResponse Status: " + response.StatusCode.ToString(), Constants.LogLevel.Info);
                    logger.Log("Response Content:\n" + responseString, Constants.LogLevel.Info);
                    // Ok with a string sends the decrypted text as a JSON string value, not as a
                    // parsed object.
                    return Ok(decryptedString);
                }
                catch (Exception ex)
                {
                    logger.Log("Error occurred in IDFC Check Txn: " + ex.Message, Constants.LogLevel.Info);
                }
                return InternalServerError();
            }
        }


    }
}
