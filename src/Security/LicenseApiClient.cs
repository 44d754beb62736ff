/*
 * Sends JSON POST requests to the license server named in the credentials and turns each reply
 * into a ServerResponseBase-derived object. Every body is built by SerializeRequestBody, which
 * adds app_version, and every URL by BuildEndpointUri from the credential base URL. HMAC calls
 * sign a newline-joined string of method, route, timestamp, nonce and body hash with the
 * credential secret, then send those parts as X- headers; the multipart call also signs the log
 * file hash. JSON replies go through ParseResponse, which turns bad bodies into failed results
 * instead of throwing, while the download call streams non-JSON success bodies to a new file. One
 * HttpClient per instance serves every call, and each call adds its own linked timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLRONIX;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Security
{
    internal sealed class LicenseApiClient
    {
        /// <summary>
        /// Holds the base URL, API key and signing secret; within this class the secret only feeds
        /// the HMAC and is never put on the wire itself.
        /// </summary>
        private readonly SecretService.CredsDto _creds;
        /// <summary>
        /// Used twice, as HttpClient.Timeout and as the delay of each call's linked token, so
        /// whichever fires first ends the request.
        /// </summary>
        private readonly TimeSpan _timeout;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Shared by request serialization and response parsing: null properties are left out of
        /// request JSON, and unknown response fields are skipped instead of throwing.
        /// </summary>
        private static readonly JsonSerializerSettings s_jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Throws on null credentials; the timeout has to be assigned before CreateHttpClient runs
        /// because that method reads it.
        /// </summary>
        internal LicenseApiClient(SecretService.CredsDto creds, TimeSpan timeout)
        {
            _creds = creds ?? throw new ArgumentNullException(nameof(creds));
            _timeout = timeout;
            _httpClient = CreateHttpClient();
        }

        /// <summary>
        /// Signs and posts a JSON body, then parses the JSON reply into TResponse with the HTTP
        /// status attached. The string to sign is five parts joined with \n and no trailing
        /// newline: POST, the route from BuildSignedRoute, the timestamp, a fresh GUID nonce and
        /// the body hash.
        /// </summary>
        internal async Task<TResponse> PostHmacAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            CancellationToken ct)
            where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);
            var body = SerializeRequestBody(request);
            // UTC to the second with a literal T and Z; the one string goes both into the
            // signature and into X-Timestamp, so it is computed once.
            var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var nonce = Guid.NewGuid().ToString();
            // The signature covers the route without any /wp-json prefix, not the full URL path.
            var path = BuildSignedRoute(uri);

            // Hashes the same body string that StringContent sends below, so the signature and the
            // body come from a single serialization.
            var bodySha256 = LicenseCrypto.ComputeSha256Hex(body);
            var stringToSign = string.Join("\n", "POST", path, timestamp, nonce, bodySha256);
            var signature = LicenseCrypto.ComputeHmacSha256Base64(stringToSign, _creds.Secret);

            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            // Disposed when the call ends, which also unlinks it from ct.
            using var cts = CreateLinkedTimeoutCts(ct);

            message.Content = content;
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            message.Headers.Add("X-Client-Key", _creds.ApiKey);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
            message.Headers.Add("X-Signature", signature);

            return await SendAsync<TResponse>(message, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Signs exactly as PostHmacAsync does, but the reply is either a JSON status object or the
        /// installer bytes. Reading headers first lets a large body stream to disk instead of being
        /// buffered in memory.
        /// </summary>
        internal async Task<FileDownloadResponse> PostHmacDownloadAsync<TRequest>(
            string endpoint,
            TRequest request,
            string targetDirectory,
            string fallbackFileName,
            CancellationToken ct)
        {
            var uri = BuildEndpointUri(endpoint);
            var body = SerializeRequestBody(request);
            var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var nonce = Guid.NewGuid().ToString();
            var path = BuildSignedRoute(uri);
            var bodySha256 = LicenseCrypto.ComputeSha256Hex(body);
            var stringToSign = string.Join("\n", "POST", path, timestamp, nonce, bodySha256);
            var signature = LicenseCrypto.ComputeHmacSha256Base64(stringToSign, _creds.Secret);

            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var cts = CreateLinkedTimeoutCts(ct);

            message.Content = content;
            // Both types are accepted so the server can answer with a file or with a JSON error.
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            message.Headers.Add("X-Client-Key", _creds.ApiKey);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
            message.Headers.Add("X-Signature", signature);

            using var response = await _httpClient.SendAsync(
                message,
                HttpCompletionOption.ResponseHeadersRead,
                cts.Token).ConfigureAwait(false);

            // A missing Content-Type becomes empty, which IsJsonContentType treats as not JSON.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            // JSON is checked before the status code, so a JSON reply is parsed whether it is a
            // success or an error status, and Success comes from the body.
            if (IsJsonContentType(contentType))
            {
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = ParseResponse<FileDownloadResponse>(responseBody);
                parsed.HttpStatusCode = (int)response.StatusCode;
                parsed.ContentType = contentType;
                parsed.ContentLength = response.Content.Headers.ContentLength;
                return parsed;
            }

            // A non-JSON body with a failed status is not saved; the caller gets download_failed
            // with the status and header values.
            if (!response.IsSuccessStatusCode)
            {
                Logger.Write(
                    $"Download failed with non JSON response. HTTP {(int)response.StatusCode}, Content-Type: {contentType}.",
                    LogLevel.Warning,
                    nameof(PostHmacDownloadAsync));

                return new FileDownloadResponse
                {
                    Success = false,
                    Code = "download_failed",
                    Message = "The license server returned a failed download response.",
                    HttpStatusCode = (int)response.StatusCode,
                    ContentType = contentType,
                    ContentLength = response.Content.Headers.ContentLength
                };
            }

            // Creates the folder and any missing parents, and does nothing if it already exists.
            Directory.CreateDirectory(targetDirectory);
            var fileName = GetDownloadFileName(response, fallbackFileName);
            // Never overwrites an existing file: a taken name gets a numbered suffix.
            var filePath = GetUniqueFilePath(targetDirectory, fileName);

            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(target).ConfigureAwait(false);
            }

            Logger.Write("Installer download completed: " + filePath, LogLevel.Info, nameof(PostHmacDownloadAsync));

            return new FileDownloadResponse
            {
                Success = true,
                Code = "download_completed",
                Message = "The installer was downloaded successfully.",
                HttpStatusCode = (int)response.StatusCode,
                FilePath = filePath,
                ContentType = contentType,
                ContentLength = response.Content.Headers.ContentLength
            };
        }

        /// <summary>
        /// Example: /wp-json/x/y becomes /x/y, and a path of exactly /wp-json becomes empty and
        /// then /. The prefix test ignores case, so /WP-JSON/x also becomes /x.
        /// </summary>
        private static string BuildSignedRoute(Uri uri)
        {
            var path = uri.AbsolutePath;
            if (path.StartsWith("/wp-json", StringComparison.OrdinalIgnoreCase))
                path = path.Substring("/wp-json".Length);

            if (string.IsNullOrWhiteSpace(path))
                return "/";

            return path;
        }

        /// <summary>
        /// Sends the JSON body with only an Authorization Bearer header, using the token the caller
        /// supplies; no HMAC headers and no explicit Accept header are added.
        /// </summary>
        internal async Task<TResponse> PostBearerAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            string bearerToken,
            CancellationToken ct)
            where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);
            var body = SerializeRequestBody(request);

            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var cts = CreateLinkedTimeoutCts(ct);

            message.Content = content;
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            return await SendAsync<TResponse>(message, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the request JSON as the payload form part and an optional log file as log_file,
        /// signed over hashes of both. The route in the signature is the fixed string below, not
        /// the path of endpoint.
        /// </summary>
        internal async Task<TResponse> PostMultipartHmacAsync<TRequest, TResponse>(
            string endpoint,
            TRequest request,
            string logFilePath,
            CancellationToken ct)
            where TResponse : ServerResponseBase, new()
        {
            var uri = BuildEndpointUri(endpoint);

            var payloadJson = SerializeRequestBody(request);
            var timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            var nonce = Guid.NewGuid().ToString();

            var signedPath = "/aals/v1/bugreport";

            // Lowercase hex of the SHA-256 of the payload JSON's UTF-8 bytes, computed by the
            // local helper.
            var payloadSha256 = ComputeSha256Hex(Encoding.UTF8.GetBytes(payloadJson));
            // Empty when no log path is given; the string to sign then ends in a newline followed
            // by nothing, so it still has six parts.
            var fileSha256 = GetLogFileSha256(logFilePath);

            var stringToSign = string.Join(
                "\n",
                "POST",
                signedPath,
                timestamp,
                nonce,
                payloadSha256,
                fileSha256);

            var signature = LicenseCrypto.ComputeHmacSha256Base64(stringToSign, _creds.Secret);

            // Disposing the multipart content also disposes the parts added to it, including the
            // log file stream opened in AddLogFileContent.
            using var multipart = new MultipartFormDataContent();
            using var payloadContent = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            using var message = new HttpRequestMessage(HttpMethod.Post, uri);
            using var cts = CreateLinkedTimeoutCts(ct);

            multipart.Add(payloadContent, "payload");

            if (!string.IsNullOrWhiteSpace(logFilePath))
            {
                AddLogFileContent(multipart, logFilePath);
            }

            message.Content = multipart;
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            message.Headers.Add("X-Client-Key", _creds.ApiKey);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
            message.Headers.Add("X-Signature", signature);

            // Sent only when a log file was hashed; otherwise the signature carries the empty file
            // hash.
            if (!string.IsNullOrWhiteSpace(fileSha256))
            {
                message.Headers.Add("X-File-SHA256", fileSha256);
            }

            return await SendAsync<TResponse>(message, cts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Opens the log for reading while allowing other readers and writers, so the logger can
        /// keep its file open. The stream is handed to StreamContent and closed when the multipart
        /// content is disposed, and the part's file name is the log's own name.
        /// </summary>
        private static void AddLogFileContent(
            MultipartFormDataContent multipart,
            string logFilePath)
        {
            // Flushes pending log output so it reaches the file before the file is read.
            Logger.Flush();

            var sourceFile = new FileInfo(logFilePath);
            var fileName = sourceFile.Name;

            var stream = new FileStream(
                logFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);

            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

            multipart.Add(fileContent, "log_file", fileName);
        }
        
        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 hash gives 64 characters; byte
        /// 0x0A becomes 0a.
        /// </summary>
        private static string ConvertHashToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// A null array is hashed as empty input, giving the SHA-256 of zero bytes instead of
        /// throwing.
        /// </summary>
        private static string ComputeSha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes ?? Array.Empty<byte>());
                var sb = new StringBuilder(hash.Length * 2);

                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));

                return sb.ToString();
            }
        }

        /// <summary>
        /// Hashes the whole log file; a blank path returns empty, which PostMultipartHmacAsync uses
        /// to leave out the file header. For a path that does not exist, FileStream throws
        /// FileNotFoundException.
        /// </summary>
        private static string GetLogFileSha256(string logFilePath)
        {
            if (string.IsNullOrWhiteSpace(logFilePath))
                return string.Empty;

            Logger.Flush();

            using (var stream = new FileStream(
                logFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                return ComputeSha256Hex(stream);
            }
        }

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        private static string ComputeSha256Hex(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                return ConvertHashToHex(hash);
            }
        }

        /// <summary>
        /// Case-insensitive, and the last test accepts any media type containing json, so
        /// application/problem+json and text/json both count.
        /// </summary>
        private static bool IsJsonContentType(string contentType)
        {
            if (string.IsNullOrWhiteSpace(contentType))
                return false;

            return contentType.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                || contentType.EndsWith("+json", StringComparison.OrdinalIgnoreCase)
                || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Takes the name from Content-Disposition filename* first, then filename, then
        /// fallbackFileName, then rex-installer.exe when the fallback is null. Example: a quoted
        /// "my:setup" is trimmed of spaces and quotes, the colon becomes _ on Windows where it is
        /// invalid, and with no extension the result is my_setup.exe.
        /// </summary>
        private static string GetDownloadFileName(HttpResponseMessage response, string fallbackFileName)
        {
            var contentDisposition = response.Content.Headers.ContentDisposition;
            var fileName = contentDisposition?.FileNameStar;

            if (string.IsNullOrWhiteSpace(fileName))
                fileName = contentDisposition?.FileName;

            if (string.IsNullOrWhiteSpace(fileName))
                fileName = fallbackFileName;

            fileName = (fileName ?? "rex-installer.exe").Trim().Trim('"');

            foreach (var invalid in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(invalid, '_');

            if (string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
                fileName += ".exe";

            return fileName;
        }

        /// <summary>
        /// Example: if setup.exe exists it tries setup-1.exe, then setup-2.exe, and returns the
        /// first path that does not exist.
        /// </summary>
        private static string GetUniqueFilePath(string directory, string fileName)
        {
            var extension = Path.GetExtension(fileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var candidate = Path.Combine(directory, fileName);
            var index = 1;

            while (File.Exists(candidate))
            {
                candidate = Path.Combine(directory, baseName + "-" + index + extension);
                index++;
            }

            return candidate;
        }

        /// <summary>
        /// Sets app_version last, so it replaces any app_version already in the request with the
        /// add-in version, or with empty when that version is null.
        /// </summary>
        private string SerializeRequestBody<TRequest>(TRequest request)
        {
            var payload = CreatePayloadObject(request);
            payload["app_version"] = Globals.AddinVersionNumber ?? string.Empty;
            var body = JsonConvert.SerializeObject(payload, s_jsonSettings);

            return body;
        }

        /// <summary>
        /// A null request becomes an empty object, so the body is just the app_version field. An
        /// object is used as it is; any other JSON, such as an array or a string, is nested under
        /// payload so app_version can still be added.
        /// </summary>
        private JObject CreatePayloadObject<TRequest>(TRequest request)
        {
            if (request == null)
                return new JObject();

            var token = JToken.FromObject(request, JsonSerializer.Create(s_jsonSettings));

            if (token is JObject obj)
                return obj;

            Logger.Write(
                "Request payload is not a JSON object. Wrapping payload before sending app_version.",
                LogLevel.Warning,
                nameof(CreatePayloadObject));

            return new JObject
            {
                ["payload"] = token
            };
        }
        
        /// <summary>
        /// Without a completion option the whole body is buffered before it is read as a string.
        /// Only method, path, status and body length are logged, and HttpStatusCode is set after
        /// parsing because it is JsonIgnore and never comes from the body.
        /// </summary>
        private async Task<TResponse> SendAsync<TResponse>(
            HttpRequestMessage message,
            CancellationToken ct)
            where TResponse : ServerResponseBase, new()
        {
            using (var response = await _httpClient.SendAsync(message, ct).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                Logger.Write(
                    $"{message.Method} {message.RequestUri.AbsolutePath} returned HTTP {(int)response.StatusCode}. Body length: {body?.Length ?? 0}.",
                    LogLevel.Debug,
                    nameof(SendAsync));

                var parsed = ParseResponse<TResponse>(body);
                parsed.HttpStatusCode = (int)response.StatusCode;
                return parsed;
            }
        }

        /// <summary>
        /// Returns a result for any body instead of throwing: blank text gives empty_response, a
        /// literal null gives a default TResponse with Success false, and malformed JSON or a type
        /// mismatch is logged and gives invalid_response. The caller fills HttpStatusCode.
        /// </summary>
        private TResponse ParseResponse<TResponse>(string body)
            where TResponse : ServerResponseBase, new()
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return new TResponse
                {
                    Success = false,
                    Code = "empty_response",
                    Message = "The license server returned an empty response."
                };
            }

            try
            {
                var result = JsonConvert.DeserializeObject<TResponse>(body, s_jsonSettings);

                if (result == null)
                {
                    result = new TResponse();
                }

                return result;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error, nameof(ParseResponse));

                return new TResponse
                {
                    Success = false,
                    Code = "invalid_response",
                    Message = "The license server returned an invalid response."
                };
            }
        }

        /// <summary>
        /// Joins with exactly one slash: a base ending in /api/ and endpoint /v1/x give /api/v1/x
        /// under that base. The Uri constructor throws UriFormatException if the result is not an
        /// absolute URI.
        /// </summary>
        private Uri BuildEndpointUri(string endpoint)
        {
            var baseUrl = _creds.Url.TrimEnd('/');
            var path = endpoint.TrimStart('/');
            var full = baseUrl + "/" + path;
            return new Uri(full);
        }

        /// <summary>
        /// Cancels when the caller's token does or after _timeout; each caller owns the source and
        /// disposes it.
        /// </summary>
        private CancellationTokenSource CreateLinkedTimeoutCts(CancellationToken outer)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            cts.CancelAfter(_timeout);
            return cts;
        }

        /// <summary>
        /// Redirects are followed, the handler is disposed along with the client, and the
        /// User-Agent is the add-in long product name and version joined by a slash.
        /// </summary>
        private HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true
            };

            var client = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = _timeout
            };

            client.DefaultRequestHeaders.UserAgent.Clear();
            client.DefaultRequestHeaders.UserAgent.ParseAdd(
                Globals.AddinLongProductName + "/" + Globals.AddinVersionNumber);

            Logger.Write("License API HTTP client created.", LogLevel.Debug, nameof(CreateHttpClient));

            return client;
        }
    }
}
