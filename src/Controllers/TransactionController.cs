/*
 * Forwards a transaction status query to the remote API. The request model is serialized to JSON,
 * encrypted by EncryptionService into an EncryptedRequest tagged TransactionStatus, and sent with
 * the request's merchantId. The encrypted reply is returned untouched, and any exception becomes a
 * 500.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using System.Web.Http;
using DQR_API.Models;
using DQR_API.Services;
using Newtonsoft.Json;

namespace DQR_API.Controllers
{
    [RoutePrefix("api/transaction")]
    public class TransactionController : ApiController
    {
        private readonly ICICIApiService _apiService;
        private readonly EncryptionService _encryptionService;

        /// <summary>
        /// Web API creates this controller per request, so the public key path is read from config
        /// on every call.
        /// </summary>
        public TransactionController()
        {
            _encryptionService =
                new EncryptionService(ConfigurationManager.AppSettings["ICICIPublicKeyPath"]); // Public key for encryption

            _apiService = new ICICIApiService();
        }

        [HttpPost]
        [Route("status")]
        public async Task<IHttpActionResult> GetTransactionStatus(TransactionStatusRequest request)
        {
            try
            {
                // Step 1: Create request payload
                var payload = JsonConvert.SerializeObject(request);

                // Step 2: Encrypt the entire payload
                EncryptedRequest encryptedRequest = _encryptionService.CreateEncryptedRequest(payload, "TransactionStatus");

                // Step 3: Call the API
                var encryptedResponse = await _apiService.CallTransactionStatusAPI(encryptedRequest, request.merchantId);

                // The reply is not decrypted or saved here.
                return Ok(encryptedResponse);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }
    }
}
