/*
 * Turns a fiscal job's leg rows into a checked, hashable payload snapshot and stores it in SQLite
 * together with its items, payments and issues. PrepareJob and FreezePreparedJob each wrap Prepare
 * in one write transaction. Prepare either returns a stored frozen snapshot unchanged or calls
 * Build, which gathers lines, tax data, marks and payments and records an issue for each failed
 * check; it then hashes the Canonical text and calls Save. The post-commit service runs Prepare
 * with freeze for each fiscal job of a saga, one transaction per job, and upserts run and per-job
 * records. The inspector only reads: it reloads snapshots, recomputes their hash and lists their
 * issues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The fixed facts of the protocol contract this build targets. No XML emitter or local
    /// numbering rule has been verified against the tax service's protocol, so payloads stay
    /// "Unverified" and cannot be turned into XML.
    /// </summary>
    internal static class PrroProtocolContract
    {
        /// <summary>
        /// Stored on each snapshot and written into its canonical text, so it becomes part of the
        /// payload hash.
        /// </summary>
        public const string RequiredProtocolRevision = "DPS-PRRO-XML";
        /// <summary>
        /// Written as the first line of every canonical text. Changing this value changes the
        /// SHA-256 of every payload built afterwards, and stored hashes of older snapshots would
        /// then no longer match a recomputation.
        /// </summary>
        public const string PayloadCanonicalVersion = "outpost-prro-payload-v1";
    }

    /// <summary>
    /// Builds the fiscal payload of one fiscal job from its leg, the products' fiscal data, the
    /// payment mappings and the line marks, checks it, and stores it as a snapshot. A frozen
    /// snapshot is never rebuilt: later changes of classification cannot alter a receipt that
    /// was prepared for sending.
    /// </summary>
    public sealed class PrroFiscalPayloadPreparationService
    {
        /// <summary>
        /// Builds and saves a snapshot without freezing it, so the result may be Prepared or
        /// Blocked. If a frozen snapshot already exists, that snapshot is returned and nothing is
        /// rebuilt. The commit keeps whatever Save wrote, including a Blocked snapshot and its
        /// issues.
        /// </summary>
        public PrroFiscalPreparationResult PrepareJob(long fiscalJobId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var result = Prepare(db, tx, fiscalJobId, freeze: false);
            tx.Commit();
            return result;
        }

        /// <summary>
        /// Same flow as PrepareJob, but it asks Prepare to freeze and fails when the snapshot does
        /// not end up Frozen.
        /// </summary>
        public PrroFiscalPreparationResult FreezePreparedJob(long fiscalJobId)
        {
            using var db = PrroSchema.Open();
            using var tx = Database.BeginWriteTransaction(db);
            var result = Prepare(db, tx, fiscalJobId, freeze: true);
            // Throwing here skips the commit, so disposing the transaction discards the snapshot
            // that Save just wrote. A rejected freeze leaves the stored data as it was before the
            // call. The error messages of the result are joined with "; " into the exception text.
            if (result.Snapshot == null || result.Snapshot.Status != PrroFiscalPayloadStatuses.Frozen)
                throw new InvalidOperationException("Payload не можна заморозити: " + string.Join("; ", result.Issues.Where(x => x.IsError).Select(x => x.Message)));
            tx.Commit();
            return result;
        }

        /// <summary>
        /// Shared entry point that runs inside the caller's transaction; the caller decides whether
        /// to commit. The order of checks matters: the frozen check comes first, so a frozen job
        /// returns its stored payload even in a terminal status. The status guard only applies when
        /// there is nothing frozen to return.
        /// </summary>
        internal static PrroFiscalPreparationResult Prepare(SqliteConnection db, SqliteTransaction tx, long fiscalJobId, bool freeze)
        {
            var row = PrroFiscalJobStore.Get(db, tx, fiscalJobId) ?? throw new InvalidOperationException("Fiscal job #" + fiscalJobId + " не знайдено.");
            // LoadSnapshot reads a single row by job id. Save removes every non-frozen row for the
            // job before inserting, and a frozen row stops Prepare before Save runs, so along this
            // path a job keeps at most one snapshot row.
            var existing = LoadSnapshot(db, tx, fiscalJobId);
            if (existing != null && existing.Status == PrroFiscalPayloadStatuses.Frozen)
                return new PrroFiscalPreparationResult { Snapshot = existing, Issues = LoadIssues(db, tx, existing.Id) };
            // Done, Cancelled and Sending jobs are past the point where a payload could be built
            // for the first time. Building one now would produce a receipt body that was never the
            // one prepared for sending, so the call throws instead.
            if (row.Job.Status == PrroJobStatuses.Done || row.Job.Status == PrroJobStatuses.Cancelled || row.Job.Status == PrroJobStatuses.Sending)
                throw new InvalidOperationException("Fiscal job #" + fiscalJobId + " у стані " + row.Job.Status + " без замороженого payload; перебудова заборонена.");

            var result = Build(db, tx, row);
            var snapshot = result.Snapshot;
            // Freezing is conditional. A freeze request on a result with errors leaves the Blocked
            // status that Build set, and callers detect this by checking the status.
            if (freeze && result.IsValid) snapshot.Status = PrroFiscalPayloadStatuses.Frozen;
            // The hash is taken after the status is set, but Canonical does not include the
            // status. Freezing the same content therefore keeps the same SHA-256 as the unfrozen
            // version.
            snapshot.CanonicalSha256 = PrroDb.Sha256Hex(Canonical(snapshot));
            Save(db, tx, snapshot, result.Issues, row.StoreId);
            return result;
        }

        /// <summary>
        /// Reads the leg's lines and payments, enriches each line with fiscal classification, and
        /// adds an Error issue for every rule it breaks. It does not stop at the first problem, so
        /// a single result lists every blocking reason. The snapshot status is derived only at the
        /// end, from the collected issues.
        /// </summary>
        private static PrroFiscalPreparationResult Build(SqliteConnection db, SqliteTransaction tx, PrroFiscalJobRow row)
        {
            var job = row.Job;
            var isReturn = job.OperationType == PrroJobOperations.Return;
            var snapshot = new PrroFiscalPayloadSnapshot
            {
                FiscalJobId = job.Id,
                OperationType = job.OperationType,
                SourceDocumentId = row.SourceDocumentId,
                FiscalLegId = row.LegId,
                FiscalProfileId = job.FiscalProfileId,
                LegalEntityId = job.LegalEntityId,
                FiscalNumber = job.FiscalNumber,
                TotalAmount = row.Amount,
                XmlSchemaStatus = PrroFiscalXmlSchemaStatuses.Unverified,
                ProtocolRevision = PrroProtocolContract.RequiredProtocolRevision,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            var result = new PrroFiscalPreparationResult { Snapshot = snapshot };
            var issues = result.Issues;
            // Profile-level checks run before any lines are read. They add issues without stopping
            // the build, so line-level issues are still reported alongside them.
            if (string.IsNullOrWhiteSpace(job.FiscalNumber))
                issues.Add(Error("FISCAL_NUMBER_MISSING", "ПРРО профілю #" + job.FiscalProfileId + " не має фіскального номера."));
            if (!row.ProfileEnabled || !row.LegalEntityActive)
                issues.Add(Error("PROFILE_UNAVAILABLE", "ПРРО «" + row.FiscalProfileName + "» вимкнено або суб'єкт неактивний."));

            // Returns and sales come from different leg tables. For a sale, sale_item_id is
            // selected twice, so SourceLineId and OriginalSaleLineId are equal. For a return, the
            // first column is the return line and the second links back to the sold line, which is
            // needed later for the mark check. LEFT JOIN lets a return line exist without a
            // matching sale item row when only the barcode is taken from it.
            var sql = isReturn
                ? @"SELECT li.sale_return_item_id, li.sale_item_id, li.product_id, COALESCE(ri.product_name,''), si.barcode, COALESCE(ri.unit_name,'шт'),
                           li.quantity, li.unit_price, li.discount_amount, li.line_total
                    FROM fiscal_return_leg_items li
                    JOIN sale_return_items ri ON ri.id=li.sale_return_item_id
                    LEFT JOIN sale_items si ON si.id=li.sale_item_id
                    WHERE li.return_leg_id=@leg ORDER BY li.id;"
                : @"SELECT li.sale_item_id, li.sale_item_id, li.product_id, COALESCE(si.product_name,''), si.barcode, COALESCE(si.unit_name,'шт'),
                           li.quantity, li.unit_price, li.discount_amount, li.line_total
                    FROM fiscal_sale_leg_items li
                    JOIN sale_items si ON si.id=li.sale_item_id
                    WHERE li.leg_id=@leg ORDER BY li.id;";
            // Ordinals are assigned 1, 2, 3 in the query's id order. Canonical and Save both rely
            // on them for a stable line order.
            var ordinal = 0;
            using (var cmd = PrroDb.Command(db, tx, sql, ("@leg", row.LegId)))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    snapshot.Items.Add(new PrroFiscalPayloadItem
                    {
                        Ordinal = ++ordinal,
                        SourceLineId = r.GetInt64(0),
                        OriginalSaleLineId = r.GetInt64(1),
                        ProductId = r.GetInt64(2),
                        ProductName = PrroDb.Str(r, 3),
                        ProductBarcode = PrroDb.Str(r, 4),
                        UnitName = PrroDb.Str(r, 5),
                        Quantity = PrroDb.Dec(r, 6),
                        UnitPrice = PrroDb.Dec(r, 7),
                        DiscountAmount = PrroDb.Dec(r, 8),
                        LineTotal = PrroDb.Dec(r, 9)
                    });
                }
            }
            // An empty leg is still built and saved, but it is blocked. The later total check is
            // skipped when there are no lines.
            if (snapshot.Items.Count == 0) issues.Add(Error("NO_LINES", "Фіскальна частина не містить позицій."));

            foreach (var item in snapshot.Items)
            {
                // A line without a barcode of its own falls back to the product's oldest non-blank
                // barcode, using the lowest id. The fallback runs before the barcode requirement
                // check, so it can satisfy BARCODE_MISSING.
                if (string.IsNullOrWhiteSpace(item.ProductBarcode))
                    item.ProductBarcode = Convert.ToString(PrroDb.Scalar(db, tx, "SELECT barcode FROM product_barcodes WHERE product_id=@id AND trim(barcode)<>'' ORDER BY id LIMIT 1;", ("@id", item.ProductId)));
                // Classification is resolved per store and per product at build time. Once the
                // snapshot is frozen, these copied values no longer follow changes in the
                // repository.
                var resolved = PrroFiscalDataRepository.Resolve(db, tx, row.StoreId, item.ProductId);
                var group = resolved.TaxGroup;
                item.TaxGroupCode = resolved.TaxGroupCode;
                item.Uktzed = resolved.Uktzed;
                item.MarkingMode = resolved.MarkingMode;
                item.RequiresUktzed = resolved.RequiresUktzed;
                item.RequiresProductBarcode = resolved.RequiresProductBarcode;
                item.RequiresExciseMark = resolved.RequiresExciseMark;
                // Without a tax group, the VAT, excise and protocol code fields stay at their
                // defaults. TAX_GROUP_MISSING below then blocks the payload.
                if (group != null)
                {
                    item.VatMode = group.VatMode;
                    item.VatRate = group.VatRate;
                    item.ExciseMode = group.ExciseMode;
                    item.ExciseRate = group.ExciseRate;
                    item.ProtocolGroupCode = group.ProtocolGroupCode;
                    item.ProtocolTaxMappingVerified = group.ProtocolMappingVerified;
                }
                // Marks are read from the source line of the current operation, so a return line
                // uses the marks recorded on the return and not those of the sale.
                item.ExciseMarks = PrroFiscalDataRepository.GetSourceMarks(db, tx, job.OperationType, item.SourceLineId);

                var label = (item.ProductName ?? ("товар #" + item.ProductId)) + ": ";
                // Only the first failing tax condition is reported per line, checked in order:
                // missing, then inactive, then unverified. An unverified group also fails when its
                // protocol code is blank.
                if (group == null) issues.Add(Error("TAX_GROUP_MISSING", label + "податкову групу не задано.", item.SourceLineId));
                else if (!group.IsActive) issues.Add(Error("TAX_GROUP_INACTIVE", label + "податкова група " + group.Code + " неактивна.", item.SourceLineId));
                else if (!group.ProtocolMappingVerified || string.IsNullOrWhiteSpace(group.ProtocolGroupCode))
                    issues.Add(Error("TAX_MAPPING_UNVERIFIED", label + "податкова група " + group.Code + " не звірена з протоколом.", item.SourceLineId));
                if (item.RequiresUktzed && string.IsNullOrWhiteSpace(item.Uktzed)) issues.Add(Error("UKTZED_MISSING", label + "потрібен УКТ ЗЕД.", item.SourceLineId));
                if (item.RequiresProductBarcode && string.IsNullOrWhiteSpace(item.ProductBarcode)) issues.Add(Error("BARCODE_MISSING", label + "потрібен штрихкод.", item.SourceLineId));
                // Marks are checked only for lines that require them. A negative count from
                // RequiredMarkCount is read as a fractional quantity. Otherwise the number of
                // marks must be exactly equal to the count, so both too few and too many marks
                // block the line.
                if (item.RequiresExciseMark)
                {
                    var needed = PrroCashierFiscalPreflightPolicy.RequiredMarkCount(item.Quantity);
                    if (needed < 0) issues.Add(Error("EXCISE_FRACTIONAL_QUANTITY", label + "поштучне маркування не допускає дробову кількість.", item.SourceLineId));
                    else if (item.ExciseMarks.Count != needed) issues.Add(Error("EXCISE_MARKS_COUNT", label + "потрібно " + needed + " марок, є " + item.ExciseMarks.Count + ".", item.SourceLineId));
                }
                // Every mark on a return line must appear, with ordinal (case-sensitive)
                // comparison, among the marks of the original sale line. For example, if the sale
                // had {A, B} and the return lists {B, C}, one RETURN_MARK_NOT_ORIGINAL issue is
                // added, for C.
                if (isReturn && item.ExciseMarks.Count > 0)
                {
                    var original = PrroFiscalDataRepository.GetSourceMarks(db, tx, PrroFiscalPayloadOperations.Sale, item.OriginalSaleLineId);
                    foreach (var mark in item.ExciseMarks.Where(x => !original.Contains(x, StringComparer.Ordinal)))
                        issues.Add(Error("RETURN_MARK_NOT_ORIGINAL", label + "марки " + mark + " немає в початковому чеку.", item.SourceLineId));
                }
                if (item.LineTotal < 0m) issues.Add(Error("NEGATIVE_LINE", label + "від'ємна сума рядка.", item.SourceLineId));
            }
            // A tolerance of 0.01 absorbs rounding between line totals and the leg amount. For
            // example, lines summing to 99.99 against a total of 100.00 differ by exactly 0.01 and
            // pass, while 99.98 is reported as TOTAL_MISMATCH.
            var lineSum = PrroDb.Money(snapshot.Items.Sum(x => x.LineTotal));
            if (snapshot.Items.Count > 0 && Math.Abs(lineSum - snapshot.TotalAmount) > 0.01m)
                issues.Add(Error("TOTAL_MISMATCH", "Сума рядків " + lineSum.ToString("0.00") + " не дорівнює сумі частини " + snapshot.TotalAmount.ToString("0.00") + "."));

            // Payments follow the same split as lines. Return legs use return_leg_id, and sale
            // legs use leg_id.
            var paymentsSql = isReturn
                ? "SELECT payment_type, amount FROM fiscal_return_leg_payments WHERE return_leg_id=@leg ORDER BY id;"
                : "SELECT payment_type, amount FROM fiscal_sale_leg_payments WHERE leg_id=@leg ORDER BY id;";
            // All mappings for the store are loaded once, then matched per payment row below.
            var mappings = PrroFiscalDataRepository.GetPaymentMappings(db, tx, row.StoreId);
            ordinal = 0;
            using (var cmd = PrroDb.Command(db, tx, paymentsSql, ("@leg", row.LegId)))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var payment = new PrroFiscalPayloadPayment { Ordinal = ++ordinal, PaymentType = PrroDb.Str(r, 0), Amount = PrroDb.Dec(r, 1) };
                    // The first mapping whose payment type matches, ignoring case, is used. A
                    // disabled or absent mapping leaves the protocol fields unset, which makes the
                    // payment fail the mapping check further down.
                    var mapping = mappings.FirstOrDefault(x => string.Equals(x.PaymentType, payment.PaymentType, StringComparison.OrdinalIgnoreCase));
                    if (mapping != null && mapping.IsEnabled)
                    {
                        payment.ProtocolCode = mapping.ProtocolCode;
                        payment.ProtocolName = mapping.ProtocolName;
                        payment.ProtocolMappingVerified = mapping.ProtocolMappingVerified;
                    }
                    snapshot.Payments.Add(payment);
                }
            }
            foreach (var payment in snapshot.Payments)
            {
                // Debt is tested before the mapping check, so a debt payment is reported as
                // blocked debt even if a verified mapping exists for it.
                if (string.Equals(payment.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase))
                    issues.Add(Error("PAYMENT_DEBT_BLOCKED", "Оплата в борг заблокована для Native ПРРО."));
                else if (!payment.ProtocolMappingVerified || string.IsNullOrWhiteSpace(payment.ProtocolCode))
                    issues.Add(Error("PAYMENT_MAPPING_MISSING", "Форма оплати «" + payment.PaymentType + "» не звірена з протоколом."));
            }
            var paid = PrroDb.Money(snapshot.Payments.Sum(x => x.Amount));
            // A leg with no payments gets PAYMENTS_MISSING instead of a mismatch. Otherwise the
            // sum of payments must be within 0.01 of the leg total, the same tolerance used for
            // lines.
            if (snapshot.Payments.Count == 0) issues.Add(Error("PAYMENTS_MISSING", "Фіскальна частина не має оплат."));
            else if (Math.Abs(paid - snapshot.TotalAmount) > 0.01m)
                issues.Add(Error("PAYMENT_TOTAL_MISMATCH", "Сума оплат " + paid.ToString("0.00") + " не дорівнює сумі частини " + snapshot.TotalAmount.ToString("0.00") + "."));

            // Added on every build with Info severity, after all checks. It records that the
            // stored payload has no XML form.
            issues.Add(new PrroFiscalPreparationIssue
            {
                Severity = PrroFiscalPreparationIssueSeverities.Info,
                Code = "XML_SCHEMA_UNVERIFIED",
                Message = "XML-емітер не звірено з протоколом ДПС; payload не перетворюється на XML."
            });
            // Any issue marked as an error blocks the payload. LastError keeps only the first
            // error message, in the order the checks added them.
            snapshot.Status = issues.Any(x => x.IsError) ? PrroFiscalPayloadStatuses.Blocked : PrroFiscalPayloadStatuses.Prepared;
            snapshot.LastError = issues.FirstOrDefault(x => x.IsError)?.Message;
            return result;
        }

        /// <summary>
        /// Every check in Build reports through this helper with Error severity. SourceLineId is
        /// attached only for line-level checks.
        /// </summary>
        private static PrroFiscalPreparationIssue Error(string code, string message, long? sourceLineId = null)
            => new PrroFiscalPreparationIssue { Severity = PrroFiscalPreparationIssueSeverities.Error, Code = code, Message = message, SourceLineId = sourceLineId };

        /// <summary>
        /// Deterministic text form of a payload; its SHA-256 is the payload identity that every
        /// later stage (envelope, plan, evidence, handoff) refers to.
        /// </summary>
        internal static string Canonical(PrroFiscalPayloadSnapshot s)
        {
            // Invariant culture and fixed number formats make the text identical on any machine,
            // which keeps the hash reproducible. Status, ids of stored rows, timestamps, XML
            // status and the last error are left out, so none of them affect the hash.
            var inv = CultureInfo.InvariantCulture;
            var b = new StringBuilder();
            b.Append("version=").Append(PrroProtocolContract.PayloadCanonicalVersion).Append('\n');
            b.Append("operation=").Append(s.OperationType).Append('\n');
            b.Append("job=").Append(s.FiscalJobId.ToString(inv)).Append('\n');
            b.Append("source=").Append(s.SourceDocumentId.ToString(inv)).Append('\n');
            b.Append("leg=").Append(s.FiscalLegId.ToString(inv)).Append('\n');
            b.Append("profile=").Append(s.FiscalProfileId.ToString(inv)).Append('\n');
            b.Append("legal_entity=").Append(s.LegalEntityId.ToString(inv)).Append('\n');
            b.Append("fiscal_number=").Append(s.FiscalNumber).Append('\n');
            b.Append("total=").Append(s.TotalAmount.ToString("0.00", inv)).Append('\n');
            b.Append("protocol=").Append(s.ProtocolRevision).Append('\n');
            // Lines and payments are sorted by ordinal, so the load order from the database does
            // not change the text. Each record is one pipe-separated line ending in '\n'.
            foreach (var i in s.Items.OrderBy(x => x.Ordinal))
            {
                // Quantity uses up to three decimals (1.5 becomes "1.5", 2 becomes "2"), money
                // uses two, and rates up to two. A null VAT or excise rate appends nothing,
                // leaving an empty field between the pipes.
                b.Append("item|").Append(i.Ordinal.ToString(inv)).Append('|').Append(i.SourceLineId.ToString(inv)).Append('|')
                 .Append(i.OriginalSaleLineId.ToString(inv)).Append('|').Append(i.ProductId.ToString(inv)).Append('|').Append(Escape(i.ProductName)).Append('|')
                 .Append(Escape(i.ProductBarcode)).Append('|').Append(Escape(i.UnitName)).Append('|').Append(i.Quantity.ToString("0.###", inv)).Append('|')
                 .Append(i.UnitPrice.ToString("0.00", inv)).Append('|').Append(i.DiscountAmount.ToString("0.00", inv)).Append('|')
                 .Append(i.LineTotal.ToString("0.00", inv)).Append('|').Append(i.TaxGroupCode).Append('|').Append(i.VatMode).Append('|')
                 .Append(i.VatRate?.ToString("0.##", inv)).Append('|').Append(i.ExciseMode).Append('|').Append(i.ExciseRate?.ToString("0.##", inv)).Append('|')
                 .Append(i.ProtocolGroupCode).Append('|').Append(i.Uktzed).Append('|').Append(string.Join(",", i.ExciseMarks.Select(Escape))).Append('\n');
            }
            foreach (var p in s.Payments.OrderBy(x => x.Ordinal))
            {
                b.Append("payment|").Append(p.Ordinal.ToString(inv)).Append('|').Append(p.PaymentType).Append('|').Append(p.Amount.ToString("0.00", inv))
                 .Append('|').Append(p.ProtocolCode).Append('|').Append(Escape(p.ProtocolName)).Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Backslashes are escaped first, so the escapes added for '|', '\n' and ',' are not
        /// escaped again. For example, "a|b" becomes "a\|b". Commas are escaped because marks are
        /// joined with commas in the item record.
        /// </summary>
        private static string Escape(string value) => (value ?? string.Empty).Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "\\n").Replace(",", "\\,");

        /// <summary>
        /// Writes the snapshot header, then its items, payments and issues, all in the caller's
        /// transaction. The header insert assigns s.Id, which the child rows need, so it must run
        /// first.
        /// </summary>
        private static void Save(SqliteConnection db, SqliteTransaction tx, PrroFiscalPayloadSnapshot s, List<PrroFiscalPreparationIssue> issues, long storeId)
        {
            // Clearing non-frozen rows before the insert lets a repeated PrepareJob replace an
            // earlier Prepared or Blocked snapshot. Its child rows are not deleted here.
            PrroDb.Execute(db, tx, "DELETE FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=@job AND status<>'Frozen';", ("@job", s.FiscalJobId));
            var now = PrroDb.Now();
            // Both created_at and updated_at take the same database timestamp. The CreatedAt and
            // UpdatedAt set in Build are not written.
            s.Id = PrroDb.Insert(db, tx, @"
INSERT INTO prro_fiscal_payload_snapshots(fiscal_job_id, store_id, operation_type, source_document_id, fiscal_leg_id, fiscal_profile_id, legal_entity_id,
       fiscal_number, total_amount, status, xml_schema_status, canonical_sha256, protocol_revision, last_error, created_at, updated_at)
VALUES(@job, @store, @op, @source, @leg, @profile, @entity, @number, @total, @status, @xml, @sha, @protocol, @error, @now, @now);",
                ("@job", s.FiscalJobId), ("@store", storeId), ("@op", s.OperationType), ("@source", s.SourceDocumentId), ("@leg", s.FiscalLegId),
                ("@profile", s.FiscalProfileId), ("@entity", s.LegalEntityId), ("@number", s.FiscalNumber), ("@total", s.TotalAmount), ("@status", s.Status),
                ("@xml", s.XmlSchemaStatus), ("@sha", s.CanonicalSha256), ("@protocol", s.ProtocolRevision), ("@error", s.LastError), ("@now", now));
            foreach (var i in s.Items)
            {
                // Marks are stored as one newline-joined string, or as NULL when there are none.
                // LoadSnapshot splits them on '\n' and turns NULL into an empty list.
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_payload_items(snapshot_id, ordinal, source_line_id, original_sale_line_id, product_id, product_name, product_barcode, unit_name,
       quantity, unit_price, discount_amount, line_total, tax_group_code, vat_rate, vat_mode, excise_rate, excise_mode, protocol_group_code,
       protocol_tax_mapping_verified, uktzed, requires_uktzed, requires_product_barcode, requires_excise_mark, marking_mode, excise_marks)
VALUES(@s, @ordinal, @line, @original, @product, @name, @barcode, @unit, @qty, @price, @discount, @total, @tax, @vatRate, @vatMode, @exciseRate,
       @exciseMode, @protocol, @verified, @uktzed, @reqUktzed, @reqBarcode, @reqMark, @marking, @marks);",
                    ("@s", s.Id), ("@ordinal", i.Ordinal), ("@line", i.SourceLineId), ("@original", i.OriginalSaleLineId), ("@product", i.ProductId),
                    ("@name", i.ProductName ?? string.Empty), ("@barcode", i.ProductBarcode), ("@unit", i.UnitName), ("@qty", i.Quantity), ("@price", i.UnitPrice),
                    ("@discount", i.DiscountAmount), ("@total", i.LineTotal), ("@tax", i.TaxGroupCode), ("@vatRate", i.VatRate), ("@vatMode", i.VatMode),
                    ("@exciseRate", i.ExciseRate), ("@exciseMode", i.ExciseMode), ("@protocol", i.ProtocolGroupCode), ("@verified", i.ProtocolTaxMappingVerified),
                    ("@uktzed", i.Uktzed), ("@reqUktzed", i.RequiresUktzed), ("@reqBarcode", i.RequiresProductBarcode), ("@reqMark", i.RequiresExciseMark),
                    ("@marking", i.MarkingMode), ("@marks", i.ExciseMarks.Count == 0 ? null : string.Join("\n", i.ExciseMarks)));
            }
            foreach (var p in s.Payments)
            {
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_payload_payments(snapshot_id, ordinal, payment_type, amount, protocol_code, protocol_name, protocol_mapping_verified)
VALUES(@s, @ordinal, @type, @amount, @code, @name, @verified);",
                    ("@s", s.Id), ("@ordinal", p.Ordinal), ("@type", p.PaymentType), ("@amount", p.Amount), ("@code", p.ProtocolCode), ("@name", p.ProtocolName),
                    ("@verified", p.ProtocolMappingVerified));
            }
            // Every issue is stored, including the Info one, so a frozen snapshot can later return
            // the exact issue list through LoadIssues.
            foreach (var issue in issues)
            {
                PrroDb.Execute(db, tx, "INSERT INTO prro_fiscal_payload_issues(snapshot_id, severity, code, message, source_line_id) VALUES(@s, @severity, @code, @message, @line);",
                    ("@s", s.Id), ("@severity", issue.Severity), ("@code", issue.Code), ("@message", issue.Message), ("@line", issue.SourceLineId));
            }
        }

        /// <summary>
        /// Rebuilds a snapshot with its items and payments from the stored rows, or returns null
        /// when the job has none. The result is what Canonical hashes again in the inspector, so
        /// each field read here must round-trip the values that Save wrote.
        /// </summary>
        internal static PrroFiscalPayloadSnapshot LoadSnapshot(SqliteConnection db, SqliteTransaction tx, long fiscalJobId)
        {
            PrroFiscalPayloadSnapshot s;
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT id, fiscal_job_id, operation_type, source_document_id, fiscal_leg_id, fiscal_profile_id, legal_entity_id, fiscal_number, total_amount, status,
       xml_schema_status, canonical_sha256, protocol_revision, last_error, created_at, updated_at
FROM prro_fiscal_payload_snapshots WHERE fiscal_job_id=@job;", ("@job", fiscalJobId)))
            using (var r = cmd.ExecuteReader())
            {
                // Returns early with null before the child queries run. The reader is closed
                // before the next command, because the item and payment queries reuse the same
                // connection.
                if (!r.Read()) return null;
                s = new PrroFiscalPayloadSnapshot
                {
                    Id = r.GetInt64(0),
                    FiscalJobId = r.GetInt64(1),
                    OperationType = PrroDb.Str(r, 2),
                    SourceDocumentId = r.GetInt64(3),
                    FiscalLegId = r.GetInt64(4),
                    FiscalProfileId = r.GetInt64(5),
                    LegalEntityId = r.GetInt64(6),
                    FiscalNumber = PrroDb.Str(r, 7),
                    TotalAmount = PrroDb.Dec(r, 8),
                    Status = PrroDb.Str(r, 9),
                    XmlSchemaStatus = PrroDb.Str(r, 10),
                    CanonicalSha256 = PrroDb.Str(r, 11),
                    ProtocolRevision = PrroDb.Str(r, 12),
                    LastError = PrroDb.Str(r, 13),
                    CreatedAt = PrroDb.DateOf(r, 14),
                    UpdatedAt = PrroDb.DateOf(r, 15)
                };
            }
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT ordinal, source_line_id, original_sale_line_id, product_id, product_name, product_barcode, unit_name, quantity, unit_price, discount_amount,
       line_total, tax_group_code, vat_rate, vat_mode, excise_rate, excise_mode, protocol_group_code, protocol_tax_mapping_verified, uktzed,
       requires_uktzed, requires_product_barcode, requires_excise_mark, marking_mode, excise_marks
FROM prro_fiscal_payload_items WHERE snapshot_id=@s ORDER BY ordinal;", ("@s", s.Id)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    s.Items.Add(new PrroFiscalPayloadItem
                    {
                        Ordinal = PrroDb.Int(r, 0),
                        SourceLineId = r.GetInt64(1),
                        OriginalSaleLineId = r.GetInt64(2),
                        ProductId = r.GetInt64(3),
                        ProductName = PrroDb.Str(r, 4),
                        ProductBarcode = PrroDb.Str(r, 5),
                        UnitName = PrroDb.Str(r, 6),
                        Quantity = PrroDb.Dec(r, 7),
                        UnitPrice = PrroDb.Dec(r, 8),
                        DiscountAmount = PrroDb.Dec(r, 9),
                        LineTotal = PrroDb.Dec(r, 10),
                        TaxGroupCode = PrroDb.Str(r, 11),
                        VatRate = PrroDb.NDec(r, 12),
                        VatMode = PrroDb.Str(r, 13),
                        ExciseRate = PrroDb.NDec(r, 14),
                        ExciseMode = PrroDb.Str(r, 15),
                        ProtocolGroupCode = PrroDb.Str(r, 16),
                        ProtocolTaxMappingVerified = PrroDb.Bool(r, 17),
                        Uktzed = PrroDb.Str(r, 18),
                        RequiresUktzed = PrroDb.Bool(r, 19),
                        RequiresProductBarcode = PrroDb.Bool(r, 20),
                        RequiresExciseMark = PrroDb.Bool(r, 21),
                        MarkingMode = PrroDb.Str(r, 22),
                        ExciseMarks = (PrroDb.Str(r, 23) ?? string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList()
                    });
            // Payments are ordered by ordinal, matching the order Canonical uses.
            using (var cmd = PrroDb.Command(db, tx, @"
SELECT ordinal, payment_type, amount, protocol_code, protocol_name, protocol_mapping_verified FROM prro_fiscal_payload_payments WHERE snapshot_id=@s ORDER BY ordinal;", ("@s", s.Id)))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    s.Payments.Add(new PrroFiscalPayloadPayment
                    {
                        Ordinal = PrroDb.Int(r, 0),
                        PaymentType = PrroDb.Str(r, 1),
                        Amount = PrroDb.Dec(r, 2),
                        ProtocolCode = PrroDb.Str(r, 3),
                        ProtocolName = PrroDb.Str(r, 4),
                        ProtocolMappingVerified = PrroDb.Bool(r, 5)
                    });
            return s;
        }

        /// <summary>
        /// Issues come back in insertion order by id, so the first error listed is the one that
        /// became LastError.
        /// </summary>
        internal static List<PrroFiscalPreparationIssue> LoadIssues(SqliteConnection db, SqliteTransaction tx, long snapshotId)
        {
            var result = new List<PrroFiscalPreparationIssue>();
            using var cmd = PrroDb.Command(db, tx, "SELECT severity, code, message, source_line_id FROM prro_fiscal_payload_issues WHERE snapshot_id=@s ORDER BY id;", ("@s", snapshotId));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                result.Add(new PrroFiscalPreparationIssue { Severity = PrroDb.Str(r, 0), Code = PrroDb.Str(r, 1), Message = PrroDb.Str(r, 2), SourceLineId = PrroDb.NLong(r, 3) });
            return result;
        }
    }

    /// <summary>
    /// After a document is posted, prepares and freezes the payload of every fiscal job of its
    /// saga, and keeps a run record of how far that got.
    /// </summary>
    public sealed class PrroFiscalPostCommitPreparationService
    {
        /// <summary>
        /// Runs Prepare with freeze for every fiscal job linked to the saga, then upserts a run row
        /// and one row per job. The saga is loaded without a transaction; each job then gets its
        /// own transaction, so one failing job cannot undo jobs already frozen.
        /// </summary>
        public PrroFiscalPreparationBatchResult PrepareSaga(long sagaId)
        {
            var batch = new PrroFiscalPreparationBatchResult();
            using var db = PrroSchema.Open();
            var saga = PrroPaymentFiscalSagaService.LoadSnapshot(db, null, sagaId) ?? throw new InvalidOperationException("Saga #" + sagaId + " не знайдено.");
            // Only links of the Fiscal kind are prepared; any other kind of job in the saga is
            // ignored here.
            var jobIds = saga.Links.Where(x => x.JobKind == PrroPaymentFiscalSagaJobKinds.Fiscal).Select(x => x.JobId).ToList();
            var run = new PrroFiscalPreparationRunRecord
            {
                SagaId = sagaId,
                StoreId = saga.Saga.StoreId,
                OperationType = saga.Saga.OperationType,
                SourceDocumentId = saga.Saga.SourceDocumentId,
                TotalJobs = jobIds.Count,
                UpdatedAt = DateTime.UtcNow
            };
            batch.Run = run;
            foreach (var jobId in jobIds)
            {
                var record = new PrroFiscalPreparationJobRecord { SagaId = sagaId, FiscalJobId = jobId, UpdatedAt = DateTime.UtcNow };
                // A failure in one job is caught and recorded as NeedsReview with the exception
                // text, and the loop continues. When Prepare throws, the job's transaction is
                // disposed without a commit, so nothing from that job is kept.
                try
                {
                    using var tx = Database.BeginWriteTransaction(db);
                    var result = PrroFiscalPayloadPreparationService.Prepare(db, tx, jobId, freeze: true);
                    // The commit happens even for a Blocked result, so the blocked snapshot and
                    // its issues are stored for later inspection. This is where it differs from
                    // FreezePreparedJob, which discards them.
                    tx.Commit();
                    record.PayloadSnapshotId = result.Snapshot?.Id;
                    record.PayloadSha256 = result.Snapshot?.CanonicalSha256;
                    if (result.Snapshot != null && result.Snapshot.Status == PrroFiscalPayloadStatuses.Frozen)
                    {
                        record.Status = PrroFiscalPreparationJobStatuses.Frozen;
                        run.FrozenJobs++;
                    }
                    else
                    {
                        record.Status = PrroFiscalPreparationJobStatuses.Blocked;
                        record.LastError = string.Join("; ", result.Issues.Where(x => x.IsError).Select(x => x.Message));
                        run.BlockedJobs++;
                    }
                }
                catch (Exception ex)
                {
                    record.Status = PrroFiscalPreparationJobStatuses.NeedsReview;
                    record.LastError = ex.Message;
                    run.NeedsReviewJobs++;
                }
                batch.Jobs.Add(record);
            }
            // Precedence decides the run status. No jobs means WaitingForFiscalJobs. Any blocked
            // job makes the run Blocked even when others need review. For example, three jobs with
            // two frozen and one exception give NeedsReview, and all frozen gives Prepared.
            run.Status = jobIds.Count == 0
                ? PrroFiscalPreparationRunStatuses.WaitingForFiscalJobs
                : run.BlockedJobs > 0 ? PrroFiscalPreparationRunStatuses.Blocked
                : run.NeedsReviewJobs > 0 ? PrroFiscalPreparationRunStatuses.NeedsReview
                : PrroFiscalPreparationRunStatuses.Prepared;
            // The run's error is the first non-blank job error, in saga link order.
            run.LastError = batch.Jobs.Select(x => x.LastError).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

            // Records are written in one transaction after all jobs are done, so run and job rows
            // are updated together.
            using (var tx = Database.BeginWriteTransaction(db))
            {
                var now = PrroDb.Now();
                // Upsert on saga_id: a repeated run overwrites the status and counters. Store,
                // operation and source document keep the values of the first insert.
                PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_preparation_runs(saga_id, store_id, operation_type, source_document_id, status, total_jobs, frozen_jobs, blocked_jobs, needs_review_jobs, last_error, updated_at)
VALUES(@saga, @store, @op, @source, @status, @total, @frozen, @blocked, @review, @error, @now)
ON CONFLICT(saga_id) DO UPDATE SET status=excluded.status, total_jobs=excluded.total_jobs, frozen_jobs=excluded.frozen_jobs,
    blocked_jobs=excluded.blocked_jobs, needs_review_jobs=excluded.needs_review_jobs, last_error=excluded.last_error, updated_at=excluded.updated_at;",
                    ("@saga", sagaId), ("@store", run.StoreId), ("@op", run.OperationType), ("@source", run.SourceDocumentId), ("@status", run.Status),
                    ("@total", run.TotalJobs), ("@frozen", run.FrozenJobs), ("@blocked", run.BlockedJobs), ("@review", run.NeedsReviewJobs),
                    ("@error", run.LastError), ("@now", now));
                foreach (var job in batch.Jobs)
                {
                    // Upsert on the saga and job pair, so each re-run replaces a job's last
                    // outcome instead of adding history.
                    PrroDb.Execute(db, tx, @"
INSERT INTO prro_fiscal_preparation_jobs(saga_id, fiscal_job_id, payload_snapshot_id, payload_sha256, status, last_error, updated_at)
VALUES(@saga, @job, @snapshot, @sha, @status, @error, @now)
ON CONFLICT(saga_id, fiscal_job_id) DO UPDATE SET payload_snapshot_id=excluded.payload_snapshot_id, payload_sha256=excluded.payload_sha256,
    status=excluded.status, last_error=excluded.last_error, updated_at=excluded.updated_at;",
                        ("@saga", sagaId), ("@job", job.FiscalJobId), ("@snapshot", job.PayloadSnapshotId), ("@sha", job.PayloadSha256),
                        ("@status", job.Status), ("@error", job.LastError), ("@now", now));
                }
                tx.Commit();
            }
            return batch;
        }
    }
}

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Read-only inspection of the fiscal documents of one saga: the frozen payload of each
    /// fiscal job, its recomputed hash and every issue that would stop it.
    /// </summary>
    internal static class PrroFiscalDocumentInspector
    {
        /// <summary>
        /// Builds one inspector document per fiscal job of the saga, without a transaction and
        /// without writing. Jobs that can no longer be found are skipped silently.
        /// </summary>
        public static List<PrroFiscalInspectorDocument> Inspect(long sagaId)
        {
            var result = new List<PrroFiscalInspectorDocument>();
            using var db = PrroSchema.Open();
            var saga = PrroPaymentFiscalSagaService.LoadSnapshot(db, null, sagaId) ?? throw new InvalidOperationException("Saga #" + sagaId + " не знайдено.");
            foreach (var link in saga.Links.Where(x => x.JobKind == PrroPaymentFiscalSagaJobKinds.Fiscal))
            {
                var row = PrroFiscalJobStore.Get(db, null, link.JobId);
                if (row == null) continue;
                var document = new PrroFiscalInspectorDocument
                {
                    SagaId = sagaId,
                    SagaStatus = saga.Saga.Status,
                    OperationType = row.Job.OperationType,
                    SourceDocumentId = row.SourceDocumentId,
                    FiscalJobId = row.Job.Id,
                    FiscalLegId = row.LegId,
                    FiscalProfileId = row.Job.FiscalProfileId,
                    LegalEntityId = row.Job.LegalEntityId,
                    FiscalNumber = row.Job.FiscalNumber,
                    JobStatus = row.Job.Status,
                    JobAttemptCount = row.Job.AttemptCount,
                    JobLastError = row.Job.LastError,
                    IdempotencyKey = row.Job.IdempotencyKey,
                    TotalAmount = row.Amount
                };
                // Reads the preparation outcome recorded by PrepareSaga. Jobs never prepared
                // through the saga keep these fields unset.
                using (var cmd = PrroDb.Command(db, null, "SELECT status, last_error FROM prro_fiscal_preparation_jobs WHERE saga_id=@saga AND fiscal_job_id=@job;", ("@saga", sagaId), ("@job", row.Job.Id)))
                using (var r = cmd.ExecuteReader())
                    if (r.Read()) { document.PreparationStatus = PrroDb.Str(r, 0); document.PreparationLastError = PrroDb.Str(r, 1); }
                var payload = PrroFiscalPayloadPreparationService.LoadSnapshot(db, null, row.Job.Id);
                // A job with no snapshot still appears, carrying a single PAYLOAD_MISSING error,
                // so the list shows every fiscal job that exists.
                if (payload == null)
                {
                    document.Issues.Add(Issue(PrroFiscalInspectorSeverities.Error, "PAYLOAD_MISSING", "Payload ще не підготовлено."));
                    result.Add(document);
                    continue;
                }
                document.SnapshotId = payload.Id;
                document.PayloadStatus = payload.Status;
                // The total is replaced by the snapshot's stored amount, so the document shows
                // what the payload was built with and not the current leg amount.
                document.TotalAmount = payload.TotalAmount;
                document.CanonicalSha256 = payload.CanonicalSha256;
                // The hash is recomputed from the reloaded rows with the same Canonical text. A
                // difference from the stored value means the stored rows no longer produce the
                // hash that was recorded when the snapshot was saved.
                document.RecomputedSha256 = PrroDb.Sha256Hex(PrroFiscalPayloadPreparationService.Canonical(payload));
                document.ProtocolRevision = payload.ProtocolRevision;
                document.XmlSchemaStatus = payload.XmlSchemaStatus;
                document.PayloadLastError = payload.LastError;
                document.PayloadUpdatedAt = payload.UpdatedAt;
                foreach (var item in payload.Items)
                    document.Items.Add(new PrroFiscalInspectorItemRow
                    {
                        Ordinal = item.Ordinal,
                        SourceLineId = item.SourceLineId,
                        OriginalSaleLineId = item.OriginalSaleLineId,
                        ProductName = item.ProductName,
                        ProductBarcode = item.ProductBarcode,
                        UnitName = item.UnitName,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice,
                        DiscountAmount = item.DiscountAmount,
                        LineTotal = item.LineTotal,
                        TaxGroupCode = item.TaxGroupCode,
                        ProtocolGroupCode = item.ProtocolGroupCode,
                        Uktzed = item.Uktzed,
                        MarksDisplay = item.MarksDisplay
                    });
                foreach (var payment in payload.Payments)
                    document.Payments.Add(new PrroFiscalInspectorPaymentRow
                    {
                        Ordinal = payment.Ordinal,
                        PaymentType = payment.PaymentType,
                        Amount = payment.Amount,
                        ProtocolCode = payment.ProtocolCode,
                        ProtocolName = payment.ProtocolName,
                        ProtocolMappingVerified = payment.ProtocolMappingVerified
                    });
                // Stored issues are listed first, then the hash result and the frozen state are
                // appended as inspector issues of their own.
                foreach (var issue in PrroFiscalPayloadPreparationService.LoadIssues(db, null, payload.Id))
                    document.Issues.Add(Issue(issue.Severity, issue.Code, issue.Message));
                if (!document.HashMatches)
                    document.Issues.Add(Issue(PrroFiscalInspectorSeverities.Error, "HASH_MISMATCH", "Перерахований SHA-256 не збігається зі збереженим."));
                else
                    document.Issues.Add(Issue(PrroFiscalInspectorSeverities.Success, "HASH_OK", "SHA-256 payload збігається."));
                // A non-frozen payload only draws a Warning here, unlike the Error for a missing
                // payload or a hash mismatch.
                if (payload.Status != PrroFiscalPayloadStatuses.Frozen)
                    document.Issues.Add(Issue(PrroFiscalInspectorSeverities.Warning, "NOT_FROZEN", "Payload не заморожено."));
                result.Add(document);
            }
            return result;
        }

        /// <summary>
        /// Builds inspector-side issues. Stored preparation issues keep their original severity
        /// string when converted here.
        /// </summary>
        private static PrroFiscalInspectorIssue Issue(string severity, string code, string message)
            => new PrroFiscalInspectorIssue { Severity = severity, Code = code, Message = message };
    }
}
