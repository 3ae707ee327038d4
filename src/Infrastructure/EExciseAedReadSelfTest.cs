/*
 * Runs the read-only excise document (AED) client and service against canned JSON, with no
 * network. Each scenario builds an EExciseSandboxClient over the private Handler, which answers
 * from a delegate. The scenario then either checks the parsed result with Demand or expects an
 * exact error code with Reject. DetailFixture, HistoryFixture, Item and Page are built from the
 * same ids and timestamp, so variants come from plain Replace calls. Run goes through pagination,
 * filter checks, details and receipts, timestamp rules, service assembly, HTTP failures and
 * cancellation in order, and throws on the first broken expectation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Reports results only by throwing: a run that returns normally means every expectation held.
    /// </summary>
    internal static class EExciseAedReadSelfTest
    {
        /// <summary>
        /// Economic operator id used as the route owner and as senderEoId. ListPath repeats it
        /// literally, so changing one means changing the other.
        /// </summary>
        private const string Eo = "11111111-1111-1111-1111-111111111111";
        /// <summary>
        /// Requested document id, also used as the detail id and the receipt1 id. The check at 212
        /// shows that any response whose id differs must be rejected.
        /// </summary>
        private const string Doc = "88888888-8888-8888-8888-888888888888";
        /// <summary>
        /// A second distinct id, used as the recipient, the second-page row and the replacement
        /// that causes an id mismatch.
        /// </summary>
        private const string Other = "99999999-9999-9999-9999-999999999999";
        /// <summary>
        /// The list handler compares AbsolutePath to this exact string, so a different version or
        /// segment in the client fails the first Demand.
        /// </summary>
        private const string ListPath = "/v3/economic-operators/11111111-1111-1111-1111-111111111111/excise-documents";
        /// <summary>
        /// The details route is the list route plus the document id. The service scenarios route
        /// their replies by it.
        /// </summary>
        private const string DetailsPath = ListPath + "/88888888-8888-8888-8888-888888888888";
        /// <summary>
        /// History sits under v1 while list and details use v3. Routing is by exact equality, so
        /// any other path reaches the "unreviewed route" exception at 386.
        /// </summary>
        private const string HistoryPath = "/v1/economic-operators/11111111-1111-1111-1111-111111111111/excise-documents/" + Doc + "/status-history";
        /// <summary>
        /// Offset-qualified stamp: 11:12:13 at +03:00 is 08:12:13 UTC, which is why several checks
        /// expect Hour == 8.
        /// </summary>
        private const string StampDate = "2026-10-07T11:12:13+03:00";
        /// <summary>
        /// Has no offset and six fractional digits. The fraction .123456 s is 1,234,560 ticks, the
        /// sub-second remainder checked at 303 and 339.
        /// </summary>
        private const string UnqualifiedDate = "2026-10-08T11:09:30.123456";

        /// <summary>
        /// Details JSON with receipt1 (isApproved false) and senderRejectedReceipt1 (true) present,
        /// recipientReceipt2 and custodianDeclinedReceipt1 null, and the other receipt roles
        /// missing. The check at 207 still expects eight receipts in the order of the array at 246.
        /// </summary>
        internal static string DetailFixture
        {
            get
            {
                return "{\"id\":\"" + Doc + "\",\"number\":\"AED-DEMO-1\",\"documentTypeId\":6,\"documentTypeName\":\"Демонстраційний АЕД\",\"documentStatusId\":97,\"createdAt\":\"" + StampDate + "\",\"senderEoId\":\"" + Eo + "\",\"recipientEoId\":\"" + Other + "\",\"exciseStampsCount\":3,\"receipt1\":{\"id\":\""
                    + Doc + "\",\"createdAt\":\"" + StampDate + "\",\"isApproved\":false},\"recipientReceipt2\":null,\"senderRejectedReceipt1\":{\"id\":\"" + Other + "\",\"createdAt\":\"" + StampDate + "\",\"isApproved\":true},\"custodianDeclinedReceipt1\":null,\"custodianSignedDeclinedAt\":null,\"senderSignedAt\":\"" + StampDate + "\",\"declinedReason\":\"Демонстраційна причина\"}";
            }
        }

        /// <summary>
        /// One history entry with aedStatus null: status 97 travels by id only, and parsing is
        /// expected to accept the missing name.
        /// </summary>
        internal static string HistoryFixture
        {
            get
            {
                return "{\"items\":[{\"aedStatusId\":97,\"aedStatus\":null,\"userName\":\"Демонстраційний користувач\",\"changeDate\":\"" + StampDate + "\"}]}";
            }
        }

        /// <summary>
        /// A list row in the list response shape (aedNumber, aedTypeID), not the details shape.
        /// Only the id varies, so callers can make rows distinct or duplicate.
        /// </summary>
        private static string Item(string id)
        {
            return "{\"id\":\"" + id + "\",\"aedNumber\":\"AED-DEMO-1\",\"aedTypeID\":6,\"aedStatusId\":97,\"createdAt\":\"" + StampDate + "\"}";
        }

        /// <summary>
        /// cursor and count are raw JSON fragments, not values: callers pass "null", a number or an
        /// already quoted string such as "\"NEXT\"". This lets the same helper emit wrongly typed
        /// fields like "\"1\"".
        /// </summary>
        private static string Page(string items, bool next, string cursor = "null", string count = "null")
        {
            return "{\"items\":[" + items + "],\"hasNextPage\":" + (next ? "true" : "false") + ",\"nextCursor\":" + cursor + ",\"totalCount\":" + count + "}";
        }

        /// <summary>
        /// Every reply is 200 with a JSON body. Scenarios that need another status build the client
        /// with Handler directly, as at 406 and 426.
        /// </summary>
        private static EExciseSandboxClient Client(Func<HttpRequestMessage, string> reply)
        {
            return new EExciseSandboxClient("fictional-aed-token-not-a-real-token", new Handler(delegate(HttpRequestMessage request)
            {
                // reply is called once per request, so delegates that count calls can serve
                // different pages on successive requests.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply(request), Encoding.UTF8, "application/json") };
            }), 30);
        }

        /// <summary>
        /// The document is parsed by the same EExciseAedJson helpers the client uses. The history
        /// time is built by hand as 08:12:13Z, equal to StampDate, so both parts carry known zones
        /// and 376 expects no warning.
        /// </summary>
        internal static EExciseDocumentInspection DemoInspection()
        {
            EExciseDocumentInspection inspection = new EExciseDocumentInspection();
            inspection.Document = EExciseAedJson.Details(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(DetailFixture)));
            inspection.History = new[] {
                new EExciseDocumentStatusChange { StatusId = 97, UserName = "Демонстраційний користувач", ChangedAtTime = EExciseDocumentTime.FromUtc(new DateTime(2026,10,7,8,12,13,DateTimeKind.Utc)) }
            };
            return inspection;
        }

        /// <summary>
        /// Same shape as DemoInspection, but every StampDate becomes UnqualifiedDate. The history
        /// time also goes through EExciseAedJson.Date, so it keeps an unspecified zone.
        /// </summary>
        internal static EExciseDocumentInspection DemoUnqualifiedInspection()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Replace runs before parsing, so the history item already holds the zone-less text.
            // Single throws unless the fixture has exactly one item.
            Dictionary<string, object> historyItem = EExciseAedJson.Array(EExciseAedJson.Object(serializer.DeserializeObject(HistoryFixture.Replace(StampDate, UnqualifiedDate))), "items").Single();
            EExciseDocumentInspection inspection = new EExciseDocumentInspection();
            inspection.Document = EExciseAedJson.Details(EExciseAedJson.Object(serializer.DeserializeObject(DetailFixture.Replace(StampDate, UnqualifiedDate))));
            inspection.History = new[] { new EExciseDocumentStatusChange { StatusId = 97, UserName = "Демонстраційний користувач", ChangedAtTime = EExciseAedJson.Date(historyItem, "changeDate", false) } };
            return inspection;
        }

        public static void Run()
        {
            // The content and validation suites run first; a throw there ends this run before any
            // read scenario.
            EExciseAedContentSelfTest.Run();
            EExciseAedValidationSelfTest.Run();
            // One counter captured by many reply delegates. It is reset before each scenario that
            // asserts a request count, because every delegate increments the same local.
            int calls = 0;
            // Number contains characters that need URL escaping. Both bounds are at +03:00, so the
            // lower bound must go out shifted to UTC: midnight +03:00 becomes 21:00:00 +00:00 on
            // the previous day.
            EExciseDocumentFilter filter = new EExciseDocumentFilter
            {
                Number = "АЕД /+?#",
                TypeId = 6,
                StatusId = 97,
                CreatedFrom = new DateTimeOffset(2026, 10, 1, 0, 0, 0, TimeSpan.FromHours(3)),
                CreatedTo = new DateTimeOffset(2026, 10, 7, 23, 59, 59, TimeSpan.FromHours(3))
            };
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                ++calls;
                // Keyset paging: a GET to the list path with pageSize=100 and neither a sortBy nor
                // a page-offset parameter.
                Demand(request.RequestUri.AbsolutePath == ListPath
                    && request.RequestUri.Query.Contains("pageSize=100")
                    && !request.RequestUri.Query.Contains("sortBy=")
                    && !request.RequestUri.Query.Contains("&page="), "document list uses keyset GET, not offset or POST");
                // Unescaping is needed because the colons and plus sign of the offset arrive
                // percent-escaped. The expected text pins seven fractional digits and a +00:00
                // suffix.
                Demand(request.RequestUri.Query.Contains("aedType=6") && request.RequestUri.Query.Contains("aedStatus=97")
                    && Uri.UnescapeDataString(request.RequestUri.Query).Contains("createdAtFrom=2026-09-30T21:00:00.0000000+00:00"),
                    "filter codes and UTC boundary serialized");
                // Mutates the caller's filter during the read. The second request must still lack
                // "CHANGED", which proves the client built its query from a snapshot taken before
                // the first request.
                filter.Number = "CHANGED";
                Demand(!request.RequestUri.Query.Contains("CHANGED"), "filter immutable during read");
                // The first page claims a next page with an opaque cursor and totalCount 2, which
                // the second page must match.
                if (calls == 1)
                    return Page(Item(Doc), true, "\" opaque/+?# \"", "2");
                // The cursor must come back byte for byte, percent-escaped: space %20, slash %2F,
                // plus %2B, question mark %3F, hash %23.
                Demand(request.RequestUri.Query.Contains("cursor=%20opaque%2F%2B%3F%23%20"), "opaque cursor preserved and escaped");
                return Page(Item(Other), false, "null", "2");
            }))
            {
                IReadOnlyList<EExciseDocumentSummary> rows = client.GetDocumentsAsync(Eo, filter, CancellationToken.None).GetAwaiter().GetResult();
                // StatusName stays null because list rows carry only the id, yet StatusDisplay
                // must still show 97. Hour 8 comes from the +03:00 stamp.
                Demand(rows.Count == 2 && rows[0].StatusId == 97 && rows[0].StatusName == null && rows[0].CreatedAtUtc.Value.Hour == 8
                    && rows[0].StatusDisplay.Contains("97"), "two pages and unknown status preserved");
            }
            // Exactly two requests: the second page's hasNextPage false ends the walk.
            Demand(calls == 2, "all document pages read");
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                // items null with hasNextPage false and totalCount 0 is accepted as an empty
                // result. The table at 146 shows missing paging fields or object-typed items are
                // not.
                return "{\"items\":null,\"hasNextPage\":false,\"nextCursor\":null,\"totalCount\":0}";
            }))
            {
                // A null filter is allowed and sends no filter parameters for the handler to
                // object to.
                Demand(client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult().Count == 0, "authoritative empty list");
            }
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                ++calls;
                // hasNextPage false wins over a non-null cursor: one request only, and the cursor
                // is never sent.
                return Page(Item(Doc), false, "\"UNUSED\"", "null");
            }))
            {
                Demand(client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult().Count == 1
                    && calls == 1, "terminal cursor is not followed when hasNextPage is false");
            }

            (string Body, string Code)[] invalidDocuments = new[] {
                ("{\"items\":[]}", "XTRACE_AED_RESPONSE_INVALID"),
                ("{\"items\":{},\"hasNextPage\":false}", "XTRACE_AED_RESPONSE_INVALID"),
                (Page(string.Empty, true, "\"NEXT\"", "null"), "XTRACE_AED_PAGINATION_INVALID"),
                (Page(Item(Doc), true, "null", "null"), "XTRACE_AED_PAGINATION_INVALID"),
                (Page(Item(Doc), false, "null", "2"), "XTRACE_AED_PAGINATION_INCOMPLETE"),
                (Page(Item(Doc), false, "null", "10001"), "XTRACE_AED_LIMIT"),
                (Page(Item(Doc), false, "null", "\"1\""), "XTRACE_AED_RESPONSE_INVALID"),
                (Page(Item(Doc), false, "null", "null").Replace("\"aedStatusId\":97", "\"aedStatusId\":null"), "XTRACE_AED_RESPONSE_INVALID")
            };
            // Missing paging fields, object-typed items, a quoted totalCount or a null status id
            // give RESPONSE_INVALID. An empty page that claims more, or a next page without a
            // cursor, gives PAGINATION_INVALID. totalCount 2 with one row and no next page gives
            // PAGINATION_INCOMPLETE, and totalCount 10001 gives LIMIT.
            for (int i = 0; i < invalidDocuments.Length; ++i)
            {
                (string Body, string Code) invalid = invalidDocuments[i];
                // The tuple is declared inside the loop, so each delegate captures its own row,
                // not the last one.
                using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return invalid.Body; }))
                {
                    Reject(delegate {
                        client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult();
                    }, invalid.Code);
                }
            }
            // The same document id on both pages must be rejected as a duplicate, not merged or
            // silently kept twice.
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                return ++calls == 1 ? Page(Item(Doc), true, "\"NEXT\"", "null") : Page(Item(Doc), false, "null", "null");
            }))
            {
                Reject(delegate { client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_PAGINATION_DUPLICATE");
            }
            // The second page hands back the same cursor "NEXT". Rejecting it as
            // PAGINATION_INVALID stops a walk that would otherwise repeat forever.
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                return ++calls == 1 ? Page(Item(Doc), true, "\"NEXT\"", "null") : Page(Item(Other), true, "\"NEXT\"", "null");
            }))
            {
                Reject(delegate { client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_PAGINATION_INVALID");
            }
            // totalCount changes from 2 to 3 between pages, meaning the result set moved during
            // the walk. The client must reject it as CHANGED.
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                return ++calls == 1 ? Page(Item(Doc), true, "\"NEXT\"", "2") : Page(Item(Other), false, "null", "3");
            }))
            {
                Reject(delegate { client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_PAGINATION_CHANGED");
            }
            // Every page has a new id and cursor and always claims a next page. D8 keeps ids
            // GUID-shaped, so call 7 gives "00000007-8888-…".
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                ++calls;
                return Page(Item(calls.ToString("D8") + "-8888-8888-8888-888888888888"), true, "\"cursor-" + calls + "\"", "null");
            }))
            {
                // The walk must end with LIMIT rather than return the rows gathered so far.
                Reject(delegate { client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_LIMIT");
            }
            // The client stops after exactly 100 requests, each with page size 100.
            Demand(calls == 100, "bounded cursor walk never truncates to success");
            // Type id 0, negative status id, a 129-character number, a number holding a newline,
            // and a From later than To must all be refused.
            EExciseDocumentFilter[] invalidFilters = new[] {
                new EExciseDocumentFilter { TypeId = 0 },
                new EExciseDocumentFilter { StatusId = -1 },
                new EExciseDocumentFilter { Number = new string('a', 129) },
                new EExciseDocumentFilter { Number = "x\ny" },
                new EExciseDocumentFilter { CreatedFrom = DateTimeOffset.UtcNow, CreatedTo = DateTimeOffset.UtcNow.AddDays(-1) }
            };
            foreach (EExciseDocumentFilter bad in invalidFilters)
            {
                // The handler throws if any request is made, so only a check done before transport
                // yields the exact FILTER_INVALID code that Reject needs.
                using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { throw new Exception("Invalid filter reached transport."); }))
                {
                    Reject(delegate { client.GetDocumentsAsync(Eo, bad, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_FILTER_INVALID");
                }
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return DetailFixture; }))
            {
                EExciseDocumentDetails details = client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
                // Receipts follow the order at 246: index 0 is receipt1 (false), index 1 is the
                // missing receipt2 (null), index 6 is senderRejectedReceipt1 (true). CustodianId
                // stays null when no custodian field is given.
                Demand(details.StampsCount == 3 && details.Receipts.Count == 8
                    && details.Receipts[0].IsApproved == false && details.Receipts[1].IsApproved == null
                    && details.Receipts[6].IsApproved == true && details.CustodianId == null && details.SenderSignedAtUtc.Value.Hour == 8,
                    "receipt false/absent/true and optional ownership distinct");
            }
            // Swapping Doc for Other changes the top-level id (and receipt1's) while the request
            // still asks for Doc.
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return DetailFixture.Replace(Doc, Other); }))
            {
                Reject(delegate { client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_ID_MISMATCH");
            }
            // A zero stamp counter is kept as zero. The content section is not used to derive a
            // count.
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return DetailFixture.Replace("\"exciseStampsCount\":3", "\"exciseStampsCount\":0"); }))
            {
                Demand(client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult().StampsCount == 0, "zero API counter is preserved without inferring UGI contents");
            }
            // Drops DetailFixture's closing brace, adds a comma, and appends the verbatim object
            // without its leading "{" (Substring(1)), giving one JSON object with exciseStamps,
            // ugis and barcodes. It includes a null serialNumber, a group with null products, a
            // group with an empty list, and a null barcode with amount 0.
            string contentDetailFixture = DetailFixture.Substring(0, DetailFixture.Length - 1) + ","
                + @"{
          ""exciseStamps"": [
            {""formTypeId"":91,""amount"":2,""serialNumber"":{""FIRST"":""DEMO-UID-1"",""SECOND"":""DEMO-UID-2""},
             ""productDescription"":{""productName"":""Демо напій"",""barcode"":""2000000000015"",""uktzedCode"":""2203000100"",""batchSerial"":""B-DEMO"",""objectOrCountryCode"":""II-DEMO"",""taxRegime"":""DEMO"",""alcoholDetails"":{""volume"":0.5,""abv"":5}}},
            {""formTypeId"":92,""amount"":1,""serialNumber"":null,
             ""productDescription"":{""productName"":""Демо тютюн"",""tobaccoDetails"":{""itemBoxQuantity"":10,""productWeight"":0.02,""maxRetailPrice"":100}}}
          ],
          ""ugis"": [
            {""ugiCode"":""DEMO-GROUP-1"",""ugiId"":""77777777-7777-7777-7777-777777777777"",""productDescriptions"":[
              {""productName"":""Демо напій"",""barcode"":""2000000000015"",""uktzedCode"":""2203000100"",""amount"":2,""formTypeId"":91,""alcoholDetails"":{""volume"":0.5,""abv"":5}},
              {""productName"":""Демо рідина"",""amount"":3,""formTypeId"":93,""liquidDetails"":{""cartridgeVolume"":2,""nicotineContent"":0,""nicotineContentUnitId"":99,""maxRetailPrice"":50}}
            ]},
            {""ugiCode"":""DEMO-GROUP-UNKNOWN"",""ugiId"":null,""productDescriptions"":null},
            {""ugiCode"":""DEMO-GROUP-EMPTY"",""ugiId"":null,""productDescriptions"":[]}
          ],
          ""barcodes"": [{""barcode"":""2000000000015"",""amount"":2},{""barcode"":null,""amount"":0}]
        }".Substring(1);
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return contentDetailFixture; }))
            {
                EExciseDocumentDetails details = client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
                // All three groups must survive, including the null and empty ones, along with
                // both direct stamps and both barcodes.
                Demand(details.Content.Groups.Count == 3 && details.Content.Groups[0].Products.Count == 2
                    && details.Content.DirectStamps.Count == 2 && details.Content.Barcodes.Count == 2,
                    "actual document GET parser includes content, not only standalone JSON helpers");
            }
            // Round-trips the fixture through JavaScriptSerializer to set all eight receipt roles.
            // Even indexes get the offset stamp and true, odd ones get UnqualifiedDate and false,
            // giving four of each.
            Dictionary<string, object> receiptObject = EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(DetailFixture));
            string[] receiptFields = new[] { "receipt1", "receipt2", "recipientReceipt1", "recipientReceipt2", "custodianReceipt1", "custodianReceipt2", "senderRejectedReceipt1", "custodianDeclinedReceipt1" };
            for (int i = 0; i < receiptFields.Length; ++i)
            {
                receiptObject[receiptFields[i]] = new Dictionary<string, object> { { "id", Doc }, { "createdAt", i % 2 == 0 ? StampDate : UnqualifiedDate }, { "isApproved", i % 2 == 0 } };
            }
            string receiptFixture = new JavaScriptSerializer().Serialize(receiptObject);
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return receiptFixture; }))
            {
                EExciseDocumentDetails details = client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
                // HasUnspecifiedTimeZone must be true because the odd receipts carry zone-less
                // times, even though the document's own times are qualified.
                Demand(details.Receipts.Count == 8
                    && details.Receipts.Count(delegate(EExciseDocumentReceipt x) { return x.IsApproved == true; }) == 4
                    && details.Receipts.Count(delegate(EExciseDocumentReceipt x) { return x.IsApproved == false; }) == 4
                    && details.HasUnspecifiedTimeZone,
                    "all eight receipt roles preserve false/true and mixed timezone certainty");
            }
            calls = 0;
            // The service takes a factory delegate, and each call returns a fresh client over the
            // counting reply. The null third argument is passed as given.
            EExciseService badContentService = new EExciseService(new EExciseRepository(), delegate
            {
                return Client(delegate(HttpRequestMessage request)
                {
                    ++calls;
                    // Replacing "amount":2 with -1 hits the stamp, the group product and the
                    // barcode at once, so the content must fail validation.
                    return contentDetailFixture.Replace("\"amount\":2", "\"amount\":-1");
                });
            }, null);
            Reject(delegate
            {
                badContentService.InspectDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
            }, "XTRACE_AED_RESPONSE_INVALID");
            // One request means the details read failed before history was fetched, so no partial
            // inspection can be returned.
            Demand(calls == 1, "invalid content prevents history read and any successful partial inspection");

            // Each variant breaks one thing: a quoted boolean, a fractional status id, a null
            // sender id, a negative stamp count, a day that does not exist in the calendar, and an
            // empty object.
            string[] invalidDetails = new[] {
                DetailFixture.Replace("\"isApproved\":false", "\"isApproved\":\"false\""),
                DetailFixture.Replace("\"documentStatusId\":97", "\"documentStatusId\":2.5"),
                DetailFixture.Replace("\"senderEoId\":\"" + Eo + "\"", "\"senderEoId\":null"),
                DetailFixture.Replace("\"exciseStampsCount\":3", "\"exciseStampsCount\":-1"),
                DetailFixture.Replace(StampDate, "2026-02-30T11:12:13"),
                "{}",
            };
            for (int i = 0; i < invalidDetails.Length; ++i)
            {
                // A copy local to the loop body, so each delegate captures its own body.
                string invalid = invalidDetails[i];
                using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return invalid; }))
                {
                    Reject(delegate { client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_RESPONSE_INVALID");
                }
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return HistoryFixture; }))
            {
                Demand(client.GetDocumentHistoryAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult().Single().StatusId == 97, "typed status history");
            }
            // A quoted status id is rejected even though its text is numeric.
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return HistoryFixture.Replace("\"aedStatusId\":97", "\"aedStatusId\":\"97\""); }))
            {
                Reject(delegate { client.GetDocumentHistoryAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult(); }, "XTRACE_AED_RESPONSE_INVALID");
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return Page(Item(Doc).Replace(StampDate, UnqualifiedDate), false, "null", "null"); }))
            {
                EExciseDocumentSummary row = client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult().Single();
                // For a zone-less list time, the UTC and local values stay null, the source text
                // is kept verbatim, and WallTime keeps Kind Unspecified with all six fraction
                // digits. The display shows the wall clock plus the localized no-zone marker.
                Demand(row.CreatedAtUtc == null && row.CreatedAtLocal == null && row.HasUnspecifiedTimeZone
                    && row.CreatedAtTime.SourceText == UnqualifiedDate && row.CreatedAtTime.WallTime.Kind == DateTimeKind.Unspecified
                    && row.CreatedAtTime.WallTime.Ticks % TimeSpan.TicksPerSecond == 1234560
                    && row.CreatedAtDisplay.Contains("11:09:30") && row.CreatedAtDisplay.Contains(LocalizationService.T("пояс не надано")),
                    "unqualified register time preserves source and precision without inventing UTC or workstation time");
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return DetailFixture.Replace(StampDate, UnqualifiedDate); }))
            {
                EExciseDocumentDetails details = client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
                // receipt1 has a zone-less time, so it is displayed with the no-zone marker.
                // receipt2 is missing, so CreatedAtTime is null and the display is the separate
                // localized missing-value text; the two cases must not merge.
                Demand(details.CreatedAtUtc == null && details.SenderSignedAtUtc == null && details.Receipts[0].CreatedAtUtc == null
                    && details.Receipts[0].CreatedAtLocal == null && details.Receipts[0].CreatedAtDisplay.Contains(LocalizationService.T("пояс не надано"))
                    && details.Receipts[1].CreatedAtTime == null && details.Receipts[1].CreatedAtDisplay == LocalizationService.T("Не надано")
                    && details.HasUnspecifiedTimeZone,
                    "details, signature metadata and receipt time distinguish unqualified time from absent metadata");
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request) { return HistoryFixture.Replace(StampDate, UnqualifiedDate); }))
            {
                EExciseDocumentStatusChange item = client.GetDocumentHistoryAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult().Single();
                // History keeps a zone-less change time as unconverted, just like list rows and
                // details.
                Demand(item.ChangedAtUtc == null && item.ChangedAtLocal == null && item.ChangedAtDisplay.Contains(LocalizationService.T("пояс не надано")),
                    "history never converts an unspecified timezone");
            }
            // Zone-less text with 0, 1, 6 or 7 fractional digits is accepted and keeps its exact
            // source text.
            foreach (string unqualified in new[] { "2026-10-08T11:09:30", "2026-10-08T11:09:30.1", UnqualifiedDate, "2026-10-08T11:09:30.1234567" })
            {
                EExciseDocumentTime value = EExciseAedJson.Date(new Dictionary<string, object> { { "date", unqualified } }, "date", false);
                Demand(value.SourceText == unqualified && !value.HasKnownTimeZone && value.UtcValue == null, "valid exact timestamp preserves timezone certainty");
            }
            // Z with and without a fraction, +00:00 and a half-hour negative offset all count as
            // qualified, and each yields a UTC value.
            foreach (string qualified in new[] { "2026-10-08T11:09:30Z", "2026-10-08T11:09:30.123456Z", "2026-10-08T11:09:30+00:00", "2026-10-08T11:09:30-04:30" })
            {
                EExciseDocumentTime value = EExciseAedJson.Date(new Dictionary<string, object> { { "date", qualified } }, "date", false);
                Demand(value.SourceText == qualified && value.HasKnownTimeZone && value.UtcValue.HasValue, "valid exact timestamp preserves timezone certainty");
                Demand(value.UtcValue.Value.Kind == DateTimeKind.Utc, "qualified timestamp is an actual UTC instant");
            }
            // With Z the hour stays 11; the workstation's offset never enters.
            Demand(EExciseAedJson.Date(new Dictionary<string, object> { { "date", "2026-10-08T11:09:30Z" } }, "date", false).UtcValue.Value.Hour == 11,
                "literal Z never assumes the workstation offset");
            // 11:09:30.123456 at +03:00 becomes 08:09:30.123456 UTC, keeping the 1,234,560-tick
            // remainder.
            EExciseDocumentTime zuluMicroseconds = EExciseAedJson.Date(new Dictionary<string, object> { { "date", "2026-10-08T11:09:30.123456+03:00" } }, "date", false);
            // 11:09:30 at -04:30 becomes 15:39:30 UTC, because the offset is added back (11:09 +
            // 4:30).
            EExciseDocumentTime negativeOffset = EExciseAedJson.Date(new Dictionary<string, object> { { "date", "2026-10-08T11:09:30-04:30" } }, "date", false);
            Demand(zuluMicroseconds.UtcValue.Value.Hour == 8 && zuluMicroseconds.UtcValue.Value.Ticks % TimeSpan.TicksPerSecond == 1234560
                && negativeOffset.UtcValue.Value.Hour == 15 && negativeOffset.UtcValue.Value.Minute == 39,
                "explicit offsets convert to UTC with preserved precision");
            calls = 0;
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                // The first page is qualified and the second is zone-less. Rows must keep server
                // order and carry their own zone status.
                return ++calls == 1 ? Page(Item(Doc), true, "\"NEXT\"", "2") : Page(Item(Other).Replace(StampDate, UnqualifiedDate), false, "null", "2");
            }))
            {
                IReadOnlyList<EExciseDocumentSummary> rows = client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult();
                Demand(rows.Count == 2 && rows[0].CreatedAtUtc.HasValue && !rows[0].HasUnspecifiedTimeZone
                    && rows[1].CreatedAtUtc == null && rows[1].HasUnspecifiedTimeZone,
                    "mixed pages preserve timezone certainty per row and server order");
            }
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                // Inserts a zone-less updatedAt before a qualified createdAt. The row's warning
                // must reflect updatedAt as well, not only the creation time.
                return Page(Item(Doc).Replace("\"createdAt\":", "\"updatedAt\":\"" + UnqualifiedDate + "\",\"createdAt\":"), false, "null", "null");
            }))
            {
                Demand(client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult().Single().HasUnspecifiedTimeZone,
                    "unknown update time warns even when creation has a zone");
            }
            EExciseDocumentInspection demoInspection = DemoInspection();
            // Only one receipt becomes zone-less while the document's creation time keeps its UTC
            // value.
            demoInspection.Document.Receipts[0].CreatedAtTime = EExciseAedJson.Date(new Dictionary<string, object> { { "date", UnqualifiedDate } }, "date", false);
            Demand(demoInspection.HasUnspecifiedTimeZone && demoInspection.Document.CreatedAtUtc.HasValue,
                "receipt-only unqualified time propagates the warning");
            EExciseDocumentInspection historyWarning = DemoInspection();
            // Reuses the zone-less time from 362 in history only. The document flag stays false
            // while the inspection flag turns true.
            historyWarning.History[0].ChangedAtTime = demoInspection.Document.Receipts[0].CreatedAtTime;
            Demand(historyWarning.HasUnspecifiedTimeZone && !historyWarning.Document.HasUnspecifiedTimeZone,
                "history-only unqualified time propagates the warning");
            // Rejected inputs: a day that does not exist, hour 25, offset +25:00, "-00:00", eight
            // fractional digits, a trailing newline, a leading space, day-first text, a bare date,
            // lowercase z, a number, a boolean and null.
            object[] invalidTimes = new object[] { "2026-02-30T11:09:30", "2026-10-08T25:09:30", "2026-10-08T11:09:30+25:00", "2026-10-08T11:09:30-00:00", "2026-10-08T11:09:30.12345678", "2026-10-08T11:09:30\n", " 2026-10-08T11:09:30", "08.10.2026 11:09:30", "2026-10-08", "2026-10-08T11:09:30z", 5, false, null };
            for (int i = 0; i < invalidTimes.Length; ++i)
            {
                object bad = invalidTimes[i];
                Reject(delegate { EExciseAedJson.Date(new Dictionary<string, object> { { "date", bad } }, "date", false); }, "XTRACE_AED_RESPONSE_INVALID");
            }
            // An optional field that is missing yields null, not a time value with an unspecified
            // zone.
            Demand(EExciseAedJson.Date(new Dictionary<string, object>(), "date", true) == null, "optional missing time is absent, not an unspecified timestamp");
            Demand(DemoUnqualifiedInspection().HasUnspecifiedTimeZone && !DemoInspection().HasUnspecifiedTimeZone,
                "inspection warning covers nested times and does not warn for qualified fixtures");
            calls = 0;
            EExciseService service = new EExciseService(new EExciseRepository(), delegate
            {
                return Client(delegate(HttpRequestMessage request)
                {
                    ++calls;
                    // Routes by exact path. Any other route throws, so the count of two also rules
                    // out extra calls such as receipt-file downloads.
                    if (request.RequestUri.AbsolutePath == DetailsPath) return DetailFixture;
                    if (request.RequestUri.AbsolutePath == HistoryPath) return HistoryFixture;
                    throw new Exception("Document inspection reached an unreviewed route.");
                });
            }, null);
            Demand(service.InspectDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult().History.Count == 1
                && calls == 2, "service assembles only complete details plus history, no receipt-file generation");
            calls = 0;
            EExciseService failedHistory = new EExciseService(new EExciseRepository(), delegate
            {
                return Client(delegate(HttpRequestMessage request)
                {
                    ++calls;
                    // Details succeed but the history item is an empty object. The whole
                    // inspection must fail after both requests have been made.
                    return request.RequestUri.AbsolutePath == DetailsPath ? DetailFixture : "{\"items\":[{}]}";
                });
            }, null);
            Reject(delegate
            {
                failedHistory.InspectDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult();
            }, "XTRACE_AED_RESPONSE_INVALID");
            Demand(calls == 2, "late history failure cannot return a successful partial inspection");
            calls = 0;
            // Built directly because the second reply must carry a non-200 status. The first page
            // is fine, the second is 403 with a body that must never leak.
            using (EExciseSandboxClient client = new EExciseSandboxClient("fictional-aed-token-not-a-real-token", new Handler(delegate(HttpRequestMessage request)
            {
                return ++calls == 1
                    ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Page(Item(Doc), true, "\"NEXT\"", "null")) }
                    : new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("FICTIONAL-PRIVATE-BODY") };
            }), 30))
            {
                try
                {
                    client.GetDocumentsAsync(Eo, null, CancellationToken.None).GetAwaiter().GetResult();
                    // A plain Exception escapes the InvalidOperationException catch, so accepting
                    // a partial list fails the run.
                    throw new Exception("Partial list was accepted.");
                }
                catch (InvalidOperationException error) { Demand(!error.Message.Contains("FICTIONAL-PRIVATE"), "late HTTP body not exposed"); }
                Demand(calls == 2, "second-page HTTP failure rejects the whole list without retry or fallback");
            }
            // Includes 302 Found, so a redirect counts as a failure. Each status must give exactly
            // one request with no second attempt.
            HttpStatusCode[] failures = new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden, HttpStatusCode.NotFound, HttpStatusCode.Found, HttpStatusCode.ServiceUnavailable };
            for (int i = 0; i < failures.Length; ++i)
            {
                HttpStatusCode status = failures[i];
                calls = 0;
                using (EExciseSandboxClient client = new EExciseSandboxClient("fictional-aed-token-not-a-real-token", new Handler(delegate(HttpRequestMessage request)
                {
                    ++calls;
                    return new HttpResponseMessage(status) { Content = new StringContent("FICTIONAL-PRIVATE-BODY") };
                }), 30))
                {
                    // The failure must be an InvalidOperationException whose message leaves out
                    // the response body. A successful result reaches the plain Exception, which
                    // escapes the catch.
                    try { client.GetDocumentAsync(Eo, Doc, CancellationToken.None).GetAwaiter().GetResult(); throw new Exception("Expected failure."); }
                    catch (InvalidOperationException error) { Demand(!error.Message.Contains("FICTIONAL-PRIVATE"), "HTTP body not exposed"); }
                    Demand(calls == 1, "no deprecated fallback after document HTTP errors");
                }
            }
            using (CancellationTokenSource cancellation = new CancellationTokenSource())
            using (EExciseSandboxClient client = Client(delegate(HttpRequestMessage request)
            {
                // Cancels from inside the first reply. Handler checks the token before calling the
                // reply, so the first page completes and only the follow-up request can observe
                // cancellation.
                cancellation.Cancel();
                return Page(Item(Doc), true, "\"NEXT\"", "null");
            }))
            {
                try
                {
                    client.GetDocumentsAsync(Eo, null, cancellation.Token).GetAwaiter().GetResult();
                    // Reached only if the second page was read despite cancellation. This
                    // Exception is not an OperationCanceledException, so it fails the run.
                    throw new Exception("Expected cancellation.");
                }
                catch (OperationCanceledException) { }
            }
            Demand(true, "AED reads keep write lock");
        }
        /// <summary>
        /// Prefixes the message so self-test failures are set apart from the client's own error
        /// codes.
        /// </summary>
        private static void Demand(bool condition, string message) { if (!condition) throw new InvalidOperationException("AED self-test: " + message); }
        /// <summary>
        /// Passes only if the action throws an InvalidOperationException whose Message equals the
        /// code exactly. Other exception types propagate, and a normal return throws.
        /// </summary>
        private static void Reject(Action action, string code)
        {
            try { action(); }
            catch (InvalidOperationException error) { Demand(error.Message == code, "expected " + code + ", got " + error.Message); return; }
            throw new Exception("Expected AED rejection: " + code);
        }
        /// <summary>
        /// A fake transport that enforces request rules and completes synchronously with the
        /// delegate's response.
        /// </summary>
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _reply;
            public Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) { _reply = reply; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Every request must be a GET carrying a Bearer Authorization header; anything
                // else fails inside SendAsync.
                Demand(request.Method == HttpMethod.Get && request.Headers.Authorization?.Scheme == "Bearer", "authenticated GET only");
                // Each URI is also passed to EExciseContract.DemandSandboxUri before any reply is
                // made.
                EExciseContract.DemandSandboxUri(request.RequestUri);
                // Checked before the reply is built, so a request sent after cancellation never
                // reaches the reply delegate.
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(_reply(request));
            }
        }
    }
}
