/*
 * Guards Web API actions before they run. The Authorization header is checked against the
 * configured user:password text, and setting Response stops the pipeline with a 401 and a Basic
 * challenge.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace DQR_API.Services
{
    /// <summary>
    /// Lets a request through only with Basic credentials that match the BasicAuthUsername and
    /// BasicAuthPassword settings; any other request is answered 401.
    /// </summary>
    public class BasicAuthAttribute : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            var header = actionContext.Request.Headers.Authorization;
            // A missing setting concatenates as empty, so with only the password set, expected is
            // ":secret".
            string expected = ConfigurationManager.AppSettings["BasicAuthUsername"] + ":" + ConfigurationManager.AppSettings["BasicAuthPassword"];

            // The scheme is compared with !=, which is case-sensitive, so "basic" in lower case is
            // refused.
            if (header == null || header.Scheme != "Basic" || !Matches(header.Parameter, expected))
            {
                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized);
                actionContext.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"DQR_API\"");
            }
        }

        private static bool Matches(string parameter, string expected)
        {
            try
            {
                // A null parameter decodes to an empty string, which can never equal expected
                // because expected always holds a colon.
                return Encoding.UTF8.GetString(Convert.FromBase64String(parameter ?? "")) == expected;
            }
            catch (FormatException)
            {
                // Malformed Base64 makes FromBase64String throw FormatException, which counts as a
                // mismatch and yields 401 rather than an error.
                return false;
            }
        }
    }
}
