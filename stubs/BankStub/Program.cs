// Stand-in for the banks' APIs, which can't be reached from here, on 127.0.0.1 (run.sh starts it):
// IDFC's token, dynamic QR and CheckTxn APIs, ICICI's QR and transaction-status APIs, and the
// central DQR API's SBI route. It decrypts what the site sends with this machine's key material
// (--keys: bank.key, client.crt, aes.hex, made by run.sh), keeps what it issued, and answers from it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string keys = builder.Configuration["keys"];

var bankKey = RSA.Create();
bankKey.ImportFromPem(File.ReadAllText(Path.Combine(keys, "bank.key")));
var clientCert = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(keys, "client.crt"));
var clientKey = clientCert.GetRSAPublicKey();
byte[] aesKey = Convert.FromHexString(File.ReadAllText(Path.Combine(keys, "aes.hex")).Trim());

var tokens = new ConcurrentDictionary<string, string>();
var idfcQrs = new ConcurrentDictionary<string, string>();    // qrRefId -> amount
var iciciQrs = new ConcurrentDictionary<string, JsonNode>(); // merchantTranId -> what was issued

app.MapGet("/health", () => "ok");

// IDFC: the client_credentials grant with a client_assertion signed (RS256) by the client's key.
app.MapPost("/idfc/oauth/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string clientId = form["client_id"];
    if (form["grant_type"] != "client_credentials" || !ValidAssertion(form["client_assertion"], clientId))
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
    // Tokens are kept with no expiry time, so Authorized accepts a token long after the 300-second
    // expires_in given in this answer. Under OAuth 2.0, expires_in is the access token's lifetime.
    tokens[token] = clientId;
    return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 300 });
});

app.MapPost("/idfc/qr", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.StatusCode(401);
    var qr = JsonNode.Parse(AesDecrypt(await ReadBody(request)));
    string qrRefId = (string)qr["qrRefId"];
    string amount = (string)qr["txnAmount"]["amount"];
    idfcQrs[qrRefId] = amount;
    var answer = new JsonObject
    {
        ["reqId"] = (string)qr["header"]["reqId"],
        ["timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        ["qrData"] = $"upi://pay?pa={qr["virPayAddr"]}&tr={qrRefId}&am={amount}&cu={qr["txnAmount"]["currencyCode"]}"
    };
    return Results.Text(AesEncrypt(answer.ToJsonString()), "application/octet-stream");
});

app.MapPost("/idfc/checktxn", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.StatusCode(401);
    var check = JsonNode.Parse(AesDecrypt(await ReadBody(request)));
    string orgTxnId = (string)check["OrgTxnId"];
    bool issued = idfcQrs.TryGetValue(orgTxnId, out string amount);
    var answer = new JsonObject
    {
        ["OperationName"] = (string)check["OperationName"],
        ["TxnId"] = (string)check["TxnId"],
        ["OrgTxnId"] = orgTxnId,
        ["OrgTxnRefId"] = orgTxnId,
        ["OrgTxnAmount"] = amount,
        ["OrgTxnStatus"] = issued ? "PENDING" : null,
        ["ResCode"] = issued ? "00" : "01",
        ["ResDesc"] = issued ? "SUCCESS" : "Transaction not found",
        ["TimeStamp"] = DateTime.Now.ToString("ddMMyyHHmmss")
    };
    return Results.Text(AesEncrypt(answer.ToJsonString()), "application/octet-stream");
});

// ICICI: a hybrid request (JSON with encryptedKey, iv, encryptedData), or the whole payload
// RSA-encrypted as Base64; the answer comes back in the same scheme, encrypted to the client.
app.MapPost("/icici/qr/{merchantId}", async (HttpRequest request) =>
{
    var (payload, hybrid) = IciciDecrypt(await ReadBody(request));
    string tranId = (string)payload["merchantTranId"];
    var answer = new JsonObject
    {
        ["merchantId"] = (string)payload["merchantId"],
        ["terminalId"] = (string)payload["terminalId"],
        ["merchantTranId"] = tranId
    };
    if (iciciQrs.TryAdd(tranId, payload))
    {
        answer["success"] = "true";
        answer["message"] = "Transaction Successful";
        answer["refId"] = RandomNumberGenerator.GetInt32(100000000, 999999999).ToString();
    }
    else
    {
        answer["success"] = "false";
        answer["message"] = "Duplicate Merchant Transaction ID";
    }
    return Results.Text(IciciEncrypt(answer.ToJsonString(), hybrid), hybrid ? "application/json" : "text/plain");
});

