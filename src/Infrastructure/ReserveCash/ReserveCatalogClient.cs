/*
 * Sends every request to the remote price catalog through Send, which first checks that the
 * desktop account allows online services. Send adds bearer authentication and the protocol
 * headers, limits each call to 25 seconds and the body to 512 KiB, and turns HTTP and transport
 * failures into ReserveCatalogException with a retryable flag and a Retry-After delay. Manifest
 * reads and checks the server's reuse manifest. Publish opens a stage for a pending revision and,
 * unless the server says it is already published, puts each chunk and commits the stage. It then
 * rereads the manifest to confirm that the server holds this snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>
    /// Owns its HttpClient, which Dispose releases.
    /// </summary>
    public sealed class ReserveCatalogClient : IReserveCatalogRemote, IDisposable
    {
        private readonly ReserveCloudSettings _cloud;
        private readonly HttpClient _http;

        /// <summary>
        /// Validate rewrites cloud.Origin to scheme and authority, so the object passed in is
        /// changed before it is stored.
        /// </summary>
        public ReserveCatalogClient(ReserveCloudSettings cloud, HttpMessageHandler handler = null)
        {
            cloud.Validate();
            _cloud = cloud;
            // With the default handler redirects are not followed, so a 3xx response reaches the
            // status check in Send and is thrown as a non-retryable error; a supplied handler is
            // used as given.
            _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
            {
                // The client's own timeout is off because Send sets a 25-second limit through a
                // linked token, and that limit also covers reading the body.
                Timeout = Timeout.InfiniteTimeSpan
            };
        }

        /// <summary>
        /// With missing set, a 404 returns null instead of throwing; any other result is the
        /// response body parsed as JSON and passed through ReserveRecord.Object.
        /// </summary>
        private async Task<Dictionary<string, object>> Send(string path, HttpMethod method, string body, CancellationToken cancellation, bool missing = false)
        {
            if (!DesktopAccountStore.OnlineServicesAllowed)
                throw new InvalidOperationException("Увійдіть в акаунт у «Налаштування → Ліцензія», щоб відновити онлайн-обмін.");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // The linked source fires on either the caller's token or the 25-second deadline,
                // and the first catch below tells them apart by checking the caller's token.
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                try
                {
                    using (var request = new HttpRequestMessage(method, _cloud.Origin + "/api/mobile/v1" + path))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cloud.Token);
                        request.Headers.UserAgent.ParseAdd("OutPOSt-Reserve-Desktop/0.2.0");
                        request.Headers.Add("X-Outpost-Currency-Version", "2");
                        request.Headers.Add("X-Outpost-Services-Version", "1");
                        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is read below in chunks under the size cap and the same deadline.
                        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                        {
                            int status = (int)response.StatusCode;
                            if (missing && status == 404) return null;
                            if (!response.IsSuccessStatusCode)
                            {
                                // Only server errors, 408 and 429 are marked retryable; 401, 403,
                                // 409 and other client errors are not.
                                bool retryable = status >= 500 || status == 408 || status == 429;
                                var retry = response.Headers.RetryAfter;
                                // A Retry-After delta is used as it is, and a Retry-After date
                                // becomes seconds from now. The value is rounded up and clamped to
                                // 0..3600, so a date 90.2 s ahead gives 91, while a past date or a
                                // missing header gives 0.
                                double seconds = retry?.Delta != null ? retry.Delta.Value.TotalSeconds : (retry?.Date != null ? retry.Date.Value.Subtract(DateTimeOffset.UtcNow).TotalSeconds : 0);
                                throw new ReserveCatalogException(status == 409 ? "Каталог змінено іншим джерелом. Потрібна звірка." :
                                    (status == 401 || status == 403 ? "Доступ відхилено. Перевірте підключення." :
                                    (status == 429 ? "Сервіс просить зачекати перед наступною спробою." :
                                    "Сервіс цін тимчасово недоступний (HTTP " + status + ").")), retryable, (int)Math.Max(0, Math.Min(3600, Math.Ceiling(seconds))));
                            }
                            using (var raw = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var buffer = new MemoryStream())
                            {
                                var chunk = new byte[8192];
                                int read;
                                while ((read = await raw.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                                {
                                    // The check runs before writing, so a body of exactly 512 KiB
                                    // is accepted and one more byte throws.
                                    if (buffer.Length + read > 512 * 1024) throw new InvalidDataException("Відповідь сервісу цін завелика.");
                                    buffer.Write(chunk, 0, read);
                                }
                                // The decoder is set to throw on invalid UTF-8 rather than replace
                                // the bad bytes.
                                return ReserveRecord.Object(CatalogDisk.Serializer().DeserializeObject(new UTF8Encoding(false, true).GetString(buffer.ToArray())));
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    throw new ReserveCatalogException("Час очікування минув. Оновлення буде повторено.", true, 0);
                }
                catch (HttpRequestException)
                {
                    throw new ReserveCatalogException("Немає зв’язку із сервісом цін. Оновлення буде повторено.", true, 0);
                }
                catch (InvalidDataException) { throw; }
                catch (IOException)
                {
                    throw new ReserveCatalogException("Передавання обірвалося. Оновлення буде повторено.", true, 0);
                }
            }
        }

        /// <summary>
        /// Accepts only an integer from 1 to 2^53-1, the largest integer a JSON double holds
        /// exactly. A missing key, a fraction or a string throws FormatException.
        /// </summary>
        private static long Revision(Dictionary<string, object> obj)
        {
            object raw;
            if (!obj.TryGetValue("revision", out raw) || !(raw is int || raw is long)) throw new FormatException("Сервіс повернув некоректну версію каталогу.");
            long revision = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
            if (revision < 1 || revision > 9007199254740991L) throw new FormatException("Некоректна версія каталогу.");
            return revision;
        }

        /// <summary>
        /// A 404 means there is no catalog yet and yields a default ReserveCatalogManifest.
        /// Otherwise schemaVersion must be 1, storeId must equal the configured store ordinally,
        /// and there may be at most 250 lowercase hex SHA-256 strings, their number matching
        /// chunkCount.
        /// </summary>
        public async Task<ReserveCatalogManifest> Manifest(CancellationToken cancellation)
        {
            var obj = await Send("/catalog/reuse-manifest", HttpMethod.Get, null, cancellation, true).ConfigureAwait(false);
            if (obj == null) return new ReserveCatalogManifest();
            object schema, store, hashes, count;
            if (!obj.TryGetValue("schemaVersion", out schema) || !(schema is int) || (int)schema != 1 ||
                !obj.TryGetValue("storeId", out store) || !string.Equals(store as string, _cloud.StoreId, StringComparison.Ordinal) ||
                !obj.TryGetValue("sha256", out hashes) || !(hashes is object[]) ||
                !obj.TryGetValue("chunkCount", out count) || !(count is int))
                throw new FormatException("Некоректний магазин або маніфест каталогу.");
            var values = (object[])hashes;
            if (values.Length > 250 || (int)count != values.Length || values.Any(x => !(x is string) || !Regex.IsMatch((string)x, "^[a-f0-9]{64}$")))
                throw new FormatException("Пошкоджений маніфест каталогу.");
            return new ReserveCatalogManifest
            {
                SupportsServices = obj.TryGetValue("serviceItems", out var services) && services is bool && (bool)services,
                Revision = Revision(obj),
                CurrencyCode = obj.TryGetValue("currencyCode", out var currency) ? PurchaseCurrency.Normalize(currency as string ?? throw new FormatException("Некоректна валюта каталогу.")) : "UAH",
                Hashes = values.Cast<string>().ToList()
            };
        }

        /// <summary>
        /// Builds the JSON that opens a stage. currencyCode is sent only for non-UAH snapshots,
        /// matching Manifest, which reads an absent code as UAH.
        /// </summary>
        private string Metadata(ReserveCatalogPending pending)
        {
            var metadata = new Dictionary<string, object>
            {
                { "schemaVersion", 1 },
                { "storeId", _cloud.StoreId },
                { "revision", pending.Revision },
                { "generatedAt", pending.GeneratedAt },
                { "chunkCount", pending.Snapshot.Chunks.Count }
            };
            if (pending.Snapshot.CurrencyCode != "UAH") metadata.Add("currencyCode", pending.Snapshot.CurrencyCode);
            return CatalogDisk.Serializer().Serialize(metadata);
        }

        /// <summary>
        /// Returns how many chunks were uploaded in full and how many were sent as references to
        /// chunks of the previous revision.
        /// </summary>
        public async Task<ReserveCatalogTransfer> Publish(ReserveCatalogPending pending, ReserveCatalogManifest previous, CancellationToken cancellation)
        {
            var snapshot = pending.Snapshot;
            var result = new ReserveCatalogTransfer();
            string root = "/catalog/stages";
            string metadata = Metadata(pending);
            var stage = await Send(root, HttpMethod.Post, metadata, cancellation).ConfigureAwait(false);
            // The stage must echo the pending revision, or nothing is uploaded.
            if (Revision(stage) != pending.Revision) throw new FormatException("Сервіс підтвердив іншу версію.");
            object already;
            // A missing or non-boolean alreadyPublished counts as not published. When it is true,
            // the uploads and the commit are skipped and only the final manifest check runs.
            if (!stage.TryGetValue("alreadyPublished", out already) || !(already is bool) || !(bool)already)
            {
                var hashes = snapshot.Hashes;
                for (int i = 0; i < snapshot.Chunks.Count; i++)
                {
                    // Reuse needs the hash in the previous manifest and an older previous
                    // revision, and IndexOf picks the first match. With previous revision 4
                    // holding [a,b] and revision 5 holding [b,c], chunk 0 is sent as {revision 4,
                    // chunkIndex 1, sha256 b} and chunk 1 in full, giving Reused 1 and Uploaded 1.
                    int old = previous.Hashes.IndexOf(hashes[i]);
                    bool reuse = old >= 0 && previous.Revision < pending.Revision;
                    string payload = reuse ? CatalogDisk.Serializer().Serialize(new { revision = previous.Revision, chunkIndex = old, sha256 = hashes[i] }) : snapshot.Chunks[i];
                    var chunk = await Send(root + "/" + pending.Revision + "/chunks/" + i, HttpMethod.Put, payload, cancellation).ConfigureAwait(false);
                    object index, sha;
                    // Each PUT must echo the same index and hash, otherwise publishing stops with
                    // FormatException before the commit.
                    if (!chunk.TryGetValue("index", out index) || !(index is int) || (int)index != i || !chunk.TryGetValue("sha256", out sha) || (sha as string) != hashes[i]) throw new FormatException("Контрольна сума переданої частини не збіглася.");
                    if (reuse) result.Reused++; else result.Uploaded++;
                }
                var published = await Send(root + "/" + pending.Revision + "/publish", HttpMethod.Post, "{}", cancellation).ConfigureAwait(false);
                object one, two;
                // The commit is accepted when it echoes the revision and either published or
                // alreadyPublished is true.
                if (Revision(published) != pending.Revision || ((!published.TryGetValue("published", out one) || !(one is bool) || !(bool)one) && (!published.TryGetValue("alreadyPublished", out two) || !(two is bool) || !(bool)two))) throw new FormatException("Сервіс не підтвердив публікацію.");
            }
            var manifest = await Manifest(cancellation).ConfigureAwait(false);
            // A mismatch after publishing is thrown as non-retryable, because repeating the upload
            // is not expected to resolve it.
            if (manifest.Revision != pending.Revision || !manifest.Matches(snapshot)) throw new ReserveCatalogException("Опубліковані дані потребують ручної звірки.", false, 0);
            return result;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
