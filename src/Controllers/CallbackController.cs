/*
 * Accepts posted callbacks and saves each raw body, unparsed, to its own file, then replies with a
 * fixed success JSON.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;

namespace DQR_API.Controllers
{
    [RoutePrefix("api/callback")]
    public class CallbackController : ApiController
    {
        [HttpPost]
        [Route("receive")]
        public async Task<IHttpActionResult> ReceiveCallback()
        {
            try
            {
                var content = await Request.Content.ReadAsStringAsync();

                LogCallback(content);

                return Ok(new { status = "SUCCESS", message = "Callback received" });
            }
            catch (Exception ex)
            {
                Trace.TraceError("Callback error: " + ex.Message);
                // A failed read or write is traced and answered with a 500 instead of the success
                // body.
                return InternalServerError(ex);
            }
        }

        private void LogCallback(string data)
        {
            var logPath = ConfigurationManager.AppSettings["CallbackLogPath"] ?? "~/App_Data/callbacks/";
            // Local time to the second plus a GUID keeps file names distinct when callbacks arrive
            // in the same second.
            var fileName = string.Format("callback_{0:yyyyMMdd_HHmmss}_{1}.json", DateTime.Now, Guid.NewGuid());
            // MapPath resolves the ~ virtual path, so CallbackLogPath can be app-relative;
            // CreateDirectory does nothing if the folder exists.
            var folder = HttpContext.Current.Server.MapPath(logPath);
            Directory.CreateDirectory(folder);
            var fullPath = Path.Combine(folder, fileName);

            File.WriteAllText(fullPath, data);
        }
    }
}
