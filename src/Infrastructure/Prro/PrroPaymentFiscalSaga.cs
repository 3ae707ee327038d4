/*
 * Drives each sale or return through its card-payment and fiscal-receipt steps as a saga row in
 * prro_payment_fiscal_sagas, with its acquiring and fiscal jobs linked through
 * prro_payment_fiscal_saga_jobs. PrepareSale and PrepareReturn check the document, plan its fiscal
 * legs, and create card jobs and the saga row in one write transaction, then call Advance.
 * AdvanceCore rebuilds a snapshot by counting the current status of every linked job per role. It
 * then asks PrroPaymentFiscalSagaPolicy.Decide for the next step, creates fiscal jobs or opens the
 * refund gate when told to, and stores the new status. Job changes made elsewhere reach a saga
 * through AdvanceLinkedSafe, and RefreshOpenSagas re-advances every unfinished saga.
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
    /// The order of money and fiscal receipts: a sale is paid (card acquiring) before it is
    /// fiscalised; a return is fiscalised before card money goes back; a sale whose receipt
    /// definitively failed may have its card payments reversed.
    /// </summary>
    public static class PrroPaymentFiscalSagaPolicy
    {
        /// <summary>
        /// Works only from the four role counters. A return is checked fiscal-first, then refund; a
        /// sale is checked compensation-first, then card payment, then fiscal. Null counters are
        /// treated as empty, and the first rule that matches returns through Set.
        /// </summary>
        public static PrroPaymentFiscalSagaDecision Decide(string operationType, PrroSagaStatusCounts primaryAcquiring,
            PrroSagaStatusCounts fiscal, PrroSagaStatusCounts refund, PrroSagaStatusCounts compensation)
        {
            primaryAcquiring = primaryAcquiring ?? new PrroSagaStatusCounts();
            fiscal = fiscal ?? new PrroSagaStatusCounts();
            refund = refund ?? new PrroSagaStatusCounts();
            compensation = compensation ?? new PrroSagaStatusCounts();
            var decision = new PrroPaymentFiscalSagaDecision();

            if (string.Equals(operationType, PrroPaymentFiscalSagaOperations.Return, StringComparison.Ordinal))
            {
                // No fiscal jobs yet is the signal to create them; AdvanceCore acts on the enqueue
                // flag and then decides again.
                if (fiscal.Total == 0) return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitFiscal, "Return fiscal jobs enqueued.", enqueue: true);
                if (fiscal.HasUncertain) return Set(decision, PrroPaymentFiscalSagaStatuses.NeedsReview, "Return receipt outcome is uncertain.");
                if (fiscal.Error > 0 || fiscal.Declined > 0) return Set(decision, PrroPaymentFiscalSagaStatuses.FiscalAttention, "Return receipt failed.");
                if (!fiscal.AllDone)
                {
                    // Receipts not all done, none in flight and some cancelled means the return is
                    // called off; in any other case something is still running and the saga waits.
                    if (fiscal.InProgress == 0 && fiscal.Cancelled > 0)
                        return Set(decision, PrroPaymentFiscalSagaStatuses.Cancelled, "Return receipts cancelled.", completed: true);
                    return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitFiscal, "Waiting for return receipts.");
                }
                if (refund.Total == 0) return Set(decision, PrroPaymentFiscalSagaStatuses.Completed, "Return fiscalised; no card refund needed.", completed: true);
                // The gate flag is set before the three refund outcomes below, so a return whose
                // receipts are all done opens the refund gate whether the refund then completes,
                // needs attention or is still pending.
                decision.ReleaseRefundGate = true;
                if (refund.AllDone) return Set(decision, PrroPaymentFiscalSagaStatuses.Completed, "Return fiscalised and card money refunded.", completed: true);
                if (refund.Attention > 0) return Set(decision, PrroPaymentFiscalSagaStatuses.RefundAttention, "Card refund needs attention.");
                return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitRefund, "Return fiscalised; waiting for card refund.");
            }

            // Once any reversal job exists, the sale's status follows only the reversals, and the
            // card and fiscal counters are no longer looked at.
            if (compensation.Total > 0)
            {
                if (compensation.AllDone) return Set(decision, PrroPaymentFiscalSagaStatuses.Compensated, "Card payments reversed.", completed: true);
                if (compensation.Attention > 0) return Set(decision, PrroPaymentFiscalSagaStatuses.CompensationAttention, "Reversal needs attention.");
                return Set(decision, PrroPaymentFiscalSagaStatuses.CompensationPending, "Waiting for reversal.");
            }
            // A sale with no card jobs (Total 0) goes straight to the fiscal checks. While card
            // payment is unfinished, all jobs cancelled with no fiscal jobs ends the sale as
            // Cancelled: for example, 2 of 2 cancelled gives Cancelled, but 1 of 2 cancelled gives
            // AcquiringAttention.
            if (primaryAcquiring.Total > 0 && !primaryAcquiring.AllDone)
            {
                if (primaryAcquiring.Cancelled == primaryAcquiring.Total && fiscal.Total == 0)
                    return Set(decision, PrroPaymentFiscalSagaStatuses.Cancelled, "Card payments cancelled before fiscalisation.", completed: true);
                if (primaryAcquiring.Attention > 0 || primaryAcquiring.Cancelled > 0)
                    return Set(decision, PrroPaymentFiscalSagaStatuses.AcquiringAttention, "Card payment needs attention.");
                return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitAcquiring, "Waiting for card payment.");
            }
            // Reached only when there are no reversals and the card jobs are either absent or all
            // done, so sale receipts are enqueued only after the money has been taken.
            if (fiscal.Total == 0) return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitFiscal, "Sale fiscal jobs enqueued.", enqueue: true);
            if (fiscal.AllDone) return Set(decision, PrroPaymentFiscalSagaStatuses.Completed, "Sale fiscalised.", completed: true);
            if (fiscal.HasUncertain) return Set(decision, PrroPaymentFiscalSagaStatuses.NeedsReview, "Sale receipt outcome is uncertain.");
            if (fiscal.Error > 0 || fiscal.Declined > 0) return Set(decision, PrroPaymentFiscalSagaStatuses.FiscalAttention, "Sale receipt failed.");
            // When nothing is in flight and some receipts were cancelled, the sale ends as
            // Cancelled only if every receipt was cancelled and no card payment was taken; with
            // money taken, for example 1 Done card job, it is FiscalAttention instead.
            if (fiscal.InProgress == 0 && fiscal.Cancelled > 0)
            {
                return fiscal.Cancelled == fiscal.Total && primaryAcquiring.Done == 0
                    ? Set(decision, PrroPaymentFiscalSagaStatuses.Cancelled, "Sale receipts cancelled.", completed: true)
                    : Set(decision, PrroPaymentFiscalSagaStatuses.FiscalAttention, "Some sale receipts were cancelled.");
            }
            return Set(decision, PrroPaymentFiscalSagaStatuses.AwaitFiscal, "Waiting for sale receipts.");
        }

        /// <summary>
        /// Overwrites status, note and both flags on the shared decision but leaves
        /// ReleaseRefundGate as it was, which is how the return branch carries the gate flag into
        /// its final result.
        /// </summary>
        private static PrroPaymentFiscalSagaDecision Set(PrroPaymentFiscalSagaDecision decision, string status, string note, bool enqueue = false, bool completed = false)
        {
            decision.Status = status;
            decision.Note = note;
            decision.EnqueueFiscal = enqueue;
            decision.Completed = completed;
            return decision;
        }

        /// <summary>
        /// Reversal of card payments is offered only for a sale whose money was taken and whose
        /// receipts are proven to have no fiscal effect: none done, none in flight or uncertain,
        /// at least one failed or cancelled, and no reversal prepared yet.
        /// </summary>
        public static bool CanPrepareSaleCompensation(PrroPaymentFiscalSagaSnapshot snapshot)
        {
            // A missing snapshot or saga and any return saga are refused outright. Missing fiscal
            // counters count as an empty fiscal phase, which then fails the failed-or-cancelled
            // test.
            if (snapshot?.Saga == null) return false;
            if (!string.Equals(snapshot.Saga.OperationType, PrroPaymentFiscalSagaOperations.Sale, StringComparison.Ordinal)) return false;
            var fiscal = snapshot.Fiscal ?? new PrroSagaStatusCounts();
            return snapshot.PrimaryAcquiring != null && snapshot.PrimaryAcquiring.Done > 0
                && (snapshot.Compensation == null || snapshot.Compensation.Total == 0)
                && fiscal.Done == 0 && fiscal.InProgress == 0 && !fiscal.HasUncertain
                && (fiscal.Error + fiscal.Cancelled + fiscal.Declined) > 0;
        }
    }

    /// <summary>
    /// Durable payment/fiscal sagas of sales and returns: one per document, linking its
    /// acquiring and fiscal jobs and recomputing its status from them.
    /// </summary>
    public sealed class PrroPaymentFiscalSagaService
    {
        /// <summary>
        /// Lists a store's sagas newest first, with limit clamped to 1..5000, so 0 returns one row
        /// and 10000 returns 5000. Each id is loaded through LoadSnapshot to fill the job counters,
        /// and only the record is kept.
        /// </summary>
        public List<PrroPaymentFiscalSagaRecord> GetSagas(long storeId, int limit)
        {
            using var db = PrroSchema.Open();
            var ids = new List<long>();
            using (var cmd = PrroDb.Command(db, null, "SELECT id FROM prro_payment_fiscal_sagas WHERE store_id=@store ORDER BY id DESC LIMIT @limit;",
                ("@store", storeId), ("@limit", Math.Max(1, Math.Min(5000, limit)))))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) ids.Add(r.GetInt64(0));
            return ids.Select(id => LoadSnapshot(db, null, id).Saga).ToList();
        }

        public PrroPaymentFiscalSagaSnapshot GetSnapshot(long sagaId)
        {
            using var db = PrroSchema.Open();
            return LoadSnapshot(db, null, sagaId) ?? throw new InvalidOperationException("Saga #" + sagaId + " не знайдено.");
        }

        /// <summary>
        /// Looks a saga up by operation type and source document; PrepareSale and PrepareReturn use
        /// it so that a second call for the same document advances the existing saga instead of
        /// creating another.
        /// </summary>
        internal static long? FindSagaId(SqliteConnection db, SqliteTransaction tx, string operationType, long sourceDocumentId)
        {
            var id = PrroDb.Scalar(db, tx, "SELECT id FROM prro_payment_fiscal_sagas WHERE operation_type=@op AND source_document_id=@source;",
                ("@op", operationType), ("@source", sourceDocumentId));
            return id == null ? (long?)null : Convert.ToInt64(id);
        }

        /// <summary>
        /// Returns null when the saga row is missing. Otherwise it reads the links in id order,
        /// fetches each linked job's current status, tallies it into the counter chosen by the
        /// link's role, and then copies the totals onto the record.
        /// </summary>
        internal static PrroPaymentFiscalSagaSnapshot LoadSnapshot(SqliteConnection db, SqliteTransaction tx, long sagaId)
        {
            PrroPaymentFiscalSagaRecord saga;
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT id, store_id, operation_type, source_document_id, status, has_card, last_error, last_transition_note, created_at, updated_at, completed_at
FROM prro_payment_fiscal_sagas WHERE id=@id;", ("@id", sagaId)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) return null;
                saga = new PrroPaymentFiscalSagaRecord
                {
                    Id = r.GetInt64(0),
                    StoreId = r.GetInt64(1),
                    OperationType = PrroDb.Str(r, 2),
                    SourceDocumentId = r.GetInt64(3),
                    Status = PrroDb.Str(r, 4),
                    HasCard = PrroDb.Bool(r, 5),
                    LastError = PrroDb.Str(r, 6),
                    LastTransitionNote = PrroDb.Str(r, 7),
                    CreatedAt = PrroDb.DateOf(r, 8),
                    UpdatedAt = PrroDb.DateOf(r, 9),
                    CompletedAt = PrroDb.NDate(r, 10)
                };
            }
            var snapshot = new PrroPaymentFiscalSagaSnapshot { Saga = saga };
            using (var cmd = PrroDb.Command(db, tx, "SELECT id, saga_id, job_kind, job_id, role, created_at FROM prro_payment_fiscal_saga_jobs WHERE saga_id=@id ORDER BY id;", ("@id", sagaId)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    snapshot.Links.Add(new PrroPaymentFiscalSagaJobLink
                    {
                        Id = r.GetInt64(0),
                        SagaId = r.GetInt64(1),
                        JobKind = PrroDb.Str(r, 2),
                        JobId = r.GetInt64(3),
                        Role = PrroDb.Str(r, 4),
                        CreatedAt = PrroDb.DateOf(r, 5)
                    });
            foreach (var link in snapshot.Links)
            {
                // Links whose kind is not Acquiring are read from prro_fiscal_jobs. A status that
                // is missing or is not one of the eight known values is not tallied in any field.
                var table = link.JobKind == PrroPaymentFiscalSagaJobKinds.Acquiring ? "prro_acquiring_jobs" : "prro_fiscal_jobs";
                var status = Convert.ToString(PrroDb.Scalar(db, tx, "SELECT status FROM " + table + " WHERE id=@id;", ("@id", link.JobId)));
                // SalePayment, RefundPayment and Compensation each have their own counter; every
                // other role, such as SaleFiscal and ReturnFiscal, is counted as fiscal.
                var counts = link.Role switch
                {
                    PrroPaymentFiscalSagaJobRoles.SalePayment => snapshot.PrimaryAcquiring,
                    PrroPaymentFiscalSagaJobRoles.RefundPayment => snapshot.Refund,
                    PrroPaymentFiscalSagaJobRoles.Compensation => snapshot.Compensation,
                    _ => snapshot.Fiscal
                };
                Count(counts, status);
            }
            // The record's acquiring columns mean the card refund for a return and the card
            // payment for a sale.
            var money = saga.OperationType == PrroPaymentFiscalSagaOperations.Return ? snapshot.Refund : snapshot.PrimaryAcquiring;
            saga.AcquiringDone = money.Done;
            saga.AcquiringPending = money.InProgress;
            saga.AcquiringAttention = money.Attention;
            saga.FiscalDone = snapshot.Fiscal.Done;
            saga.FiscalPending = snapshot.Fiscal.InProgress;
            saga.FiscalAttention = snapshot.Fiscal.Attention;
            saga.CompensationDone = snapshot.Compensation.Done;
            saga.CompensationPending = snapshot.Compensation.InProgress;
            saga.CompensationAttention = snapshot.Compensation.Attention;
            return snapshot;
        }

        private static void Count(PrroSagaStatusCounts counts, string status)
        {
            switch (status)
            {
                case "Pending": counts.Pending++; break;
                case "Preparing": counts.Preparing++; break;
                case "Sending": counts.Sending++; break;
                case "Done": counts.Done++; break;
                case "Declined": counts.Declined++; break;
                case "Error": counts.Error++; break;
                case "NeedsReview": counts.NeedsReview++; break;
                case "Cancelled": counts.Cancelled++; break;
            }
        }

        /// <summary>
        /// Starts the saga of a posted sale: plans its fiscal legs if that was not done yet,
        /// creates acquiring jobs for card parts that have a merchant route, and advances. A sale
        /// that already has a saga is only advanced.
        /// </summary>
        public PrroPaymentFiscalSagaSnapshot PrepareSale(long storeId, long saleId)
        {
            // Everything up to the commit runs in one write transaction, so a throw at any check
            // leaves no legs, saga or jobs behind.
            long sagaId;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // The sale's store comes from its cash register; a sale that does not exist, or
                // that belongs to another store, is rejected before anything is written.
                var saleStore = PrroDb.Scalar(db, tx, "SELECT cr.store_id FROM sales s JOIN cash_registers cr ON cr.id=s.cash_register_id WHERE s.id=@id;", ("@id", saleId));
                if (saleStore == null) throw new InvalidOperationException("Продаж #" + saleId + " не знайдено.");
                if (Convert.ToInt64(saleStore) != storeId) throw new InvalidOperationException("Продаж #" + saleId + " належить іншому магазину.");
                var existing = FindSagaId(db, tx, PrroPaymentFiscalSagaOperations.Sale, saleId);
                // An existing saga makes the call repeatable: the transaction is committed with no
                // writes, and the saga is advanced in a fresh transaction.
                if (existing.HasValue)
                {
                    tx.Commit();
                    return Advance(existing.Value);
                }
                if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_receipts WHERE sale_id=@id;", ("@id", saleId)) > 0)
                    throw new InvalidOperationException("Продаж #" + saleId + " уже фіскалізується через інший канал (CheckBox).");

                // Legs are planned only when none exist, so an earlier plan is reused as it
                // stands. A plan with any leg routed to a provider other than OutPostPrro is
                // rejected whole rather than split.
                if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_sale_legs WHERE sale_id=@id;", ("@id", saleId)) == 0)
                {
                    var plan = FiscalRoutingRepository.PlanSale(db, tx, storeId, saleId);
                    if (!plan.IsValid) throw new InvalidOperationException("Фіскальний маршрут продажу невалідний: " + string.Join(" ", plan.Errors));
                    var foreign = plan.Legs.FirstOrDefault(x => !string.Equals(x.ProviderType, FiscalProviderTypes.OutPostPrro, StringComparison.Ordinal));
                    if (foreign != null) throw new InvalidOperationException("Частина продажу маршрутизована на провайдера " + foreign.ProviderType + "; Native ПРРО не змішує провайдерів в одному документі.");
                    FiscalRoutingRepository.CreateSaleLegs(db, tx, plan, "Planned");
                }
                var legs = LoadSaleLegPayments(db, tx, saleId);
                if (legs.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Оплата в борг заблокована для Native ПРРО.");

                var now = PrroDb.Now();
                // The saga row starts as AwaitFiscal with has_card 0; the Advance call after the
                // commit replaces that status with the policy's decision.
                sagaId = PrroDb.Insert(db, tx, @"
INSERT INTO prro_payment_fiscal_sagas(store_id, operation_type, source_document_id, status, has_card, last_transition_note, created_at, updated_at)
VALUES(@store, 'Sale', @sale, 'AwaitFiscal', 0, 'Created', @now, @now);", ("@store", storeId), ("@sale", saleId), ("@now", now));

                var hasCard = false;
                // Only card payments with a positive amount get acquiring jobs, and only when the
                // profile resolves to a route with an enabled merchant; other card legs get no
                // job, so the saga has no card step for them. First throws, rolling the whole
                // transaction back, if the route's merchant profile is not among the store's
                // profiles.
                foreach (var leg in legs.Where(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase) && x.Amount > 0m))
                {
                    var route = PrroAcquiringRoutingService.ResolveCardRoute(db, tx, storeId, leg.ProfileId);
                    if (route == null || !route.MerchantEnabled) continue;
                    var merchant = PrroAcquiringRoutingService.GetMerchantProfiles(db, tx, storeId).First(x => x.Id == route.MerchantProfileId);
                    // Sale card jobs are created with the Ready gate, since payment comes before
                    // the receipt.
                    var jobId = PrroAcquiringOrchestrationService.CreateJob(db, tx, storeId, PrroAcquiringOperations.Sale, null, saleId, leg.LegId, null, null,
                        leg.ProfileId, leg.LegalEntityId, merchant.Id, merchant.ProviderKey, merchant.MerchantLabel, merchant.TerminalLabel,
                        PrroPaymentRouteTypes.Card, leg.Amount, PrroAcquiringExecutionGates.Ready);
                    Link(db, tx, sagaId, PrroPaymentFiscalSagaJobKinds.Acquiring, jobId, PrroPaymentFiscalSagaJobRoles.SalePayment);
                    hasCard = true;
                }
                // has_card is set once, after the loop, and only when at least one job was
                // created.
                if (hasCard) PrroDb.Execute(db, tx, "UPDATE prro_payment_fiscal_sagas SET has_card=1 WHERE id=@id;", ("@id", sagaId));
                tx.Commit();
            }
            // Advance runs after the commit in its own transaction, so the new saga and its jobs
            // are already stored if Advance fails.
            return Advance(sagaId);
        }

        /// <summary>
        /// Starts the saga of a posted return. The original sale must have been fiscalised by
        /// Native PRRO; each returned line goes back to its original profile, and card refunds
        /// are held until the return receipts are done.
        /// </summary>
        public PrroPaymentFiscalSagaSnapshot PrepareReturn(long storeId, long returnId)
        {
            long sagaId;
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                // Same store check as for sales, made through the return's cash register.
                var returnStore = PrroDb.Scalar(db, tx, "SELECT cr.store_id FROM sale_returns r JOIN cash_registers cr ON cr.id=r.cash_register_id WHERE r.id=@id;", ("@id", returnId));
                if (returnStore == null) throw new InvalidOperationException("Повернення #" + returnId + " не знайдено.");
                if (Convert.ToInt64(returnStore) != storeId) throw new InvalidOperationException("Повернення #" + returnId + " належить іншому магазину.");
                var existing = FindSagaId(db, tx, PrroPaymentFiscalSagaOperations.Return, returnId);
                if (existing.HasValue)
                {
                    tx.Commit();
                    return Advance(existing.Value);
                }
                // The original sale is resolved first so that RequireOriginalReceiptsDone can
                // refuse the return before any legs or saga are written.
                var saleId = PrroDb.ScalarLong(db, tx, "SELECT sale_id FROM sale_returns WHERE id=@id;", ("@id", returnId));
                PrroCashierWorkflowAutoBridge.RequireOriginalReceiptsDone(db, tx, saleId);

                // Return legs are planned only when none exist; unlike sales, no provider check is
                // made on the plan here.
                if (PrroDb.ScalarLong(db, tx, "SELECT COUNT(*) FROM fiscal_return_legs WHERE return_id=@id;", ("@id", returnId)) == 0)
                {
                    var plan = FiscalRoutingRepository.PlanReturn(db, tx, returnId);
                    if (!plan.IsValid) throw new InvalidOperationException("Фіскальний маршрут повернення невалідний: " + string.Join(" ", plan.Errors));
                    FiscalRoutingRepository.CreateReturnLegs(db, tx, plan, "Planned");
                }
                var legs = LoadReturnLegPayments(db, tx, returnId);
                if (legs.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("Повернення в рахунок боргу заблоковане для Native ПРРО.");

                var now = PrroDb.Now();
                sagaId = PrroDb.Insert(db, tx, @"
INSERT INTO prro_payment_fiscal_sagas(store_id, operation_type, source_document_id, status, has_card, last_transition_note, created_at, updated_at)
VALUES(@store, 'Return', @return, 'AwaitFiscal', 0, 'Created', @now, @now);", ("@store", storeId), ("@return", returnId), ("@now", now));

                var hasCard = false;
                foreach (var leg in legs.Where(x => string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase) && x.Amount > 0m))
                {
                    // Card money goes back through the payment that took it: the completed card
                    // job of the original sale leg.
                    var original = PrroAcquiringOrchestrationService.GetJobsWhere(db, tx,
                        "a.sale_leg_id=@leg AND a.operation_type='Sale' AND a.status='Done' ORDER BY a.id", ("@leg", leg.OriginalSaleLegId)).FirstOrDefault();
                    // A returned card line whose original leg has no Done sale payment gets no
                    // refund job and is skipped without an error.
                    if (original == null) continue;
                    // The refundable rest is the original amount minus every Refund or Reversal of
                    // that job that was not cancelled or declined, summed as REAL, and the check
                    // allows 0.001 of slack. For example, 100.00 paid and 60.00 refunded leaves
                    // 40.00: a 40.01 refund is refused, while 40.0005 passes.
                    var refunded = PrroDb.Scalar(db, tx, @"
SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM prro_acquiring_jobs WHERE source_job_id=@id AND operation_type IN ('Refund','Reversal') AND status NOT IN ('Cancelled','Declined');",
                        ("@id", original.Id));
                    var available = original.Amount - PrroDb.ToDecimal(refunded);
                    if (leg.Amount > available + 0.001m)
                        throw new InvalidOperationException("Сума карткового повернення " + leg.Amount.ToString("0.00") + " перевищує залишок оплати #" + original.Id + " (" + available.ToString("0.00") + ").");
                    // The refund reuses the original job's profile, legal entity and merchant, not
                    // the return leg's, and starts behind the AwaitFiscal gate until AdvanceCore
                    // opens it.
                    var jobId = PrroAcquiringOrchestrationService.CreateJob(db, tx, storeId, PrroAcquiringOperations.Refund, original.Id, null, null, returnId, leg.LegId,
                        original.FiscalProfileId, original.LegalEntityId, original.MerchantProfileId, original.ProviderKey, original.MerchantLabel,
                        original.TerminalLabel, PrroPaymentRouteTypes.Card, leg.Amount, PrroAcquiringExecutionGates.AwaitFiscal);
                    Link(db, tx, sagaId, PrroPaymentFiscalSagaJobKinds.Acquiring, jobId, PrroPaymentFiscalSagaJobRoles.RefundPayment);
                    hasCard = true;
                }
                if (hasCard) PrroDb.Execute(db, tx, "UPDATE prro_payment_fiscal_sagas SET has_card=1 WHERE id=@id;", ("@id", sagaId));
                tx.Commit();
            }
            return Advance(sagaId);
        }

        /// <summary>
        /// Recomputes the saga from its jobs: creates fiscal jobs when the payment phase is done,
        /// opens the refund gate when the return receipts are done, and stores the new status.
        /// </summary>
        public PrroPaymentFiscalSagaSnapshot Advance(long sagaId)
        {
            // Wraps AdvanceCore in its own connection and write transaction and commits it.
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var snapshot = AdvanceCore(db, tx, sagaId);
            tx.Commit();
            return snapshot;
        }

        /// <summary>
        /// Works inside the caller's transaction, so PrepareSaleCompensation can advance before its
        /// own commit; each call recomputes the status from the current job states.
        /// </summary>
        internal static PrroPaymentFiscalSagaSnapshot AdvanceCore(SqliteConnection db, SqliteTransaction tx, long sagaId)
        {
            var snapshot = LoadSnapshot(db, tx, sagaId) ?? throw new InvalidOperationException("Saga #" + sagaId + " не знайдено.");
            var saga = snapshot.Saga;
            var decision = PrroPaymentFiscalSagaPolicy.Decide(saga.OperationType, snapshot.PrimaryAcquiring, snapshot.Fiscal, snapshot.Refund, snapshot.Compensation);
            // Fiscal jobs are ensured for every leg that is not Cancelled, in ordinal order. The
            // snapshot is then reloaded and the policy asked again, so the stored status reflects
            // the new jobs rather than the enqueue signal. If no such legs exist, the second
            // decision still asks to enqueue and the saga stays AwaitFiscal.
            if (decision.EnqueueFiscal)
            {
                if (saga.OperationType == PrroPaymentFiscalSagaOperations.Return)
                {
                    foreach (var legId in LegIds(db, tx, "SELECT id FROM fiscal_return_legs WHERE return_id=@id AND status<>'Cancelled' ORDER BY ordinal;", saga.SourceDocumentId))
                        Link(db, tx, sagaId, PrroPaymentFiscalSagaJobKinds.Fiscal, PrroFiscalJobStore.EnsureForReturnLeg(db, tx, legId), PrroPaymentFiscalSagaJobRoles.ReturnFiscal);
                }
                else
                {
                    foreach (var legId in LegIds(db, tx, "SELECT id FROM fiscal_sale_legs WHERE sale_id=@id AND status<>'Cancelled' ORDER BY ordinal;", saga.SourceDocumentId))
                        Link(db, tx, sagaId, PrroPaymentFiscalSagaJobKinds.Fiscal, PrroFiscalJobStore.EnsureForSaleLeg(db, tx, legId), PrroPaymentFiscalSagaJobRoles.SaleFiscal);
                }
                snapshot = LoadSnapshot(db, tx, sagaId);
                decision = PrroPaymentFiscalSagaPolicy.Decide(saga.OperationType, snapshot.PrimaryAcquiring, snapshot.Fiscal, snapshot.Refund, snapshot.Compensation);
            }
            // Opens only this saga's RefundPayment jobs that are still AwaitFiscal, so repeating
            // the update leaves jobs with any other gate alone.
            if (decision.ReleaseRefundGate)
            {
                PrroDb.Execute(db, tx, @"
UPDATE prro_acquiring_jobs SET execution_gate='Ready', last_transition_note='Refund gate released: return receipts done', updated_at=@now
WHERE execution_gate='AwaitFiscal' AND id IN (SELECT job_id FROM prro_payment_fiscal_saga_jobs WHERE saga_id=@saga AND job_kind='Acquiring' AND role='RefundPayment');",
                    ("@now", PrroDb.Now()), ("@saga", sagaId));
            }
            // The row is written only when the status changes or completed_at disagrees with the
            // decision. completed_at keeps its first timestamp when completion repeats and is
            // cleared when the saga is no longer completed.
            if (!string.Equals(saga.Status, decision.Status, StringComparison.Ordinal) || decision.Completed != saga.CompletedAt.HasValue)
            {
                var now = PrroDb.Now();
                PrroDb.Execute(db, tx, @"
UPDATE prro_payment_fiscal_sagas SET status=@status, last_transition_note=@note, updated_at=@now,
       completed_at=CASE WHEN @completed=1 THEN COALESCE(completed_at, @now) ELSE NULL END
WHERE id=@id;", ("@status", decision.Status), ("@note", decision.Note), ("@now", now), ("@completed", decision.Completed), ("@id", sagaId));
                // Reloaded so that the returned record carries the stored status, note and
                // timestamps.
                snapshot = LoadSnapshot(db, tx, sagaId);
            }
            return snapshot;
        }

        /// <summary>
        /// Prepares full reversals of every completed card payment of a sale whose receipts have
        /// no fiscal effect (see the policy). Nothing is sent to the bank here.
        /// </summary>
        public PrroPaymentFiscalSagaSnapshot PrepareSaleCompensation(long sagaId)
        {
            // The check, the creation of reversals and the advance all share one transaction, so
            // the saga is already in a compensation status when the reversals are committed.
            using (var db = PrroSchema.Open())
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var snapshot = LoadSnapshot(db, tx, sagaId) ?? throw new InvalidOperationException("Saga #" + sagaId + " не знайдено.");
                if (!PrroPaymentFiscalSagaPolicy.CanPrepareSaleCompensation(snapshot))
                    throw new InvalidOperationException("Компенсація недоступна: потрібна підтверджена карткова оплата і доведена відсутність фіскального ефекту.");
                foreach (var link in snapshot.Links.Where(x => x.Role == PrroPaymentFiscalSagaJobRoles.SalePayment))
                {
                    var job = PrroAcquiringOrchestrationService.GetJob(db, tx, link.JobId);
                    // Only SalePayment jobs that are still Done are reversed. Each gets one
                    // reversal through CreateReversal, linked with the Compensation role so that
                    // Decide switches to its compensation branch.
                    if (job == null || job.Status != PrroAcquiringJobStatuses.Done) continue;
                    var reversalId = PrroAcquiringOrchestrationService.CreateReversal(db, tx, job.Id);
                    Link(db, tx, sagaId, PrroPaymentFiscalSagaJobKinds.Acquiring, reversalId, PrroPaymentFiscalSagaJobRoles.Compensation);
                }
                AdvanceCore(db, tx, sagaId);
                tx.Commit();
            }
            // The result is read again through GetSnapshot on a new connection after the commit.
            return GetSnapshot(sagaId);
        }

        /// <summary>
        /// Advances the saga that owns a job, if any; failures are logged and never thrown,
        /// because the job change itself is already committed.
        /// </summary>
        internal static void AdvanceLinkedSafe(string jobKind, long jobId)
        {
            try
            {
                long? sagaId;
                using (var db = PrroSchema.Open())
                {
                    // A job with no linked saga is left alone; otherwise the saga is advanced only
                    // after this lookup connection is closed, in Advance's own transaction.
                    var value = PrroDb.Scalar(db, null, "SELECT saga_id FROM prro_payment_fiscal_saga_jobs WHERE job_kind=@kind AND job_id=@id;", ("@kind", jobKind), ("@id", jobId));
                    sagaId = value == null ? (long?)null : Convert.ToInt64(value);
                }
                if (sagaId.HasValue) new PrroPaymentFiscalSagaService().Advance(sagaId.Value);
            }
            catch (Exception ex)
            {
                // A failing log write is swallowed too, so nothing escapes to the caller.
                try { DiagnosticsService.WriteOperationalLog("prro-saga-advance", ex); } catch { }
            }
        }

        /// <summary>
        /// Recomputes every saga that is not finished, e.g. after startup recovery changed job
        /// states.
        /// </summary>
        public PrroPaymentFiscalSagaRecoveryResult RefreshOpenSagas()
        {
            // Ids of sagas with no completed_at are gathered and the connection closed first. Each
            // saga is then advanced in its own transaction, so one failure is logged and counted
            // without stopping the rest. MovedToNeedsReview counts every refreshed saga whose
            // status is NeedsReview afterwards, including those already in it.
            var result = new PrroPaymentFiscalSagaRecoveryResult();
            List<long> ids;
            using (var db = PrroSchema.Open())
            {
                ids = new List<long>();
                using var cmd = PrroDb.Command(db, null, "SELECT id FROM prro_payment_fiscal_sagas WHERE completed_at IS NULL ORDER BY id;");
                using var r = cmd.ExecuteReader();
                while (r.Read()) ids.Add(r.GetInt64(0));
            }
            foreach (var id in ids)
            {
                try
                {
                    var snapshot = Advance(id);
                    result.Refreshed++;
                    if (snapshot.Saga.Status == PrroPaymentFiscalSagaStatuses.NeedsReview) result.MovedToNeedsReview++;
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    try { DiagnosticsService.WriteOperationalLog("prro-saga-refresh", ex); } catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// INSERT OR IGNORE drops a row that clashes with a table constraint instead of failing the
        /// caller's transaction.
        /// </summary>
        internal static void Link(SqliteConnection db, SqliteTransaction tx, long sagaId, string jobKind, long jobId, string role)
        {
            PrroDb.Execute(db, tx, @"
INSERT OR IGNORE INTO prro_payment_fiscal_saga_jobs(saga_id, job_kind, job_id, role, created_at) VALUES(@saga, @kind, @job, @role, @now);",
                ("@saga", sagaId), ("@kind", jobKind), ("@job", jobId), ("@role", role), ("@now", PrroDb.Now()));
        }

        private static List<long> LegIds(SqliteConnection db, SqliteTransaction tx, string sql, long sourceId)
        {
            var ids = new List<long>();
            using var cmd = PrroDb.Command(db, tx, sql, ("@id", sourceId));
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }

        /// <summary>
        /// One row of a leg's payment split, so a leg paid partly by cash and partly by card yields
        /// two entries. OriginalSaleLegId is filled only for returns and stays 0 for sales.
        /// </summary>
        private sealed class LegPayment
        {
            public long LegId;
            public long ProfileId;
            public long LegalEntityId;
            public long OriginalSaleLegId;
            public string PaymentType;
            public decimal Amount;
        }

        /// <summary>
        /// The inner joins drop legs that have no payment rows; the legal entity comes from the
        /// leg's snapshot, falling back to the profile's current entity.
        /// </summary>
        private static List<LegPayment> LoadSaleLegPayments(SqliteConnection db, SqliteTransaction tx, long saleId)
        {
            var result = new List<LegPayment>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT l.id, l.fiscal_profile_id, COALESCE(l.legal_entity_id_snapshot, p.legal_entity_id), lp.payment_type, lp.amount
FROM fiscal_sale_legs l JOIN fiscal_profiles p ON p.id=l.fiscal_profile_id
JOIN fiscal_sale_leg_payments lp ON lp.leg_id=l.id
WHERE l.sale_id=@sale ORDER BY l.ordinal, lp.id;", ("@sale", saleId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new LegPayment { LegId = r.GetInt64(0), ProfileId = r.GetInt64(1), LegalEntityId = PrroDb.Long(r, 2), PaymentType = PrroDb.Str(r, 3), Amount = PrroDb.Dec(r, 4) });
            return result;
        }

        /// <summary>
        /// Unlike the sale query, a missing legal-entity snapshot becomes 0, and the original sale
        /// leg is carried along for matching card refunds.
        /// </summary>
        private static List<LegPayment> LoadReturnLegPayments(SqliteConnection db, SqliteTransaction tx, long returnId)
        {
            var result = new List<LegPayment>();
            using var cmd = PrroDb.Command(db, tx, @"
SELECT l.id, l.fiscal_profile_id, COALESCE(l.legal_entity_id_snapshot, 0), l.original_sale_leg_id, lp.payment_type, lp.amount
FROM fiscal_return_legs l JOIN fiscal_return_leg_payments lp ON lp.return_leg_id=l.id
WHERE l.return_id=@return ORDER BY l.ordinal, lp.id;", ("@return", returnId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new LegPayment
                {
                    LegId = r.GetInt64(0),
                    ProfileId = r.GetInt64(1),
                    LegalEntityId = PrroDb.Long(r, 2),
                    OriginalSaleLegId = r.GetInt64(3),
                    PaymentType = PrroDb.Str(r, 4),
                    Amount = PrroDb.Dec(r, 5)
                });
            return result;
        }
    }
}
