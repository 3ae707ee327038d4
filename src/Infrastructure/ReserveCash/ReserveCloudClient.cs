/*
 * Connects one shop's desktop to the reserve cash server over HTTP. It can claim enrollment, list,
 * pair and revoke phones, download the records the phones uploaded and send back local review
 * marks. The settings are validated once, in the constructor. Every call except Download goes
 * through Send, which serializes a dictionary body and parses the reply into a JSON object, and
 * through SendRaw, which does the transport work. SendRaw checks that online services are allowed,
 * adds the bearer token, applies a 30-second limit, turns error statuses into messages and caps
 * the reply at 16 MiB. Download and file imports share ImportEnvelope, which validates the
 * envelope and each record through ReserveRecord before handing the good records to
 * ReserveQueueStore.Import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>
    /// Desktop client of the reserve cash cloud (an outside host): enrollment of the shop,
    /// phones and pairing codes, download of phone records into the local queue and upload of
    /// the local review marks. Every reply is checked for shape before it is used.
    /// </summary>
    public sealed class ReserveCloudClient : IDisposable
    {
        /// <summary>
        /// Validated in the constructor; StoreId, Origin and Token are read again on every request.
        /// </summary>
        private readonly ReserveCloudSettings _cloud;
        /// <summary>
        /// One HttpClient per instance, released by Dispose; its own Timeout is infinite because
        /// SendRaw gives each request a linked 30-second token instead.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// Uses a default handler with redirects off; a handler passed to the other constructor is
        /// used as given, with its own redirect setting.
        /// </summary>
        public ReserveCloudClient(ReserveCloudSettings cloud) : this(cloud, null) { }

        public ReserveCloudClient(ReserveCloudSettings cloud, HttpMessageHandler handler)
        {
            // Validate runs before anything is stored, so invalid settings throw and no client is
            // built.
            if (cloud == null) throw new ArgumentNullException(nameof(cloud));
            cloud.Validate();
            _cloud = cloud;
            // No redirects, so the bearer token only reaches the validated origin.
            _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Disposing the HttpClient also disposes the handler it was built with.
        /// </summary>
        public void Dispose() { _http.Dispose(); }

        /// <summary>
        /// The store id is escaped, so a slash or other reserved character in it stays inside one
        /// path segment.
        /// </summary>
        private string StorePath => "/stores/" + Uri.EscapeDataString(_cloud.StoreId);

        /// <summary>Binds this desktop's token to the shop with the one-time code from the owner's cabinet.</summary>
        public async Task ClaimEnrollment(string code, CancellationToken cancellation)
        {
            // The reply must echo the same storeId as a string. A reply without it, or with
            // another shop, throws even on a success status.
            var reply = await Send("/enrollment/claim", HttpMethod.Post, new Dictionary<string, object> { { "storeId", _cloud.StoreId }, { "code", code } }, cancellation).ConfigureAwait(false);
            if (!(reply.TryGetValue("storeId", out var store) && store as string == _cloud.StoreId)) throw new InvalidDataException("Сервер підтвердив інший магазин.");
        }

        public async Task<List<ReservePhone>> Devices(CancellationToken cancellation)
        {
            var reply = await Send(StorePath + "/devices", HttpMethod.Get, null, cancellation).ConfigureAwait(false);
            // A missing key, a value that is not an array, or more than 1000 entries throws before
            // any item is read.
            if (!(reply.TryGetValue("devices", out var value) && value is object[] items) || items.Length > 1000) throw new InvalidDataException("Сервер повернув некоректний список телефонів.");
            return items.Select(item =>
            {
                // Any bad item throws out of the whole Select, so the caller gets either the full
                // list or an exception, never part of it.
                var o = ReserveRecord.Object(item);
                // id (1–128 chars) and label (1–200) are required. enabled must be a JSON boolean.
                // createdAt and lastSeenAt become "" when missing, not text, or longer than 64.
                return new ReservePhone
                {
                    Id = Required(o, "id", 128), Label = Required(o, "label", 200),
                    Enabled = o.TryGetValue("enabled", out var enabled) && enabled is bool flag ? flag : throw new InvalidDataException("Сервер повернув некоректний телефон."),
                    CreatedAt = Optional(o, "createdAt"), LastSeenAt = Optional(o, "lastSeenAt")
                };
            }).ToList();
        }

        public async Task<ReservePairing> CreatePairing(string label, CancellationToken cancellation)
        {
            // Trims the label and refuses an empty one, one over 80 characters or control
            // characters (FormatException), so the request is not sent for such a label.
            label = ReserveRecord.Text(label, 80, true);
            var reply = await Send(StorePath + "/pairings", HttpMethod.Post, new Dictionary<string, object> { { "label", label } }, cancellation).ConfigureAwait(false);
            // code must be 6–32 digits, capital letters or hyphens. expiresAt must be at most 40
            // characters and parse with the invariant culture, or the whole reply is refused.
            var code = Required(reply, "code", 32);
            if (!Regex.IsMatch(code, "^[0-9A-Z-]{6,32}$") || !DateTimeOffset.TryParse(Required(reply, "expiresAt", 40), CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires))
                throw new InvalidDataException("Сервер повернув некоректний код підключення.");
            return new ReservePairing { Code = code, ExpiresAt = expires };
        }

        public async Task RevokeDevice(string deviceId, CancellationToken cancellation)
        {
            // Same id pattern as ReserveRecord: a letter or digit, then up to 127 of letters,
            // digits, _ . : -. A null id is tested as "" and fails.
            if (!Regex.IsMatch(deviceId ?? "", "^[A-Za-z0-9][A-Za-z0-9_.:-]{0,127}$")) throw new ArgumentException("Некоректний телефон.");
            // The empty dictionary is sent as "{}". The reply body is not inspected, so only an
            // error status or a transport failure reaches the caller.
            await Send(StorePath + "/devices/" + Uri.EscapeDataString(deviceId) + "/revoke", HttpMethod.Post, new Dictionary<string, object>(), cancellation).ConfigureAwait(false);
        }

        /// <summary>Receives the records the phones uploaded and puts them into the local queue.</summary>
        public async Task<ReserveImportResult> Download(ReserveQueueStore store, CancellationToken cancellation)
        {
            // Takes the raw text, not Send, so ImportEnvelope does its own parsing and reports its
            // own messages.
            var json = await SendRaw(StorePath + "/records", HttpMethod.Get, null, cancellation).ConfigureAwait(false);
            // Strict mode: one malformed record throws before store.Import runs, so nothing from
            // this download is queued.
            return ImportEnvelope(json, _cloud.StoreId, store, true);
        }

        /// <summary>
        /// Sends the local review marks that the server has not acknowledged yet; each
        /// acknowledged mark is confirmed in the queue. Returns how many the server accepted.
        /// </summary>
        public async Task<int> SendReviewed(ReserveQueueStore store, CancellationToken cancellation)
        {
            // Requests run one after another. If one throws, the loop ends; marks confirmed before
            // that stay confirmed in the store, but the count is lost with the exception.
            var count = 0;
            foreach (var item in store.AwaitingAck(_cloud.StoreId))
            {
                // Sends the digest of the record's canonical JSON, the note (null becomes "") and
                // ReviewedAt exactly as stored.
                var reply = await Send(StorePath + "/records/" + Uri.EscapeDataString(item.Id) + "/review", HttpMethod.Post,
                    new Dictionary<string, object> { { "digest", item.Record.Digest() }, { "note", item.ReviewNote ?? "" }, { "reviewedAt", item.ReviewedAt } }, cancellation).ConfigureAwait(false);
                // Only a literal true counts. A missing, false or non-boolean value leaves the
                // item awaiting acknowledgement, so the next call sends it again.
                if (!(reply.TryGetValue("acknowledged", out var ack) && ack is bool accepted && accepted)) continue;
                store.ConfirmAck(_cloud.StoreId, item.Id);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Imports an envelope {"storeId": shop, "records": [...]}. From the server (strict) a
        /// single bad record refuses the whole envelope; from a file, bad records are counted as
        /// rejected and the rest are imported.
        /// </summary>
        public static ReserveImportResult ImportEnvelope(string json, string shop, ReserveQueueStore store, bool strict)
        {
            // Checked before parsing, so a null store is reported even when the JSON is also bad.
            if (store == null) throw new ArgumentNullException(nameof(store));
            Dictionary<string, object> root;
            // Malformed JSON surfaces from the serializer as ArgumentException and is rethrown as
            // InvalidDataException; valid JSON whose top level is not an object fails inside
            // Object.
            try { root = ReserveRecord.Object(ReserveRecord.Serializer().DeserializeObject(json ?? "")); }
            catch (ArgumentException) { throw new InvalidDataException("Файл резервних записів має некоректний JSON."); }
            // The envelope must hold exactly these two keys; any extra key refuses it.
            ReserveRecord.Keys(root, new[] { "storeId", "records" });
            // Ordinal comparison: the envelope's shop must equal the expected shop exactly.
            // ReserveRecord.Parse then checks each record's own storeId again.
            if (!(root["storeId"] is string envelopeShop) || envelopeShop != shop) throw new InvalidDataException("Записи належать іншому магазину.");
            if (!(root["records"] is object[] items) || items.Length > 10000) throw new InvalidDataException("Некоректний список резервних записів.");
            var records = new List<ReserveRecord>();
            var rejected = 0;
            foreach (var item in items)
            {
                // In lenient mode only InvalidDataException and FormatException are counted; any
                // other exception, and every exception in strict mode, aborts the import.
                try { records.Add(ReserveRecord.Parse(item, shop)); }
                catch (Exception ex) when (!strict && (ex is InvalidDataException || ex is FormatException)) { rejected++; }
            }
            // Only the parsed records reach the store, and the local refusals are added to the
            // store's own count. Example: 10 items with 2 bad ones gives Import 8 records and
            // Rejected = store's rejections + 2.
            var result = store.Import(records);
            result.Rejected += rejected;
            return result;
        }

        private async Task<Dictionary<string, object>> Send(string path, HttpMethod method, Dictionary<string, object> body, CancellationToken cancellation)
        {
            // A null body means no request content, as for the GET calls; other bodies use the
            // shared serializer and its limits.
            var text = await SendRaw(path, method, body == null ? null : ReserveRecord.Serializer().Serialize(body), cancellation).ConfigureAwait(false);
            // An empty reply becomes an empty object. Callers that require keys then throw, while
            // RevokeDevice accepts it.
            if (text.Length == 0) return new Dictionary<string, object>();
            try { return ReserveRecord.Object(ReserveRecord.Serializer().DeserializeObject(text)); }
            catch (ArgumentException) { throw new InvalidDataException("Сервер резервної каси повернув некоректну відповідь."); }
        }

        private async Task<string> SendRaw(string path, HttpMethod method, string body, CancellationToken cancellation)
        {
            // Checked before any network use, so a signed-out desktop sends nothing.
            if (!DesktopAccountStore.OnlineServicesAllowed)
                throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
            // The linked token fires on the caller's cancellation or after 30 s, whichever comes
            // first, and covers both the headers and every body read.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                // A cancellation the caller did not request is reported as a timeout; the caller's
                // own cancellation propagates unchanged.
                try
                {
                    // Every call is relative to the settings' origin under the fixed
                    // /api/desktop/v1 prefix.
                    using (var request = new HttpRequestMessage(method, _cloud.Origin + "/api/desktop/v1" + path))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cloud.Token);
                        request.Headers.UserAgent.ParseAdd("OutPOSt-Reserve-Desktop/0.2.0");
                        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        // ResponseHeadersRead leaves the body unread, so the loop below can stop
                        // at the size cap instead of HttpClient buffering the whole body first.
                        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                        {
                            var status = (int)response.StatusCode;
                            // 401 and 403 share one message; statuses outside the list get a
                            // generic message that includes the number.
                            if (!response.IsSuccessStatusCode)
                                throw new InvalidOperationException(status == 401 || status == 403 ? "Доступ відхилено. Перевірте підключення магазину."
                                    : status == 404 ? "Магазин або запис не знайдено на сервері."
                                    : status == 409 ? "Сервер повідомив про конфлікт. Оновіть дані та повторіть."
                                    : status == 410 ? "Код прострочений або вже використаний."
                                    : status == 429 ? "Сервер просить зачекати перед наступною спробою."
                                    : "Сервер резервної каси тимчасово недоступний (HTTP " + status + ").");
                            using (var raw = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var buffer = new MemoryStream())
                            {
                                var chunk = new byte[8192];
                                int read;
                                while ((read = await raw.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                                {
                                    // The check runs before writing, so the buffer never exceeds
                                    // 16 MiB (16,777,216 bytes). With exactly 16 MiB buffered, one
                                    // more byte throws.
                                    if (buffer.Length + read > 16 * 1024 * 1024) throw new InvalidDataException("Відповідь сервера резервної каси завелика.");
                                    buffer.Write(chunk, 0, read);
                                }
                                // throwOnInvalidBytes is true: malformed UTF-8 raises
                                // DecoderFallbackException instead of being replaced, and the
                                // catch below maps it.
                                return new UTF8Encoding(false, true).GetString(buffer.ToArray());
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new InvalidOperationException("Час очікування відповіді сервера минув. Повторіть спробу."); }
                catch (HttpRequestException) { throw new InvalidOperationException("Немає зв’язку із сервером резервної каси."); }
                catch (DecoderFallbackException) { throw new InvalidDataException("Сервер резервної каси повернув некоректний текст."); }
            }
        }

        private static string Required(Dictionary<string, object> o, string key, int max)
        {
            // The value must be text of 1 to max characters, not trimmed. Otherwise the message
            // names the key.
            if (!(o.TryGetValue(key, out var value) && value is string text) || text.Length == 0 || text.Length > max) throw new InvalidDataException("Сервер повернув некоректне поле «" + key + "».");
            return text;
        }

        private static string Optional(Dictionary<string, object> o, string key)
        {
            // Never throws; anything unusable becomes "".
            return o.TryGetValue(key, out var value) && value is string text && text.Length <= 64 ? text : "";
        }
    }
}
