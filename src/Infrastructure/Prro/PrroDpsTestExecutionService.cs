/*
 * Runs the DPS TEST checks and the OpenShift service job for one native fiscal profile, using the
 * runtime held in PrroNativeRuntimeRegistry. GetAvailability reports on that runtime without
 * throwing. GetProfileState reads the stored per-profile TEST snapshot. RunDiagnosticsAsync makes
 * four remote reads and upserts their outcome into that snapshot. For OpenShift, PrepareOpenShift
 * must first create a Pending job. ExecuteNextOpenShiftAsync then advances that job in one
 * transaction, makes the remote call with no transaction open, and records the outcome in a second
 * transaction.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Diagnostics and the OpenShift service job against the DPS developer TEST API through the
    /// registered TEST runtime. Without a registered, TEST-bound runtime every call stops before
    /// any network access and says so.
    /// </summary>
    public sealed class PrroDpsTestExecutionService
    {
        /// <summary>
        /// Builds a status report instead of throwing. IsConfigured is false when nothing is
        /// registered. TestOnlyBoundaryVerified and EndpointDisplay come only from a runtime that
        /// also implements IPrroDpsTestEndpointBoundRuntime; any other runtime reports false and
        /// null for them.
        /// </summary>
        public PrroDpsTestRuntimeAvailability GetAvailability()
        {
            // The registry is read once, so every field of the report describes the same runtime
            // instance.
            var runtime = PrroNativeRuntimeRegistry.Runtime;
            var bound = runtime as IPrroDpsTestEndpointBoundRuntime;
            return new PrroDpsTestRuntimeAvailability
            {
                IsConfigured = runtime != null && runtime.IsConfigured,
                Message = runtime == null ? "DPS TEST runtime не зареєстровано (потрібні КЕП та транспорт ДПС)." : runtime.ConfigurationMessage,
                SignerPublicKeyId = runtime?.SignerPublicKeyId,
                TestOnlyBoundaryVerified = bound != null && bound.IsTestOnlyBoundaryVerified,
                EndpointDisplay = bound?.EndpointDisplay
            };
        }

        /// <summary>
        /// Makes no network call. The identity fields come from the profile; the remaining fields
        /// come from the snapshot row that RunDiagnosticsAsync upserts.
        /// </summary>
        public PrroDpsTestProfileSnapshot GetProfileState(long storeId, long fiscalProfileId)
        {
            using var db = PrroSchema.Open();
            var profile = FiscalRoutingRepository.RequireProfile(db, null, storeId, fiscalProfileId);
            var snapshot = new PrroDpsTestProfileSnapshot
            {
                StoreId = storeId,
                FiscalProfileId = fiscalProfileId,
                FiscalProfileName = profile.Name,
                FiscalNumber = profile.FiscalNumber
            };
            using var cmd = PrroDb.Command(db, null, @"
SELECT status_rro_code, remote_open_shift, remote_online, last_signer, info_rro_code, last_check_code, ping_code, ping_success, last_error,
       last_probe_at, last_open_shift_at, updated_at
FROM prro_dps_test_profile_snapshots WHERE fiscal_profile_id=@id;", ("@id", fiscalProfileId));
            using var r = cmd.ExecuteReader();
            // No row means diagnostics have never been stored for this profile. The snapshot then
            // keeps only the identity fields and defaults for the rest.
            if (r.Read())
            {
                snapshot.StatusRroCode = PrroDb.NInt(r, 0);
                snapshot.RemoteOpenShift = PrroDb.NBool(r, 1);
                snapshot.RemoteOnline = PrroDb.NBool(r, 2);
                snapshot.LastSigner = PrroDb.Str(r, 3);
                snapshot.InfoRroCode = PrroDb.NInt(r, 4);
                snapshot.LastCheckCode = PrroDb.NInt(r, 5);
                snapshot.PingCode = PrroDb.NInt(r, 6);
                // This column is read as a plain bool rather than a nullable one, because
                // RunDiagnosticsAsync always writes a non-null value for ping_success.
                snapshot.PingSuccess = PrroDb.Bool(r, 7);
                snapshot.LastError = PrroDb.Str(r, 8);
                snapshot.LastProbeAt = PrroDb.NDate(r, 9);
                snapshot.LastOpenShiftAt = PrroDb.NDate(r, 10);
                snapshot.UpdatedAt = PrroDb.DateOf(r, 11);
            }
            return snapshot;
        }

        /// <summary>
        /// Applies two gates, in order: the runtime must be configured, and it must have a verified
        /// TEST-only boundary. Both failures throw InvalidOperationException.
        /// ExecuteNextOpenShiftAsync catches that type and turns it into an Unconfigured result.
        /// </summary>
        private static IPrroDpsTestExecutionRuntime RequireRuntime()
        {
            var runtime = PrroNativeRuntimeRegistry.Runtime;
            if (runtime == null || !runtime.IsConfigured)
                throw new InvalidOperationException(runtime?.ConfigurationMessage ?? "DPS TEST runtime не налаштовано. Мережевий виклик не виконувався.");
            // A configured runtime that does not implement the endpoint-bound interface is
            // rejected the same way as one whose boundary is unverified.
            if (!(runtime is IPrroDpsTestEndpointBoundRuntime bound) || !bound.IsTestOnlyBoundaryVerified)
                throw new InvalidOperationException("TEST-only межа runtime не підтверджена. Мережевий виклик не виконувався.");
            return runtime;
        }

        /// <summary>
        /// statusRro → infoRro → lastChk → ping, one call each; every outcome is recorded in the
        /// profile's TEST snapshot. Nothing here changes local shift or chain state.
        /// </summary>
        public async Task<PrroDpsTestProbeResult> RunDiagnosticsAsync(long storeId, long fiscalProfileId, CancellationToken cancellationToken)
        {
            var result = new PrroDpsTestProbeResult { FiscalProfileId = fiscalProfileId };
            string fiscalNumber;
            // The profile is read on a short-lived connection, which is closed before the awaited
            // network calls.
            using (var db = PrroSchema.Open())
            {
                var profile = FiscalRoutingRepository.RequireProfile(db, null, storeId, fiscalProfileId);
                // Profile problems are reported before runtime problems, because this check runs
                // ahead of RequireRuntime.
                if (!PrroNativeState.IsNative(profile) || string.IsNullOrWhiteSpace(profile.FiscalNumber))
                    throw new InvalidOperationException("Профіль не є Native ПРРО з фіскальним номером.");
                fiscalNumber = profile.FiscalNumber;
            }
            // This call sits outside the try block. A missing or unverified runtime therefore
            // throws to the caller, and no snapshot row is written.
            var runtime = RequireRuntime();
            // These locals start as null. If a step throws, the fields of that step and of every
            // later step are stored as null, while earlier steps keep the values they set.
            int? statusCode = null, infoCode = null, lastCheckCode = null, pingCode = null;
            bool? openShift = null, online = null;
            string signer = null, error = null;
            var pingSuccess = false;
            try
            {
                var status = await runtime.GetStatusAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                statusCode = status?.StatusCode;
                // Shift and online flags are kept only from a successful statusRro. A failed reply
                // stores null, not false.
                openShift = status?.IsSuccess == true ? status.OpenShift : (bool?)null;
                online = status?.IsSuccess == true ? status.Online : (bool?)null;
                signer = status?.LastSigner;
                // Each step adds one readable line: "—" when the reply is null, otherwise the
                // status code followed by either the result details or the error message.
                result.Steps.Add("statusRro: " + (status == null ? "—" : status.StatusCode + (status.IsSuccess ? " · shift=" + (status.OpenShift ? "open" : "closed") : " · " + status.ErrorMessage)));

                var info = await runtime.GetInfoAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                infoCode = info?.StatusCode;
                result.Steps.Add("infoRro: " + (info == null ? "—" : info.StatusCode + (info.IsSuccess ? " · " + info.Name + " · " + info.TaxNumber : " · " + info.ErrorMessage)));

                var last = await runtime.GetLastCheckAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                lastCheckCode = last?.StatusCode;
                result.Steps.Add("lastChk: " + (last == null ? "—" : last.StatusCode + (last.IsSuccess ? " · id=" + last.Id : " · " + last.ErrorMessage)));

                var ping = await runtime.PingAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false);
                pingCode = ping?.DpsStatusCode;
                pingSuccess = ping?.Success == true;
                result.Steps.Add("ping: " + (ping == null ? "—" : ping.DpsStatusCode + " · " + ping.Message));
                // lastChk does not affect Success. A run where statusRro, infoRro and ping all
                // succeed passes even if lastChk failed.
                result.Success = status?.IsSuccess == true && info?.IsSuccess == true && pingSuccess;
                result.Message = result.Success ? "DPS TEST діагностика пройдена." : "DPS TEST діагностика завершилась із зауваженнями.";
            }
            catch (Exception ex)
            {
                // Every exception is caught here, including cancellation. The lines already added
                // to result.Steps remain, and the message is stored as last_error.
                error = ex.Message;
                result.Success = false;
                result.Message = "DPS TEST діагностика перервана: " + ex.Message;
            }
            // A fresh connection opens after the remote calls. The upsert overwrites every listed
            // column, so a run interrupted after statusRro stores null info, lastChk and ping
            // codes. last_open_shift_at is not in the column list and is left unchanged.
            using (var db = PrroSchema.Open())
            {
                var now = PrroDb.Now();
                PrroDb.Execute(db, null, @"
INSERT INTO prro_dps_test_profile_snapshots(fiscal_profile_id, store_id, status_rro_code, remote_open_shift, remote_online, last_signer, info_rro_code,
       last_check_code, ping_code, ping_success, last_error, last_probe_at, updated_at)
VALUES(@profile, @store, @status, @open, @online, @signer, @info, @last, @ping, @pingOk, @error, @now, @now)
ON CONFLICT(fiscal_profile_id) DO UPDATE SET status_rro_code=excluded.status_rro_code, remote_open_shift=excluded.remote_open_shift,
    remote_online=excluded.remote_online, last_signer=excluded.last_signer, info_rro_code=excluded.info_rro_code, last_check_code=excluded.last_check_code,
    ping_code=excluded.ping_code, ping_success=excluded.ping_success, last_error=excluded.last_error, last_probe_at=excluded.last_probe_at, updated_at=excluded.updated_at;",
                    ("@profile", fiscalProfileId), ("@store", storeId), ("@status", statusCode), ("@open", openShift), ("@online", online), ("@signer", signer),
                    ("@info", infoCode), ("@last", lastCheckCode), ("@ping", pingCode), ("@pingOk", pingSuccess), ("@error", error), ("@now", now));
            }
            return result;
        }

        /// <summary>
        /// Creates the pending service job that ExecuteNextOpenShiftAsync requires; this method
        /// must run first. It returns whatever PrroNativeState.PrepareServiceJob returns.
        /// </summary>
        public long PrepareOpenShift(long storeId, long fiscalProfileId)
            => PrroNativeState.PrepareServiceJob(storeId, fiscalProfileId, PrroNativeServiceOperations.OpenShift);

        /// <summary>
        /// Executes the pending OpenShift job of a profile once. Success opens the local shift;
        /// an unclear outcome leaves both job and shift in NeedsReview; nothing is retried.
        /// </summary>
        public async Task<PrroDpsTestServiceExecutionResult> ExecuteNextOpenShiftAsync(long storeId, long fiscalProfileId, CancellationToken cancellationToken)
        {
            var result = new PrroDpsTestServiceExecutionResult { FiscalProfileId = fiscalProfileId, OperationType = PrroNativeServiceOperations.OpenShift };
            IPrroDpsTestExecutionRuntime runtime;
            // Only the runtime gate is caught here. An Unconfigured result is returned before the
            // database is opened, so no job or shift is touched.
            try { runtime = RequireRuntime(); }
            catch (InvalidOperationException ex)
            {
                result.FinalState = PrroDpsTestExecutionStates.Unconfigured;
                result.Message = ex.Message;
                return result;
            }

            string fiscalNumber;
            // The first transaction validates the job and the shift, moves the job to Sending and
            // the shift to Opening, then commits before the network call. If the process stops
            // during the call, the job remains in Sending rather than Pending, and this method
            // then refuses to send it again.
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var profile = FiscalRoutingRepository.RequireProfile(db, tx, storeId, fiscalProfileId);
                fiscalNumber = profile.FiscalNumber;
                var job = PrroNativeState.GetActiveServiceJob(db, tx, fiscalProfileId);
                // Only the profile's active job is considered. The result is Unsupported unless
                // that job is an OpenShift job still in Pending; in that case ServiceJobId stays
                // unset.
                if (job == null || job.OperationType != PrroNativeServiceOperations.OpenShift || job.Status != PrroNativeServiceJobStatuses.Pending)
                {
                    result.FinalState = PrroDpsTestExecutionStates.Unsupported;
                    result.Message = "Немає Pending OpenShift job для цього ПРРО. Спочатку підготуйте його.";
                    return result;
                }
                var shift = PrroNativeState.GetShift(db, tx, profile);
                // The shift must be Closed. The result carries the job id, but the return happens
                // before any transition, so the job stays Pending.
                if (shift.Status != PrroNativeShiftStatuses.Closed)
                {
                    result.ServiceJobId = job.Id;
                    result.FinalState = PrroDpsTestExecutionStates.Error;
                    result.Message = "Локальна зміна не закрита (" + shift.Status + ").";
                    return result;
                }
                result.ServiceJobId = job.Id;
                // The job passes through Preparing to Sending in two steps. Each step names the
                // status it expects to leave.
                PrroNativeState.TransitionService(db, tx, job.Id, PrroNativeServiceJobStatuses.Pending, PrroNativeServiceJobStatuses.Preparing, "DPS TEST OpenShift preparing");
                PrroNativeState.TransitionService(db, tx, job.Id, PrroNativeServiceJobStatuses.Preparing, PrroNativeServiceJobStatuses.Sending, "DPS TEST OpenShift sending");
                PrroNativeState.SetShift(db, tx, storeId, fiscalProfileId, PrroNativeShiftStatuses.Opening, null);
                tx.Commit();
            }

            // This flag is set before the await, so the caller knows the service may have been
            // reached even if the call throws.
            result.RemoteCallStarted = true;
            PrroShiftActionResult action = null;
            string failure = null;
            // An exception is kept as text and leaves action null, which sends the outcome to the
            // NeedsReview branch below.
            try { action = await runtime.OpenShiftAsync(fiscalProfileId, fiscalNumber, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) { failure = ex.Message; }

            // The second transaction records exactly one of three outcomes: Done, Error, or
            // NeedsReview.
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var now = PrroDb.Now();
                // AlreadyOpen counts as success: the job becomes Done and the local shift becomes
                // Open, just as when the shift is newly opened.
                if (action != null && (action.Success || action.AlreadyOpen))
                {
                    PrroNativeState.TransitionService(db, tx, result.ServiceJobId, PrroNativeServiceJobStatuses.Sending, PrroNativeServiceJobStatuses.Done,
                        action.AlreadyOpen ? "DPS TEST: shift already open by this signer" : "DPS TEST: shift opened");
                    PrroNativeState.SetShift(db, tx, storeId, fiscalProfileId, PrroNativeShiftStatuses.Open, null);
                    // The service's DpsId is stored as the shift token, after SetShift has written
                    // the Open state.
                    PrroDb.Execute(db, tx, "UPDATE prro_native_shift_state SET shift_token=@token WHERE fiscal_profile_id=@id;", ("@token", action.DpsId), ("@id", fiscalProfileId));
                    // This is an UPDATE only. If diagnostics never created a snapshot row for the
                    // profile, no open time is recorded.
                    PrroDb.Execute(db, tx, "UPDATE prro_dps_test_profile_snapshots SET last_open_shift_at=@now, updated_at=@now WHERE fiscal_profile_id=@id;", ("@now", now), ("@id", fiscalProfileId));
                    result.Success = true;
                    result.FinalState = PrroDpsTestExecutionStates.Done;
                }
                else if (action != null && action.DpsStatusCode.HasValue && action.DpsStatusCode.Value < 0 && !action.ReconciledAfterUncertainTransport)
                {
                    // The service answered with a definite refusal: nothing was opened remotely.
                    PrroNativeState.TransitionService(db, tx, result.ServiceJobId, PrroNativeServiceJobStatuses.Sending, PrroNativeServiceJobStatuses.Error,
                        "DPS TEST refused OpenShift", action.Message);
                    // On a refusal, for example DpsStatusCode -1 with no reconciliation, the job
                    // goes to Error and the shift goes back to Closed. Closed is the state this
                    // method requires before another attempt.
                    PrroNativeState.SetShift(db, tx, storeId, fiscalProfileId, PrroNativeShiftStatuses.Closed, null, action.Message);
                    result.FinalState = PrroDpsTestExecutionStates.Error;
                }
                else
                {
                    // This branch covers a thrown call, a null reply, a non-negative failure code,
                    // and a refusal that was reconciled after an uncertain transport. The
                    // exception text takes precedence over the reply message.
                    var message = failure ?? action?.Message ?? "Невизначена відповідь.";
                    PrroNativeState.TransitionService(db, tx, result.ServiceJobId, PrroNativeServiceJobStatuses.Sending, PrroNativeServiceJobStatuses.NeedsReview,
                        "DPS TEST OpenShift outcome unknown", message);
                    // The shift is also set to NeedsReview. It is then no longer Closed, so later
                    // OpenShift runs stop at the shift check.
                    PrroNativeState.SetShift(db, tx, storeId, fiscalProfileId, PrroNativeShiftStatuses.NeedsReview, null, message);
                    result.NeedsReview = true;
                    result.FinalState = PrroDpsTestExecutionStates.NeedsReview;
                }
                tx.Commit();
            }
            // The status code and DpsId are copied for every outcome; both are null when the call
            // threw.
            result.DpsStatusCode = action?.DpsStatusCode;
            result.DpsId = action?.DpsId;
            // action cannot be null when Success is true, because success is only set in the
            // branch that requires a non-null reply.
            result.Message = result.Success
                ? "DPS TEST: зміну відкрито." + (action.AlreadyOpen ? " (вже була відкрита цим підписувачем)" : string.Empty)
                : result.NeedsReview
                    ? "Результат OpenShift невизначений: " + (failure ?? action?.Message) + ". Потрібна звірка statusRro."
                    : "DPS TEST відхилив OpenShift: " + action?.Message;
            return result;
        }
    }
}