app.MapPost("/icici/status/{merchantId}", async (HttpRequest request) =>
{
    var (payload, hybrid) = IciciDecrypt(await ReadBody(request));
    string tranId = (string)payload["merchantTranId"];
    bool issued = iciciQrs.TryGetValue(tranId, out JsonNode qr);
    var answer = new JsonObject
    {
        ["merchantId"] = (string)payload["merchantId"],
        ["terminalId"] = (string)payload["terminalId"],
        ["merchantTranId"] = tranId,
        ["success"] = issued ? "true" : "false",
        ["message"] = issued ? "Transaction Successful" : "Record not found",
        ["status"] = issued ? "PENDING" : "FAILURE",
        ["amount"] = issued ? (string)qr["amount"] : null
    };
    return Results.Text(IciciEncrypt(answer.ToJsonString(), hybrid), hybrid ? "application/json" : "text/plain");
});

// The central DQR API's SBI route, answering from the lane's amount and txnId.
app.MapPost("/api/sbi/dqr/v1/GetDynamicQr", async (HttpRequest request) =>
{
    var lane = JsonNode.Parse(await ReadBody(request));
    string txnId = lane["txnId"].ToString();
    string amount = decimal.Parse(lane["amount"].ToString(), System.Globalization.CultureInfo.InvariantCulture).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    return Results.Json(new
    {
        status = 200,
        message = "OK",
        error = "00",
        reqId = Guid.NewGuid().ToString("N"),
        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        qrData = $"upi://pay?pa=sbi.merchant@sbi&tr=SBI{txnId}&am={amount}&cu=INR",
        actualTrnId = txnId
    });
});

app.Run();

static async Task<string> ReadBody(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    return await reader.ReadToEndAsync();
}

bool Authorized(HttpRequest request)
{
    string header = request.Headers.Authorization;
    return header != null && header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring(7));
}

bool ValidAssertion(string jwt, string clientId)
{
    var parts = (jwt ?? "").Split('.');
    if (parts.Length != 3) return false;
    bool signed = clientKey.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]),
        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var claims = JsonNode.Parse(Base64Url(parts[1]));
    return signed && (string)claims["sub"] == clientId && (string)claims["iss"] == clientId
        && (long)claims["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

static byte[] Base64Url(string text)
{
    string padded = text.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
}

string AesEncrypt(string text)
{
    using var aes = Aes.Create();
    aes.Key = aesKey;
    aes.GenerateIV();
    return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
}

string AesDecrypt(string base64)
{
    var combined = Convert.FromBase64String(base64);
    using var aes = Aes.Create();
    aes.Key = aesKey;
    return Encoding.UTF8.GetString(aes.DecryptCbc(combined.AsSpan(16), combined.AsSpan(0, 16)));
}

(JsonNode payload, bool hybrid) IciciDecrypt(string body)
{
    if (!body.TrimStart().StartsWith("{"))
        return (JsonNode.Parse(bankKey.Decrypt(Convert.FromBase64String(body), RSAEncryptionPadding.Pkcs1)), false);
    var request = JsonNode.Parse(body);
    using var aes = Aes.Create();
    aes.Key = bankKey.Decrypt(Convert.FromBase64String((string)request["encryptedKey"]), RSAEncryptionPadding.Pkcs1);
    var data = aes.DecryptCbc(Convert.FromBase64String((string)request["encryptedData"]), Convert.FromBase64String((string)request["iv"]));
    return (JsonNode.Parse(data), true);
}

string IciciEncrypt(string text, bool hybrid)
{
    var plain = Encoding.UTF8.GetBytes(text);
    if (!hybrid)
        return Convert.ToBase64String(clientKey.Encrypt(plain, RSAEncryptionPadding.Pkcs1));
    using var aes = Aes.Create();
    aes.KeySize = 128;
    aes.GenerateIV();
    return JsonSerializer.Serialize(new
    {
        encryptedKey = Convert.ToBase64String(clientKey.Encrypt(aes.Key, RSAEncryptionPadding.Pkcs1)),
        encryptedData = Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(plain, aes.IV)).ToArray())
    });
}
