/*
 * Ties the posting of sales and returns to the Native PRRO fiscal flow in three parts. Before
 * posting, the preflight service checks routing, product fiscal data, excise marks and payment
 * mappings, and DemandCanPostReturn refuses returns that would break the native tie. After a
 * document is committed, the static bridge creates a payment/fiscal saga and prepares its payload.
 * It then upserts one outcome row into prro_cashier_status, keyed by operation type and document
 * id. The status service later reads that row together with the saga snapshot to build the cashier
 * banner, so it depends on what Record wrote or on a saga it can find directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Hooks of the sale and return repositories into Native PRRO. Before a return is posted it
    /// refuses returns that would break the tie to a natively fiscalised sale; after a document
    /// is committed it prepares the payment/fiscal saga. Nothing here can undo a committed
    /// document: after-commit failures are recorded as cashier attention, never thrown.
    /// </summary>
    public static class PrroCashierWorkflowAutoBridge
    {
        /// <summary>
        /// Throws when the sale was fiscalised by Native PRRO and the return cannot be fiscalised
        /// the same way: through another channel, with the module switched off, or before the
        /// original receipts are confirmed. Sales without native fiscal legs are not affected.
        /// </summary>
        public static void DemandCanPostReturn(long saleId, bool enqueueFiscalReturn, bool enqueueMiniT400Return)
        {
            // A non-positive id means there is no stored sale to protect, so the return is allowed
            // without touching the database.
            if (saleId <= 0) return;
            using var db = Database.OpenConnection();
            // Only non-cancelled legs whose provider snapshot is Native PRRO count, so a sale
            // fiscalised only by other providers gives 0 and passes unchecked.
            var nativeLegs = PrroDb.ScalarLong(db, null,
                "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale AND status<>'Cancelled' AND provider_type_snapshot=@provider;",
                ("@sale", saleId), ("@provider", FiscalProviderTypes.OutPostPrro));
            if (nativeLegs == 0) return;
            // Either flag would fiscalise the return through another channel than the one that
            // fiscalised the sale, so both are refused once a native leg exists.
            if (enqueueFiscalReturn || enqueueMiniT400Return)
                throw new InvalidOperationException("Продаж фіскалізовано через Native ПРРО. Повернення має проходити через ті самі ПРРО, а не через CheckBox чи MINI-T400ME.");
            if (!ModuleRuntime.IsEnabled(ModuleKeys.NativePrro))
                throw new InvalidOperationException("Продаж фіскалізовано через Native ПРРО, а модуль Native ПРРО зараз вимкнено. Повернення без фіскального чека повернення заборонене.");
            // The check runs on this method's own connection with no transaction; EvaluateReturn
            // reuses the same helper and turns its exception into a preflight issue.
            RequireOriginalReceiptsDone(db, null, saleId);
        }

        /// <summary>
        /// Raises InvalidOperationException unless every non-cancelled leg of the sale has a Done
        /// fiscal job; the transaction parameter lets a caller run the check inside its own
        /// transaction. Unlike the first query in DemandCanPostReturn, this one does not filter on
        /// provider.
        /// </summary>
        internal static void RequireOriginalReceiptsDone(SqliteConnection db, SqliteTransaction tx, long saleId)
        {
            var legs = PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale AND status<>'Cancelled';", ("@sale", saleId));
            if (legs == 0) throw new InvalidOperationException("Початковий продаж #" + saleId + " не фіскалізувався через Native ПРРО.");
            // The LEFT JOIN makes a leg with no job row count as not done (j.id IS NULL). It also
            // counts each joined job row whose status is not Done, so a leg with one Done job and
            // one other job adds 1 and still blocks the return.
            var notDone = PrroDb.ScalarLong(db, tx, @"
SELECT COUNT(*) FROM fiscal_sale_legs l
LEFT JOIN prro_fiscal_jobs j ON j.sale_leg_id=l.id
WHERE l.sale_id=@sale AND l.status<>'Cancelled' AND (j.id IS NULL OR j.status<>'Done');", ("@sale", saleId));
            if (notDone > 0)
                throw new InvalidOperationException("Початковий чек Native ПРРО продажу #" + saleId + " ще не підтверджено (" + notDone + " частин). Повернення можливе після фіскалізації продажу.");
        }

        /// <summary>
        /// SourceDocumentId is filled before the null check so the returned result still names the
        /// document. The early return skips Record, which leaves no status row; the status service
        /// then falls back to a direct saga lookup.
        /// </summary>
        public static PrroCashierWorkflowResult AfterSaleCommitted(Sale sale, bool enqueueFiscalReceipt, bool otherDeviceReceipt)
        {
            var result = new PrroCashierWorkflowResult { OperationType = PrroPaymentFiscalSagaOperations.Sale, SourceDocumentId = sale?.Id ?? 0 };
            if (sale == null || sale.Id <= 0 || !ModuleRuntime.IsEnabled(ModuleKeys.NativePrro)) return result;
            // Either flag means the receipt goes through another device or channel, and Run only
            // records LegacyFiscalChannel without creating a saga.
            return Run(result, enqueueFiscalReceipt || otherDeviceReceipt, sale.CashRegisterId,
                storeId => new PrroPaymentFiscalSagaService().PrepareSale(storeId, sale.Id));
        }

        public static PrroCashierWorkflowResult AfterReturnCommitted(SaleReturn saleReturn, bool enqueueFiscalReturn, bool enqueueMiniT400Return)
        {
            var result = new PrroCashierWorkflowResult { OperationType = PrroPaymentFiscalSagaOperations.Return, SourceDocumentId = saleReturn?.Id ?? 0 };
            if (saleReturn == null || saleReturn.Id <= 0 || !ModuleRuntime.IsEnabled(ModuleKeys.NativePrro)) return result;
            try
            {
                // Only returns of natively fiscalised sales become native return receipts.
                using var db = Database.OpenConnection();
                // This count includes cancelled legs, unlike the pre-post checks; a return of a
                // sale with no leg rows at all is left to other channels and nothing is recorded.
                if (PrroDb.ScalarLong(db, null, "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale;", ("@sale", saleReturn.SaleId)) == 0)
                    return result;
            }
            catch (Exception ex)
            {
                // Logging is wrapped so a diagnostics failure cannot escape after the return is
                // already committed; the unrecorded result is returned as a no-op.
                try { DiagnosticsService.WriteOperationalLog("native-prro-return-bridge", ex); } catch { }
                return result;
            }
            var cashRegisterId = saleReturn.CashRegisterId;
            // The in-memory return may carry no register id, so the stored sale_returns row is
            // read to find the register that routes to a store.
            if (cashRegisterId <= 0)
            {
                using var db = Database.OpenConnection();
                cashRegisterId = PrroDb.ScalarLong(db, null, "SELECT cash_register_id FROM sale_returns WHERE id=@id;", ("@id", saleReturn.Id));
            }
            return Run(result, enqueueFiscalReturn || enqueueMiniT400Return, cashRegisterId,
                storeId => new PrroPaymentFiscalSagaService().PrepareReturn(storeId, saleReturn.Id));
        }

        /// <summary>
        /// Shared after-commit path. It either records the legacy channel or resolves the store,
        /// creates the saga through the supplied delegate and prepares its payload. Every failure
        /// becomes ResultKind Attention with the error text, and the outcome is recorded once at
        /// the end.
        /// </summary>
        private static PrroCashierWorkflowResult Run(PrroCashierWorkflowResult result, bool otherChannel, long cashRegisterId,
            Func<long, PrroPaymentFiscalSagaSnapshot> prepare)
        {
            try
            {
                if (otherChannel)
                {
                    result.ResultKind = PrroCashierWorkflowResultKinds.LegacyFiscalChannel;
                    result.Message = "Документ фіскалізується іншим каналом.";
                    // Record here sits inside the try. If it throws, the outer catch turns the
                    // result into Attention and the final Record below stores that instead.
                    Record(result);
                    return result;
                }
                // A register without a store yields a null StoreId and an exception that the outer
                // catch turns into Attention with the register number in the message.
                var storeId = new FiscalRoutingRepository().GetStoreIdForCashRegister(cashRegisterId);
                result.StoreId = storeId > 0 ? storeId : (long?)null;
                if (storeId <= 0) throw new InvalidOperationException("Каса #" + cashRegisterId + " не прив'язана до магазину.");
                // The saga id and status are copied before payload preparation, so the recorded
                // row links the saga even when preparation fails afterwards.
                var snapshot = prepare(storeId);
                result.SagaId = snapshot.Saga.Id;
                result.SagaStatus = snapshot.Saga.Status;
                // The nested try separates a saga that exists but has no payload from a saga that
                // was never created. The banner reports the first through the saga's own status
                // and the second as an error.
                try
                {
                    var preparation = new PrroFiscalPostCommitPreparationService().PrepareSaga(snapshot.Saga.Id);
                    result.Message = preparation.Message;
                    // Preparation can succeed yet ask for attention; that maps to Attention,
                    // otherwise Prepared.
                    result.ResultKind = preparation.RequiresAttention ? PrroCashierWorkflowResultKinds.Attention : PrroCashierWorkflowResultKinds.Prepared;
                }
                catch (Exception preparationError)
                {
                    result.ResultKind = PrroCashierWorkflowResultKinds.Attention;
                    result.Message = "Saga створено, але fiscal payload не підготовлено: " + preparationError.Message;
                }
            }
            catch (Exception ex)
            {
                result.ResultKind = PrroCashierWorkflowResultKinds.Attention;
                result.Message = ex.Message;
                // Logging is wrapped so a diagnostics failure cannot throw out of an after-commit
                // hook.
                try { DiagnosticsService.WriteOperationalLog("native-prro-cashier-bridge", ex); } catch { }
            }
            // The final write is best-effort: a failure is only logged and the computed result is
            // still returned to the caller.
            try { Record(result); }
            catch (Exception ex)
            {
                try { DiagnosticsService.WriteOperationalLog("native-prro-cashier-status", ex); } catch { }
            }
            return result;
        }

        /// <summary>
        /// Upserts one row per operation type and source document. Repeated calls overwrite store,
        /// saga, kind, status and message and move updated_at, while created_at keeps its first
        /// value because the conflict update does not touch it. SagaStatus is stored as
        /// workflow_status.
        /// </summary>
        internal static void Record(PrroCashierWorkflowResult result)
        {
            using var db = PrroSchema.Open();
            var now = PrroDb.Now();
            PrroDb.Execute(db, null, @"
INSERT INTO prro_cashier_status(operation_type, source_document_id, store_id, saga_id, result_kind, workflow_status, message, created_at, updated_at)
VALUES(@op, @source, @store, @saga, @kind, @status, @message, @now, @now)
ON CONFLICT(operation_type, source_document_id) DO UPDATE SET store_id=excluded.store_id, saga_id=excluded.saga_id, result_kind=excluded.result_kind,
    workflow_status=excluded.workflow_status, message=excluded.message, updated_at=excluded.updated_at;",
                ("@op", result.OperationType), ("@source", result.SourceDocumentId), ("@store", result.StoreId), ("@saga", result.SagaId),
                ("@kind", result.ResultKind), ("@status", result.SagaStatus), ("@message", result.Message), ("@now", now));
        }
    }

    /// <summary>
    /// The Native PRRO banner of the cashier screens: what happened to the fiscal side of a
    /// posted sale or return.
    /// </summary>
    public sealed class PrroCashierStatusService
    {
        /// <summary>
        /// Sales and returns share one lookup and differ only in the operation type that keys the
        /// status row and saga search.
        /// </summary>
        public PrroCashierStatusView GetSale(long saleId) => Get(PrroPaymentFiscalSagaOperations.Sale, saleId);

        public PrroCashierStatusView GetReturn(long returnId) => Get(PrroPaymentFiscalSagaOperations.Return, returnId);

        /// <summary>
        /// Builds the banner from the recorded bridge outcome and the live saga snapshot; an empty
        /// view, with no title or severity set, means there is nothing native to show.
        /// </summary>
        private static PrroCashierStatusView Get(string operationType, long sourceDocumentId)
        {
            var view = new PrroCashierStatusView { OperationType = operationType, SourceDocumentId = sourceDocumentId };
            // A non-positive id cannot have a status row or saga, so an empty view is returned
            // without opening the database.
            if (sourceDocumentId <= 0) return view;
            using var db = PrroSchema.Open();
            PrroCashierStatusRecord record = null;
            using (var cmd = PrroDb.Command(db, null, @"
SELECT store_id, saga_id, result_kind, workflow_status, message, created_at, updated_at
FROM prro_cashier_status WHERE operation_type=@op AND source_document_id=@source;", ("@op", operationType), ("@source", sourceDocumentId)))
            using (var r = cmd.ExecuteReader())
                if (r.Read())
                    record = new PrroCashierStatusRecord
                    {
                        OperationType = operationType,
                        SourceDocumentId = sourceDocumentId,
                        StoreId = PrroDb.NLong(r, 0),
                        SagaId = PrroDb.NLong(r, 1),
                        ResultKind = PrroDb.Str(r, 2),
                        WorkflowStatus = PrroDb.Str(r, 3),
                        Message = PrroDb.Str(r, 4),
                        CreatedAt = PrroDb.DateOf(r, 5),
                        UpdatedAt = PrroDb.DateOf(r, 6)
                    };
            // When no status row exists, for example because the bridge returned early, the saga
            // is searched directly by operation type and document id.
            var sagaId = record?.SagaId ?? PrroPaymentFiscalSagaService.FindSagaId(db, null, operationType, sourceDocumentId);
            if (record == null && !sagaId.HasValue) return view;
            // Documents recorded as not applicable or fiscalised by another channel get an empty
            // view even if a saga id were present.
            if (record != null && (record.ResultKind == PrroCashierWorkflowResultKinds.NotApplicable || record.ResultKind == PrroCashierWorkflowResultKinds.LegacyFiscalChannel))
                return view;

            // The store from the record is only a fallback; it is overwritten by the saga's store
            // once a saga loads.
            view.StoreId = record?.StoreId;
            view.SagaId = sagaId;
            var saga = sagaId.HasValue ? PrroPaymentFiscalSagaService.LoadSnapshot(db, null, sagaId.Value)?.Saga : null;
            // Reached when a record exists without a saga (for example the store lookup failed
            // before the saga was created) or when the saga id does not load. The bridge's error
            // message is shown, otherwise "Saga не створено.".
            if (saga == null)
            {
                view.Severity = PrroCashierStatusSeverities.Error;
                view.Title = "Native ПРРО: документ не передано у фіскалізацію";
                view.Details = record?.Message ?? "Saga не створено.";
                view.RequiresAttention = true;
                return view;
            }
            view.StoreId = saga.StoreId;
            view.SagaStatus = saga.Status;
            view.Title = saga.StatusDisplay;
            // The record message is appended after " · " only when it is not blank, so a prepared
            // sale shows the saga progress alone.
            view.Details = saga.ProgressDisplay + (string.IsNullOrWhiteSpace(record?.Message) ? string.Empty : " · " + record.Message);
            switch (saga.Status)
            {
                case PrroPaymentFiscalSagaStatuses.Completed:
                    view.Severity = PrroCashierStatusSeverities.Success;
                    break;
                case PrroPaymentFiscalSagaStatuses.AwaitAcquiring:
                case PrroPaymentFiscalSagaStatuses.AwaitFiscal:
                case PrroPaymentFiscalSagaStatuses.AwaitRefund:
                case PrroPaymentFiscalSagaStatuses.CompensationPending:
                    // In waiting states the banner is a warning that needs attention only when the
                    // bridge recorded Attention. For example, AwaitFiscal after a payload failure
                    // gives Warning with attention, while AwaitFiscal after Prepared gives Info
                    // without it.
                    view.Severity = record?.ResultKind == PrroCashierWorkflowResultKinds.Attention ? PrroCashierStatusSeverities.Warning : PrroCashierStatusSeverities.Info;
                    view.RequiresAttention = record?.ResultKind == PrroCashierWorkflowResultKinds.Attention;
                    break;
                // A cancelled or compensated saga is shown as a warning but does not ask for
                // attention.
                case PrroPaymentFiscalSagaStatuses.Cancelled:
                case PrroPaymentFiscalSagaStatuses.Compensated:
                    view.Severity = PrroCashierStatusSeverities.Warning;
                    break;
                // Any other saga status, including ones this switch does not list, is treated as
                // an error that needs attention.
                default:
                    view.Severity = PrroCashierStatusSeverities.Error;
                    view.RequiresAttention = true;
                    break;
            }
            return view;
        }
    }

    /// <summary>
    /// Checks a document in the cashier screen before it is posted: route, fiscal data of the
    /// products, payment mappings and excise marks. In the "Block" cashier mode a document with
    /// issues is stopped; in "Observe" mode issues are only logged and the saga records them
    /// after posting.
    /// </summary>
    public sealed class PrroCashierFiscalPreflightService
    {
        /// <summary>
        /// Sales already going to another fiscal channel, sales with the module off and sales with
        /// no items return with no issues and without going through Finish.
        /// </summary>
        public PrroCashierFiscalPreflightResult EvaluateSale(Sale sale, bool enqueueFiscal, bool fiscalizeWithMiniT400)
        {
            var result = new PrroCashierFiscalPreflightResult { OperationType = PrroPaymentFiscalSagaOperations.Sale };
            if (sale == null || enqueueFiscal || fiscalizeWithMiniT400 || !ModuleRuntime.IsEnabled(ModuleKeys.NativePrro)) return result;
            if (sale.Items == null || sale.Items.Count == 0) return result;

            using var db = PrroSchema.Open();
            // A register with no store gives StoreId 0 or less and an immediate return without
            // issues, so routing is not checked for that sale.
            var storeId = FiscalRoutingRepository.GetStoreIdForCashRegister(db, null, sale.CashRegisterId);
            result.StoreId = storeId;
            if (storeId <= 0) return result;
            var context = FiscalRoutingRepository.LoadContext(db, null, storeId);
            var nativeProfiles = new HashSet<long>();
            foreach (var item in sale.Items)
            {
                // Each line is routed on its own; a line whose route does not resolve gets a route
                // issue and skips every later check.
                var decision = FiscalRoutingRepository.Resolve(context, item.ProductId);
                var name = string.IsNullOrWhiteSpace(item.ProductName) ? decision.ProductName : item.ProductName;
                if (!decision.IsResolved)
                {
                    // A known profile that cannot be used gives RouteUnavailable; no profile at
                    // all gives RouteMissing.
                    var code = decision.FiscalProfileId.HasValue ? PrroCashierFiscalPreflightIssueCodes.RouteUnavailable : PrroCashierFiscalPreflightIssueCodes.RouteMissing;
                    result.Issues.Add(Issue(code, decision.Error, item.ProductId, name, decision, context, canEdit: true));
                    continue;
                }
                var profile = context.Snapshot.Profiles.First(x => x.Id == decision.FiscalProfileId.Value);
                // Lines routed to another provider are only counted, so the mixed-provider check
                // below can see them.
                if (!string.Equals(profile.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal))
                {
                    result.ForeignLines++;
                    continue;
                }
                result.NativeLines++;
                nativeProfiles.Add(profile.Id);
                // A native profile without a fiscal number is reported, but the line's product and
                // mark checks still run.
                if (string.IsNullOrWhiteSpace(profile.FiscalNumber))
                    result.Issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.RouteUnavailable, "ПРРО «" + profile.Name + "» не має фіскального номера.", item.ProductId, name, decision, context));
                var resolved = PrroFiscalDataRepository.Resolve(db, null, storeId, item.ProductId);
                // A barcode counts when the sale line carries one or when the product has any
                // non-blank barcode in the catalogue.
                var barcode = !string.IsNullOrWhiteSpace(item.Barcode) || ProductHasBarcode(db, item.ProductId);
                AddProductIssues(result.Issues, resolved, barcode, item.ProductId, name, decision, context);
                // Marks are checked when they are required, and also in optional mode, where
                // required is false and only marks that were entered must be valid.
                if (resolved.RequiresExciseMark || string.Equals(resolved.MarkingMode, PrroFiscalMarkingModes.Optional, StringComparison.Ordinal))
                    AddMarkIssues(result.Issues, resolved.RequiresExciseMark, item.Quantity, PrroExciseMarkBuffer.Get(item), null, null, item.ProductId, name, decision, context);
            }
            // A sale with only foreign lines and no issues returns before Finish and before any
            // payment check.
            if (result.NativeLines == 0 && result.Issues.Count == 0) return result;
            // One receipt cannot span native and foreign providers, so having both kinds of lines
            // is itself an issue.
            if (result.NativeLines > 0 && result.ForeignLines > 0)
                result.Issues.Add(new PrroCashierFiscalPreflightIssue { Code = PrroCashierFiscalPreflightIssueCodes.MixedProvider, Message = "Чек містить товари Native ПРРО і товари іншого фіскального провайдера. Розділіть продаж." });
            // Payment mappings matter only for the native receipt, so they are checked only when a
            // native line exists.
            if (result.NativeLines > 0)
                AddPaymentIssues(db, result.Issues, storeId, (sale.Payments ?? new List<Payment>()).Select(x => x.PaymentType));
            return Finish(db, result);
        }

        /// <summary>
        /// A return of a sale fiscalised through another channel, or with the module off, returns
        /// no issues.
        /// </summary>
        public PrroCashierFiscalPreflightResult EvaluateReturn(SaleReturn saleReturn, bool isFiscalSale, bool isMiniT400Sale)
        {
            var result = new PrroCashierFiscalPreflightResult { OperationType = PrroPaymentFiscalSagaOperations.Return };
            if (saleReturn == null || isFiscalSale || isMiniT400Sale || !ModuleRuntime.IsEnabled(ModuleKeys.NativePrro)) return result;
            using var db = PrroSchema.Open();
            // Returns of sales with no non-cancelled leg are outside Native PRRO and pass without
            // checks.
            if (PrroDb.ScalarLong(db, null, "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@sale AND status<>'Cancelled';", ("@sale", saleReturn.SaleId)) == 0)
                return result;
            // The store is taken from the original sale's register, not the return's, because
            // payment mappings must match the store that fiscalised the sale.
            result.StoreId = PrroDb.ScalarLong(db, null, "SELECT cr.store_id FROM sales s JOIN cash_registers cr ON cr.id=s.cash_register_id WHERE s.id=@sale;", ("@sale", saleReturn.SaleId));
            // The unconfirmed-receipts exception becomes a RouteUnavailable issue, so preflight
            // reports it instead of throwing.
            try { PrroCashierWorkflowAutoBridge.RequireOriginalReceiptsDone(db, null, saleReturn.SaleId); }
            catch (InvalidOperationException ex)
            {
                result.Issues.Add(new PrroCashierFiscalPreflightIssue { Code = PrroCashierFiscalPreflightIssueCodes.RouteUnavailable, Message = ex.Message });
            }
            foreach (var item in saleReturn.Items ?? new List<SaleReturnItem>())
            {
                // Each returned line must appear as an item of a live fiscal leg of the original
                // sale; otherwise it has nothing to refer to in the original receipt.
                var original = PrroDb.Scalar(db, null, @"
SELECT li.id FROM fiscal_sale_leg_items li JOIN fiscal_sale_legs l ON l.id=li.leg_id
WHERE li.sale_item_id=@item AND l.sale_id=@sale AND l.status<>'Cancelled';", ("@item", item.SaleItemId), ("@sale", saleReturn.SaleId));
                if (original == null)
                {
                    result.Issues.Add(new PrroCashierFiscalPreflightIssue
                    {
                        Code = PrroCashierFiscalPreflightIssueCodes.OriginalSnapshotMissing,
                        Message = "Позиції немає у фіскальному знімку початкового чека.",
                        ProductId = item.ProductId,
                        ProductName = item.ProductName
                    });
                    continue;
                }
                result.NativeLines++;
                // Lines sold without marks skip the mark checks entirely.
                var originalMarks = PrroFiscalDataRepository.GetSourceMarks(db, null, PrroFiscalPayloadOperations.Sale, item.SaleItemId);
                if (originalMarks.Count == 0) continue;
                var returned = new List<string>();
                // Collects marks already stored on earlier return lines of the same sale line, so
                // one mark cannot be returned twice.
                using (var cmd = PrroDb.Command(db, null, @"
SELECT m.mark_code FROM prro_fiscal_source_marks m JOIN sale_return_items ri ON ri.id=m.source_line_id
WHERE m.operation_type='Return' AND ri.sale_item_id=@item;", ("@item", item.SaleItemId)))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) returned.Add(r.GetString(0));
                // Marks are required because the original line had them. The route decision and
                // context are null, so these issues carry no profile or route data.
                AddMarkIssues(result.Issues, true, item.Quantity, PrroExciseMarkBuffer.Get(item), originalMarks, returned, item.ProductId, item.ProductName, null, null);
            }
            if (result.NativeLines > 0)
                AddPaymentIssues(db, result.Issues, result.StoreId, (saleReturn.Payments ?? new List<ReturnPayment>()).Select(x => x.PaymentType));
            return Finish(db, result);
        }

        /// <summary>
        /// Turns the collected issues into a state. No issues gives Ready, and the "Block" cashier
        /// mode gives Blocked with the issues kept. Otherwise the issues are logged, cleared and
        /// the state is NotApplicable, so the caller sees nothing to stop posting.
        /// </summary>
        private static PrroCashierFiscalPreflightResult Finish(SqliteConnection db, PrroCashierFiscalPreflightResult result)
        {
            if (result.Issues.Count == 0)
            {
                result.State = PrroCashierFiscalPreflightStates.Ready;
                return result;
            }
            var settings = PrroExecutionReadinessService.GetSettings(db, null, result.StoreId);
            if (settings.BlocksCashier)
            {
                result.State = PrroCashierFiscalPreflightStates.Blocked;
                return result;
            }
            // Observe mode: the document goes through; the issues stay in the operational log and
            // come back as saga attention after posting.
            try
            {
                DiagnosticsService.WriteOperationalLog("native-prro-preflight-observe",
                    new InvalidOperationException(result.OperationType + ": " + string.Join(" | ", result.Issues.Select(x => x.Code + " " + x.Display))));
            }
            catch { }
            // Clearing the list is what lets the document through in observe mode; the log entry
            // written above is the only trace of the issues here.
            result.Issues.Clear();
            result.State = PrroCashierFiscalPreflightStates.NotApplicable;
            return result;
        }

        /// <summary>
        /// SQLite trim removes spaces, so a barcode made only of spaces does not count.
        /// </summary>
        private static bool ProductHasBarcode(SqliteConnection db, long productId)
            => PrroDb.ScalarLong(db, null, "SELECT COUNT(*) FROM product_barcodes WHERE product_id=@id AND trim(barcode)<>'';", ("@id", productId)) > 0;

        /// <summary>
        /// The three tax checks form a chain, so only the first failure is reported: missing group,
        /// then inactive, then not verified against the protocol. UKTZED and barcode are checked
        /// independently, so a product can collect up to three issues.
        /// </summary>
        internal static void AddProductIssues(List<PrroCashierFiscalPreflightIssue> issues, PrroResolvedProductFiscalSettings resolved, bool hasBarcode,
            long productId, string name, FiscalRouteDecision decision, FiscalRoutingRepository.RoutingContext context)
        {
            if (!resolved.TaxGroupId.HasValue || resolved.TaxGroup == null)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.TaxGroupMissing, "податкову групу не задано (товар, категорія, store default).", productId, name, decision, context, canEdit: true));
            else if (!resolved.TaxGroupActive)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.TaxGroupInactive, "податкова група " + resolved.TaxGroupCode + " неактивна.", productId, name, decision, context, canEdit: true));
            else if (!resolved.ProtocolMappingVerified)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.TaxMappingUnverified, "податкова група " + resolved.TaxGroupCode + " не звірена з протоколом.", productId, name, decision, context, canEdit: true));
            if (resolved.RequiresUktzed && string.IsNullOrWhiteSpace(resolved.Uktzed))
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.UktzedMissing, "потрібен УКТ ЗЕД.", productId, name, decision, context, canEdit: true));
            if (resolved.RequiresProductBarcode && !hasBarcode)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.BarcodeMissing, "потрібен штрихкод товару.", productId, name, decision, context, canEdit: true));
        }

        /// <summary>
        /// Shared by sale and return checks. A negative required count from the policy stops all
        /// other mark checks when marks are required. Otherwise duplicates, missing marks and count
        /// mismatches are reported, and for returns each mark is checked against the original and
        /// earlier returns. For example, if needed is 3 and marks A, A, B are entered, both
        /// ExciseMarksDuplicate and ExciseMarksCount ("введено 3") are raised.
        /// </summary>
        internal static void AddMarkIssues(List<PrroCashierFiscalPreflightIssue> issues, bool required, decimal quantity, IReadOnlyList<string> marks,
            List<string> originalMarks, List<string> alreadyReturned, long productId, string name, FiscalRouteDecision decision,
            FiscalRoutingRepository.RoutingContext context)
        {
            var clean = PrroCashierFiscalPreflightPolicy.NormalizeMarks(marks);
            var needed = PrroCashierFiscalPreflightPolicy.RequiredMarkCount(quantity);
            if (required && needed < 0)
            {
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ExciseFractionalQuantity, "поштучне маркування не допускає кількість " + quantity.ToString("0.###") + ".", productId, name, decision, context));
                return;
            }
            // Compares the distinct count with the total, ordinally: for A, A, B that is 2 against
            // 3.
            if (clean.Distinct(StringComparer.Ordinal).Count() != clean.Count)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ExciseMarksDuplicate, "марки повторюються.", productId, name, decision, context, marks: true));
            // Required with nothing entered gives ExciseMarksMissing instead of a count mismatch;
            // optional marks are counted only once at least one was entered.
            if (required && clean.Count == 0)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ExciseMarksMissing, "потрібно " + needed + " акцизних марок.", productId, name, decision, context, marks: true));
            else if ((required || clean.Count > 0) && needed >= 0 && clean.Count != needed)
                issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ExciseMarksCount, "потрібно рівно " + needed + " марок, введено " + clean.Count + ".", productId, name, decision, context, marks: true));
            // Only return checks pass original marks. A mark missing from the original receipt is
            // reported first; only marks that are in the original are then checked against earlier
            // returns.
            if (originalMarks != null)
            {
                foreach (var mark in clean)
                {
                    if (!originalMarks.Contains(mark, StringComparer.Ordinal))
                        issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ReturnMarkNotOriginal, "марки " + mark + " немає в початковому чеку.", productId, name, decision, context, marks: true));
                    else if (alreadyReturned != null && alreadyReturned.Contains(mark, StringComparer.Ordinal))
                        issues.Add(Issue(PrroCashierFiscalPreflightIssueCodes.ReturnMarkAlreadyReturned, "марку " + mark + " вже повернуто.", productId, name, decision, context, marks: true));
                }
            }
        }

        /// <summary>
        /// Payment types are de-duplicated case-insensitively, so "Cash" and "cash" give at most
        /// one issue. Debt is always refused. Any other type must have an enabled mapping that is
        /// verified and carries a protocol code, and only the first problem per type is reported,
        /// all under PaymentMappingMissing.
        /// </summary>
        private static void AddPaymentIssues(SqliteConnection db, List<PrroCashierFiscalPreflightIssue> issues, long storeId, IEnumerable<string> paymentTypes)
        {
            var mappings = PrroFiscalDataRepository.GetPaymentMappings(db, null, storeId);
            foreach (var type in paymentTypes.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var mapping = mappings.FirstOrDefault(x => string.Equals(x.PaymentType, type, StringComparison.OrdinalIgnoreCase));
                string problem = null;
                if (string.Equals(type, "Debt", StringComparison.OrdinalIgnoreCase)) problem = "оплата в борг заблокована для Native ПРРО.";
                else if (mapping == null || !mapping.IsEnabled) problem = "форму оплати «" + type + "» не налаштовано.";
                else if (!mapping.ProtocolMappingVerified || string.IsNullOrWhiteSpace(mapping.ProtocolCode)) problem = "форма оплати «" + type + "» не звірена з протоколом.";
                if (problem != null)
                    issues.Add(new PrroCashierFiscalPreflightIssue { Code = PrroCashierFiscalPreflightIssueCodes.PaymentMappingMissing, Message = problem });
            }
        }

        /// <summary>
        /// The profile name is looked up only when both a route decision and a routing context are
        /// given; return issues pass neither and so carry only code, message and product.
        /// </summary>
        private static PrroCashierFiscalPreflightIssue Issue(string code, string message, long productId, string productName,
            FiscalRouteDecision decision, FiscalRoutingRepository.RoutingContext context, bool canEdit = false, bool marks = false)
        {
            var profile = decision?.FiscalProfileId == null || context == null ? null : context.Snapshot.Profiles.FirstOrDefault(x => x.Id == decision.FiscalProfileId.Value);
            return new PrroCashierFiscalPreflightIssue
            {
                Code = code,
                Message = message,
                ProductId = productId,
                ProductName = productName,
                FiscalProfileId = decision?.FiscalProfileId,
                FiscalProfileName = profile?.Name,
                RouteSource = decision?.RuleSource,
                CanEditProduct = canEdit,
                CanCaptureMarks = marks
            };
        }
    }
}
