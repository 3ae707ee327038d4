/*
 * Reads e-Excise (XTrace) data from the Sandbox over HTTP: each public method validates its ids or
 * selector, builds a relative path, and sends it through GetAsync. GetAsync builds the address
 * with EExciseContract, sends a GET with an optional bearer token, caps the body size and
 * deserializes the JSON. The resulting object graph is then mapped by EExciseAedJson and the local
 * Guid/RemoteKey helpers, and Read turns their generic parse failure into a code specific to the
 * call. Paged reads keep page counters, totals and seen ids or cursors across requests and fail
 * rather than return a partial list. The token and the HttpClient are held per instance and
 * released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Read-only client of the XTrace Sandbox (e-Excise). Every call is one GET to the fixed
    /// Sandbox host, authenticated with the bearer token except the version probe. A failed
    /// call is never retried and never falls back to an older route; error texts carry codes,
    /// never response bodies. Paged reads either return the complete list or fail.
    /// </summary>
    public sealed class EExciseSandboxClient : IEExciseReadClient
    {
        /// <summary>
        /// The 16 MiB cap (16,777,216 bytes) is applied both to the declared Content-Length and to
        /// the bytes actually streamed.
        /// </summary>
        private const int MaxBodyBytes = 16 * 1024 * 1024;
        private const int MaxDocumentPages = 100;
        private const int MaxDocuments = 10000;
        private const int MaxDirectoryPages = 100;
        private const int MaxUgiPages = 50;
        /// <summary>
        /// Null when no usable token was given. Authenticated calls then throw before any request
        /// is sent.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Constructed with disposeHandler true, so disposing this client also disposes the
        /// handler, including a caller-supplied one.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// The serializer's own length limit is lifted; body size is bounded by MaxBodyBytes in
        /// ReadBodyAsync instead.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public EExciseSandboxClient(string token, HttpMessageHandler handler, int timeoutSeconds)
        {
            _token = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            // The default handler does not follow redirects, so a 3xx answer falls outside 200–299
            // in GetAsync and surfaces as an XTRACE_HTTP_3xx error. A supplied handler keeps its
            // own redirect behaviour.
            _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }, true)
            {
                // The timeout is clamped to the range 5–120 seconds. For example, 0 becomes 5 and
                // 600 becomes 120.
                Timeout = TimeSpan.FromSeconds(Math.Max(5, Math.Min(120, timeoutSeconds)))
            };
        }

        public string ContractSha256 => EExciseContract.ContractSha256;

        // ---- foundation ------------------------------------------------------------------

        public async Task<string> GetVersionAsync(CancellationToken cancellationToken)
        {
            // The version route is the one call sent without the bearer token, so it also works
            // when no token is configured.
            object value = await GetAsync("v1/version", false, cancellationToken).ConfigureAwait(false);
            // The body must deserialize to a non-blank JSON string. An object, a number or null is
            // reported as an invalid response.
            string version = value as string;
            if (string.IsNullOrWhiteSpace(version)) throw new InvalidOperationException("XTRACE_RESPONSE_INVALID");
            return version.Trim();
        }

        public async Task<IReadOnlyList<EExciseEconomicOperator>> GetEconomicOperatorsAsync(CancellationToken cancellationToken)
        {
            object value = await GetAsync("v1/economic-operators", true, cancellationToken).ConfigureAwait(false);
            // A null top-level body fails at once. Guid requires every operator id to be present
            // and in hyphenated GUID form, so one bad row rejects the whole list.
            return Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.OptionalArray(value ?? throw EExciseAedJson.Fail())
                .Select(item => new EExciseEconomicOperator
                {
                    Id = Guid(item, "id"),
                    Code = EExciseAedJson.OptionalString(item, "code"),
                    Name = EExciseAedJson.OptionalString(item, "name"),
                    TaxId = EExciseAedJson.OptionalString(item, "taxId"),
                    StateId = EExciseAedJson.OptionalInt(item, "stateId")
                }).ToList());
        }

        public async Task<IReadOnlyList<string>> GetPermissionsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            // DemandId allows only a trimmed hyphenated GUID, so the path segment cannot contain
            // '/', '?' or other route characters.
            string eo = DemandId(economicOperatorId);
            object value = await GetAsync("v1/auth/permission-list/" + eo, true, cancellationToken).ConfigureAwait(false);
            return Read("XTRACE_RESPONSE_INVALID", () =>
            {
                // Success rejects only an explicit "success": false; a body without the flag is
                // accepted.
                Dictionary<string, object> body = Success(value);
                object raw;
                // "permissions" must be a JSON array. A single non-string element in it rejects
                // the whole list.
                if (!body.TryGetValue("permissions", out raw) || !(raw is System.Collections.IList list) || raw is string)
                    throw EExciseAedJson.Fail();
                var permissions = new List<string>();
                foreach (object item in list)
                {
                    if (!(item is string text)) throw EExciseAedJson.Fail();
                    permissions.Add(text);
                }
                return permissions;
            });
        }

        public async Task<EExciseEconomicOperatorDetails> GetEconomicOperatorDetailsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            object value = await GetAsync("v1/economic-operators/" + eo + "/details", true, cancellationToken).ConfigureAwait(false);
            return Read("XTRACE_RESPONSE_INVALID", () =>
            {
                Dictionary<string, object> body = EExciseAedJson.Object(value);
                // Unlike GetPermissionsAsync, the success flag is only copied here and is not
                // enforced; a missing flag is read as false.
                return new EExciseEconomicOperatorDetails
                {
                    Success = EExciseAedJson.OptionalBool(body, "success") ?? false,
                    Id = EExciseAedJson.OptionalString(body, "id"),
                    Code = EExciseAedJson.OptionalString(body, "code"),
                    Name = EExciseAedJson.OptionalString(body, "name"),
                    TaxId = EExciseAedJson.OptionalString(body, "taxId"),
                    StateId = EExciseAedJson.OptionalInt(body, "stateId"),
                    StateName = EExciseAedJson.OptionalString(body, "stateName")
                };
            });
        }

        public async Task<IReadOnlyList<EExciseObject>> GetObjectsAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            object value = await GetAsync("v1/economic-operators/" + eo + "/objects", true, cancellationToken).ConfigureAwait(false);
            return Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.OptionalArray(value ?? throw EExciseAedJson.Fail())
                .Select(item => new EExciseObject
                {
                    Id = Guid(item, "id"),
                    ObjectCode = EExciseAedJson.OptionalString(item, "objectCode"),
                    ObjectType = EExciseAedJson.OptionalString(item, "objectType"),
                    Address = EExciseAedJson.OptionalString(item, "address"),
                    EconomicOperatorCode = EExciseAedJson.OptionalString(item, "economicOperatorCode")
                }).ToList());
        }

        /// <summary>
        /// The operator's own dictionaries (paged, complete or failing) followed by the AED type,
        /// AED status and object type directories. Ids are "Directory:remoteId" (object types also
        /// carry their code, because the Sandbox shares ids between them).
        /// </summary>
        public async Task<IReadOnlyList<EExciseDirectoryItem>> GetFoundationDirectoriesAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            // The dictionary pages are read first and must add up to the reported total. Three
            // fixed directory routes are then appended, and their ids carry a prefix so that items
            // from different directories cannot collide.
            string eo = DemandId(economicOperatorId);
            var items = new List<EExciseDirectoryItem>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int? totalItems = null, totalPages = null;
            int count = 0;
            // Example: totalItems 150 and totalPages 2 give 100 rows on page 1 and 50 on page 2.
            // The loop stops after page 2 and the count of 150 matches the total.
            for (int page = 1; ; page++)
            {
                if (page > MaxDirectoryPages) throw new InvalidOperationException("XTRACE_PAGINATION_INVALID");
                object value = await GetAsync("v1/economic-operators/" + eo + "/dictionaries?page=" + page + "&pageSize=100", true, cancellationToken).ConfigureAwait(false);
                Dictionary<string, object> body = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.Object(value));
                int? pageTotalItems = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.OptionalInt(body, "totalItems"));
                int? pages = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.OptionalInt(body, "totalPages"));
                int? current = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.OptionalInt(body, "currentPage"));
                // Each page must report all three counters, echo the requested page number, and
                // stay within the page cap. Zero items and zero pages must go together, so
                // totalItems 0 with totalPages 1 is refused.
                if (!pageTotalItems.HasValue || !pages.HasValue || !current.HasValue || current.Value != page
                    || pageTotalItems.Value < 0 || pages.Value < 0 || pages.Value > MaxDirectoryPages
                    || (pageTotalItems.Value == 0) != (pages.Value == 0))
                    throw new InvalidOperationException("XTRACE_PAGINATION_INVALID");
                // The totals from the first page are fixed; any later page that reports different
                // totals stops the read.
                if (totalItems.HasValue && (totalItems != pageTotalItems || totalPages != pages))
                    throw new InvalidOperationException("XTRACE_PAGINATION_CHANGED");
                totalItems = pageTotalItems;
                totalPages = pages;
                List<Dictionary<string, object>> rows = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.Array(body, "items"));
                // The success flag is checked only after the pagination fields and the item list
                // have been validated, so a malformed page reports a pagination error first.
                if (EExciseAedJson.OptionalBool(body, "success") == false) throw new InvalidOperationException("XTRACE_RESPONSE_INVALID");
                foreach (Dictionary<string, object> row in rows)
                {
                    string id = Read("XTRACE_RESPONSE_INVALID", () => RemoteKey(row, "id"));
                    // Remote ids must be unique across all pages, not just within one page.
                    if (!seen.Add(id)) throw new InvalidOperationException("XTRACE_PAGINATION_DUPLICATE");
                    items.Add(new EExciseDirectoryItem
                    {
                        Id = "EoDictionary:" + id,
                        Code = Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.OptionalString(row, "code")) ?? "EoDictionary",
                        Name = Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.OptionalString(row, "name"))
                    });
                    count++;
                }
                // With totalPages 0 the loop still reads page 1 and stops there.
                if (page >= pages.Value) break;
            }
            if (count != totalItems.Value) throw new InvalidOperationException("XTRACE_PAGINATION_INCOMPLETE");

            object types = await GetAsync("v1/directories/aed-types", true, cancellationToken).ConfigureAwait(false);
            // AED types keep a null code when none is sent, while statuses below fall back to
            // "AedStatus".
            items.AddRange(Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.Array(EExciseAedJson.Object(types), "results")
                .Select(row => new EExciseDirectoryItem
                {
                    Id = "AedType:" + RemoteKey(row, "id"),
                    Code = EExciseAedJson.OptionalString(row, "code"),
                    Name = EExciseAedJson.OptionalString(row, "name")
                }).ToList()));
            object statuses = await GetAsync("v1/directories/aed-statuses", true, cancellationToken).ConfigureAwait(false);
            items.AddRange(Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.Array(EExciseAedJson.Object(statuses), "aedStatuses")
                .Select(row => new EExciseDirectoryItem
                {
                    Id = "AedStatus:" + RemoteKey(row, "id"),
                    Code = EExciseAedJson.OptionalString(row, "code") ?? "AedStatus",
                    Name = EExciseAedJson.OptionalString(row, "name")
                }).ToList()));
            object objectTypes = await GetAsync("v1/directories/object-types", true, cancellationToken).ConfigureAwait(false);
            // Object types arrive as a top-level array rather than inside an object. The code is
            // appended to the id when it is given, so two types that share a remote id still get
            // distinct ids.
            items.AddRange(Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.OptionalArray(objectTypes ?? throw EExciseAedJson.Fail())
                .Select(row =>
                {
                    string code = EExciseAedJson.OptionalString(row, "code");
                    return new EExciseDirectoryItem
                    {
                        Id = "ObjectType:" + RemoteKey(row, "id") + (string.IsNullOrWhiteSpace(code) ? string.Empty : ":" + code),
                        Code = code,
                        Name = EExciseAedJson.OptionalString(row, "name")
                    };
                }).ToList()));
            return items;
        }

        public async Task<IReadOnlyList<EExciseCounterparty>> GetCounterpartiesAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            object value = await GetAsync("v1/economic-operators/" + eo + "/excise-documents/counterparties", true, cancellationToken).ConfigureAwait(false);
            return Read("XTRACE_RESPONSE_INVALID", () => EExciseAedJson.Array(EExciseAedJson.Object(value), "results")
                .Select(row => new EExciseCounterparty
                {
                    Id = Guid(row, "id"),
                    Name = EExciseAedJson.OptionalString(row, "name")
                }).ToList());
        }

        // ---- live lookups ----------------------------------------------------------------

        /// <summary>V2 mark lookup by its unique identifier, sent as one escaped path segment.</summary>
        public async Task<EExciseMarkLookup> GetMarkAsync(string economicOperatorId, string uniqueIdentifier, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            string selector = DemandSelector(uniqueIdentifier);
            // The selector is escaped as one path segment. For example, "A/B" is sent as "A%2FB".
            object value = await GetAsync("v2/economic-operators/" + eo + "/excise-stamps/by-unique-identifier/" + Uri.EscapeDataString(selector), true, cancellationToken).ConfigureAwait(false);
            return Read("XTRACE_MARK_RESPONSE_INVALID", () =>
            {
                Dictionary<string, object> body = EExciseAedJson.Object(value);
                bool? marked = EExciseAedJson.OptionalBool(body, "isMarked");
                // isMarked is the only field that must be present; without it the lookup is
                // refused.
                if (!marked.HasValue) throw EExciseAedJson.Fail();
                EExciseDocumentTime updated = EExciseAedJson.Date(body, "updatedAt", true);
                // When updatedAt is given, it must carry a known time zone, otherwise the whole
                // lookup is rejected.
                if (updated != null && !updated.HasKnownTimeZone) throw EExciseAedJson.Fail();
                // id and economicOperatorId must be hyphenated GUIDs. The other id fields may be
                // absent, but when present they must also be valid GUIDs.
                return new EExciseMarkLookup
                {
                    Id = Guid(body, "id"),
                    OriginalEconomicOperatorId = Guid(body, "economicOperatorId"),
                    UniqueIdentifier = EExciseAedJson.OptionalString(body, "uniqueIdentifier"),
                    ReadableNumber = EExciseAedJson.OptionalString(body, "readableNumber"),
                    SerialNumber = EExciseAedJson.OptionalString(body, "serialNumber"),
                    StatusId = EExciseAedJson.OptionalInt(body, "uniqueIdentifierStatusId"),
                    ElectronicStampStatusId = EExciseAedJson.OptionalInt(body, "emStatus"),
                    CurrentEconomicOperatorId = OptionalGuid(body, "currentEoId"),
                    CurrentObjectId = OptionalGuid(body, "currentObjectId"),
                    CustodianEconomicOperatorId = OptionalGuid(body, "custodianEoId"),
                    StageId = EExciseAedJson.OptionalInt(body, "stageId"),
                    ProductName = EExciseAedJson.OptionalString(body, "name"),
                    Barcode = EExciseAedJson.OptionalString(body, "barcode"),
                    IsMarked = marked.Value,
                    UpdatedAtUtc = updated?.UtcValue
                };
            });
        }

        /// <summary>
        /// Searches the operator's UGI list and returns the one exact code match; several exact
        /// matches are refused rather than guessed between.
        /// </summary>
        public async Task<EExciseUgiLookup> GetUgiAsync(string economicOperatorId, string ugiCode, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            string code = DemandSelector(ugiCode);
            var matches = new List<EExciseUgiLookup>();
            // The search string narrows the list on the server side, but matching is done here and
            // covers every page, up to 50 pages of 20 rows.
            for (int page = 1; ; page++)
            {
                if (page > MaxUgiPages) throw new InvalidOperationException("XTRACE_PAGINATION_LIMIT");
                object value = await GetAsync("v1/economic-operators/" + eo + "/unique-group-identifiers?SearchString=" + Uri.EscapeDataString(code)
                    + "&ListMode=1&Page=" + page + "&PageSize=20&SortBy=CreatedAt&IsSortAscending=false", true, cancellationToken).ConfigureAwait(false);
                Dictionary<string, object> body = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.Object(value));
                bool? next = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.OptionalBool(body, "hasNextPage"));
                int? current = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.OptionalInt(body, "currentPage"));
                // hasNextPage is required. currentPage may be missing, but when present it must
                // equal the requested page.
                if (!next.HasValue || (current.HasValue && current.Value != page))
                    throw new InvalidOperationException("XTRACE_PAGINATION_INVALID");
                List<Dictionary<string, object>> rows = Read("XTRACE_PAGINATION_INVALID", () => EExciseAedJson.Array(body, "items"));
                foreach (Dictionary<string, object> row in rows)
                {
                    EExciseUgiLookup item = Read("XTRACE_RESPONSE_INVALID", () => Ugi(row));
                    // Matching is exact and case-sensitive. For example, a search for "UGI-1" does
                    // not accept "ugi-1".
                    if (string.Equals(item.Code, code, StringComparison.Ordinal)) matches.Add(item);
                }
                if (!next.Value) break;
            }
            if (matches.Count > 1) throw new InvalidOperationException("Sandbox XTrace повернув кілька точних збігів УГІ.");
            if (matches.Count == 0) throw new InvalidOperationException("Sandbox XTrace не знайшов УГІ з таким кодом.");
            return matches[0];
        }

        // ---- AED (excise documents) ------------------------------------------------------

        public async Task<IReadOnlyList<EExciseDocumentSummary>> GetDocumentsAsync(string economicOperatorId, EExciseDocumentFilter filter, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            // The filter is copied before the first request, so a change made by the caller while
            // pages are read cannot mix two different queries.
            string number = filter?.Number;
            int? type = filter?.TypeId, status = filter?.StatusId;
            DateTimeOffset? from = filter?.CreatedFrom, to = filter?.CreatedTo;
            // The filter is refused when a type or status is 0 or negative, a number is longer
            // than 128 characters or contains control characters, or from is later than to.
            if ((type.HasValue && type.Value <= 0) || (status.HasValue && status.Value <= 0)
                || (number != null && (number.Length > 128 || number.Any(char.IsControl)))
                || (from.HasValue && to.HasValue && from.Value > to.Value))
                throw new InvalidOperationException("XTRACE_AED_FILTER_INVALID");
            var query = new StringBuilder("pageSize=100");
            if (!string.IsNullOrWhiteSpace(number)) query.Append("&aedNumber=").Append(Uri.EscapeDataString(number.Trim()));
            if (type.HasValue) query.Append("&aedType=").Append(type.Value.ToString(CultureInfo.InvariantCulture));
            if (status.HasValue) query.Append("&aedStatus=").Append(status.Value.ToString(CultureInfo.InvariantCulture));
            // Both bounds are sent in UTC in round-trip ("o") format, so the same instant is
            // queried whatever offset the caller used.
            if (from.HasValue) query.Append("&createdAtFrom=").Append(Uri.EscapeDataString(from.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)));
            if (to.HasValue) query.Append("&createdAtTo=").Append(Uri.EscapeDataString(to.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)));
            string fixedQuery = query.ToString();

            var rows = new List<EExciseDocumentSummary>();
            // Document ids are deduplicated ignoring case across pages. Seen cursors are kept
            // separately so that a repeated cursor cannot make the loop revisit pages.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            string cursor = null;
            int? total = null;
            for (int page = 1; ; page++)
            {
                if (page > MaxDocumentPages) throw new InvalidOperationException("XTRACE_AED_LIMIT");
                string path = "v3/economic-operators/" + eo + "/excise-documents?" + fixedQuery + (cursor == null ? string.Empty : "&cursor=" + Uri.EscapeDataString(cursor));
                object value = await GetAsync(path, true, cancellationToken).ConfigureAwait(false);
                // Parse failures in this method are not passed through Read, so they keep
                // EExciseAedJson's own message.
                Dictionary<string, object> body = EExciseAedJson.Object(value);
                bool? next = EExciseAedJson.OptionalBool(body, "hasNextPage");
                if (!next.HasValue) throw EExciseAedJson.Fail();
                int? count = EExciseAedJson.OptionalInt(body, "totalCount");
                string nextCursor = EExciseAedJson.OptionalString(body, "nextCursor");
                if (count.HasValue && (count.Value < 0)) throw EExciseAedJson.Fail();
                if (count.HasValue && count.Value > MaxDocuments) throw new InvalidOperationException("XTRACE_AED_LIMIT");
                // totalCount is optional, but it must stay the same on every page. A total that
                // appears, disappears or changes after page 1 is refused.
                if (page > 1 && count != total) throw new InvalidOperationException("XTRACE_AED_PAGINATION_CHANGED");
                total = count;
                object rawItems;
                // The "items" key must exist even when its value is null.
                if (!body.TryGetValue("items", out rawItems)) throw EExciseAedJson.Fail();
                List<Dictionary<string, object>> items = EExciseAedJson.OptionalArray(rawItems);
                if (items == null)
                {
                    // Only an explicit empty final answer may omit the item list.
                    if (next.Value || count != 0 || page > 1) throw EExciseAedJson.Fail();
                    items = new List<Dictionary<string, object>>();
                }
                foreach (Dictionary<string, object> item in items)
                {
                    EExciseDocumentSummary row = EExciseAedJson.Summary(item);
                    if (!ids.Add(row.Id)) throw new InvalidOperationException("XTRACE_AED_PAGINATION_DUPLICATE");
                    rows.Add(row);
                }
                if (!next.Value) break;
                // Asking for another page requires that this page had rows and gave a new,
                // non-empty cursor.
                if (items.Count == 0 || string.IsNullOrEmpty(nextCursor) || !cursors.Add(nextCursor))
                    throw new InvalidOperationException("XTRACE_AED_PAGINATION_INVALID");
                cursor = nextCursor;
            }
            // The row count can be checked only when the server sent totalCount.
            if (total.HasValue && rows.Count != total.Value) throw new InvalidOperationException("XTRACE_AED_PAGINATION_INCOMPLETE");
            return rows;
        }

        public async Task<EExciseDocumentDetails> GetDocumentAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            string id = DemandId(documentId);
            object value = await GetAsync("v3/economic-operators/" + eo + "/excise-documents/" + id, true, cancellationToken).ConfigureAwait(false);
            // The returned id must equal the requested id, ignoring case; the signing review
            // checks the same again.
            EExciseDocumentDetails details = EExciseAedJson.Details(EExciseAedJson.Object(value));
            if (!string.Equals(details.Id, id, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("XTRACE_AED_ID_MISMATCH");
            return details;
        }

        public async Task<IReadOnlyList<EExciseDocumentStatusChange>> GetDocumentHistoryAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            string id = DemandId(documentId);
            // History uses the v1 route, and its parse failures are not remapped by Read.
            object value = await GetAsync("v1/economic-operators/" + eo + "/excise-documents/" + id + "/status-history", true, cancellationToken).ConfigureAwait(false);
            return EExciseAedJson.Array(EExciseAedJson.Object(value), "items").Select(EExciseAedJson.HistoryItem).ToList();
        }

        /// <summary>The saved XTrace validation report, or null when XTrace has none (404).</summary>
        public async Task<EExciseDocumentValidation> GetDocumentValidationAsync(string economicOperatorId, string documentId, string expectedNumber, CancellationToken cancellationToken)
        {
            string eo = DemandId(economicOperatorId);
            string id = DemandId(documentId);
            object value;
            try
            {
                value = await GetAsync("v3/economic-operators/" + eo + "/excise-documents/" + id + "/validate", true, cancellationToken).ConfigureAwait(false);
            }
            catch (EExciseHttpException ex) when (ex.Status == HttpStatusCode.NotFound)
            {
                return null;
            }
            // EExciseAedJson.Validation rejects a report whose error family is not a list or whose
            // total is missing.
            EExciseDocumentValidation validation = EExciseAedJson.Validation(EExciseAedJson.Object(value));
            // The report number must match exactly, and a blank expected number never matches. The
            // signing review then shows the report as incomplete or unmatched.
            validation.NumberMatched = !string.IsNullOrWhiteSpace(expectedNumber)
                                       && string.Equals(validation.Number, expectedNumber, StringComparison.Ordinal);
            return validation;
        }

        // ---- transport -------------------------------------------------------------------

        private async Task<object> GetAsync(string relativePath, bool authenticated, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the token check, so a cancelled call throws before
            // reporting a missing token.
            cancellationToken.ThrowIfCancellationRequested();
            if (authenticated && _token == null)
                throw new InvalidOperationException("Sandbox-токен XTrace не налаштовано.");
            // BuildSandboxUri rejects a blank path or any path containing "://", and it accepts
            // only HTTPS on the Sandbox host with the default port.
            Uri uri = EExciseContract.BuildSandboxUri(relativePath);
            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                // ResponseHeadersRead returns once the headers arrive, so ReadBodyAsync can
                // enforce the size cap while streaming the body.
                using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    // Any status outside 200–299 throws with only the numeric code, and the body
                    // is not read.
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
                        throw new EExciseHttpException(response.StatusCode);
                    string text = await ReadBodyAsync(response, cancellationToken).ConfigureAwait(false);
                    try
                    {
                        return _json.DeserializeObject(text);
                    }
                    catch (ArgumentException)
                    {
                        // JavaScriptSerializer signals malformed JSON with ArgumentException,
                        // which is reported here as an invalid response.
                        throw new InvalidOperationException("XTRACE_RESPONSE_INVALID");
                    }
                }
            }
        }

        private static async Task<string> ReadBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            if (response.Content == null) return string.Empty;
            long? declared = response.Content.Headers.ContentLength;
            // A declared oversize body is refused before any byte is read. Bodies without a
            // declared length are checked chunk by chunk below.
            if (declared.HasValue && declared.Value > MaxBodyBytes)
                throw new InvalidOperationException("Відповідь Sandbox XTrace перевищує безпечний ліміт.");
            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[81920];
                while (true)
                {
                    int read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0) break;
                    // Example: with 16,760,000 bytes buffered, a full 81,920-byte chunk would
                    // bring the total to 16,841,920, above 16,777,216, so the read stops.
                    if (buffer.Length + read > MaxBodyBytes)
                        throw new InvalidOperationException("Відповідь Sandbox XTrace перевищує безпечний ліміт.");
                    buffer.Write(chunk, 0, read);
                }
                // GetBuffer avoids a copy, and Length limits decoding to the bytes written. The
                // body is always decoded as UTF-8, whatever charset is declared.
                return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        /// <summary>An unsuccessful HTTP answer; its message is a code, never the response body.</summary>
        private sealed class EExciseHttpException : InvalidOperationException
        {
            internal EExciseHttpException(HttpStatusCode status)
                : base("XTRACE_HTTP_" + ((int)status).ToString(CultureInfo.InvariantCulture))
            {
                Status = status;
            }

            internal HttpStatusCode Status { get; }
        }

        // ---- helpers ---------------------------------------------------------------------

        private static T Read<T>(string code, Func<T> read)
        {
            // Only the generic EExciseAedJson.Invalid failure is replaced by the given code. Other
            // exceptions, including codes already thrown by an inner Read, pass through unchanged.
            try { return read(); }
            catch (InvalidOperationException ex) when (ex.Message == EExciseAedJson.Invalid)
            {
                throw new InvalidOperationException(code);
            }
        }

        private static Dictionary<string, object> Success(object value)
        {
            Dictionary<string, object> body = EExciseAedJson.Object(value);
            // Only an explicit false fails; a missing flag passes.
            if (EExciseAedJson.OptionalBool(body, "success") == false) throw EExciseAedJson.Fail();
            return body;
        }

        private static EExciseUgiLookup Ugi(Dictionary<string, object> row)
        {
            // No time-zone check is made for these dates, unlike in GetMarkAsync.
            EExciseDocumentTime created = EExciseAedJson.Date(row, "createdAt", true);
            EExciseDocumentTime updated = EExciseAedJson.Date(row, "updatedAt", true);
            return new EExciseUgiLookup
            {
                Id = Guid(row, "id"),
                NoteId = OptionalGuid(row, "ugiNoteId"),
                Code = EExciseAedJson.OptionalString(row, "ugiCode"),
                Description = EExciseAedJson.OptionalString(row, "description"),
                GroupLevelId = EExciseAedJson.OptionalInt(row, "groupLevelId") ?? 0,
                GroupTypeId = EExciseAedJson.OptionalInt(row, "groupTypeId") ?? 0,
                OtherInfo = EExciseAedJson.OptionalString(row, "otherInfo"),
                EconomicOperatorId = OptionalGuid(row, "eoId"),
                ObjectId = OptionalGuid(row, "objectId"),
                ObjectCode = EExciseAedJson.OptionalString(row, "objectCode"),
                CreatedAtUtc = created?.UtcValue,
                UpdatedAtUtc = updated?.UtcValue,
                Quantity = EExciseAedJson.OptionalInt(row, "quantity") ?? 0,
                StatusId = EExciseAedJson.OptionalInt(row, "statusId") ?? 0,
                NoteTypeId = EExciseAedJson.OptionalInt(row, "ugiNoteTypeId") ?? 0,
                CurrentEconomicOperatorId = OptionalGuid(row, "currentEoId"),
                CurrentObjectId = OptionalGuid(row, "currentObjectId"),
                CurrentObjectCode = EExciseAedJson.OptionalString(row, "currentObjectCode"),
                DocumentId = OptionalGuid(row, "documentId"),
                DocumentNumber = EExciseAedJson.OptionalString(row, "documentNumber"),
                IsApplied = EExciseAedJson.OptionalBool(row, "isApplied") ?? false,
                CustodianEconomicOperatorId = OptionalGuid(row, "custodianEoId")
            };
        }

        private static string Guid(Dictionary<string, object> row, string key)
        {
            // Same as OptionalGuid, except that an absent value is also refused.
            string value = OptionalGuid(row, key);
            if (value == null) throw EExciseAedJson.Fail();
            return value;
        }

        private static string OptionalGuid(Dictionary<string, object> row, string key)
        {
            // An absent value returns null. A present value must be a hyphenated GUID ("D" format,
            // without braces) and is returned as sent, not normalized. For example, "{7777…}" is
            // refused.
            string text = EExciseAedJson.OptionalString(row, key);
            if (text == null) return null;
            System.Guid parsed;
            if (!System.Guid.TryParseExact(text, "D", out parsed)) throw EExciseAedJson.Fail();
            return text;
        }

        /// <summary>Directory ids are numbers in some directories and UUIDs in others.</summary>
        private static string RemoteKey(Dictionary<string, object> row, string key)
        {
            object raw;
            // Numbers become invariant text, for example 7 becomes "7". Non-blank strings are
            // trimmed. Any other JSON type, such as a decimal or a boolean, is refused.
            if (row == null || !row.TryGetValue(key, out raw) || raw == null) throw EExciseAedJson.Fail();
            if (raw is int number) return number.ToString(CultureInfo.InvariantCulture);
            if (raw is long wide) return wide.ToString(CultureInfo.InvariantCulture);
            if (raw is string text && !string.IsNullOrWhiteSpace(text)) return text.Trim();
            throw EExciseAedJson.Fail();
        }

        internal static string DemandId(string value)
        {
            System.Guid parsed;
            // The value is trimmed before and after parsing, so " 7777…-7777 " passes and is
            // returned without the spaces.
            if (string.IsNullOrWhiteSpace(value) || !System.Guid.TryParseExact(value.Trim(), "D", out parsed))
                throw new InvalidOperationException("XTRACE_ID_INVALID");
            return value.Trim();
        }

        internal static string DemandSelector(string value)
        {
            string text = (value ?? string.Empty).Trim();
            // After trimming, the value must have 1 to 256 characters and no control characters.
            if (text.Length == 0 || text.Length > 256 || text.Any(char.IsControl))
                throw new InvalidOperationException("Вкажіть коректний ідентифікатор для пошуку в XTrace.");
            return text;
        }

        public void Dispose()
        {
            // Because the handler was passed with disposeHandler true, it is disposed together
            // with the client.
            _http.Dispose();
        }
    }
}
