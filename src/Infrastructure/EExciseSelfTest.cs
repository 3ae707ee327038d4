/*
 * Runs an end-to-end self-check of the eАкциз read integration and throws
 * InvalidOperationException at the first expectation that does not hold. Run sets the order: it
 * checks persisted settings and schema markers, tests the HTTP client against scripted and
 * fixed-route handlers, then drives EExciseService with an in-memory FakeReadClient and inspects
 * the repository and raw SQLite tables after each step. Demand, ExpectFailure, ExpectFailureCode
 * and ExpectCancelled turn expectations into throws, and ScriptedHttpHandler and
 * FixtureHttpHandler stand in for the network in the client tests. Steps share one repository and
 * its database, so later checks depend on the state that earlier steps leave behind.
 */
namespace OutPOSt.Infrastructure;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

/// <summary>
/// Static test harness with no state of its own. All persistent state lives in the repository
/// database and in temporary files that each test creates and removes.
/// </summary>
public static class EExciseSelfTest
{
   /// <summary>
   /// Fixed fixture identifiers shared by FakeReadClient, FixtureHttpHandler and the assertions.
   /// Changing one side without the other makes route matching and equality checks fail.
   /// </summary>
   private const string EoId = "11111111-1111-1111-1111-111111111111";
   private const string ObjectId = "22222222-2222-2222-2222-222222222222";

