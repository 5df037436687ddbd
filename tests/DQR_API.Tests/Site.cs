/*
 * Shared helpers for the integration tests: the addresses of four locally run sites, paths into
 * the repository's .run folder, settings read from src/Web.config, HTTP calls and a direct
 * database row count. Root is found by walking up from the test binary's folder to the first
 * folder that holds run.sh, and Key, Dir and ClientSecret all build on it. One HttpClient is
 * shared by every call, and Stored always asks the site on port 8081 for a stored transaction.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;

namespace DQR_API.Tests
{
    /// <summary>
    /// The deployed sites that `run.sh test` starts, one for each bank setting, and the database.
    /// </summary>
    internal static class Site
    {
        public const string Idfc = "http://127.0.0.1:8081";
        public const string IdfcPlain = "http://127.0.0.1:8082";
        public const string Icici = "http://127.0.0.1:8083";
        public const string Sbi = "http://127.0.0.1:8084";

        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static string Key(string file) => Path.Combine(Root, ".run", "keys", file);
        public static string Dir(string site) => Path.Combine(Root, ".run", "sites", site);
        /// <summary>
        /// Read when Site is first used. First throws when no add element has this key, so a
        /// missing setting fails every test that touches Site.
        /// </summary>
        public static readonly string ClientSecret = Setting("ClientSecret");

        public static string Setting(string key) => System.Xml.Linq.XDocument.Load(Path.Combine(Root, "src", "Web.config"))
            .Descendants("add").First(e => (string)e.Attribute("key") == key).Attribute("value").Value;

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private static readonly Random Random = new Random();

        /// <summary>
        /// The trailing slash is trimmed so that GetDirectoryName moves up one level. Without the
        /// trim, "/x/bin/" would give "/x/bin" again and loop forever. If no folder up to the
        /// file-system root holds run.sh, the walk ends in an exception.
        /// </summary>
        private static string FindRoot(string dir) =>
            File.Exists(Path.Combine(dir, "run.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        /// <summary>A lane transaction id of plaza 1, lane 23.</summary>
        public static long NewTxnId()
        {
            // Random is not thread-safe, so it is locked for tests running in parallel. Next
            // returns 0 to 9999999, so ids run from 1230000000 to 1239999999.
            lock (Random) return 1230000000 + Random.Next(10000000);
        }

        public static async Task<(HttpStatusCode status, string body)> Send(HttpMethod method, string url, string body = null,
            string mediaType = "application/json", AuthenticationHeaderValue auth = null)
        {
            var request = new HttpRequestMessage(method, url);
            // A null body sends no content at all. Post defaults to an empty string, so its
            // requests always carry a JSON content type.
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, mediaType);
            request.Headers.Authorization = auth;
            var response = await Http.SendAsync(request);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public static Task<(HttpStatusCode status, string body)> Post(string url, string body = "") => Send(HttpMethod.Post, url, body);

        public static async Task<JObject> PostJson(string url, object body)
        {
            var (status, text) = await Post(url, JObject.FromObject(body).ToString());
            // The status and the response text go into the assertion message, so a failed call
            // shows what the site answered.
            Xunit.Assert.True(status == HttpStatusCode.OK, status + ": " + text);
            return JObject.Parse(text);
        }

        public static async Task<JToken> Stored(long txnId, int plaza = 1, int lane = 23)
        {
            var (_, body) = await Send(HttpMethod.Get, $"{Idfc}/api/dqr/fetchdetails?plazaCode={plaza}&laneNo={lane}&txnId={txnId}");
            // The JObject indexer gives null when the response has no result field.
            return JObject.Parse(body)["result"];
        }

        /// <summary>The bank's hybrid form, as its answers and callbacks come: the IV in front of the data.</summary>
        public static Models.EncryptionResult EncryptWithPrependedIv(string payload, string certificateFile)
        {
            var encrypted = Services.CryptoService.EncryptRequest(payload, Key(certificateFile));
            // The 16-byte IV is put in front of the cipher text, matching the layout
            // DecryptResponseWithPrependedIv reads. Iv is left unset in the result.
            var data = Convert.FromBase64String(encrypted.Iv).Concat(Convert.FromBase64String(encrypted.EncryptedData)).ToArray();
            return new Models.EncryptionResult { EncryptedKey = encrypted.EncryptedKey, EncryptedData = Convert.ToBase64String(data) };
        }

        public static long CountRows(string bankName, long actualTxnId)
        {
            using (var connection = new MySqlConnection("Server=127.0.0.1;Port=3306;Database=dqr_api;User ID=dqr_api;Password=dqr_api"))
            using (var command = new MySqlCommand("SELECT COUNT(*) FROM DQR_UPI_TXN_REQ WHERE BANK_NAME = @bank AND ACTUAL_TXN_ID = @txn", connection))
            {
                command.Parameters.AddWithValue("@bank", bankName);
                // The transaction id is bound as a string, not as a number.
                command.Parameters.AddWithValue("@txn", actualTxnId.ToString());
                connection.Open();
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }
    }
}
