/*
 * Runs the read-only e-Excise calls through an IEExciseReadClient built by a factory, creating and
 * disposing one client per operation, and hands sync results to EExciseRepository, which holds the
 * state. Foundation sync opens a journal run and gathers everything into an EExciseSyncSnapshot.
 * It then commits the snapshot with the current token fingerprint, or marks the run failed with a
 * short error code. Lookups and document reads validate their ids with EExciseSandboxClient
 * helpers and return the client's results directly. The signing review reads the document twice
 * around its validation report and rejects the result if the token fingerprint changed in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Read-only e-Excise operations on the XTrace Sandbox: version probe, foundation sync into
    /// the local cache (all or nothing), live mark and UGI lookups, and AED reads. Each call
    /// creates its own client; the token fingerprint ties a read acceptance to the token used.
    /// </summary>
    public sealed class EExciseService
    {
        /// <summary>
        /// Thrown when no token fingerprint is available, or when it differs after the signing
        /// review reads.
        /// </summary>
        private const string TokenChanged = "XTRACE_AED_REVIEW_TOKEN_CHANGED";
        private readonly EExciseRepository _repository;
        private readonly Func<IEExciseReadClient> _clientFactory;
        /// <summary>
        /// May be null; sync then commits a null fingerprint, and ReadSigningReviewAsync always
        /// throws TokenChanged.
        /// </summary>
        private readonly Func<string> _tokenFingerprint;

        public EExciseService(EExciseRepository repository, Func<IEExciseReadClient> clientFactory, Func<string> tokenFingerprint)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _tokenFingerprint = tokenFingerprint;
        }

        /// <summary>
        /// Falls back to a new EExciseSettingsService when settings is null. Each factory call
        /// builds a fresh sandbox client with the current token, or null when none is stored, and
        /// with automatic redirects turned off.
        /// </summary>
        public static EExciseService CreateDefault(EExciseSettingsService settings)
        {
            EExciseSettingsService tokens = settings ?? new EExciseSettingsService();
            return new EExciseService(
                new EExciseRepository(),
                () => new EExciseSandboxClient(tokens.HasToken ? tokens.GetToken() : null, new HttpClientHandler { AllowAutoRedirect = false }, 30),
                () => tokens.GetTokenFingerprint());
        }

        /// <summary>
        /// The reported version is recorded before it is returned; if the client throws, the
        /// exception propagates and nothing is recorded.
        /// </summary>
        public async Task<string> ProbeVersionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (IEExciseReadClient client = _clientFactory())
            {
                string version = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                _repository.RecordApiVersion(version);
                return version;
            }
        }

        /// <summary>
        /// Reads the operators and, for the chosen operator (or the only one), its permissions,
        /// details, objects, directories and counterparties, then replaces the cache in one
        /// transaction. Any failure leaves the cache and selection as they were and withdraws the
        /// read acceptance.
        /// </summary>
        public async Task<EExciseSyncSnapshot> SyncFoundationAsync(string economicOperatorId, CancellationToken cancellationToken)
        {
            // Checked before the journal entry, so a call already cancelled leaves no run row.
            cancellationToken.ThrowIfCancellationRequested();
            string run = _repository.BeginSyncRun(economicOperatorId);
            try
            {
                var snapshot = new EExciseSyncSnapshot();
                using (IEExciseReadClient client = _clientFactory())
                {
                    // Checked before any remote read. The message is upper case with underscores,
                    // so ErrorCode journals it unchanged as the run's error code.
                    if (!string.Equals(client.ContractSha256, EExciseContract.ContractSha256, StringComparison.Ordinal))
                        throw new InvalidOperationException("XTRACE_CONTRACT_MISMATCH");
                    snapshot.ApiVersion = await client.GetVersionAsync(cancellationToken).ConfigureAwait(false);
                    snapshot.EconomicOperators = (await client.GetEconomicOperatorsAsync(cancellationToken).ConfigureAwait(false)).ToList();
                    string eo = economicOperatorId;
                    // With no operator requested and exactly one returned, that one is used. With
                    // two returned and none requested, the snapshot holds only the version and the
                    // operator list, and no operator is selected.
                    if (string.IsNullOrWhiteSpace(eo) && snapshot.EconomicOperators.Count == 1) eo = snapshot.EconomicOperators[0].Id;
                    if (!string.IsNullOrWhiteSpace(eo))
                    {
                        // The match ignores case, but the id as the caller gave it, not the remote
                        // casing, is stored as the selection.
                        if (!snapshot.EconomicOperators.Any(x => string.Equals(x.Id, eo, StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("XTRACE_EO_NOT_AVAILABLE");
                        snapshot.SelectedEconomicOperatorId = eo;
                        snapshot.Permissions = (await client.GetPermissionsAsync(eo, cancellationToken).ConfigureAwait(false)).ToList();
                        snapshot.OperatorDetails = await client.GetEconomicOperatorDetailsAsync(eo, cancellationToken).ConfigureAwait(false);
                        snapshot.Objects = (await client.GetObjectsAsync(eo, cancellationToken).ConfigureAwait(false)).ToList();
                        snapshot.DirectoryItems = (await client.GetFoundationDirectoriesAsync(eo, cancellationToken).ConfigureAwait(false)).ToList();
                        snapshot.Counterparties = (await client.GetCounterpartiesAsync(eo, cancellationToken).ConfigureAwait(false)).ToList();
                    }
                }
                // Checked again after all reads, so a cancellation that arrives during the last
                // read prevents the commit.
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.CompletedAtUtc = DateTime.UtcNow;
                // The stored selected object id and the fingerprint taken now are passed along,
                // which binds the commit to the token in use at this moment.
                _repository.CommitFoundationSync(run, snapshot, _repository.GetSettings().SelectedObjectId, _tokenFingerprint?.Invoke());
                return snapshot;
            }
            catch (Exception ex)
            {
                // A failure to journal is logged and swallowed, so the bare throw below rethrows
                // the original exception with its stack trace.
                try { _repository.FailSyncRun(run, ErrorCode(ex)); }
                catch (Exception journal) { DiagnosticsService.WriteOperationalLog("eexcise-sync-journal", journal); }
                throw;
            }
        }

        public async Task<EExciseMarkLookup> LookupMarkAsync(string economicOperatorId, string uniqueIdentifier, CancellationToken cancellationToken)
        {
            // Both values are validated before any client is created, and the trimmed forms are
            // what is sent.
            EExciseSandboxClient.DemandId(economicOperatorId);
            EExciseSandboxClient.DemandSelector(uniqueIdentifier);
            using (IEExciseReadClient client = _clientFactory())
                return await client.GetMarkAsync(economicOperatorId.Trim(), uniqueIdentifier.Trim(), cancellationToken).ConfigureAwait(false);
        }

        public async Task<EExciseUgiLookup> LookupUgiAsync(string economicOperatorId, string ugiCode, CancellationToken cancellationToken)
        {
            EExciseSandboxClient.DemandId(economicOperatorId);
            EExciseSandboxClient.DemandSelector(ugiCode);
            using (IEExciseReadClient client = _clientFactory())
                return await client.GetUgiAsync(economicOperatorId.Trim(), ugiCode.Trim(), cancellationToken).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<EExciseDocumentSummary>> ReadDocumentsAsync(string economicOperatorId, EExciseDocumentFilter filter, CancellationToken cancellationToken)
        {
            EExciseSandboxClient.DemandId(economicOperatorId);
            using (IEExciseReadClient client = _clientFactory())
                return await client.GetDocumentsAsync(economicOperatorId, filter, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Complete details plus status history, or a failure; never a partial inspection.</summary>
        public async Task<EExciseDocumentInspection> InspectDocumentAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            EExciseSandboxClient.DemandId(economicOperatorId);
            EExciseSandboxClient.DemandId(documentId);
            using (IEExciseReadClient client = _clientFactory())
            {
                // Details are read before history, and any exception propagates before an
                // inspection is built, so a caller never receives one half.
                EExciseDocumentDetails details = await client.GetDocumentAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                IReadOnlyList<EExciseDocumentStatusChange> history = await client.GetDocumentHistoryAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                return new EExciseDocumentInspection { Document = details, History = history };
            }
        }

        /// <summary>The document with its saved XTrace validation report, bound to the document number.</summary>
        public async Task<EExciseValidationInspection> ReadDocumentValidationAsync(string economicOperatorId, string documentId, CancellationToken cancellationToken)
        {
            EExciseSandboxClient.DemandId(economicOperatorId);
            EExciseSandboxClient.DemandId(documentId);
            using (IEExciseReadClient client = _clientFactory())
            {
                EExciseDocumentDetails details = await client.GetDocumentAsync(economicOperatorId, documentId, cancellationToken).ConfigureAwait(false);
                // The report is requested with the number taken from the fetched details, tying it
                // to that document's own number.
                EExciseDocumentValidation validation = await client.GetDocumentValidationAsync(economicOperatorId, documentId, details.Number, cancellationToken).ConfigureAwait(false);
                return new EExciseValidationInspection { Document = details, Result = validation };
            }
        }

        /// <summary>
        /// Reads the details, the saved validation report and the details again, and builds the
        /// pre-signing review. The token must stay the same for the whole read.
        /// </summary>
        public async Task<EExciseAedSigningReview> ReadSigningReviewAsync(User user, string economicOperatorId, string documentId, string expectedNumber,
            EExciseAedSigningParty party, CancellationToken cancellationToken)
        {
            // The permission check runs before any id validation or network call.
            PermissionService.Demand(user, "eexcise.manage", "перевірка АЕД перед підписанням");
            string eo = EExciseSandboxClient.DemandId(economicOperatorId);
            string id = EExciseSandboxClient.DemandId(documentId);
            // Rejects every other value, including integers cast to the enum.
            if (party != EExciseAedSigningParty.Sender && party != EExciseAedSigningParty.Recipient && party != EExciseAedSigningParty.Custodian)
                throw new ArgumentOutOfRangeException(nameof(party));
            // Captured before any read; a missing fingerprint fails at once with the same code as
            // a change.
            string fingerprint = _tokenFingerprint?.Invoke();
            if (string.IsNullOrWhiteSpace(fingerprint)) throw new InvalidOperationException(TokenChanged);
            cancellationToken.ThrowIfCancellationRequested();
            using (IEExciseReadClient client = _clientFactory())
            {
                // These two reads bracket the validation read, and both results go to
                // EExciseAedSigningReviewPolicy.Review along with expectedNumber.
                EExciseDocumentDetails before = await client.GetDocumentAsync(eo, id, cancellationToken).ConfigureAwait(false);
                // Unlike ReadDocumentValidationAsync, this call uses the caller's expectedNumber
                // instead of the fetched number.
                EExciseDocumentValidation validation = await client.GetDocumentValidationAsync(eo, id, expectedNumber, cancellationToken).ConfigureAwait(false);
                EExciseDocumentDetails after = await client.GetDocumentAsync(eo, id, cancellationToken).ConfigureAwait(false);
                // Compared after all three reads, so results obtained while the token was replaced
                // are discarded instead of reviewed.
                if (!string.Equals(fingerprint, _tokenFingerprint(), StringComparison.Ordinal))
                    throw new InvalidOperationException(TokenChanged);
                return EExciseAedSigningReviewPolicy.Review(eo, id, expectedNumber, party, before, after, validation, DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Cancellation maps to XTRACE_CANCELLED. A message of 1 to 64 characters drawn only from
        /// A–Z, 0–9 and underscore passes through, as XTRACE_EO_NOT_AVAILABLE does. Anything else,
        /// such as a lowercase message or one of 65 characters, becomes XTRACE_READ_FAILED.
        /// </summary>
        private static string ErrorCode(Exception ex)
        {
            if (ex is OperationCanceledException) return "XTRACE_CANCELLED";
            string message = ex.Message ?? string.Empty;
            return message.Length > 0 && message.Length <= 64 && message.All(c => (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_')
                ? message
                : "XTRACE_READ_FAILED";
        }
    }
}
