/*
 * Asks a remote endpoint to start a trial for a computer ID and returns the token and timestamps
 * the server sends back. ActivateAsync posts a small JSON body and applies a 20-second limit in
 * two places. It accepts only a 200 JSON reply of at most 32 KiB, decodes it as strict UTF-8, and
 * requires every field to be present. Any other outcome throws, so a caller never receives a
 * partial reply.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure
{
    internal sealed class TrialActivationReply
    {
        internal string Token { get; set; }
        internal long ServerNow { get; set; }
        internal long IssuedAt { get; set; }
        internal long ExpiresAt { get; set; }
    }

    /// <summary>
    /// Owns its HttpClient and disposes it in Dispose. The second constructor lets the caller
    /// supply the message handler.
    /// </summary>
    internal sealed class TrialActivationClient : IDisposable
    {
        internal static readonly Uri Endpoint = new Uri("https://cabinet.posvendor.example/api/desktop-trial/activate");
        private const int MaxBytes = 32 * 1024;
        private readonly HttpClient _client;

        /// <summary>
        /// With redirects disabled, any 3xx reply reaches the non-200 check and throws instead of
        /// being followed.
        /// </summary>
        internal TrialActivationClient() : this(new HttpClientHandler { AllowAutoRedirect = false }) { }
        internal TrialActivationClient(HttpMessageHandler handler)
        {
            _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        }

        internal async Task<TrialActivationReply> ActivateAsync(string computerId, CancellationToken cancellation)
        {
            // The 32 KiB (32,768) limit is applied to the JSON text as well as the raw byte count.
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 8 };
            string version = typeof(TrialActivationClient).Assembly.GetName().Version?.ToString() ?? "unknown";
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
            {
                // Cancels when either the caller's token fires or 20 seconds pass. The HttpClient
                // timeout covers only SendAsync, whereas this token also bounds reading the body.
                linked.CancelAfter(TimeSpan.FromSeconds(20));
                cancellation = linked.Token;
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                request.Content = new StringContent(serializer.Serialize(new { computerId, version }), Encoding.UTF8, "application/json");
                request.Headers.TryAddWithoutValidation("User-Agent", "OutPOSt-Desktop-Trial/" + version);
                using (HttpResponseMessage response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    // A 429 reply gets its own message; every other non-200 status gets the
                    // generic unavailable message.
                    if (response.StatusCode == (HttpStatusCode)429)
                        throw new InvalidOperationException("Забагато запитів активації. Спробуйте пізніше; пробний період не починається заново.");
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new InvalidOperationException("Сервер пробного доступу тимчасово недоступний. Для першої активації потрібен інтернет.");
                    // A missing Content-Length counts as 0 and passes this check; the streamed
                    // byte count below enforces the limit in that case.
                    if ((response.Content.Headers.ContentLength ?? 0) > MaxBytes ||
                        string.IsNullOrWhiteSpace(response.Content.Headers.ContentType?.MediaType) ||
                        !string.Equals(response.Content.Headers.ContentType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Некоректна відповідь сервера пробного доступу.");
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var buffer = new MemoryStream())
                    {
                        var chunk = new byte[4096];
                        while (true)
                        {
                            int read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellation).ConfigureAwait(false);
                            if (read == 0) break;
                            // Stops as soon as the total would exceed 32,768 bytes, before the
                            // oversized chunk is buffered.
                            if (buffer.Length + read > MaxBytes) throw new InvalidDataException("Відповідь сервера перевищує дозволений розмір.");
                            buffer.Write(chunk, 0, read);
                        }
                        // The throwing decoder rejects invalid UTF-8 instead of replacing bad
                        // bytes.
                        string text = new UTF8Encoding(false, true).GetString(buffer.ToArray());
                        var body = serializer.Deserialize<ResponseBody>(text);
                        // The token must be present and at most 16,384 characters, and all three
                        // timestamps must be present. Their values are not range-checked here.
                        if (body == null || body.ok != true || body.token == null || body.token.Length > 16384 ||
                            !body.serverNow.HasValue || !body.issuedAt.HasValue || !body.expiresAt.HasValue)
                            throw new InvalidDataException("Сервер не підтвердив пробний доступ.");
                        return new TrialActivationReply { Token = body.token, ServerNow = body.serverNow.Value, IssuedAt = body.issuedAt.Value, ExpiresAt = body.expiresAt.Value };
                    }
                }
            }
        }

        public void Dispose() { _client.Dispose(); }

        /// <summary>
        /// Property names match the JSON keys exactly. ok is a plain bool, so a missing key reads
        /// as false and is rejected.
        /// </summary>
        private sealed class ResponseBody
        {
            public bool ok { get; set; }
            public string token { get; set; }
            public long? serverNow { get; set; }
            public long? issuedAt { get; set; }
            public long? expiresAt { get; set; }
        }
    }
}