   /// <summary>
   /// Entry point. It returns normally only if every check passes, and the first failing Demand
   /// aborts the whole run with its name in the message.
   /// </summary>
   public static void Run()
   {
      // The default repository is the same store that the raw SQL helpers query through
      // Database.OpenConnection, so table counts below reflect what this repository wrote.
      EExciseRepository repository = new();
      EExciseSettings settings = repository.GetSettings();
      // Before any request is made, the stored settings must still point at the Sandbox with
      // remote writes disabled.
      Demand(
         settings.Environment == "Sandbox" && !settings.RemoteWritesEnabled,
         "Sandbox/write lock");
      // A fresh or reset store must start without read acceptance. The later PASS check then
      // proves that acceptance came from this run's sync.
      Demand(
         settings.ReadSandboxStatus == "BLOCKED_BY_FRESH_SANDBOX_TOKEN",
         "acceptance defaults blocked");
      // The stored contract fingerprint must equal the same literal that
      // FakeReadClient.ContractSha256 returns and that TestMarkV2Reads derives.
      Demand(
         settings.ContractSha256 == "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed",
         "contract fingerprint");
      // Checks the schema version marker that EnsureSchema is expected to write into app_meta.
      Demand(
         ScalarText(
            "SELECT value FROM app_meta WHERE key='eexcise_schema_version';")
         == "0.2-read-sandbox-acceptance",
         "schema marker");
      // Marks may only be looked up live. A separate excise_marks table would be a second,
      // competing copy of mark data.
      Demand(
         ScalarLong(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='excise_marks';") == 0,
         "starter duplicate mark table must not exist");

      // A production URI must make DemandSandboxUri throw. ExpectFailure accepts any exception
      // type here.
      ExpectFailure(() =>
      {
         EExciseContract.DemandSandboxUri(new Uri("https://api.xtrace.gov.ua/v1/version"));
      }, "production host lock");
      // The positive counterpart: a URI built by the contract helper must pass the same guard
      // without throwing.
      EExciseContract.DemandSandboxUri(EExciseContract.BuildSandboxUri("v1/version"));
      EExciseContract.DemandRemoteWritesLocked();
      // The transport and parsing tests run before any service test, so a DTO or routing failure
      // is reported before sync logic is involved.
      TestPinnedReadTransport();
      TestMarkV2Reads();
      EExciseAedReadSelfTest.Run();
      EExciseAedSigningReviewSelfTest.Run();
      TestPaginatedReads();
      TestBoundedResponseBody();

      // The service gets a factory that builds a new FakeReadClient per use, plus a
      // token-fingerprint provider. Acceptance is recorded against that fingerprint, as the
      // GetDiagnostics check further down relies on.
      EExciseService service = new(
         repository,
         () => new FakeReadClient(),
         () => "abcdef123456");
      // FakeReadClient returns "1.1.0", so this only passes if the service hands back the client's
      // version string as is.
      Demand(
         service.ProbeVersionAsync(CancellationToken.None).GetAwaiter().GetResult() == "1.1.0",
         "version probe");
      // A single foundation sync. The counts below mirror FakeReadClient: one operator, one
      // object, two permissions, four directory items and one counterparty.
      EExciseSyncSnapshot snapshot = service
         .SyncFoundationAsync(EoId, CancellationToken.None).GetAwaiter().GetResult();
      Demand(
         snapshot.EconomicOperators.Count == 1
         && snapshot.Objects.Count == 1
         && snapshot.Permissions.Count == 2,
         "foundation sync");
      Demand(
         snapshot.DirectoryItems.Count == 4 && snapshot.Counterparties.Count == 1,
         "directory/counterparty sync");
      // The sync must have written its results to the local cache, not only returned them in the
      // snapshot.
      Demand(
         repository.GetCachedEconomicOperators().Single().Id == EoId,
         "operator cache");
      Demand(
         repository.GetCachedObjects(EoId).Single().Id == ObjectId,
         "object cache");
      // A complete authenticated sync must flip read acceptance from
      // BLOCKED_BY_FRESH_SANDBOX_TOKEN to EEXCISE_READ_SANDBOX_PASS.
      Demand(
         repository.GetSettings().ReadSandboxStatus == "EEXCISE_READ_SANDBOX_PASS",
         "complete authenticated read acceptance");
      // Asking for diagnostics with a fingerprint other than "abcdef123456" must report BLOCKED.
      // Acceptance holds only for the token that earned it.
      Demand(
         repository.GetDiagnostics(true, "different1234").ReadSandboxStatus
         == "BLOCKED_BY_FRESH_SANDBOX_TOKEN",
         "acceptance bound to token fingerprint");
      // After the reset, the settings must report BLOCKED again. The later sync in
      // TestAtomicFoundationSync has to earn PASS anew.
      repository.ResetReadAcceptance();
      Demand(
         repository.GetSettings().ReadSandboxStatus == "BLOCKED_BY_FRESH_SANDBOX_TOKEN",
         "acceptance reset");
      // Selection must be saved first: the binding below targets the selected object, and
      // TestAtomicFoundationSync later checks that the selection survives a failed sync.
      repository.SaveSelection(EoId, ObjectId);
      // First throws if no local binding option of type "Store" exists, which would abort the run.
      EExciseLocalBindingOption store = repository.GetLocalBindingOptions().First(x => x.BindingType == "Store");
      repository.SaveBinding(store, ObjectId, 1);
      Demand(
         repository.GetBindings().Any(x => x.BindingType == "Store" && x.XTraceId == ObjectId),
         "explicit object binding");

      // Throws unless remote writes are still locked after selection and binding were saved
      // locally.
      repository.AssertRemoteWritesLocked();
      // Nothing in the read flow may queue an outbound write. The same count is checked again
      // after the paginated and atomic sync tests.
      Demand(ScalarLong("SELECT COUNT(*) FROM eexcise_outbox;") == 0, "empty write outbox");
      Demand(
         ScalarLong(
            "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family LIKE '%Mark%';") == 0,
         "no duplicate mark cache");
      // FakeReadClient echoes the identifier it receives, so this also checks that the service
      // passes "TEST-MARK" through unchanged.
      EExciseMarkLookup mark = service
         .LookupMarkAsync(EoId, "TEST-MARK", CancellationToken.None).GetAwaiter().GetResult();
      Demand(
         mark.UniqueIdentifier == "TEST-MARK" && mark.CurrentObjectId == ObjectId,
         "read-only mark lookup");
      // The code contains "/" and "+" to check that such characters reach the client intact.
      EExciseUgiLookup ugi = service
         .LookupUgiAsync(EoId, "TEST-UGI/+", CancellationToken.None).GetAwaiter().GetResult();
      Demand(
         ugi.Code == "TEST-UGI/+"
         && ugi.CurrentObjectId == ObjectId
         && ugi.StatusId == 4,
         "read-only UGI lookup");
      // These three tests run last. The schema test uses its own temporary database, the token
      // test its own folder, and the atomic test reuses the shared repository.
      TestSchemaUpgradeFrom01();
      TestProtectedTokenStore();
      TestAtomicFoundationSync(repository);
   }

   /// <summary>
   /// Exercises pagination in GetFoundationDirectoriesAsync and GetUgiAsync. Each scripted reply is
   /// computed from the page number in the request, and each malformed case must fail with a
   /// specific code.
   /// </summary>
   private static void TestPaginatedReads()
   {
      // Reads the page number from the query string. For example,
      // "?SearchString=X&Page=2&PageSize=20" splits into three pairs; only "Page=2" starts with
      // "page=" ignoring case, since "PageSize=" does not match, so the result is 2. Single throws
      // if the query has no page pair or more than one.
      Func<HttpRequestMessage, int> page = request =>
         int.Parse(request.RequestUri!.Query.TrimStart('?')
            .Split('&')
            .Single(x => x.StartsWith("page=", StringComparison.OrdinalIgnoreCase)
               || x.StartsWith("Page=", StringComparison.OrdinalIgnoreCase))
            .Split('=')[1],
            System.Globalization.CultureInfo.InvariantCulture);
      // Builds one dictionary page holding a single item, always claiming 2 items over 2 pages.
      // Page 1 with id 1 gives
      // {"success":true,"items":[{"id":1,...}],"totalItems":2,"totalPages":2,"currentPage":1}.
      Func<int, int, string> dictionaryPage = (current, id) =>
         "{\"success\":true,\"items\":[{\"id\":" + id + ",\"name\":\"Довідник\"}],"
         + "\"totalItems\":2,\"totalPages\":2,\"currentPage\":" + current + "}";

      // Ids equal the page number, so pages 1 and 2 return ids 1 and 2. The client must request
      // page 2 itself, even though it gets one item per page, and collect both items. The other
      // directory routes get empty replies.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         request.RequestUri!.AbsolutePath.EndsWith(
            "/dictionaries",
            StringComparison.Ordinal)
               ? dictionaryPage(page(request), page(request))
               : EmptyDirectoryReply(request)))
      {
         Demand(
            client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult().Count == 2,
            "all dictionary pages, including a server-clamped page size");
      }

      // Zero items over zero pages on page 1 is a valid empty list, unlike the currentPage 0
      // variant in the malformed set.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         request.RequestUri!.AbsolutePath.EndsWith(
            "/dictionaries",
            StringComparison.Ordinal)
               ? "{\"success\":true,\"items\":[],\"totalItems\":0,\"totalPages\":0,\"currentPage\":1}"
               : EmptyDirectoryReply(request)))
      {
         Demand(
            client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult().Count == 0,
            "empty dictionary response");
      }

      // Each body is sent for every route of the request, and each must produce exactly
      // XTRACE_PAGINATION_INVALID. In the fourth case every page claims to be page 1 and has no
      // items, which must not be accepted as a complete list.
      string[] malformed =
      {
         // Missing total fields must not imply complete truncated data.
         "{\"success\":true,\"items\":[]}",
         "{\"success\":true,\"items\":[],\"totalItems\":0,\"totalPages\":0,\"currentPage\":0}",
         // Server metadata driving runaway pagination.
         "{\"success\":true,\"items\":[{\"id\":1}],\"totalItems\":101,"
            + "\"totalPages\":101,\"currentPage\":1}",
         // Incomplete finite page list.
         "{\"success\":true,\"items\":[],\"totalItems\":2,\"totalPages\":2,"
            + "\"currentPage\":1}",
         // Unknown paging metadata type/value.
         "{\"success\":true,\"items\":[],\"totalItems\":\"0\",\"totalPages\":0,"
            + "\"currentPage\":1}"
      };
      // A new client per case, so no state from one malformed reply carries into the next.
      for (int malformedIndex = 0; malformedIndex < malformed.Length; malformedIndex++)
      {
         string invalid = malformed[malformedIndex];
         using EExciseSandboxClient client = ScriptedClient(_ => invalid);
         ExpectFailureCode(
            () => client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_INVALID");
      }

      // Every page returns id 1. Collecting the same id twice across pages must raise
      // XTRACE_PAGINATION_DUPLICATE instead of silently dropping the repeat.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         dictionaryPage(page(request), 1)))
      {
         ExpectFailureCode(
            () => client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_DUPLICATE");
      }

      // Page 1 reports totalItems 2 and page 2 reports 3. Totals that change mid-read must raise
      // XTRACE_PAGINATION_CHANGED.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         dictionaryPage(
            page(request),
            page(request)).Replace(
               "\"totalItems\":2",
               "\"totalItems\":" + (page(request) == 1 ? 2 : 3))))
      {
         ExpectFailureCode(
            () => client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_CHANGED");
      }

      // Page 2 is empty while the totals still promise 2 items, so only 1 item arrives and the
      // read must raise XTRACE_PAGINATION_INCOMPLETE.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         page(request) == 1
            ? dictionaryPage(1, 1)
            : "{\"success\":true,\"items\":[],\"totalItems\":2,"
               + "\"totalPages\":2,\"currentPage\":2}"))
      {
         ExpectFailureCode(
            () => client.GetFoundationDirectoriesAsync(
               EoId,
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_INCOMPLETE");
      }

      // Builds a UGI page using hasNextPage instead of totals. The id prefix is the page number
      // padded to eight digits, so page 2 gives "00000002-6666-...", and ids on different pages
      // differ.
      Func<int, string, bool, string> ugiPage =
         (current, code, next) =>
            "{\"success\":true,\"items\":[{\"id\":\"" + current.ToString("D8")
            + "-6666-6666-6666-666666666666\",\"ugiCode\":\""
            + code + "\"}],\"currentPage\":" + current
            + ",\"pageSize\":20,\"hasNextPage\":" + (next ? "true" : "false") + "}";
      // Page 1 holds a near match whose code only starts with the search text, and page 2 holds
      // the exact code. The client must skip non-exact matches and keep paging until it finds the
      // exact one.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         ugiPage(
            page(request),
            page(request) == 1 ? "TEST-UGI/+-OTHER" : "TEST-UGI/+",
            page(request) == 1)))
      {
         Demand(
            client.GetUgiAsync(
               EoId,
               "TEST-UGI/+",
               CancellationToken.None).GetAwaiter().GetResult().Code
               == "TEST-UGI/+",
            "exact UGI on second page");
      }
      // Both pages return the exact code under different ids, so the lookup must fail with the
      // client's message for several exact UGI matches.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         ugiPage(page(request), "TEST-UGI/+", page(request) == 1)))
      {
         ExpectFailureCode(
            () => client.GetUgiAsync(
               EoId,
               "TEST-UGI/+",
               CancellationToken.None).GetAwaiter().GetResult(),
            "Sandbox XTrace повернув кілька точних збігів УГІ.");
      }
      // Every page says another page follows and none matches. The client must stop at its page
      // cap with XTRACE_PAGINATION_LIMIT instead of looping forever.
      using (EExciseSandboxClient client = ScriptedClient(request =>
         ugiPage(page(request), "OTHER", true)))
      {
         ExpectFailureCode(
            () => client.GetUgiAsync(
               EoId,
               "TEST-UGI/+",
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_LIMIT");
      }
      // A UGI page with no hasNextPage field cannot tell whether more pages exist, so it must be
      // rejected as invalid.
      using (EExciseSandboxClient client = ScriptedClient(_ =>
         "{\"success\":true,\"items\":[],\"currentPage\":1,\"pageSize\":20}"))
      {
         ExpectFailureCode(
            () => client.GetUgiAsync(
               EoId,
               "TEST-UGI/+",
               CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_PAGINATION_INVALID");
      }

      using CancellationTokenSource cancellation = new();
      using EExciseSandboxClient cancelled = ScriptedClient(_ =>
      {
         throw new InvalidOperationException("A cancelled read reached transport.");
      });
      // The token is cancelled before the call. The reply function throws a non-cancellation
      // exception, so reaching it would escape ExpectCancelled and fail the run.
      cancellation.Cancel();
      ExpectCancelled(() => cancelled.GetFoundationDirectoriesAsync(
         EoId,
         cancellation.Token).GetAwaiter().GetResult());
   }

   /// <summary>
   /// Minimal empty replies for the three fixed directory routes. Each route has its own JSON
   /// shape, and any other path throws so that an unexpected request fails the test.
   /// </summary>
   private static string EmptyDirectoryReply(HttpRequestMessage request) => request.RequestUri!.AbsolutePath switch
   {
      "/v1/directories/aed-types" => "{\"results\":[]}",
      "/v1/directories/aed-statuses" => "{\"aedStatuses\":[]}",
      "/v1/directories/object-types" => "[]",
      _ => throw new InvalidOperationException("Unexpected fixture route.")
   };

   /// <summary>
   /// Checks that the client caps how much of a response body it reads, and that a body which never
   /// finishes is ended by cancellation.
   /// </summary>
   private static void TestBoundedResponseBody()
   {
      // The body is 16 × 1024 × 1024 + 1 = 16,777,217 bytes, one byte past 16 MiB. The client is
      // built with a null token, and the exact size-limit message is expected, so the cap must
      // apply to the version read.
      using (EExciseSandboxClient oversized = new(
         null,
         new ScriptedHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
         {
            Content = new StreamContent(new SyntheticReadStream(16 * 1024 * 1024 + 1, false))
         }),
         30))
      {
         ExpectFailureCode(() => oversized.GetVersionAsync(CancellationToken.None)
            .GetAwaiter().GetResult(), "Відповідь Sandbox XTrace перевищує безпечний ліміт.");
      }

      using CancellationTokenSource cancellation = new();
      using EExciseSandboxClient stalled = new(
         null,
         new ScriptedHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
         {
            // No Content-Length: the read waits until cancellation.
            Content = new StreamContent(new SyntheticReadStream(1, wait: true))
         }),
         30);
      // The stalled stream only returns when its token is cancelled. The 50 ms deadline must
      // surface as OperationCanceledException, not as a timeout of another type or a hang.
      cancellation.CancelAfter(50);
      ExpectCancelled(() => stalled.GetVersionAsync(cancellation.Token)
         .GetAwaiter().GetResult());
   }

   /// <summary>
   /// Wraps a reply function into a client whose handler always answers 200 with UTF-8 JSON. The
   /// token string is a fixed non-empty value, so authenticated routes are allowed to send.
   /// </summary>
   private static EExciseSandboxClient ScriptedClient(
      Func<HttpRequestMessage, string> response) =>
      new(
         "fixture-token-value-long-enough",
         new ScriptedHttpHandler(request => new HttpResponseMessage(HttpStatusCode.OK)
         {
            Content = new StringContent(response(request), Encoding.UTF8, "application/json")
         }),
         30);

   /// <summary>
   /// Checks that a foundation sync commits everything in one transaction or nothing: filter
   /// choices are scoped per operator, a late read failure and a bad commit leave the cache
   /// unchanged, and complete empty directories clear stale rows.
   /// </summary>
   private static void TestAtomicFoundationSync(EExciseRepository repository)
   {
      EExciseService service = new(
         repository,
         () => new FakeReadClient(),
         () => "abcdef123456");
      // Refreshes the cache and acceptance first, since Run reset acceptance just before this
      // test.
      EExciseSyncSnapshot snapshot = service
         .SyncFoundationAsync(EoId, CancellationToken.None).GetAwaiter().GetResult();
      repository.SaveSelection(EoId, ObjectId);
      // With the fake's "AedType:1" item cached, the choices are an entry with a null code
      // followed by code 1. Two entries in total.
      List<EExciseDocumentFilterChoice> aedTypes =
         repository.GetDocumentFilterChoices("AedType", EoId);
      List<EExciseDocumentFilterChoice> aedStatuses =
         repository.GetDocumentFilterChoices("AedStatus", EoId);
      Demand(
         aedTypes.Count == 2
         && aedTypes[0].Code is null
         && aedTypes[1].Code == 1
         && aedTypes[1].Name.Contains("Тип АЕД"),
         "named AED type filter uses selected EO cache");
      Demand(
         aedStatuses.Count == 2 && aedStatuses[1].Code == 1,
         "named AED status filter uses selected EO cache");
      // A null operator or one with nothing cached gets only the null-code entry, which proves
      // cached items are not shared between operators.
      Demand(
         repository.GetDocumentFilterChoices("AedType", null).Count == 1
         && repository.GetDocumentFilterChoices(
            "AedType",
            "99999999-9999-9999-9999-999999999999").Count == 1,
         "AED filter cache is scoped to EO, not shared across operators");
      // Any family other than the document filter families must be refused with ArgumentException.
      // If the call succeeds, the plain Exception thrown next is not caught and aborts the run.
      try
      {
         repository.GetDocumentFilterChoices("Object", EoId);
         throw new Exception("Unexpected directory family accepted.");
      }
      catch (ArgumentException)
      {
      }
      // Snapshot of every cached row, hash and last-seen time, compared as one string after the
      // failed sync.
      string before = CacheEvidence();
      // This client has a renamed operator and fails on counterparties, which is read late in the
      // sync. If anything were written before the failure, the new operator name would appear in
      // the evidence.
      EExciseService failed = new(
         repository,
         () => new FakeReadClient { OperatorName = "Не зберігати", FailCounterparties = true },
         null);
      // GetCounterpartiesAsync throws synchronously. The exact message must still come out of the
      // service unchanged for this check to pass.
      ExpectFailureCode(() => failed.SyncFoundationAsync(
         EoId,
         CancellationToken.None).GetAwaiter().GetResult(), "FIXTURE_LATE_READ_FAILURE");
      // Both the cache rows and the selected object must be exactly as they were before the failed
      // sync started.
      Demand(
         CacheEvidence() == before && repository.GetSettings().SelectedObjectId == ObjectId,
         "late failure preserves all cache families and selection");
      // The failed sync must also drop the PASS earned at the start of this method, even though
      // its cache writes were discarded.
      Demand(
         repository.GetSettings().ReadSandboxStatus == "BLOCKED_BY_FRESH_SANDBOX_TOKEN",
         "failed read cannot retain read acceptance");
      // Every run record must end in a finished state, so a failure must not leave a 'Running' row
      // behind.
      Demand(
         ScalarLong("SELECT COUNT(*) FROM eexcise_sync_runs WHERE state='Running';") == 0,
         "failed sync journal completed");

      // Complete empty authoritative directories remove stale cached rows.
      EExciseService empty = new(
         repository,
         () => new FakeReadClient { EmptyDirectories = true },
         () => "abcdef123456");
      // This sync has a fingerprint provider and returns no directory items. It must delete all
      // cached rows in the four directory families, and it is also the sync that sets PASS for the
      // rollback check below.
      snapshot = empty.SyncFoundationAsync(EoId, CancellationToken.None).GetAwaiter().GetResult();
      Demand(
         ScalarLong(
            "SELECT COUNT(*) FROM eexcise_remote_entities WHERE family IN "
            + "('EoDictionary','AedType','AedStatus','ObjectType');") == 0,
         "empty authoritative directories remove stale cached rows");
      // Baseline taken after the empty sync, so the rollback check compares against that state.
      before = CacheEvidence();
      DateTime? beforeRead = repository.GetSettings().LastSuccessfulReadUtc;
      // Alters the snapshot in memory so that a commit which partly succeeded would leave a
      // visible trace in the cache.
      snapshot.EconomicOperators[0].Name = "Має бути відкотилося";
      // A random run id that no sync journal row has. The commit must fail on it, and
      // ExpectFailure accepts any exception type.
      ExpectFailure(
         () => repository.CommitFoundationSync(
            Guid.NewGuid().ToString("D"),
            snapshot,
            ObjectId,
            "abcdef123456"),
         "invalid journal rolls back entire transaction");
      // Cache rows, the last successful read time and PASS acceptance must all survive, which
      // shows they are written in one transaction with the journal.
      Demand(
         CacheEvidence() == before
         && repository.GetSettings().LastSuccessfulReadUtc == beforeRead
         && repository.GetSettings().ReadSandboxStatus == "EEXCISE_READ_SANDBOX_PASS",
         "cache/settings/acceptance rollback together");
      // A final full sync restores populated directories after the empty-directory case.
      snapshot = service
         .SyncFoundationAsync(EoId, CancellationToken.None).GetAwaiter().GetResult();
      Demand(ScalarLong("SELECT COUNT(*) FROM eexcise_outbox;") == 0,
         "paginated atomic reads never queue remote writes");
   }

   /// <summary>
   /// Joins every cached row into one string ordered by family, parent and key. Including
   /// source_sha256 and last_seen_at means even an unchanged row that was rewritten changes the
   /// result. An empty table gives an empty string through ScalarText.
   /// </summary>
   private static string CacheEvidence() =>
      ScalarText("""
         SELECT group_concat(evidence,'|') FROM
         (SELECT family||':'||parent_remote_id||':'||remote_key||':'||source_sha256||':'||last_seen_at AS evidence
         FROM eexcise_remote_entities ORDER BY family,parent_remote_id,remote_key);
         """);

   /// <summary>
   /// Passes only if the action throws InvalidOperationException whose message equals code exactly.
   /// Other exception types propagate, and a different message fails through Demand with both
   /// messages shown.
   /// </summary>
   private static void ExpectFailureCode(Action action, string code)
   {
      try { action(); }
      catch (InvalidOperationException error)
      {
         Demand(error.Message == code, "expected error " + code + ", got " + error.Message);
         return;
      }
      throw new InvalidOperationException("eАкциз self-test expected error: " + code);
   }

   /// <summary>
   /// OperationCanceledException also covers TaskCanceledException. Any other exception propagates,
   /// and a normal return fails the check.
   /// </summary>
   private static void ExpectCancelled(Action action)
   {
      try { action(); }
      catch (OperationCanceledException) { return; }
      throw new InvalidOperationException("eАкциз self-test expected cancellation.");
   }

   /// <summary>
   /// Builds an old settings table in a throwaway SQLite file, then calls EnsureSchema three times:
   /// to add the newer columns, to reset acceptance after a contract change, and to keep acceptance
   /// when the contract is unchanged.
   /// </summary>
   private static void TestSchemaUpgradeFrom01()
   {
      // A new GUID per run keeps parallel or leftover runs from sharing a file.
      string path = Path.Combine(Path.GetTempPath(), "OutPOSt-eExcise-schema-" + Guid.NewGuid().ToString("N") + ".db");
      try
      {
         using (SqliteConnection connection = new("Data Source=" + path))
         {
            connection.Open();
            using (SqliteCommand old = connection.CreateCommand())
            {
               // A 0.1 settings table without the newer columns must be
               // migrated by adding them.
               old.CommandText = """
                  CREATE TABLE app_meta(key TEXT PRIMARY KEY,value TEXT);
                  CREATE TABLE eexcise_settings(
                   singleton_id INTEGER PRIMARY KEY CHECK(singleton_id=1),environment TEXT NOT NULL DEFAULT 'Sandbox' CHECK(environment='Sandbox'),
                   selected_economic_operator_xtrace_id TEXT NULL,selected_object_xtrace_id TEXT NULL,contract_sha256 TEXT NOT NULL,
                   last_api_version TEXT NULL,last_successful_read_at TEXT NULL,last_error_code TEXT NULL,
                   remote_writes_enabled INTEGER NOT NULL DEFAULT 0 CHECK(remote_writes_enabled=0),updated_at TEXT NOT NULL);
                  INSERT INTO eexcise_settings(singleton_id,environment,contract_sha256,remote_writes_enabled,updated_at)
                  VALUES(1,'Sandbox','old',0,'2026-09-13T00:00:00Z');
                  """;
               old.ExecuteNonQuery();
            }

            // Must add read_sandbox_status and accepted_token_fingerprint to the existing table
            // without losing its single row.
            EExciseSchema.EnsureSchema(connection);
            HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
            using (SqliteCommand pragma = connection.CreateCommand())
            {
               pragma.CommandText = "PRAGMA table_info(eexcise_settings);";
               using SqliteDataReader reader = pragma.ExecuteReader();
               while (reader.Read()) columns.Add(reader.GetString(1));
            }
            Demand(
               columns.Contains("read_sandbox_status")
               && columns.Contains("accepted_token_fingerprint"),
               "0.1 to 0.2 schema upgrade");

            using (SqliteCommand stale = connection.CreateCommand())
            {
               // A contract upgrade must not inherit proof from the previous
               // endpoint set.
               stale.CommandText = """
                  UPDATE eexcise_settings
                  SET contract_sha256='legacy-v1',read_sandbox_status='EEXCISE_READ_SANDBOX_PASS',
                      accepted_token_fingerprint='abcdef123456';
                  """;
               stale.ExecuteNonQuery();
            }
            // With contract_sha256 set to 'legacy-v1', EnsureSchema must restore the current
            // fingerprint, set status to BLOCKED and clear the accepted fingerprint to NULL.
            EExciseSchema.EnsureSchema(connection);
            using (SqliteCommand verify = connection.CreateCommand())
            {
               verify.CommandText = """
                  SELECT contract_sha256,read_sandbox_status,accepted_token_fingerprint
                  FROM eexcise_settings;
                  """;
               using SqliteDataReader reader = verify.ExecuteReader();
               Demand(
                  reader.Read()
                  && reader.GetString(0) == "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed"
                  && reader.GetString(1) == "BLOCKED_BY_FRESH_SANDBOX_TOKEN"
                  && reader.IsDBNull(2),
                  "contract upgrade invalidates previous acceptance");
            }

            // PASS is set again while the contract already matches. The next EnsureSchema must
            // leave it untouched, so only a contract change resets acceptance.
            using (SqliteCommand update = connection.CreateCommand())
            {
               update.CommandText = """
                  UPDATE eexcise_settings
                  SET read_sandbox_status='EEXCISE_READ_SANDBOX_PASS',
                      accepted_token_fingerprint='abcdef123456';
                  """;
               update.ExecuteNonQuery();
            }
            EExciseSchema.EnsureSchema(connection);
            using SqliteCommand still = connection.CreateCommand();
            still.CommandText = "SELECT read_sandbox_status FROM eexcise_settings;";
            Demand(
               (string?)still.ExecuteScalar() == "EEXCISE_READ_SANDBOX_PASS",
               "same contract preserves read acceptance");
         }
      }
      finally
      {
         // Pooled connections keep the file open, so pools are cleared before deleting. Cleanup
         // errors are swallowed so they do not hide the test result.
         try { SqliteConnection.ClearAllPools(); } catch { }
         try { if (File.Exists(path)) File.Delete(path); } catch { }
      }
   }

   /// <summary>
   /// Runs every read route through FixtureHttpHandler once and checks both the parsed DTOs and the
   /// raw requests: GET only, Sandbox host only, bearer headers, and mark lookups on V2 only.
   /// </summary>
   private static void TestPinnedReadTransport()
   {
      FixtureHttpHandler handler = new();
      using EExciseSandboxClient client = new("fixture-token-value-long-enough", handler, 30);
      Demand(
         client.GetVersionAsync(CancellationToken.None).GetAwaiter().GetResult() == "1.1.0",
         "transport version DTO");
      Demand(
         client.GetEconomicOperatorsAsync(CancellationToken.None).GetAwaiter().GetResult()
            .Single().Id == EoId,
         "transport EO DTO");
      Demand(
         client.GetPermissionsAsync(EoId, CancellationToken.None).GetAwaiter().GetResult().Count == 2,
         "transport permission DTO");
      Demand(
         client.GetEconomicOperatorDetailsAsync(EoId, CancellationToken.None)
            .GetAwaiter().GetResult().Success,
         "transport EO details DTO");
      Demand(
         client.GetObjectsAsync(EoId, CancellationToken.None).GetAwaiter().GetResult()
            .Single().Id == ObjectId,
         "transport object DTO");
      // Five items: one operator dictionary entry, one AED type, one AED status and two object
      // types.
      IReadOnlyList<EExciseDirectoryItem> directories = client
         .GetFoundationDirectoriesAsync(EoId, CancellationToken.None).GetAwaiter().GetResult();
      Demand(directories.Count == 5, "transport directory DTOs");
      // Both object types share one id in the fixture. Their cached ids must still differ, which
      // the test requires to come from their distinct codes.
      Demand(
         directories.Where(x => x.Id.StartsWith("ObjectType:", StringComparison.Ordinal))
            .Select(x => x.Id)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 2,
         "coded directory identity survives shared Sandbox id");
      Demand(
         client.GetCounterpartiesAsync(EoId, CancellationToken.None).GetAwaiter().GetResult()
            .Single().Name == "Контрагент",
         "transport counterparty DTO");
      EExciseMarkLookup mark = client
         .GetMarkAsync(EoId, "TEST-MARK", CancellationToken.None).GetAwaiter().GetResult();
      // Field mapping from the fixture: uniqueIdentifierStatusId 3 becomes StatusId and emStatus 7
      // becomes ElectronicStampStatusId, so the two statuses are never merged.
      Demand(
         mark.Id == "55555555-5555-5555-5555-555555555555"
         && mark.StatusId == 3
         && mark.ElectronicStampStatusId == 7
         && mark.IsMarked
         && mark.OriginalEconomicOperatorId == EoId,
         "transport V2 mark DTO keeps UI and EM statuses separate");
      EExciseUgiLookup ugi = client
         .GetUgiAsync(EoId, "TEST-UGI/+", CancellationToken.None).GetAwaiter().GetResult();
      Demand(
         ugi.Id == "66666666-6666-6666-6666-666666666666"
         && ugi.Code == "TEST-UGI/+"
         && ugi.StatusId == 4
         && ugi.GroupLevelId == 1
         && ugi.GroupTypeId == 1
         && ugi.Quantity == 1
         && ugi.CurrentObjectId == ObjectId,
         "transport UGI DTO");
      // Known codes map to named labels, and an unknown code such as 7 shows as "unknown" with the
      // number kept. All labels go through LocalizationService.T.
      Demand(
         EExciseStatusText.Display(2)
            == LocalizationService.T("Активовано (2)")
         && EExciseStatusText.Display(4)
            == LocalizationService.T("Погашено (4)")
         && EExciseStatusText.Display(7)
            == LocalizationService.T("Невідомо (7)"),
         "UI and EM status labels");
      Demand(
         EExciseUgiStatusText.Display(1)
            == LocalizationService.T("Активний (1)")
         && EExciseUgiStatusText.Display(4)
            == LocalizationService.T("Деактивовано (4)")
         && EExciseUgiStatusText.Display(7)
            == LocalizationService.T("Невідомо (7)"),
         "UGI status labels");

      // Twelve requests: version, operators, permissions, details, objects, four directory routes,
      // counterparties, mark and UGI. An extra or missing call changes the count.
      Demand(handler.Requests.Count == 12, "exact read route count");
      Demand(
         handler.Requests.All(x => x.StartsWith(
            "GET https://api-sb.xtrace.org.ua/",
            StringComparison.Ordinal)),
         "GET-only fixed Sandbox transport");
      // Eleven of the twelve requests must carry a bearer token. Exactly one route is read without
      // it.
      Demand(
         handler.BearerHeaders == 11,
         "Bearer only on authenticated routes");
      // At least one request must use the V2 mark route, and none may use a V1 mark route.
      Demand(
         handler.Requests.Any(x => x.Contains("/v2/") && x.Contains("/excise-stamps/"))
         && !handler.Requests.Any(x => x.Contains("/v1/") && x.Contains("/excise-stamps/")),
         "mark route V2 only");
   }

   /// <summary>
   /// Tests the V2 mark reader: nullable and hidden fields, keeping code numbers as sent, strict
   /// type checks, path escaping, a single attempt per lookup, HTTP failures, the token requirement
   /// and cancellation.
   /// </summary>
   private static void TestMarkV2Reads()
   {
      // The contract fingerprint checked in Run is demanded to be the Sha256Hex of a versioned
      // header line followed by four digests, one per line. Changing any line changes the
      // fingerprint that settings and FakeReadClient must match.
      Demand(
         EExciseContract.Sha256Hex(
            "OutPOSt-XTrace-read-v4\n"
            + "40defdaf0cfc58e6c514edaa1e1049f2027985da76a9ef8e60ccbab0124df170\n"
            + "8adcf8a7fc0a820d446a983e3ec58521d88ce97eddfa64d9edfcfa245cab23f4\n"
            + "e24e69a688514f7fc328aa2f1ef9e5a0561cc9bb3f6015189d85dd570280ef45\n"
            + "01e79c4be7f544c549186641d7663332c300f5e0557733b4e481e886c5c61dc0")
            == "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed",
         "combined contract identity");
      // Deliberately left without its closing brace so that markReply can append extra fields
      // before closing the object.
      string markBasic = "{\"id\":\"55555555-5555-5555-5555-555555555555\","
         + "\"economicOperatorId\":\"" + EoId + "\",\"readableNumber\":\"PUBLIC-MARK\","
         + "\"isMarked\":false";
      // Example: markReply(",\"stageId\":8") yields
      // {"id":"5555…","economicOperatorId":"1111…","readableNumber":"PUBLIC-MARK","isMarked":false,"stageId":8}.
      Func<string, string> markReply = fields => markBasic + fields + "}";

      // Ownership-hidden shape: nullable fields are null while isMarked is false.
      using (EExciseSandboxClient client = ScriptedClient(_ => markReply(
         ",\"emStatus\":null,\"uniqueIdentifierStatusId\":null,"
         + "\"uniqueIdentifier\":null,\"currentEoId\":null,\"currentObjectId\":null,"
         + "\"custodianEoId\":null,\"stageId\":null,\"name\":null,\"barcode\":null,"
         + "\"updatedAt\":null")))
      {
         EExciseMarkLookup value = client.GetMarkAsync(
            EoId,
            "PRIVATE-MARK",
            CancellationToken.None).GetAwaiter().GetResult();
         Demand(
            value.StatusId is null
            && value.ElectronicStampStatusId is null
            && value.StageId is null
            && value.CurrentObjectId is null
            && value.UniqueIdentifier is null
            && value.UpdatedAtUtc is null
            && value.ReadableNumber == "PUBLIC-MARK"
            && !value.IsMarked,
            "ownership-hidden V2 fields stay null");
      }

      // A public EM status must never seed UI status.
      using (EExciseSandboxClient client = ScriptedClient(_ =>
         markReply(",\"emStatus\":4,\"stageId\":8")))
      {
         EExciseMarkLookup value = client.GetMarkAsync(
            EoId,
            "PUBLIC-MARK",
            CancellationToken.None).GetAwaiter().GetResult();
         Demand(
            value.StatusId is null
            && value.ElectronicStampStatusId == 4
            && value.StageId == 8,
            "omitted nullable UI status never inherits EM status");
      }

      // Public codes outside finite enums are valid and must not collapse.
      // DateTimeOffset updatedAt must be normalized to UTC.
      using (EExciseSandboxClient client = ScriptedClient(_ =>
         markReply(
            ",\"emStatus\":0,\"uniqueIdentifierStatusId\":97,"
            + "\"stageId\":99,\"updatedAt\":\"2026-10-07T12:34:56+03:00\"")))
      {
         EExciseMarkLookup value = client.GetMarkAsync(
            EoId,
            "PUBLIC-MARK",
            CancellationToken.None).GetAwaiter().GetResult();
         // 12:34:56 at +03:00 must come out as 09:34:56 with Kind Utc. The codes 0, 97 and 99 must
         // be kept as they are.
         Demand(
            value.ElectronicStampStatusId == 0
            && value.StatusId == 97
            && value.StageId == 99
            && value.UpdatedAtUtc == new DateTime(2026, 10, 7, 9, 34, 56, DateTimeKind.Utc),
            "unknown numeric codes preserved and timestamp normalized");
      }

      // Never render numeric placeholders or unknown numbers as a lifecycle
      // state; do not substitute EM or owner-relative stageId for UI status.
      int? hiddenStatus = null;
      // A null status must show the "unavailable" label, 0 and 97 must show "unknown" with the
      // number, stage 8 must say it is not a mark event, and 99 must show as unknown.
      Demand(
         EExciseStatusText.Display(hiddenStatus).StartsWith(
            LocalizationService.T("Недоступно"),
            StringComparison.Ordinal)
         && EExciseStatusText.Display(0)
            == LocalizationService.T("Невідомо (0)")
         && EExciseStatusText.Display(97)
            == LocalizationService.T("Невідомо (97)")
         && EExciseMarkStageText.Display(8).Contains(
            LocalizationService.T("не подія марки"))
         && EExciseMarkStageText.Display(99)
            == LocalizationService.T("Невідомо (99)"),
         "hidden, unknown and owner-relative stages distinguished");

      // The exact text of the id field, used to swap it for a null id in one of the invalid cases.
      string markFields = "\"id\":\"55555555-5555-5555-5555-555555555555\"";
      // Every reply here has a wrong JSON type, a malformed id, a timestamp without offset or with
      // an invalid month, an invalid isMarked, or is empty. Each must fail as
      // XTRACE_MARK_RESPONSE_INVALID and not be read as null.
      string[] invalidTypes =
      {
         markReply(",\"emStatus\":\"2\""),
         markReply(",\"uniqueIdentifierStatusId\":2.5"),
         markReply(",\"stageId\":true"),
         markReply(",\"name\":123"),
         markReply(",\"barcode\":{}"),
         markReply(",\"currentEoId\":\"bad\""),
         markReply(",\"currentObjectId\":\"\""),
         markReply(",\"custodianEoId\":false"),
         // Unsupported timestamp shapes are strict failures, not nulls.
         markReply(",\"updatedAt\":\"2026-10-07T12:34:56\""),
         markReply(",\"updatedAt\":\"2026-99-07T12:34:56Z\""),
         markReply(string.Empty).Replace("\"isMarked\":false", "\"isMarked\":null"),
         markReply(string.Empty).Replace("\"isMarked\":false", "\"isMarked\":\"false\""),
         markReply(string.Empty).Replace(markFields, "\"id\":null"),
         markReply(string.Empty).Replace(
            "\"economicOperatorId\":\"" + EoId + "\"",
            "\"economicOperatorId\":\"bad\""),
         "{}"
      };
      // A new client per body, so each case is judged on its own.
      for (int typeIndex = 0; typeIndex < invalidTypes.Length; typeIndex++)
      {
         string invalid = invalidTypes[typeIndex];
         using EExciseSandboxClient client = ScriptedClient(_ => invalid);
         ExpectFailureCode(() => client.GetMarkAsync(
            EoId,
            "PUBLIC-MARK",
            CancellationToken.None).GetAwaiter().GetResult(),
            "XTRACE_MARK_RESPONSE_INVALID");
      }

      // The entire raw selector is path-escaped as one segment, including
      // punctuation; exactly one GET is issued and never retried.
      int calls = 0;
      // A Demand failing inside the reply function is not caught by any expectation helper, so a
      // wrong path aborts the run directly.
      using (EExciseSandboxClient client = ScriptedClient(request =>
      {
         calls++;
         // "MARK/+?#" must arrive as one escaped path segment: / → %2F, + → %2B, ? → %3F, # → %23.
         // Left unescaped, those characters would change the path or start a query or fragment.
         Demand(
            request.RequestUri!.AbsolutePath
               == "/v2/economic-operators/"
               + "11111111-1111-1111-1111-111111111111/excise-stamps/"
               + "by-unique-identifier/MARK%2F%2B%3F%23",
            "mark selector safely escaped in path");
         return markReply(string.Empty);
      }))
      {
         client.GetMarkAsync(
            EoId,
            "MARK/+?#",
            CancellationToken.None).GetAwaiter().GetResult();
      }
      // Exactly one handler call proves the client made no retry and no fallback request.
      Demand(calls == 1, "one exact GET per V2 mark lookup");

      // Terminal HTTP statuses fail immediately and never re-enable legacy V1.
      HttpStatusCode[] statuses =
      {
         HttpStatusCode.Unauthorized,
         HttpStatusCode.Forbidden,
         HttpStatusCode.NotFound,
         HttpStatusCode.Found,
         HttpStatusCode.ServiceUnavailable
      };
      // Each status covers one case: rejected authorization (401, 403), not found (404), redirect
      // (302) and unavailable (503). Each must fail after one call.
      for (int statusIndex = 0; statusIndex < statuses.Length; statusIndex++)
      {
         HttpStatusCode status = statuses[statusIndex];
         calls = 0;
         using EExciseSandboxClient client = new(
            "fixture-token-value-long-enough",
            new ScriptedHttpHandler(_ =>
            {
               calls++;
               // A faked body containing marker/secret text must never be
               // echoed by the exception.
               return new HttpResponseMessage(status)
               {
                  Content = new StringContent("FICTIONAL-SECRET-DO-NOT-LOG")
               };
            }),
            30);
         // A normal return throws a plain Exception, which the InvalidOperationException catch
         // below does not handle, so the run aborts.
         try
         {
            client.GetMarkAsync(EoId, "PUBLIC-MARK", CancellationToken.None)
               .GetAwaiter().GetResult();
            throw new Exception("Expected HTTP failure.");
         }
         catch (InvalidOperationException error)
         {
            Demand(
               !error.Message.Contains("FICTIONAL-SECRET"),
               "HTTP error never exposes response body");
         }
         // The counter is reset per status, so each status is checked for exactly one call on its
         // own.
         Demand(calls == 1, "HTTP failure never retries legacy V1");
      }

      // A lookup may never be sent without an XTrace bearer credential.
      calls = 0;
      // A client without a token must refuse the mark lookup before sending. ExpectFailure accepts
      // any exception, including the one this handler would throw.
      using (EExciseSandboxClient unauthenticated = new(
         null,
         new ScriptedHttpHandler(_ =>
         {
            calls++;
            throw new InvalidOperationException(
               "Unauthenticated mark request reached transport.");
         }),
         30))
      {
         ExpectFailure(() => unauthenticated.GetMarkAsync(
            EoId,
            "PUBLIC-MARK",
            CancellationToken.None).GetAwaiter().GetResult(), "token required");
      }
      // The call counter, not the exception, proves that no request was built without a token.
      Demand(calls == 0, "no mark request without token");

      using CancellationTokenSource cancellation = new();
      using EExciseSandboxClient cancelled = ScriptedClient(_ =>
      {
         throw new Exception("Cancelled request reached transport.");
      });
      // Already cancelled before the call, so cancellation must win before the reply function
      // could throw its plain Exception.
      cancellation.Cancel();
      ExpectCancelled(() => cancelled.GetMarkAsync(
         EoId,
         "PUBLIC-MARK",
         cancellation.Token).GetAwaiter().GetResult());
   }

   /// <summary>
   /// Round-trips a random token through EExciseSettingsService in a temporary folder. It checks
   /// the stored bytes do not contain the token as UTF-8 text and that deletion removes the file.
   /// </summary>
   private static void TestProtectedTokenStore()
   {
      string directory = Path.Combine(Path.GetTempPath(), "OutPOSt-eExcise-token-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      string file = Path.Combine(directory, "token.dat");
      string token = "header.payload.signature-" + Guid.NewGuid().ToString("N");
      try
      {
         // The store is bound to a single file path in a new folder, so no real stored token is
         // touched.
         EExciseSettingsService store = new(file);
         store.SaveToken(token);
         Demand(store.LoadToken() == token, "DPAPI round-trip");
         // Reads the raw file contents to look for the token in the stored bytes.
         byte[] blob = File.ReadAllBytes(file);
         // Only a UTF-8 rendering of the bytes is searched. The buffer is cleared afterwards,
         // whether or not the check passes.
         try { Demand(!Encoding.UTF8.GetString(blob).Contains(token), "token is not plaintext"); }
         finally { Array.Clear(blob, 0, blob.Length); }
         // The file must be gone afterwards, not merely emptied.
         store.DeleteToken();
         Demand(!File.Exists(file), "token deletion");
      }
      finally
      {
         try { if (File.Exists(file)) File.Delete(file); } catch { }
         // A non-recursive delete only removes the folder if it is empty. Errors are ignored so
         // cleanup cannot hide the test result.
         try { if (Directory.Exists(directory)) Directory.Delete(directory, false); } catch { }
      }
   }

   /// <summary>
   /// Opens a new connection per query and converts the first column of the first row, such as a
   /// COUNT(*), to long.
   /// </summary>
   private static long ScalarLong(string sql)
   {
      using SqliteConnection connection = Database.OpenConnection();
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = sql;
      return Convert.ToInt64(command.ExecuteScalar());
   }

   /// <summary>
   /// Returns the first value as a string. A SQL NULL or a query with no rows becomes an empty
   /// string.
   /// </summary>
   private static string ScalarText(string sql)
   {
      using SqliteConnection connection = Database.OpenConnection();
      using SqliteCommand command = connection.CreateCommand();
      command.CommandText = sql;
      return Convert.ToString(command.ExecuteScalar()) ?? "";
   }

   /// <summary>
   /// Every failed check throws InvalidOperationException. ExpectFailureCode also catches that type
   /// and compares messages, so a Demand failing inside its action shows up as a message mismatch.
   /// </summary>
   private static void Demand(bool condition, string name)
   {
      if (!condition) throw new InvalidOperationException("eАкциз self-test failed: " + name + ".");
   }

   /// <summary>
   /// Any exception counts as the expected failure, so callers that need a specific cause check
   /// call counts or state afterwards.
   /// </summary>
   private static void ExpectFailure(Action action, string name)
   {
      try { action(); }
      catch { return; }
      throw new InvalidOperationException("eАкциз self-test expected failure: " + name + ".");
   }

   /// <summary>
   /// Test handler that builds each response through the given function. It allows only GET
   /// requests to Sandbox URIs and checks cancellation before producing a response.
   /// </summary>
   private sealed class ScriptedHttpHandler(
      Func<HttpRequestMessage, HttpResponseMessage> response) : HttpMessageHandler
   {
      protected override Task<HttpResponseMessage> SendAsync(
         HttpRequestMessage request,
         CancellationToken cancellationToken)
      {
         // Any non-GET request fails the test, even one whose URI is valid.
         Demand(request.Method == HttpMethod.Get, "fixture GET-only");
         EExciseContract.DemandSandboxUri(request.RequestUri);
         // Checked after the method and host checks and before the reply function runs, so a
         // request cancelled in advance never reaches that function.
         cancellationToken.ThrowIfCancellationRequested();
         return Task.FromResult(response(request));
      }
   }

   // Produces the given number of space bytes on demand; never allocates all
   // of it. Used to exercise the decoded-byte cap and cancellation deadline.
   private sealed class SyntheticReadStream(int length, bool wait) : Stream
   {
      /// <summary>
      /// Bytes still to return. It falls to 0 at the end of the stream, and a read then returns 0.
      /// </summary>
      private int _remaining = length;

      public override bool CanRead => true;
      public override bool CanSeek => false;
      public override bool CanWrite => false;
      public override long Length => throw new NotSupportedException();
      public override long Position
      {
         get => throw new NotSupportedException();
         set => throw new NotSupportedException();
      }

      /// <summary>
      /// Only the asynchronous array overload is implemented, and the synchronous members throw. A
      /// reader must use this async path for the test to run.
      /// </summary>
      public override async Task<int> ReadAsync(
         byte[] buffer,
         int offset,
         int count,
         CancellationToken cancellationToken)
      {
         // With wait set, the delay never ends on its own and only ends by throwing when the token
         // is cancelled.
         if (wait) await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
         cancellationToken.ThrowIfCancellationRequested();
         // Returns up to count space bytes per call. For length 16,777,217 and a buffer of 81,920,
         // this takes 205 reads to reach the end.
         int available = Math.Min(count, _remaining);
         for (int index = 0; index < available; index++) buffer[offset + index] = (byte)' ';
         _remaining -= available;
         return available;
      }

      public override int Read(byte[] buffer, int offset, int count)
         => throw new NotSupportedException();
      public override void Flush() => throw new NotSupportedException();
      public override long Seek(long offset, SeekOrigin origin)
         => throw new NotSupportedException();
      public override void SetLength(long value) => throw new NotSupportedException();
      public override void Write(byte[] buffer, int offset, int count)
         => throw new NotSupportedException();
   }

   /// <summary>
   /// In-memory read client for service tests, with fixed data. Switches set before use can make
   /// counterparties fail, return empty directories or rename the operator.
   /// </summary>
   private sealed class FakeReadClient : IEExciseReadClient, IDisposable
   {
      /// <summary>
      /// Makes GetCounterpartiesAsync throw, used as the late failure in the atomic sync test.
      /// </summary>
      public bool FailCounterparties;
      /// <summary>
      /// Returns no directory items at all, so a complete sync must clear the cached directory
      /// families.
      /// </summary>
      public bool EmptyDirectories;
      /// <summary>
      /// The same fingerprint literal that Run demands from the stored settings.
      /// </summary>
      public string ContractSha256 =>
         "ecb85e3ca174155019603ee54a9c0b8294d96a3126273c088a4f47c2ac4f88ed";
      public Task<string> GetVersionAsync(CancellationToken cancellationToken)
         => Task.FromResult("1.1.0");
      public Task<IReadOnlyList<EExciseEconomicOperator>> GetEconomicOperatorsAsync(
         CancellationToken cancellationToken)
         => Task.FromResult<IReadOnlyList<EExciseEconomicOperator>>([
            new EExciseEconomicOperator
            {
               // The name is read from OperatorName, so the failing fixture's renamed operator
               // would show up in the cache if it were ever committed.
               Id = EoId, Code = "TEST", Name = OperatorName, TaxId = "0000000000", StateId = 1
            }
         ]);
      public Task<IReadOnlyList<string>> GetPermissionsAsync(
         string economicOperatorId,
         CancellationToken cancellationToken)
         => Task.FromResult<IReadOnlyList<string>>(["read.objects", "read.stamps"]);
      public Task<EExciseEconomicOperatorDetails> GetEconomicOperatorDetailsAsync(
         string economicOperatorId,
         CancellationToken cancellationToken)
         => Task.FromResult(new EExciseEconomicOperatorDetails
         {
            Id = EoId,
            Code = "TEST",
            Name = "Тестовий ЕО",
            Success = true
         });
      public Task<IReadOnlyList<EExciseObject>> GetObjectsAsync(
         string economicOperatorId,
         CancellationToken cancellationToken)
         => Task.FromResult<IReadOnlyList<EExciseObject>>([
            new EExciseObject
            {
               Id = ObjectId,
               ObjectCode = "SHOP-1",
               ObjectType = "Retail",
               Address = "Тестова адреса",
               EconomicOperatorCode = "TEST"
            }
         ]);
      /// <summary>
      /// Four items, one per cached directory family. The "AedType:1" id is what gives the AED type
      /// filter its code 1 choice.
      /// </summary>
      public Task<IReadOnlyList<EExciseDirectoryItem>> GetFoundationDirectoriesAsync(
         string economicOperatorId,
         CancellationToken cancellationToken)
         => Task.FromResult<IReadOnlyList<EExciseDirectoryItem>>(EmptyDirectories
            ? []
            : [
            new EExciseDirectoryItem
            {
               Id = "EoDictionary:1",
               Code = "EoDictionary",
               Name = "Довідник ЕО"
            },
            new EExciseDirectoryItem
            {
               Id = "AedType:1",
               Code = "AED-1",
               Name = "Тип АЕД"
            },
            new EExciseDirectoryItem
            {
               Id = "AedStatus:1",
               Code = "AedStatus",
               Name = "Статус АЕД"
            },
            new EExciseDirectoryItem
            {
               Id = "ObjectType:33333333-3333-3333-3333-333333333333",
               Code = "Retail",
               Name = "Магазин"
            }
         ]);
      public Task<IReadOnlyList<EExciseCounterparty>> GetCounterpartiesAsync(
         string economicOperatorId,
         CancellationToken cancellationToken)
      {
         // Throws before any task is created, so the service receives the failure synchronously
         // and not as a faulted task.
         if (FailCounterparties)
            throw new InvalidOperationException("FIXTURE_LATE_READ_FAILURE");
         return Task.FromResult<IReadOnlyList<EExciseCounterparty>>([
            new EExciseCounterparty
            {
               Id = "44444444-4444-4444-4444-444444444444",
               Name = "Тестовий контрагент"
            }
         ]);
      }
      /// <summary>
      /// Echoes the identifier it is given and places the mark at the fixture object, so Run can
      /// check both values.
      /// </summary>
      public Task<EExciseMarkLookup> GetMarkAsync(
         string economicOperatorId,
         string uniqueIdentifier,
         CancellationToken cancellationToken)
         => Task.FromResult(new EExciseMarkLookup
         {
            Id = "55555555-5555-5555-5555-555555555555",
            UniqueIdentifier = uniqueIdentifier,
            CurrentEconomicOperatorId = EoId,
            CurrentObjectId = ObjectId,
            ProductName = "Тестовий товар",
            StatusId = 1,
            IsMarked = true
         });
      /// <summary>
      /// Status 4 and the fixture object are what Run's UGI lookup check expects. The code is
      /// echoed back as given.
      /// </summary>
      public Task<EExciseUgiLookup> GetUgiAsync(
         string economicOperatorId,
         string ugiCode,
         CancellationToken cancellationToken)
         => Task.FromResult(new EExciseUgiLookup
         {
            Id = "66666666-6666-6666-6666-666666666666",
            Code = ugiCode,
            EconomicOperatorId = EoId,
            CurrentEconomicOperatorId = EoId,
            CurrentObjectId = ObjectId,
            CurrentObjectCode = "SHOP-1",
            GroupLevelId = 1,
            GroupTypeId = 1,
            Quantity = 1,
            StatusId = 4
         });
      public void Dispose()
      {
      }
      /// <summary>
      /// The four document read methods throw NotSupportedException, so any foundation-sync path
      /// that reads AED documents fails the run.
      /// </summary>
      public Task<IReadOnlyList<EExciseDocumentSummary>> GetDocumentsAsync(
         string economicOperatorId,
         EExciseDocumentFilter filter,
         CancellationToken cancellationToken)
         => throw new NotSupportedException(
            "Foundation fixture does not read AEDs.");

      public Task<EExciseDocumentDetails> GetDocumentAsync(
         string economicOperatorId,
         string documentId,
         CancellationToken cancellationToken)
         => throw new NotSupportedException(
            "Foundation fixture does not read AEDs.");

      public Task<IReadOnlyList<EExciseDocumentStatusChange>> GetDocumentHistoryAsync(
         string economicOperatorId,
         string documentId,
         CancellationToken cancellationToken)
         => throw new NotSupportedException(
            "Foundation fixture does not read AEDs.");

      public Task<EExciseDocumentValidation> GetDocumentValidationAsync(
         string economicOperatorId,
         string documentId,
         string? expectedNumber,
         CancellationToken cancellationToken)
         => throw new NotSupportedException(
            "Foundation fixture does not read AEDs.");

      /// <summary>
      /// Settable through the object initializer. The default name is the one the normal syncs
      /// cache.
      /// </summary>
      public string OperatorName = "Тестовий ЕО";
   }

   /// <summary>
   /// Fixed-route Sandbox handler. It records each request as "METHOD absolute-URI", counts bearer
   /// headers, answers 400 for a UGI query that differs from the expected one, and answers 404 for
   /// any unknown path.
   /// </summary>
   private sealed class FixtureHttpHandler : HttpMessageHandler
   {
      /// <summary>
      /// Read by TestPinnedReadTransport to check the request count, the GET prefix and V2-only
      /// mark routes.
      /// </summary>
      public readonly List<string> Requests = [];
      /// <summary>
      /// Counts only requests whose Authorization scheme is exactly "Bearer". A request with no
      /// header or another scheme is not counted.
      /// </summary>
      public int BearerHeaders { get; private set; }

      protected override Task<HttpResponseMessage> SendAsync(
         HttpRequestMessage request,
         CancellationToken cancellationToken)
      {
         EExciseContract.DemandSandboxUri(request.RequestUri);
         Requests.Add(request.Method.Method + " " + request.RequestUri!.AbsoluteUri);
         if (request.Headers.Authorization?.Scheme == "Bearer") BearerHeaders++;
         // The UGI route answers only the exact expected query. Any other parameter order or
         // escaping gets 400 instead of data.
         if (request.RequestUri!.AbsolutePath
               == "/v1/economic-operators/" + EoId + "/unique-group-identifiers"
            && !MatchesFixedUgiQuery(request.RequestUri))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
         // Returns null for any unlisted path, and the response built below turns that into 404. A
         // V1 mark route is therefore answered with 404.
         string body = request.RequestUri!.AbsolutePath switch
         {
            "/v1/version" => "\"1.1.0\"",
            "/v1/economic-operators" =>
               "[{\"id\":\"" + EoId + "\",\"code\":\"TEST\",\"name\":\"ЕО\",\"taxId\":\"0000000000\",\"stateId\":1}]",
            "/v1/auth/permission-list/" + EoId =>
               "{\"success\":true,\"permissions\":[\"read.objects\",\"read.stamps\"]}",
            "/v1/economic-operators/" + EoId + "/details" =>
               "{\"success\":true,\"id\":\"" + EoId + "\",\"code\":\"TEST\",\"name\":\"ЕО\","
               + "\"taxId\":\"0000000000\",\"stateName\":\"Active\"}",
            "/v1/economic-operators/" + EoId + "/objects" =>
               "[{\"id\":\"" + ObjectId + "\",\"objectCode\":\"SHOP-1\",\"objectType\":\"Retail\",\"address\":\"Адреса\",\"economicOperatorCode\":\"TEST\"}]",
            "/v1/economic-operators/" + EoId + "/dictionaries" =>
               "{\"success\":true,\"items\":[{\"id\":1,\"name\":\"Довідник ЕО\"}],"
               + "\"totalItems\":1,\"totalPages\":1,\"currentPage\":1}",
            "/v1/directories/aed-types" =>
               "{\"results\":[{\"id\":2,\"name\":\"Тип АЕД\",\"code\":\"AED\"}]}",
            "/v1/directories/aed-statuses" =>
               "{\"aedStatuses\":[{\"id\":3,\"name\":\"Статус АЕД\"}]}",
            // Shared Sandbox directory ids must remain distinct with distinct codes.
            "/v1/directories/object-types" =>
               "[{\"id\":\"33333333-3333-3333-3333-333333333333\",\"code\":\"Retail\","
               + "\"name\":\"Магазин\",\"isActive\":true},"
               + "{\"id\":\"33333333-3333-3333-3333-333333333333\",\"code\":\"Warehouse\","
               + "\"name\":\"Склад\",\"isActive\":true}]",
            "/v1/economic-operators/" + EoId + "/excise-documents/counterparties" =>
               "{\"results\":[{\"id\":\"44444444-4444-4444-4444-444444444444\",\"name\":\"Контрагент\"}]}",
            // Mark lookup is live V2. The legacy V1 route is intentionally
            // absent from this fixture and an unexpected call fails the test.
            "/v2/economic-operators/" + EoId
               + "/excise-stamps/by-unique-identifier/TEST-MARK" =>
               "{\"economicOperatorId\":\"" + EoId + "\","
               + "\"id\":\"55555555-5555-5555-5555-555555555555\","
               + "\"uniqueIdentifier\":\"TEST-MARK\",\"readableNumber\":\"TEST-MARK\","
               + "\"serialNumber\":\"S1\",\"emStatus\":7,"
               + "\"uniqueIdentifierStatusId\":3,\"currentEoId\":\""
               + EoId + "\",\"currentObjectId\":\"" + ObjectId + "\","
               + "\"name\":\"Тестовий товар\",\"barcode\":\"123\",\"isMarked\":true,"
               + "\"updatedAt\":\"2026-09-13T12:00:00Z\"}",
            "/v1/economic-operators/" + EoId + "/unique-group-identifiers" =>
               "{\"success\":true,\"items\":[{"
               + "\"id\":\"66666666-6666-6666-6666-666666666666\","
               + "\"ugiNoteId\":\"77777777-7777-7777-7777-777777777777\","
               + "\"ugiCode\":\"TEST-UGI/+\",\"groupLevelId\":1,"
               + "\"groupTypeId\":1,\"eoId\":\"" + EoId + "\","
               + "\"objectId\":\"" + ObjectId + "\",\"objectCode\":\"SHOP-1\","
               + "\"createdAt\":\"2026-09-20T09:00:00Z\",\"quantity\":1,"
               + "\"statusId\":4,\"ugiNoteTypeId\":1,"
               + "\"currentEoId\":\"" + EoId + "\","
               + "\"currentObjectId\":\"" + ObjectId + "\","
               + "\"currentObjectCode\":\"SHOP-1\",\"isApplied\":false}],"
               + "\"currentPage\":1,\"pageSize\":20,\"hasNextPage\":false}",
            _ => null
         };
         return Task.FromResult(body is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK)
            {
               Content = new StringContent(body, Encoding.UTF8, "application/json")
            });
      }

      /// <summary>
      /// Ordinal comparison of the whole query, including the leading "?". "TEST-UGI/+" must be
      /// escaped as "TEST-UGI%2F%2B", and every parameter must appear in exactly this order.
      /// </summary>
      private static bool MatchesFixedUgiQuery(Uri uri)
      {
         return string.Equals(
            uri.Query,
            "?SearchString=TEST-UGI%2F%2B"
            + "&ListMode=1&Page=1&PageSize=20&SortBy=CreatedAt&IsSortAscending=false",
            StringComparison.Ordinal);
      }
   }
}
