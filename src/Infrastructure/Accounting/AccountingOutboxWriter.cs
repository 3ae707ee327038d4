/*
 * Turns posted business documents (sales, returns, purchase sessions, supplier payments, customer
 * debt payments, manual cash movements and payroll documents) into accounting events in the
 * sync_outbox table, using the caller's SQLite connection and transaction so that the event
 * commits or rolls back with the document. Each public Enqueue method reads its document into a
 * typed payload, works out a UTC time and a local wall-clock time for it, and passes both to the
 * shared Enqueue. That method reads the entity's stable identity and the capture flag, serializes
 * and hashes the payload, builds a lowercase dedupe key, and runs INSERT OR IGNORE. The methods
 * return true only when a row was actually inserted. They return false when capture is off, when
 * the document belongs to another event type, or when the insert is ignored. They throw when the
 * document, its identity or the store metadata is missing or inconsistent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models; using OutPOSt.Data;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>Єдині чіткі метадані, writer contract та короткі рідні транзакції для OutPOSt Bookkeeping.</summary>
    internal static class AccountingOutboxWriter
    {
        /// <summary>
        /// The same 4 MiB limit (4,194,304) is used twice: as the serializer's MaxJsonLength, which
        /// counts characters, and as the UTF-8 byte limit checked after serialization. A payload
        /// with many multi-byte characters can pass the first check and still fail the second.
        /// </summary>
        private const int MaximumPayloadBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Renders the local document time with seven fractional digits and no zone suffix, so the
        /// stored text reads as a wall-clock time and not as an instant.
        /// </summary>
        private const string LocalTimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff";
        /// <summary>
        /// Shared by the insert and by the lookup in EnqueuePayrollSnapshot that looks for an
        /// earlier snapshot; both must use the same text for the lookup to find earlier rows.
        /// </summary>
        internal const string PayrollSnapshotEvent = "PAYROLL_DOCUMENT_SNAPSHOT";

        /// <summary>
        /// Throws if the sale is missing or not Posted. Only the local wall-clock time is passed
        /// on, because the UTC time already travels inside the payload as DurableCreatedAtUtc.
        /// </summary>
        public static bool EnqueueSalePosted(SqliteConnection connection, SqliteTransaction transaction, long saleId)
        {
            DateTime durable, local;
            var payload = ReadSale(connection, transaction, saleId, out local, out durable);
            return Enqueue(connection, transaction, "SALE_POSTED", "Sale", saleId, local, payload);
        }

        public static bool EnqueueSaleReturnPosted(SqliteConnection connection, SqliteTransaction transaction, long returnId)
        {
            DateTime durable, local;
            var payload = ReadReturn(connection, transaction, returnId, out local, out durable);
            return Enqueue(connection, transaction, "SALE_RETURN_POSTED", "SaleReturn", returnId, local, payload);
        }

        public static bool EnqueuePurchaseSessionPosted(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
        {
            DateTime durable, local;
            var payload = ReadPurchaseSession(connection, transaction, sessionId, out local, out durable);
            return Enqueue(connection, transaction, "PURCHASE_SESSION_POSTED", "PurchaseSession", sessionId, local, payload);
        }

        public static bool EnqueueSupplierPaymentPosted(SqliteConnection connection, SqliteTransaction transaction, long paymentId)
        {
            DateTime durable, local;
            var payload = ReadSupplierPayment(connection, transaction, paymentId, out local, out durable);
            return Enqueue(connection, transaction, "SUPPLIER_PAYMENT_POSTED", "SupplierPayment", paymentId, local, payload);
        }

        /// <summary>
        /// Unlike the sale, return and purchase paths, this one can return false without writing
        /// anything. The reader returns null when the debt transaction exists but is not of type
        /// DebtPayment.
        /// </summary>
        public static bool EnqueueCustomerDebtPaymentPosted(SqliteConnection connection, SqliteTransaction transaction, long transactionId)
        {
            DateTime durable, local;
            var payload = ReadCustomerDebtPayment(connection, transaction, transactionId, out local, out durable);
            if (payload == null) return false;
            return Enqueue(connection, transaction, "CUSTOMER_DEBT_PAYMENT_POSTED", "DebtTransaction", transactionId, local, payload);
        }

        /// <summary>Лише касові операції, що не належать продажам, поверненням, погашенню боргу
        /// та оплатам постачальникам — ті передаються своїми бізнес-подіями.</summary>
        public static bool EnqueueCashMovementPosted(SqliteConnection connection, SqliteTransaction transaction, long movementId)
        {
            DateTime durable, local;
            var payload = ReadManualCashMovement(connection, transaction, movementId, out local, out durable);
            if (payload == null) return false;
            return Enqueue(connection, transaction, "CASH_MOVEMENT_POSTED", "CashMovement", movementId, local, payload);
        }

        /// <summary>
        /// Shared tail of every enqueue path. Identity is read before serialization so that a
        /// disabled capture flag skips the JSON and hashing work. The event is written with status
        /// Pending and attempt count 0 inside the caller's transaction.
        /// </summary>
        private static bool Enqueue(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string eventType,
            string sourceEntityType,
            long sourceEntityId,
            DateTime documentLocal,
            object payload)
        {
            // Guards run before any database access. A null payload is an error here; the public
            // callers turn their null cases into false before reaching this point.
            if (connection == null) throw new ArgumentNullException("connection");
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (payload == null) throw new InvalidOperationException("Бухгалтерська подія не має payload.");
            // Throws if the entity has no live sync_entity_identity row or if the store metadata
            // is invalid, so no event is ever written without a stable global id and revision.
            var identity = ReadIdentity(connection, transaction, sourceEntityType, sourceEntityId);
            if (!identity.CaptureEnabled) return false;
            // RecursionLimit 64 caps nesting depth. The payloads here are at most three levels
            // deep (payload, item list, item), so the limit only matters if nesting grows.
            var payloadJson = new JavaScriptSerializer
            {
                MaxJsonLength = MaximumPayloadBytes, RecursionLimit = 64
            }.Serialize(payload);
            // Rejects blank JSON and anything over 4 MiB in UTF-8 bytes, whatever the serializer
            // accepted.
            if (string.IsNullOrWhiteSpace(payloadJson) || Encoding.UTF8.GetByteCount(payloadJson) > MaximumPayloadBytes)
                throw new InvalidOperationException("Payload бухгалтерської події порожній або перевищує 4 МіБ.");
            // The hash covers exactly the JSON text stored in payload_json, so a consumer can
            // check it against the stored text byte for byte.
            var hash = Sha256(payloadJson);
            // Worked example: installation GUID g, event SALE_POSTED, entity Sale 42 at revision 3
            // gives "accounting:" + g in 32-hex "N" form + ":sale_posted:sale:42:3", all
            // lowercased. A new revision of the same document produces a different key.
            var dedupe = string.Join(":", new[]
                {
                    "accounting", identity.SourceInstallationId.ToString("N"), eventType, sourceEntityType,
                    sourceEntityId.ToString(CultureInfo.InvariantCulture), identity.SourceEntityVersion.ToString(CultureInfo.InvariantCulture)
                }).ToLowerInvariant();
            // SELECT changes() runs in the same batch and reports 1 when the row was inserted and
            // 0 when INSERT OR IGNORE skipped it. That count becomes the method's boolean result.
            const string sql = @"
INSERT OR IGNORE INTO sync_outbox(
    event_id,device_id,entity_type,entity_global_id,operation,revision,
    payload_json,occurred_at,status,attempt_count,event_type,contract_name,
    contract_version,store_global_id,payload_sha256,dedupe_key,
    source_installation_id,source_entity_type,source_entity_id,
    source_entity_version,document_local_time)
VALUES(
    @eventId,outpost_device_id(0),'AccountingEvent',@entityGlobalId,'Posted',@revision,
    @payload,@occurredAt,'Pending',0,@eventType,@contract,
    @contractVersion,@storeGlobalId,@payloadSha256,@dedupeKey,
    @sourceInstallationId,@sourceEntityType,@sourceEntityId,
    @sourceEntityVersion,@documentLocalTime);
SELECT changes();";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                // A fresh event id is generated on every call, so two calls for the same document
                // never share an event_id.
                command.Parameters.AddWithValue("@eventId", Guid.NewGuid().ToString("D"));
                command.Parameters.AddWithValue("@entityGlobalId", identity.SourceEntityGlobalId);
                // Revision and source_entity_version both take the identity row's revision, which
                // is also the last part of the dedupe key.
                command.Parameters.AddWithValue("@revision", identity.SourceEntityVersion);
                command.Parameters.AddWithValue("@payload", payloadJson);
                // occurred_at is the moment of enqueueing in UTC round-trip format, not the
                // document time. The document time goes into document_local_time and into the
                // payload.
                command.Parameters.AddWithValue("@occurredAt", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@eventType", eventType);
                command.Parameters.AddWithValue("@contract", "outpost.accounting-event");
                // Contract version 2 marks payloads in which at least one item line was turned
                // into a service dictionary by WithItemKind; all other payloads use version 1.
                command.Parameters.AddWithValue("@contractVersion", HasServices(payload) ? 2 : 1);
                // The "D" form is hyphenated lowercase, the same form that ReadIdentity compared
                // against the current Store identity.
                command.Parameters.AddWithValue("@storeGlobalId", identity.StoreGlobalId.ToString("D"));
                command.Parameters.AddWithValue("@payloadSha256", hash);
                command.Parameters.AddWithValue("@dedupeKey", dedupe);
                command.Parameters.AddWithValue("@sourceInstallationId", identity.SourceInstallationId.ToString("D"));
                command.Parameters.AddWithValue("@sourceEntityType", sourceEntityType);
                // The entity id is stored as invariant text; EnqueuePayrollSnapshot matches it the
                // same way when it looks for existing rows.
                command.Parameters.AddWithValue("@sourceEntityId", sourceEntityId.ToString(CultureInfo.InvariantCulture));
                command.Parameters.AddWithValue("@sourceEntityVersion", identity.SourceEntityVersion);
                // The kind is cleared so the formatted text is the stored wall-clock value as it
                // is, with no conversion or offset.
                command.Parameters.AddWithValue("@documentLocalTime", DateTime.SpecifyKind(documentLocal, DateTimeKind.Unspecified)
                    .ToString(LocalTimestampFormat, CultureInfo.InvariantCulture));
                // Only exactly one changed row counts as success; 0, when the insert was ignored,
                // returns false.
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1L;
            }
        }

        /// <summary>
        /// Values read in one query by ReadIdentity and used to fill the outbox row and the dedupe
        /// key.
        /// </summary>
        private sealed class AccountingIdentity
        {
            public Guid SourceInstallationId { get; set; }
            public Guid StoreGlobalId { get; set; }
            public bool CaptureEnabled { get; set; }
            public string SourceEntityGlobalId { get; set; }
            public int SourceEntityVersion { get; set; }
        }

        /// <summary>
        /// Returns the installation and store ids from app_meta, the capture flag, and the
        /// document's live global id and revision. It throws on any missing or malformed piece, and
        /// when the stored store id no longer matches the current Store identity.
        /// </summary>
        private static AccountingIdentity ReadIdentity(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string sourceEntityType,
            long sourceEntityId)
        {
            // The FROM clause is the document's live identity row, so a missing or deleted
            // identity yields no row at all. The capture flag defaults to '1' when its app_meta
            // key is absent. The current store is the live Store identity with the lowest
            // local_id.
            const string sql = @"
SELECT
  (SELECT value FROM app_meta WHERE key='accounting_source_installation_id'),
  (SELECT value FROM app_meta WHERE key='accounting_store_global_id'),
  COALESCE((SELECT value FROM app_meta WHERE key='accounting_outbox_capture'),'1'),
  i.global_id,
  i.revision,
  (SELECT global_id FROM sync_entity_identity
   WHERE entity_type='Store' AND deleted_at IS NULL ORDER BY local_id LIMIT 1)
FROM sync_entity_identity i
WHERE i.entity_type=@entityType AND i.local_id=@entityId AND i.deleted_at IS NULL
LIMIT 1;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@entityType", sourceEntityType);
                command.Parameters.AddWithValue("@entityId", sourceEntityId);
                using (var reader = command.ExecuteReader())
                {
                    // No row here means the document has no live identity. It does not mean the
                    // metadata is missing, because the metadata comes from sub-selects that yield
                    // NULL instead of removing the row.
                    if (!reader.Read()) throw new InvalidOperationException("Не знайдено стабільну ідентичність документа для Бухгалтерії.");
                    Guid installation, storeGlobal;
                    // The installation id must be present, parse as a GUID and not be all zeros;
                    // the store id on the next check follows the same rule.
                    if (reader.IsDBNull(0) || !Guid.TryParse(reader.GetString(0), out installation) || installation == Guid.Empty)
                        throw new InvalidOperationException("Некоректний SourceInstallationId Бухгалтерії.");
                    if (reader.IsDBNull(1) || !Guid.TryParse(reader.GetString(1), out storeGlobal) || storeGlobal == Guid.Empty)
                        throw new InvalidOperationException("Некоректний StoreGlobalId Бухгалтерії.");
                    // The stored store id is compared case-insensitively with the current Store
                    // identity. A NULL current store never matches, so the method throws.
                    var storeNow = reader.IsDBNull(5) ? null : reader.GetString(5);
                    if (!string.Equals(storeGlobal.ToString("D"), storeNow, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("StoreGlobalId змінився; створення бухгалтерської події заблоковано.");
                    // Capture is on only for the exact text "1". The revision is narrowed with
                    // checked, so a value outside the int range throws OverflowException instead
                    // of wrapping.
                    return new AccountingIdentity
                    {
                        SourceInstallationId = installation, StoreGlobalId = storeGlobal,
                        CaptureEnabled = !reader.IsDBNull(2) && reader.GetString(2) == "1",
                        SourceEntityGlobalId = reader.GetString(3), SourceEntityVersion = checked((int)reader.GetInt64(4))
                    };
                }
            }
        }

        /// <summary>
        /// JavaScriptSerializer turns property names into JSON keys. Money fields ending in Minor
        /// hold amounts multiplied by 100 and rounded by MoneyMinor.
        /// </summary>
        private sealed class SalePostedPayload
        {
            public long SaleId { get; set; }
            public string SaleNumber { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
            public long WarehouseId { get; set; }
            public long CashRegisterId { get; set; }
            public long? CustomerId { get; set; }
            public long TotalMinor { get; set; }
            /// <summary>
            /// Items is typed as object so that a line can be either a RetailItemPayload or the
            /// dictionary that WithItemKind builds for a service line.
            /// </summary>
            public List<object> Items { get; set; } = new List<object>();
            public List<RetailPaymentPayload> Payments { get; set; } = new List<RetailPaymentPayload>();
        }
        private sealed class ReturnPostedPayload
        {
            public long ReturnId { get; set; }
            public string ReturnNumber { get; set; }
            public long OriginalSaleId { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
            public long WarehouseId { get; set; }
            public long CashRegisterId { get; set; }
            public long? CustomerId { get; set; }
            public long TotalMinor { get; set; }
            public List<object> Items { get; set; } = new List<object>();
            public List<RetailPaymentPayload> Payments { get; set; } = new List<RetailPaymentPayload>();
        }
        /// <summary>
        /// Shared by sale and return lines. Return lines never fill InternalCode or Barcode, so
        /// those serialize as null.
        /// </summary>
        private sealed class RetailItemPayload
        {
            public long ProductId { get; set; }
            public string InternalCode { get; set; }
            public string Barcode { get; set; }
            public string Sku { get; set; }
            public string ProductName { get; set; }
            public string UnitName { get; set; }
            /// <summary>
            /// Quantity is sent as invariant decimal text from DecimalText, with no trailing zeros,
            /// instead of as a number.
            /// </summary>
            public string QuantityDecimal { get; set; }
            public long UnitPriceMinor { get; set; }
            public long DiscountMinor { get; set; }
            public long LineTotalMinor { get; set; }
            public long CostTotalMinor { get; set; }
        }
        private sealed class RetailPaymentPayload
        {
            public string PaymentType { get; set; }
            public long AmountMinor { get; set; }
        }
        /// <summary>
        /// Carries both the purchase and the session ids and numbers, because one purchase can have
        /// several posted sessions, each becoming its own event.
        /// </summary>
        private sealed class PurchaseSessionPostedPayload
        {
            public long PurchaseId { get; set; }
            public string PurchaseNumber { get; set; }
            public long PurchaseSessionId { get; set; }
            public string PurchaseSessionNumber { get; set; }
            public long SupplierId { get; set; }
            public long WarehouseId { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
            public long TotalCostMinor { get; set; }
            public List<PurchaseItemPayload> Items { get; set; } = new List<PurchaseItemPayload>();
        }
        private sealed class PurchaseItemPayload
        {
            public long ProductId { get; set; }
            public string InternalCode { get; set; }
            public string Sku { get; set; }
            public string ProductName { get; set; }
            public string UnitName { get; set; }
            public string QuantityDecimal { get; set; }
            public long UnitCostMinor { get; set; }
            public long LineCostMinor { get; set; }
        }
        private sealed class SupplierPaymentPostedPayload
        {
            public long SupplierPaymentId { get; set; }
            public long SupplierId { get; set; }
            public long? PurchaseSessionId { get; set; }
            public string PaymentMethod { get; set; }
            public long AmountMinor { get; set; }
            public long? CashRegisterId { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
            public string Comment { get; set; }
        }
        private sealed class CustomerDebtPaymentPostedPayload
        {
            public long DebtTransactionId { get; set; }
            public long CustomerId { get; set; }
            public long AmountMinor { get; set; }
            public string PaymentType { get; set; }
            public long? CashRegisterId { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
            public string Comment { get; set; }
        }
        /// <summary>
        /// SignedAmountMinor keeps the sign of the stored amount, so the movement direction is
        /// carried by the value and not by a separate field.
        /// </summary>
        private sealed class CashMovementPostedPayload
        {
            public long CashMovementId { get; set; }
            public long CashShiftId { get; set; }
            public long CashRegisterId { get; set; }
            public string MovementType { get; set; }
            public long SignedAmountMinor { get; set; }
            public string ReferenceType { get; set; }
            public long? ReferenceId { get; set; }
            public long? SupplierId { get; set; }
            public string Comment { get; set; }
            public DateTime DurableCreatedAtUtc { get; set; }
            public DateTime DocumentLocalTime { get; set; }
        }

        /// <summary>
        /// Reads the header first, then the lines, then the payments, all in the caller's
        /// transaction. The out times are set from the header before any line is read.
        /// </summary>
        private static SalePostedPayload ReadSale(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT id,number,warehouse_id,cash_register_id,customer_id,total_amount,created_at,posted_at,status
FROM sales WHERE id=@id LIMIT 1;";
            SalePostedPayload value;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // A missing row and a status other than exactly "Posted" (ordinal,
                    // case-sensitive) both throw. A draft sale never produces an event.
                    if (!reader.Read() || !string.Equals(reader.GetString(8), "Posted", StringComparison.Ordinal))
                        throw new InvalidOperationException("Продаж для бухгалтерської події не проведено.");
                    // Prefers posted_at. If posted_at is NULL or cannot be parsed, the parsed
                    // created_at is used, and if that also fails, the current UTC time is used.
                    durableUtc = ParseUtc(Text(reader, 7), ParseUtc(reader.GetString(6), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    value = new SalePostedPayload
                    {
                        SaleId = reader.GetInt64(0),
                        SaleNumber = reader.GetString(1),
                        WarehouseId = reader.GetInt64(2),
                        CashRegisterId = reader.GetInt64(3),
                        CustomerId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        TotalMinor = MoneyMinor(reader.GetValue(5)),
                        DurableCreatedAtUtc = durableUtc,
                        DocumentLocalTime = documentLocal
                    };
                }
            }
            // Lines are ordered by id so that the item order in the payload, and so the payload
            // hash, is stable for the same data.
            const string itemSql = @"
SELECT product_id,product_code,barcode,sku,product_name,unit_name,
       quantity,unit_price,discount_amount,line_total,unit_cost,item_kind,service_cost_known
FROM sale_items WHERE sale_id=@id ORDER BY id;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = itemSql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The quantity is parsed once and reused for the text form and for the
                        // cost product.
                        var qty = Decimal(reader.GetValue(6));
                        value.Items.Add(WithItemKind(new RetailItemPayload
                        {
                            ProductId = reader.GetInt64(0), InternalCode = Text(reader, 1), Barcode = Text(reader, 2),
                            Sku = Text(reader, 3), ProductName = reader.GetString(4), UnitName = Text(reader, 5),
                            QuantityDecimal = DecimalText(qty), UnitPriceMinor = MoneyMinor(reader.GetValue(7)),
                            DiscountMinor = MoneyMinor(reader.GetValue(8)), LineTotalMinor = MoneyMinor(reader.GetValue(9)),
                            CostTotalMinor = MoneyMinor(Decimal(reader.GetValue(10)) * qty)
                        }, reader, 11, 12));
                    }
                }
            }
            // Sale payments come from the payments table, keyed by sale_id, in id order.
            ReadPayments(connection, transaction, "payments", "sale_id", id, value.Payments);
            return value;
        }

        /// <summary>
        /// Follows the same header, lines, payments order as ReadSale, over sale_returns and
        /// sale_return_items. OriginalSaleId links back to the sale.
        /// </summary>
        private static ReturnPostedPayload ReadReturn(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT id,number,sale_id,warehouse_id,cash_register_id,customer_id,total_amount,created_at,posted_at,status
FROM sale_returns WHERE id=@id LIMIT 1;";
            ReturnPostedPayload value;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // The status is column 9 here because the return header has the extra sale_id
                    // column.
                    if (!reader.Read() || !string.Equals(reader.GetString(9), "Posted", StringComparison.Ordinal))
                        throw new InvalidOperationException("Повернення для бухгалтерської події не проведено.");
                    durableUtc = ParseUtc(Text(reader, 8), ParseUtc(reader.GetString(7), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    value = new ReturnPostedPayload
                    {
                        ReturnId = reader.GetInt64(0), ReturnNumber = reader.GetString(1), OriginalSaleId = reader.GetInt64(2),
                        WarehouseId = reader.GetInt64(3), CashRegisterId = reader.GetInt64(4),
                        CustomerId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5), TotalMinor = MoneyMinor(reader.GetValue(6)),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            // Return lines have no product_code or barcode columns, so the column offsets differ
            // from the sale query.
            const string itemSql = @"
SELECT product_id,sku,product_name,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost,item_kind,service_cost_known
FROM sale_return_items WHERE return_id=@id ORDER BY id;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = itemSql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var qty = Decimal(reader.GetValue(4));
                        value.Items.Add(WithItemKind(new RetailItemPayload
                        {
                            ProductId = reader.GetInt64(0), Sku = Text(reader, 1), ProductName = reader.GetString(2),
                            UnitName = Text(reader, 3), QuantityDecimal = DecimalText(qty),
                            UnitPriceMinor = MoneyMinor(reader.GetValue(5)), DiscountMinor = MoneyMinor(reader.GetValue(6)),
                            LineTotalMinor = MoneyMinor(reader.GetValue(7)), CostTotalMinor = MoneyMinor(Decimal(reader.GetValue(8)) * qty)
                        }, reader, 9, 10));
                    }
                }
            }
            // Return payments come from sale_return_payments, keyed by return_id.
            ReadPayments(connection, transaction, "sale_return_payments", "return_id", id, value.Payments);
            return value;
        }

        /// <summary>
        /// The header joins the session to its purchase for the purchase number, supplier and
        /// warehouse. Lines come from purchase_items for this session only.
        /// </summary>
        private static PurchaseSessionPostedPayload ReadPurchaseSession(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT ps.id,ps.number,ps.purchase_id,ps.total_cost,ps.created_at,ps.posted_at,ps.status,
       p.number,p.supplier_id,p.warehouse_id
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id LIMIT 1;";
            PurchaseSessionPostedPayload value;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // Status is checked on the session, not on the purchase.
                    if (!reader.Read() || !string.Equals(reader.GetString(6), "Posted", StringComparison.Ordinal))
                        throw new InvalidOperationException("Сесію закупівлі для бухгалтерської події не проведено.");
                    durableUtc = ParseUtc(Text(reader, 5), ParseUtc(reader.GetString(4), DateTime.UtcNow));
                    documentLocal = LocalWallClock(durableUtc);
                    value = new PurchaseSessionPostedPayload
                    {
                        PurchaseSessionId = reader.GetInt64(0), PurchaseSessionNumber = reader.GetString(1),
                        PurchaseId = reader.GetInt64(2), TotalCostMinor = MoneyMinor(reader.GetValue(3)),
                        PurchaseNumber = reader.GetString(7), SupplierId = reader.IsDBNull(8) ? 0L : reader.GetInt64(8),
                        WarehouseId = reader.GetInt64(9), DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
            // The LEFT JOIN keeps lines whose product row is gone. Those lines send null code,
            // sku, name and unit, which is why ProductName uses Text here and not GetString.
            const string itemSql = @"
SELECT pi.product_id,p.internal_code,p.sku,p.name,p.unit_name,pi.quantity,pi.unit_cost,pi.line_total
FROM purchase_items pi LEFT JOIN products p ON p.id=pi.product_id
WHERE pi.session_id=@id ORDER BY pi.id;";
            using (var itemCommand = connection.CreateCommand())
            {
                itemCommand.Transaction = transaction;
                itemCommand.CommandText = itemSql;
                itemCommand.Parameters.AddWithValue("@id", id);
                using (var itemReader = itemCommand.ExecuteReader())
                {
                    while (itemReader.Read())
                    {
                        value.Items.Add(new PurchaseItemPayload
                        {
                            ProductId = itemReader.GetInt64(0), InternalCode = Text(itemReader, 1),
                            Sku = Text(itemReader, 2), ProductName = Text(itemReader, 3),
                            UnitName = Text(itemReader, 4), QuantityDecimal = DecimalText(Decimal(itemReader.GetValue(5))),
                            UnitCostMinor = MoneyMinor(itemReader.GetValue(6)), LineCostMinor = MoneyMinor(itemReader.GetValue(7))
                        });
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Supplier payments have no status check, and their time comes only from created_at. The
        /// cash register is taken from the linked cash movement, if there is one.
        /// </summary>
        private static SupplierPaymentPostedPayload ReadSupplierPayment(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT sp.id,sp.supplier_id,sp.purchase_session_id,sp.amount,sp.payment_method,
       sp.comment,sp.created_at,cm.cash_register_id
FROM supplier_payments sp LEFT JOIN cash_movements cm ON cm.id=sp.cash_movement_id
WHERE sp.id=@id LIMIT 1;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Оплату постачальнику не знайдено.");
                    // A NULL created_at would throw in GetString. Text that cannot be parsed falls
                    // back to the current UTC time.
                    durableUtc = ParseUtc(reader.GetString(6), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    var method = reader.GetString(4);
                    var supplierComment = Text(reader, 5);
                    // LegacyPaid is sent as External with a marker prefix on the comment. Example:
                    // a NULL comment becomes "[OutPOSt LegacyPaid] " with nothing after the
                    // prefix.
                    if (method == "LegacyPaid")
                    {
                        method = "External";
                        supplierComment = "[OutPOSt LegacyPaid] " + (supplierComment ?? string.Empty);
                    }
                    return new SupplierPaymentPostedPayload
                    {
                        SupplierPaymentId = reader.GetInt64(0), SupplierId = reader.GetInt64(1),
                        PurchaseSessionId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                        AmountMinor = MoneyMinor(reader.GetValue(3)), PaymentMethod = method,
                        Comment = supplierComment,
                        CashRegisterId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
        }

        /// <summary>
        /// Reads any debt transaction but builds a payload only for DebtPayment rows. The cash
        /// register comes from the first matching DebtPayment cash movement that references this
        /// transaction.
        /// </summary>
        private static CustomerDebtPaymentPostedPayload ReadCustomerDebtPayment(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT d.id,d.customer_id,d.amount,d.payment_type,d.comment,d.created_at,
       (SELECT cm.cash_register_id FROM cash_movements cm
        WHERE cm.reference_type='CustomerDebtTransaction' AND cm.reference_id=d.id
          AND cm.movement_type='DebtPayment' ORDER BY cm.id LIMIT 1),d.transaction_type
FROM customer_debt_transactions d WHERE d.id=@id LIMIT 1;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Погашення боргу не знайдено.");
                    // Both out times are assigned before the type check because C# requires out
                    // parameters to be set on every return path, including the null return.
                    durableUtc = ParseUtc(reader.GetString(5), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    // Any other transaction type returns null, and
                    // EnqueueCustomerDebtPaymentPosted turns that into false.
                    if (!string.Equals(reader.GetString(7), "DebtPayment", StringComparison.Ordinal)) return null;
                    return new CustomerDebtPaymentPostedPayload
                    {
                        DebtTransactionId = reader.GetInt64(0), CustomerId = reader.GetInt64(1),
                        AmountMinor = Math.Abs(MoneyMinor(reader.GetValue(2))), PaymentType = Text(reader, 3),
                        Comment = Text(reader, 4), CashRegisterId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
        }

        /// <summary>
        /// Returns null for movement types that other events already report: Sale, Return,
        /// DebtPayment, and CashOut tied to a SupplierPayment. Everything else is sent as a manual
        /// cash movement.
        /// </summary>
        private static CashMovementPostedPayload ReadManualCashMovement(
            SqliteConnection connection,
            SqliteTransaction transaction,
            long id,
            out DateTime documentLocal,
            out DateTime durableUtc)
        {
            const string sql = @"
SELECT id,cash_shift_id,cash_register_id,movement_type,amount,reference_type,
       reference_id,comment,created_at,supplier_id
FROM cash_movements WHERE id=@id LIMIT 1;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Касову операцію не знайдено.");
                    durableUtc = ParseUtc(reader.GetString(8), DateTime.UtcNow);
                    documentLocal = LocalWallClock(durableUtc);
                    var type = reader.GetString(3);
                    var reference = Text(reader, 5);
                    // A CashOut with any other reference type, or with none, is still sent here.
                    // Only the SupplierPayment reference is excluded.
                    if (type == "Sale" || type == "Return" || type == "DebtPayment" ||
                        (type == "CashOut" && reference == "SupplierPayment")) return null;
                    return new CashMovementPostedPayload
                    {
                        CashMovementId = reader.GetInt64(0), CashShiftId = reader.GetInt64(1),
                        CashRegisterId = reader.GetInt64(2), MovementType = type,
                        SignedAmountMinor = MoneyMinor(reader.GetValue(4)), ReferenceType = reference,
                        ReferenceId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6), Comment = Text(reader, 7),
                        SupplierId = reader.IsDBNull(9) ? (long?)null : reader.GetInt64(9),
                        DurableCreatedAtUtc = durableUtc, DocumentLocalTime = documentLocal
                    };
                }
            }
        }

        /// <summary>
        /// Appends payment rows in id order to the target list. The table and key names are joined
        /// into the SQL text; the only callers here, ReadSale and ReadReturn, pass fixed literals.
        /// </summary>
        private static void ReadPayments(
            SqliteConnection connection,
            SqliteTransaction transaction,
            string table,
            string foreignKey,
            long id,
            IList<RetailPaymentPayload> target)
        {
            var sql = "SELECT payment_type,amount FROM " + table + " WHERE " + foreignKey + "=@id ORDER BY id;";
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                command.Parameters.AddWithValue("@id", id);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        target.Add(new RetailPaymentPayload
                        {
                            PaymentType = reader.GetString(0), AmountMinor = MoneyMinor(reader.GetValue(1))
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Accepts any text that DateTimeOffset can parse in invariant culture and returns its UTC
        /// instant. Blank or unparsable text returns the fallback relabelled as UTC, without
        /// converting it.
        /// </summary>
        private static DateTime ParseUtc(string value, DateTime fallback)
        {
            DateTimeOffset parsed;
            if (!string.IsNullOrWhiteSpace(value) && DateTimeOffset.TryParse(
                    value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) return parsed.UtcDateTime;
            return DateTime.SpecifyKind(fallback, DateTimeKind.Utc);
        }
        /// <summary>
        /// Converts a UTC instant to the machine's local time zone, then clears the kind so later
        /// formatting writes the wall-clock value without an offset.
        /// </summary>
        private static DateTime LocalWallClock(DateTime utc)
        { return DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified); }
        /// <summary>
        /// Returns 64 lowercase hex characters for the UTF-8 bytes of the text. The byte copy is
        /// zeroed in finally, whether or not hashing succeeds.
        /// </summary>
        private static string Sha256(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            try
            {
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
            finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// Multiplies by 100 and rounds half away from zero. Example: 0.125 becomes 12.5 and then
        /// 13, and -0.125 becomes -13.
        /// </summary>
        private static long MoneyMinor(object value) { var amount = value is decimal ? (decimal)value : Decimal(value); return (long)decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// NULL and DBNull become 0. Other values are parsed from their invariant text, and
        /// Convert.ToDecimal is used when that text does not parse.
        /// </summary>
        private static decimal Decimal(object value) { if (value == null || value == DBNull.Value) return 0m; decimal parsed; return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Writes up to 28 decimals and drops trailing zeros. Example: 2.500 becomes "2.5" and 3
        /// becomes "3".
        /// </summary>
        private static string DecimalText(decimal value) { return value.ToString("0.############################", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns null for a SQL NULL instead of throwing, which is why optional text columns go
        /// through this helper.
        /// </summary>
        private static string Text(SqliteDataReader reader, int ordinal) { return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal); }
        /// <summary>
        /// Non-service lines are returned unchanged. A service line is serialized and read back as
        /// a dictionary so the keys ItemKind, ServiceCostKnown (any non-zero value counts as true)
        /// and MovesStock (always false) can be added. The Add calls cannot collide because
        /// RetailItemPayload has no properties with those names.
        /// </summary>
        private static object WithItemKind(RetailItemPayload item, SqliteDataReader reader, int kind, int known)
        {
            if (reader.GetString(kind) != "Service") return item; var serializer = new JavaScriptSerializer();
            var dictionary = (Dictionary<string, object>)serializer.DeserializeObject(serializer.Serialize(item));
            dictionary.Add("ItemKind", "Service"); dictionary.Add("ServiceCostKnown", reader.GetInt32(known) != 0);
            dictionary.Add("MovesStock", false); return dictionary;
        }
        /// <summary>
        /// A dictionary entry in Items can only come from WithItemKind, so any dictionary means the
        /// sale or return has at least one service line. All other payload types return false.
        /// </summary>
        private static bool HasServices(object payload)
        {
            var sale = payload as SalePostedPayload; if (sale != null && sale.Items.Exists(x => x is Dictionary<string, object>)) return true;
            var ret = payload as ReturnPostedPayload; return ret != null && ret.Items.Exists(x => x is Dictionary<string, object>);
        }

        /// <summary>
        /// Has its own capture flag, which must be exactly "1"; a missing key yields an empty
        /// string and returns false. It also creates or raises the document's identity row itself
        /// before calling Enqueue, because Enqueue throws without a live identity.
        /// </summary>
        internal static bool EnqueuePayrollSnapshot(
            SqliteConnection c,SqliteTransaction tx,long id)
        {
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;
                cmd.CommandText="SELECT value FROM app_meta WHERE key='accounting_payroll_snapshot_capture';";
                if(Convert.ToString(cmd.ExecuteScalar())!="1")return false;}
            const string sql=@"SELECT d.id,d.employee_id,d.from_date,d.to_date,d.status,d.snapshot_json,
d.accrued,d.payable,d.paid_amount,d.cash_movement_id,d.cash_shift_id,m.cash_register_id,
d.adjustment_reason,d.cancel_reason,d.created_by,d.created_at,d.paid_by,d.paid_at,d.cancelled_by,d.cancelled_at
FROM director_payroll_documents d LEFT JOIN cash_movements m ON m.id=d.cash_movement_id WHERE d.id=@id;";
            // Fields are filled straight from the payroll row, then extended with figures parsed
            // from the stored snapshot JSON.
            var p=new OutpostPayrollSnapshot();
            using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=sql;cmd.Parameters.AddWithValue("@id",id);
                using(var r=cmd.ExecuteReader()){if(!r.Read())throw new InvalidOperationException(
                    "Розрахунок зарплатні не знайдено.");p.PayrollDocumentId=r.GetInt64(0);
                    p.EmployeeId=r.GetInt64(1);p.PeriodFrom=r.GetString(2);p.PeriodToExclusive=r.GetString(3);
                    // SnapshotSha256 hashes the stored snapshot text as it is, separately from the
                    // outer payload hash that Enqueue computes.
                    p.Status=r.GetString(4);p.SnapshotJson=r.GetString(5);p.SnapshotSha256=Sha256(p.SnapshotJson);
                    p.AccruedMinor=MoneyMinor(r.GetValue(6));p.PayableMinor=MoneyMinor(r.GetValue(7));
                    p.PaidMinor=r.IsDBNull(8)?null:(long?)MoneyMinor(r.GetValue(8));
                    p.CashMovementId=r.IsDBNull(9)?null:(long?)r.GetInt64(9);
                    p.CashShiftId=r.IsDBNull(10)?null:(long?)r.GetInt64(10);
                    p.CashRegisterId=r.IsDBNull(11)?null:(long?)r.GetInt64(11);p.AdjustmentReason=Text(r,12);
                    p.CancelReason=Text(r,13);p.CreatedBy=r.GetInt64(14);p.CreatedAtUtc=r.GetString(15);
                    p.PaidBy=r.IsDBNull(16)?null:(long?)r.GetInt64(16);p.PaidAtUtc=Text(r,17);
                    p.CancelledBy=r.IsDBNull(18)?null:(long?)r.GetInt64(18);p.CancelledAtUtc=Text(r,19);}}
            // The stored snapshot is parsed to fill the employee name, work facts, rule and
            // breakdown. Hours use the same trailing-zero-free decimal text as quantities.
            var read=OutPOSt.Data.PayrollRepository.ReadSnapshot(p.SnapshotJson);
            p.EmployeeName=read.Employee;p.HoursDecimal=DecimalText(read.Facts.Hours);
            p.Days=read.Facts.Days;p.Shifts=read.Facts.Shifts;p.OpenShifts=read.Facts.OpenShifts;
            p.RuleJson=OutPOSt.Data.PayrollRepository.Json(read.Rule);
            p.BreakdownJson=OutPOSt.Data.PayrollRepository.Json(new{read.Fixed,read.Base,read.Commission,read.PlanBonus,read.StepBonus,read.Input.Bonus,read.Input.Deduction,read.Input.Advance});
            p.Explanation=read.Explanation;
            // Status maps to a version: Saved gives 1, Paid gives 2, and any other status gives 3.
            var version=p.Status=="Saved"?1:p.Status=="Paid"?2:3;
            using(var identityCmd=c.CreateCommand()){identityCmd.Transaction=tx;
            // Inserts a live identity with a new GUID only if none exists, then raises the
            // revision to at least the version and never lowers it. Example: a row at revision 1
            // whose document is now Paid moves to revision 2, which Enqueue then reads.
            identityCmd.CommandText="INSERT OR IGNORE INTO sync_entity_identity(entity_type,local_id,global_id,revision,updated_at)\nVALUES('PayrollDocument',@id,@uid,@v,@now);\nUPDATE sync_entity_identity SET revision=MAX(revision,@v),updated_at=@now WHERE entity_type='PayrollDocument' AND local_id=@id;";
            identityCmd.Parameters.AddWithValue("@id",id);identityCmd.Parameters.AddWithValue("@uid",Guid.NewGuid().ToString("D"));identityCmd.Parameters.AddWithValue("@v",version);
            identityCmd.Parameters.AddWithValue("@now",DateTime.UtcNow.ToString("o"));identityCmd.ExecuteNonQuery();}
            using(var chk=c.CreateCommand()){chk.Transaction=tx;
            // Looks for an earlier snapshot event for the same document and version. A match with
            // identical JSON returns false without inserting, and a match with different JSON
            // throws.
            chk.CommandText="SELECT payload_json FROM sync_outbox WHERE event_type=@event AND source_entity_type='PayrollDocument' AND source_entity_id=@id AND source_entity_version=@v;";
            chk.Parameters.AddWithValue("@event",PayrollSnapshotEvent);chk.Parameters.AddWithValue("@id",id.ToString(CultureInfo.InvariantCulture));chk.Parameters.AddWithValue("@v",version);
            var old=chk.ExecuteScalar();
            if(old!=null){var js=new JavaScriptSerializer{MaxJsonLength=MaximumPayloadBytes};
                if(!string.Equals(Convert.ToString(old),js.Serialize(p),StringComparison.Ordinal))throw new InvalidOperationException(
                    "Зарплатний знімок уже зафіксовано з іншим вмістом.");return false;}}
            // The time source is paid_at, then cancelled_at, then created_at, falling back to the
            // current time. It is converted to local wall-clock time before being passed to
            // Enqueue as the document time.
            var durable=LocalWallClock(ParseUtc(p.PaidAtUtc??p.CancelledAtUtc??p.CreatedAtUtc,DateTime.UtcNow));
            return Enqueue(c,tx,PayrollSnapshotEvent,"PayrollDocument",id,durable,p);
        }
    }
}
