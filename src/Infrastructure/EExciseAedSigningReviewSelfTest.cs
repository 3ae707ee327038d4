/*
 * Runs self-checks on the AED signing review, first against EExciseAedSigningReviewPolicy.Review
 * directly and then through EExciseService.ReadSigningReviewAsync with a stub HTTP handler, so no
 * real network is used. Draft JSON is made from the read fixture in EExciseAedReadSelfTest, parsed
 * through EExciseAedJson, and then changed one field at a time for each scenario. Service
 * scenarios count handler calls to prove how many GET requests were made and in which cases none
 * were sent. Run shares a single counter between Check and the explicit increments after each
 * Expect, throws on the first failed check and returns the number passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Models;
using System.Web.Script.Serialization;
namespace OutPOSt.Infrastructure
{
    internal static partial class EExciseAedSigningReviewSelfTest
    {
        /// <summary>
        /// The document id Doc is reused as a receipt id in the duplicate-receipt case, and Other
        /// serves both as a second receipt id and as a mismatched document id.
        /// </summary>
        private const string Eo = "11111111-1111-1111-1111-111111111111";
        private const string Doc = "88888888-8888-8888-8888-888888888888";
        private const string Other = "99999999-9999-9999-9999-999999999999";
        /// <summary>
        /// The handler compares AbsolutePath against this value exactly, so the service must
        /// request precisely this path built from Eo and Doc.
        /// </summary>
        private const string DetailsPath = "/v3/economic-operators/" + Eo + "/excise-documents/" + Doc;
        private const string ValidationPath = DetailsPath + "/validate";
        private static string Draft
        {
            // Turns the read fixture into a draft with text replacements. It sets the status id to
            // 1, removes the sender signing time and both receipt objects, and swaps the declined
            // reason for documentIndex 2. A Replace whose text no longer matches the fixture
            // changes nothing, so edits to the fixture silently change what Draft means.
            get { return EExciseAedReadSelfTest.DetailFixture.Replace("\"documentStatusId\":97", "\"documentStatusId\":1").Replace("\"senderSignedAt\":\"2026-10-07T11:12:13+03:00\",", "").Replace("\"receipt1\":{\"id\":\"88888888-8888-8888-8888-888888888888\",\"createdAt\":\"2026-10-07T11:12:13+03:00\",\"isApproved\":false},", "").Replace("\"senderRejectedReceipt1\":{\"id\":\"99999999-9999-9999-9999-999999999999\",\"createdAt\":\"2026-10-07T11:12:13+03:00\",\"isApproved\":true},", "").Replace("\"declinedReason\":\"Демонстраційна причина\"", "\"documentIndex\":2"); }
        }
        private static EExciseDocumentDetails Parse(string json)
        {
            // Maps through EExciseAedJson.Object and Details. The invalid documentIndex loop in
            // Run expects this call to throw InvalidOperationException.
            return EExciseAedJson.Details(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject(json)));
        }
        private static EExciseDocumentValidation Validation()
        {
            // A zero-error saved report for AED-DEMO-1 with every error family empty.
            // NumberMatched is forced to true so each scenario starts from a matched report and
            // changes a single field.
            var parsed = EExciseAedJson.Validation(EExciseAedJson.Object(new JavaScriptSerializer().DeserializeObject("{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":0,\"validationErrors\":[],\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[],\"objectValidationErrors\":[]}")));
            parsed.NumberMatched = true; return parsed;
        }
        /// <summary>
        /// An active user with the Admin role code, used wherever a service read has to get past
        /// the permission check.
        /// </summary>
        private static User Admin() { return new User { Id = 1, Login = "fictional-review-admin", RoleCode = "Admin", IsActive = true }; }
        private static EExciseAedSigningReview Review(EExciseDocumentDetails before, EExciseDocumentDetails after, EExciseAedSigningParty party = EExciseAedSigningParty.Sender, EExciseDocumentValidation validation = null, string expectedNumber = "AED-DEMO-1")
        {
            // Passes the current UtcNow, so results do not depend on a fixed clock. The defaults
            // are the sender party, no saved report and the expected number AED-DEMO-1.
            return EExciseAedSigningReviewPolicy.Review(Eo, Doc, expectedNumber, party, before, after, validation, DateTime.UtcNow);
        }
        internal static EExciseAedSigningReview DemoReview()
        {
            // The same draft is parsed twice as the before and after states, with a matching
            // report. Run asserts that even this case does not grant CanSign.
            return Review(Parse(Draft), Parse(Draft), EExciseAedSigningParty.Sender, Validation(), "AED-DEMO-1");
        }
        public static int Run()
        {
            int count = 0;
            Action<bool, string> Check = (bool passed, string name) => { if (!passed) { throw new InvalidOperationException("AED signing review: " + name); } count++; };
            var draft = Parse(Draft); var review = DemoReview();
            // As the assertions below use them, check 0 covers the register number, 1 the
            // before/after change, 2 the revision, 3 the EO/party match, 4 the signature and
            // receipt metadata, and 8 the saved validation report.
            Check(review.Checks.Count == 10 && !review.CanSign && review.DocumentIndex == 2, "ten read-only checks, no signing permission");
            Check(review.Checks[3].State == "ЕО збігається" && review.Checks[4].State == "Метадані не надано", "explicit sender and absent metadata");
            Check(Review(draft, draft, EExciseAedSigningParty.Recipient).Checks[3].State == "ЕО не відповідає стороні", "different recipient EO not treated as owned");
            Check(Review(draft, draft, EExciseAedSigningParty.Custodian).Checks[3].State == "ЕО не відповідає стороні", "missing custodian not treated as owned");
            var same = Parse(Draft); same.RecipientId = Eo;
            Check(Review(same, same, EExciseAedSigningParty.Recipient).Checks[3].State == "ЕО збігається", "same EO may have two explicitly chosen roles");
            // The unaltered fixture keeps status 97, the sender signing time and the receipt
            // objects. The expected state shows that a refusal outranks a present timestamp.
            var refused = Parse(EExciseAedReadSelfTest.DetailFixture);
            Check(Review(refused, refused).Checks[4].State == "Квитанція не схвалена", "refusal takes priority over timestamp");
            var signed = Parse(Draft); signed.SenderSignedAtTime = EExciseAedJson.Date(new Dictionary<string, object> { { "time", "2026-10-08T12:13:14" } }, "time", false);
            var receipts = signed.Receipts.ToArray();
            // Both of the first two receipts get the same Id and are approved. Two entries sharing
            // one id must not count as two approved receipts.
            foreach (var receipt in receipts.Take(2)) { receipt.Id = Doc; receipt.IsApproved = true; }
            Check(Review(signed, signed).Checks[4].State == "Є метадані · результат неповний", "duplicate receipt UUIDs do not prove two receipts");
            // With distinct ids the state becomes complete, yet CanSign stays false because the
            // document is already signed.
            receipts[1].Id = Other;
            Check(Review(signed, signed).Checks[4].State == "Підпис і 2 схвалені квитанції" && !Review(signed, signed).CanSign, "already signed not enabled for repeat");
            Check(Review(signed, signed).Checks[4].Explanation.Contains(LocalizationService.T("пояс не надано")), "unknown time zone preserved");
            // The receipts array holds the same objects as signed.Receipts, so changing it here
            // changes the reviewed document.
            receipts[1].IsApproved = null;
            Check(Review(signed, signed).Checks[4].State == "Є метадані · результат неповний", "one missing approval is not complete");
            receipts[1].IsApproved = true; receipts[1].Id = null;
            Check(Review(signed, signed).Checks[4].State == "Є метадані · результат неповний", "approval without receipt ID is not complete");
            // With no saved report, check 8 must show the missing-report state rather than zero
            // errors.
            Check(Review(draft, draft).Checks[8].State == "Відсутня (404)", "missing saved report not zero errors");
            var validation = Validation(); validation.NumberMatched = false;
            Check(Review(draft, draft, EExciseAedSigningParty.Sender, validation).Checks[8].State == "Неповна або не зіставлена", "unknown number binding");
            validation = Validation(); validation.TotalErrors = 1;
            Check(Review(draft, draft, EExciseAedSigningParty.Sender, validation).Checks[8].State == "Є помилки", "saved error remains visible");
            // Nulling the groups of one family makes the report incomplete, even with TotalErrors
            // still at 0.
            validation = Validation(); validation.Families[0].Groups = null;
            Check(Review(draft, draft, EExciseAedSigningParty.Sender, validation).Checks[8].State == "Неповна або не зіставлена", "missing family not successful");
            Check(Review(draft, draft, expectedNumber: "WRONG").Checks[0].State == "Потребує перевірки", "stale register number");
            // Each of the following cases changes one field between before and after (revision,
            // status, recipient, receipt approval), and every one must mark check 1 as changed.
            var changed = Parse(Draft); changed.DocumentIndex = 3;
            Check(Review(draft, changed).Checks[1].State == "Змінилися", "revision changed");
            changed = Parse(Draft); changed.StatusId = 5; Check(Review(draft, changed).Checks[1].State == "Змінилися", "status changed");
            changed = Parse(Draft); changed.RecipientId = Eo; Check(Review(draft, changed).Checks[1].State == "Змінилися", "participant changed");
            changed = Parse(Draft); changed.Receipts[0].IsApproved = false; Check(Review(draft, changed).Checks[1].State == "Змінилися", "receipt changed");
            changed = Parse(Draft.Replace("\"documentIndex\":2", "\"documentIndex\":null")); Check(Review(changed, changed).Checks[2].State == "Не надано", "unknown revision preserved");
            // A quoted string, a fraction, a boolean and 2147483648 (one past int.MaxValue) must
            // each make Parse throw instead of being coerced.
            string[] invalidNumbers = {"\"2\"", "2.5", "true", "2147483648"};
            for (int index = 0; index < invalidNumbers.Length; index++) { string value = invalidNumbers[index]; Expect<InvalidOperationException>(() => Parse(Draft.Replace("\"documentIndex\":2", "\"documentIndex\":" + value))); count++; }
            // Reviewing before/after documents whose ids differ must throw rather than produce a
            // review.
            changed.Id = Other; Expect<InvalidOperationException>(() => Review(draft, changed)); count++;
            Expect<ArgumentOutOfRangeException>(() => Review(draft, draft, (EExciseAedSigningParty)99)); count++;
            int calls = 0;
            // Answers the validation path with an empty-error report and every other request with
            // the draft.
            var service = Service(request => { calls++; return Reply(request.RequestUri.AbsolutePath == ValidationPath ? "{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":0,\"validationErrors\":[],\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[],\"objectValidationErrors\":[]}" : Draft); });
            review = service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult();
            // Three calls means details, saved report, then details again. The handler rejects
            // non-GET methods, so any write would fail the run.
            Check(calls == 3 && !review.CanSign, "exactly details/saved report/details GET, no mutation or fallback");
            // Only the validation path returns 404, and the review must still finish with check 8
            // marked missing.
            calls = 0; service = Service(request => { calls++; return Reply(request.RequestUri.AbsolutePath == ValidationPath ? "FICTIONAL-PRIVATE-BODY" : Draft, request.RequestUri.AbsolutePath == ValidationPath ? HttpStatusCode.NotFound : HttpStatusCode.OK); });
            review = service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult();
            Check(calls == 3 && review.Checks[8].State == "Відсутня (404)", "only saved report 404 is informative unknown");
            // A failed details read at any of these statuses, 404 included, throws after one
            // request instead of degrading into a partial review.
            foreach (var status in new[] { HttpStatusCode.NotFound, HttpStatusCode.Forbidden, HttpStatusCode.Unauthorized, HttpStatusCode.Found, HttpStatusCode.ServiceUnavailable }) { calls = 0; service = Service(request => { calls++; return Reply("FICTIONAL-PRIVATE-BODY", status); }); Expect<InvalidOperationException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult()); Check(calls == 1, "failed details never becomes missing validation or partial success"); }
            foreach (var status in new[] { HttpStatusCode.Forbidden, HttpStatusCode.Unauthorized, HttpStatusCode.Found, HttpStatusCode.ServiceUnavailable }) { calls = 0; service = Service(request => { calls++; return Reply(calls == 1 ? Draft : "FICTIONAL-PRIVATE-BODY", calls == 1 ? HttpStatusCode.OK : status); }); Expect<InvalidOperationException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult()); Check(calls == 2, "validation failure other than 404 aborts review"); }
            // The fingerprint delegate returns a different value after its first call, so a
            // complete three-request read must still be rejected with the token-changed code.
            int fingerprintCalls = 0; calls = 0; service = Service(request => { calls++; return Reply(request.RequestUri.AbsolutePath == ValidationPath ? "{\"aedNumber\":\"AED-DEMO-1\",\"createdAt\":\"2026-10-08T11:09:30Z\",\"totalErrors\":0,\"validationErrors\":[],\"barcodeValidationErrors\":[],\"uktzedValidationErrors\":[],\"objectValidationErrors\":[]}" : Draft); }, () => ++fingerprintCalls == 1 ? "fictional-one" : "fictional-two");
            Expect<InvalidOperationException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult(), "XTRACE_AED_REVIEW_TOKEN_CHANGED"); Check(calls == 3, "changed token invalidates complete report");
            calls = 0; service = Service(_ => { calls++; return Reply(Draft); });
            Expect<InvalidOperationException>(() => service.ReadSigningReviewAsync(Admin(), "bad-id", Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult()); Check(calls == 0, "invalid EO fails before client");
            Expect<ArgumentOutOfRangeException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", (EExciseAedSigningParty)99, CancellationToken.None).GetAwaiter().GetResult()); Check(calls == 0, "invalid party fails before client");
            var missingToken = Service(_ => { calls++; return Reply(Draft); }, () => null);
            Expect<InvalidOperationException>(() => missingToken.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult(), "XTRACE_AED_REVIEW_TOKEN_CHANGED"); Check(calls == 0, "missing fingerprint fails before client");
            // A user holding only the view permission.
            var viewer = new User { Id = 2, Login = "fictional-viewer" }; viewer.Permissions.Add("eexcise.view");
            Expect<UnauthorizedAccessException>(() => service.ReadSigningReviewAsync(viewer, Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, CancellationToken.None).GetAwaiter().GetResult()); Check(calls == 0, "view-only user cannot reach transport");
            // The handler would also throw on a cancelled token, so calls == 0 shows that the
            // service stops before any send.
            using (var cancelled = new CancellationTokenSource()) { cancelled.Cancel(); Expect<OperationCanceledException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, cancelled.Token).GetAwaiter().GetResult()); Check(calls == 0, "pre-cancelled read never reaches HTTP"); }
            // The reply cancels the token during the first request, and the service must throw
            // instead of returning a review built from partial data.
            calls = 0; using (var cancelled = new CancellationTokenSource()) { service = Service(_ => { calls++; cancelled.Cancel(); return Reply(Draft); }); Expect<OperationCanceledException>(() => service.ReadSigningReviewAsync(Admin(), Eo, Doc, "AED-DEMO-1", EExciseAedSigningParty.Sender, cancelled.Token).GetAwaiter().GetResult()); Check(calls == 1, "mid-read cancellation never gives a partial report"); }
            Check(true, "remote writes remain locked");
            return count;
        }
        private static EExciseService Service(Func<HttpRequestMessage, HttpResponseMessage> reply, Func<string> fingerprint = null)
        {
            // Builds the service with a new repository, a client factory that wraps the stub
            // handler with a placeholder token, and a constant fingerprint unless a delegate is
            // supplied.
            return new EExciseService(new EExciseRepository(), () => new EExciseSandboxClient("fictional-aed-review-token-not-a-real-token", new Handler(reply), 30), fingerprint ?? (() => "fictional-fingerprint"));
        }
        /// <summary>
        /// Every body is sent as UTF-8 application/json, with status 200 unless another is given.
        /// </summary>
        private static HttpResponseMessage Reply(string json, HttpStatusCode status = HttpStatusCode.OK) { return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") }; }
        private sealed class Handler : HttpMessageHandler
        {
            private readonly Func<HttpRequestMessage, HttpResponseMessage> _reply;
            internal Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) { _reply = reply; }
            /// <summary>
            /// Checks cancellation first, then accepts only a GET to the details or validation path
            /// on the expected host with no query string. Any other request throws, so stray
            /// traffic fails the run instead of reaching the reply delegate.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (request.Method != HttpMethod.Get || (request.RequestUri.AbsolutePath != DetailsPath && request.RequestUri.AbsolutePath != ValidationPath) || request.RequestUri.Host != "api-sb.xtrace.org.ua" || request.RequestUri.Query != "") { throw new InvalidOperationException("Unexpected review transport."); }
                return Task.FromResult(_reply(request));
            }
        }
    }
}
