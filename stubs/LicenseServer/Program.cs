// STAND-IN for the SOLRONIX licence server (in production a WordPress REST API under /wp-json/aals/v1/).
// It exists only so that the add-in's licence client can be exercised on this machine:
//   - every licence request (activate, validate, token, start-trial, deactivate) and the update routes
//     (get-latest-release, download) are refused with {"success":false,"code":...,"message":...};
//     it never issues a key, a token or an answer that activates a licence;
//   - bugreport checks X-Client-Key and the X-Signature HMAC exactly as LicenseApiClient computes them
//     (and X-File-SHA256 when a log file is attached), stores payload and log, and answers success.
// Usage: LicenseServer <port> <storage-folder> <api-key> <secret>
// Listens on http://127.0.0.1:<port>/ and serves the routes under /aals/v1/ and /wp-json/aals/v1/,
// so Creds.txt's Url is http://127.0.0.1:<port>/wp-json/aals/v1 (or .../aals/v1).

using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 4 || !int.TryParse(args[0], out int port) || port <= 0 || port > 65535)
{
    Console.Error.WriteLine("usage: LicenseServer <port> <storage-folder> <api-key> <secret>");
    return 2;
}

string storage = Path.GetFullPath(args[1]);
string apiKey = args[2];
string secret = args[3];
Directory.CreateDirectory(storage);

string prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    Reply reply;
    try
    {
        reply = Handle(context.Request);
    }
    catch (Exception ex)
    {
        reply = new Reply(500, "server_error", ex.Message);
    }

    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath} -> {reply.Status} {reply.Code}");

    var body = new JsonObject { ["success"] = reply.Success, ["code"] = reply.Code, ["message"] = reply.Message };
    if (reply.ReportId != null)
        body["report_id"] = reply.ReportId;

    byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
    try
    {
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
    catch (Exception ex)
    {
        Console.WriteLine("response failed: " + ex.Message);
    }
}

Reply Handle(HttpListenerRequest request)
{
    // Route: /aals/v1/<name>, optionally behind /wp-json (the client signs the path without /wp-json)
    string path = request.Url!.AbsolutePath;
    if (path.StartsWith("/wp-json/", StringComparison.OrdinalIgnoreCase))
        path = path.Substring("/wp-json".Length);

    const string basePath = "/aals/v1/";
    if (!path.StartsWith(basePath, StringComparison.Ordinal))
        return new Reply(404, "not_found", "Unknown route.");

    string route = path.Substring(basePath.Length).TrimEnd('/');
    byte[] body = ReadBody(request);

    // Bearer routes: the stand-in never issues a token, so no token is valid
    if (route is "validate" or "deactivate")
    {
        string? authorization = request.Headers["Authorization"];
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal))
            return new Reply(401, "missing_token", "No bearer token was sent.");

        return new Reply(401, "invalid_token", "The bearer token is not valid.");
    }

    if (request.Headers["X-Client-Key"] != apiKey)
        return new Reply(401, "invalid_client_key", "Unknown client key.");

    string? timestamp = request.Headers["X-Timestamp"];
    string? nonce = request.Headers["X-Nonce"];
    string? signature = request.Headers["X-Signature"];
    if (string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(signature))
        return new Reply(401, "missing_signature", "X-Timestamp, X-Nonce and X-Signature are required.");

    if (route == "bugreport")
        return HandleBugReport(request, body, path, timestamp, nonce, signature);

    // JSON routes: "POST\n<path>\n<timestamp>\n<nonce>\n<sha256 hex of the body>"
    string stringToSign = string.Join("\n", "POST", path, timestamp, nonce, Sha256Hex(body));
    if (!SignatureMatches(stringToSign, signature))
        return new Reply(401, "invalid_signature", "The request signature is not valid.");

    return route switch
    {
        "activate" or "token" => new Reply(404, "license_not_found", "This license key is not known to the license server."),
        "start-trial" => new Reply(403, "trial_not_available", "No trial license is available."),
        _ => new Reply(404, "release_not_available", "No release is available for download."),
    };
}

Reply HandleBugReport(HttpListenerRequest request, byte[] body, string path, string timestamp, string nonce, string signature)
{
    if (!MediaTypeHeaderValue.TryParse(request.ContentType, out var contentType)
        || contentType.MediaType != "multipart/form-data")
        return new Reply(400, "invalid_payload", "A multipart/form-data body is required.");

    string? boundary = contentType.Parameters
        .FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"');
    if (string.IsNullOrEmpty(boundary))
        return new Reply(400, "invalid_payload", "The multipart boundary is missing.");

    List<Part>? parts = ParseMultipart(body, boundary);
    Part? payload = parts?.FirstOrDefault(p => p.Name == "payload");
    Part? logFile = parts?.FirstOrDefault(p => p.Name == "log_file");
    if (payload == null)
        return new Reply(400, "invalid_payload", "The payload part is missing.");

    try
    {
        if (JsonNode.Parse(payload.Content) is not JsonObject json || string.IsNullOrWhiteSpace((string?)json["message"]))
            return new Reply(400, "invalid_payload", "The payload has no message.");
    }
    catch (JsonException)
    {
        return new Reply(400, "invalid_payload", "The payload is not valid JSON.");
    }

    // X-File-SHA256 and the log_file part come together, and the hash must be the file's
    string fileSha256 = logFile == null ? string.Empty : Sha256Hex(logFile.Content);
    string? fileHeader = request.Headers["X-File-SHA256"];
    if ((logFile == null) != string.IsNullOrEmpty(fileHeader)
        || (logFile != null && !string.Equals(fileHeader, fileSha256, StringComparison.OrdinalIgnoreCase)))
        return new Reply(400, "invalid_file_hash", "X-File-SHA256 does not match the attached log file.");

    // "POST\n/aals/v1/bugreport\n<timestamp>\n<nonce>\n<sha256 hex of payload>\n<sha256 hex of log or empty>"
    string stringToSign = string.Join("\n", "POST", path, timestamp, nonce, Sha256Hex(payload.Content), fileSha256);
    if (!SignatureMatches(stringToSign, signature))
        return new Reply(401, "invalid_signature", "The request signature is not valid.");

    string reportId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N");
    string folder = Path.Combine(storage, reportId);
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder, "payload.json"), payload.Content);
    if (logFile != null)
        File.WriteAllBytes(Path.Combine(folder, SafeFileName(logFile.FileName)), logFile.Content);

    return new Reply(200, "bugreport_received", "The bug report was received.", Success: true, ReportId: reportId);
}

bool SignatureMatches(string stringToSign, string signature)
{
    byte[] expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(stringToSign));
    byte[] given;
    try
    {
        given = Convert.FromBase64String(signature);
    }
    catch (FormatException)
    {
        return false;
    }

    return CryptographicOperations.FixedTimeEquals(expected, given);
}

static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

static string SafeFileName(string? name)
{
    string file = Path.GetFileName(name ?? string.Empty);
    foreach (char c in Path.GetInvalidFileNameChars())
        file = file.Replace(c, '_');

    return string.IsNullOrWhiteSpace(file) || file == "payload.json" || file.StartsWith('.') ? "log_file.log" : file;
}

static byte[] ReadBody(HttpListenerRequest request)
{
    using var buffer = new MemoryStream();
    request.InputStream.CopyTo(buffer);
    return buffer.ToArray();
}

// Small multipart/form-data reader: parts between "--boundary" lines, headers up to the blank line
static List<Part>? ParseMultipart(byte[] body, string boundary)
{
    byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
    byte[] nextDelimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
    byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

    int pos = body.AsSpan().IndexOf(delimiter);
    if (pos < 0)
        return null;

    var parts = new List<Part>();
    pos += delimiter.Length;
    while (pos + 2 <= body.Length && !(body[pos] == '-' && body[pos + 1] == '-'))
    {
        pos += 2; // CRLF after the delimiter
        int headersLength = body.AsSpan(pos).IndexOf(headerEnd);
        if (headersLength < 0)
            return null;

        string headers = Encoding.UTF8.GetString(body, pos, headersLength);
        int contentStart = pos + headersLength + headerEnd.Length;
        int contentLength = body.AsSpan(contentStart).IndexOf(nextDelimiter);
        if (contentLength < 0)
            return null;

        string? name = null, fileName = null;
        foreach (string line in headers.Split("\r\n"))
        {
            int colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)
                && ContentDispositionHeaderValue.TryParse(line[(colon + 1)..].Trim(), out var disposition))
            {
                name = disposition.Name?.Trim('"');
                fileName = (disposition.FileNameStar ?? disposition.FileName)?.Trim('"');
            }
        }

        parts.Add(new Part(name, fileName, body.AsSpan(contentStart, contentLength).ToArray()));
        pos = contentStart + contentLength + nextDelimiter.Length;
    }

    return parts;
}

record Reply(int Status, string Code, string Message, bool Success = false, string? ReportId = null);

record Part(string? Name, string? FileName, byte[] Content);
