/*
 * Contains three static classes. SupplierPaymentRoundingSelfTest builds its own supplier, product
 * and purchase fixtures through the repositories, posts sessions, then checks the stored results
 * with direct SQL. It throws at the first expectation that does not hold. SupplierPaymentRules
 * checks a supplier payment against posted session totals and earlier payments, rounding every
 * stored amount to accounting money before adding it up. It runs on the caller's connection and
 * transaction. SyncProtocol turns an entity type and an operation into normalized event names,
 * dedupe keys, a JSON payload and SHA-256 hex digests.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Runs against the working database and leaves its fixture rows in place. Every check throws
    /// InvalidOperationException with its own message, so the first failing expectation stops the
    /// run.
    /// </summary>
    internal static class SupplierPaymentRoundingSelfTest
    {
        /// <summary>
        /// Runs three scenarios in a fixed order: hidden sub-kopeck fractions in older sessions, a
        /// one-kopeck supplier credit, and a cash settlement that fails after posting. Each
        /// scenario has its own supplier, but all of them share one product, so the stock check
        /// compares that product's movement total before and after.
        /// </summary>
        internal static void Run()
        {
            var suppliers = new SupplierRepository();
            var supplierId = suppliers.Save(new Supplier { Name = "Legacy supplier rounding fixture" }, 1);
            // The product's code, name and unit match the item that CreateDraftSession builds, so
            // every fixture session receives this same product.
            var productId = new ProductRepository().Save(new Product
            {
                InternalCode = "98914",
                Name = "Legacy supplier rounding fixture",
                UnitName = "шт",
                PurchasePrice = 10m,
                RetailPrice = 20m,
                IsActive = true
            }, 1, "SelfTest");
            var purchases = new PurchaseRepository();
            var purchaseId = purchases.CreatePurchase(new Purchase
            {
                SupplierId = supplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);

            // Two posted sessions whose stored totals carry hidden fractions
            // of a kopeck, while their accounting totals are 830.38 and 1175.05 grn.
            SetLegacyRawTotal(PostPaidSession(purchases, purchaseId, productId, supplierId, 830.38m), 830.37564m);
            // Each session is first posted as fully paid at its two-place amount. Only afterwards
            // is its stored total overwritten with the longer value, so the payments stay at
            // 830.38 and 1175.05.
            SetLegacyRawTotal(PostPaidSession(purchases, purchaseId, productId, supplierId, 1175.05m), 1175.04576m);
            var debtSessionWithFraction = CreateDraftSession(purchases, purchaseId, productId, 792m);
            // Works the legacy arithmetic through: the raw totals add up to 2005.4214 and the
            // payments to 2005.43, which gives a raw balance of -0.0086. Adding 792 gives
            // 791.9914, and the guard expects this to round to 791.99, one kopeck below the 792
            // payment. If that no longer happens, the scenario proves nothing.
            if (PricingRules.ToAccountingMoney(792m + RawSupplierBalance(supplierId)) != 791.99m)
            {
                throw new InvalidOperationException("Regression fixture no longer reproduces the SES-003091 one-kopeck rejection.");
            }

            // With per-session rounding, the supplier owes 830.38 + 1175.05 + 792 = 2797.43 and
            // has paid 2005.43, which leaves exactly 792. A full payment therefore fits, while the
            // raw balance would allow only 791.99.
            purchases.PostSession(debtSessionWithFraction, 1, new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = 792m,
                PaymentMethod = "External"
            }, null);
            var acceptedSession = purchases.GetSessionById(debtSessionWithFraction);
            if (acceptedSession.Status != "Posted" ||
                acceptedSession.TotalCost != 792m ||
                acceptedSession.PaidAmount != 792m ||
                acceptedSession.DebtAmount != 0m)
            {
                throw new InvalidOperationException("A full session payment was rejected because of hidden fractions in older sessions.");
            }

            // Purchases and payments must both equal 2797.43, so that no residue of the type
            // -0.0086 shows up as a debt.
            var afterSettlement = suppliers.GetById(supplierId);
            if (afterSettlement == null ||
                afterSettlement.TotalPurchases != 2797.43m ||
                afterSettlement.PaidAmount != 2797.43m ||
                afterSettlement.Debt != 0m)
            {
                throw new InvalidOperationException("The supplier list still exposes hidden legacy fractions as a false debt.");
            }
            // Single throws if this supplier's row is missing or appears twice, so the report has
            // to list it exactly once with the same kopeck figures.
            var debtReportRow = new ReportRepository().GetSupplierDebts(5000)
                .Single(row => row.SupplierId == supplierId);
            if (debtReportRow.Purchases != 2797.43m ||
                debtReportRow.Paid != 2797.43m ||
                debtReportRow.Debt != 0m)
            {
                throw new InvalidOperationException("The supplier debt report disagrees with accounting kopecks.");
            }

            var settlementAudit = new BusinessLogicAuditService().CheckWorkingDatabase(false);
            // The trailing space after the id keeps supplier #12 from matching an entity of #123.
            if (settlementAudit.Issues.Any(issue => issue.Code == "SUPPLIER_OVERPAY" &&
                issue.Entity.Contains("#" + supplierId + " ")))
            {
                throw new InvalidOperationException("The business audit reports a false supplier overpayment from hidden fractions.");
            }

            // The debt is now zero, so even 0.01 is more than is outstanding and must be refused.
            // MustFail accepts only InvalidOperationException, and any other exception type
            // propagates.
            MustFail(() => suppliers.AddPayment(
                supplierId,
                0.01m,
                "Other",
                "Advance must remain prohibited",
                1,
                1));
            // Exactly three payment rows are expected, one for each settlement posted so far. A
            // fourth row would mean that the refused advance was still written.
            if (Scalar("SELECT COUNT(*) FROM supplier_payments WHERE supplier_id=" + supplierId) != 3m)
            {
                throw new InvalidOperationException("The rejected supplier advance left a payment row.");
            }

            // A legacy one-kopeck supplier credit must be allocated to the
            // 957.24-grn session so that it is fully settled.
            var creditSupplierId = suppliers.Save(new Supplier { Name = "SES-003102 credit fixture" }, 1);
            var creditPurchaseId = purchases.CreatePurchase(new Purchase
            {
                SupplierId = creditSupplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            // Raw SQL is used because ValidatePayment would refuse this row: no session is given
            // and the supplier owes nothing. The amount is stored as the text '0.01' and
            // purchase_session_id is NULL.
            Exec("INSERT INTO supplier_payments(supplier_id,purchase_session_id,amount,payment_method," +
                "cash_movement_id,comment,user_id,created_at)\r\n" +
                "VALUES(" + creditSupplierId + ",NULL,'0.01','Other',NULL,'Legacy one-kopeck credit',1,'2026-09-21T00:00:00Z');");
            // The expected outcome is that the 0.01 credit is allocated to this session and the
            // direct payment shrinks to 957.23, as the checks below require.
            var creditSessionId = CreateDraftSession(purchases, creditPurchaseId, productId, 957.24m);
            purchases.PostSession(creditSessionId, 1, new SupplierSettlement
            {
                SupplierId = creditSupplierId,
                Amount = 957.24m,
                PaymentMethod = "External"
            }, null);
            var creditSession = purchases.GetSessionById(creditSessionId);
            if (creditSession.Status != "Posted" ||
                creditSession.PaidAmount != 957.24m ||
                creditSession.DebtAmount != 0m)
            {
                throw new InvalidOperationException("SES-003102 was not fully settled with supplier credit.");
            }
            // The sum is read as REAL and Convert.ToDecimal keeps 15 significant digits, so small
            // two-place sums such as 0.01 come back exactly.
            if (Scalar("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM supplier_payment_allocations WHERE purchase_session_id=" + creditSessionId) != 0.01m)
            {
                throw new InvalidOperationException("Legacy 0.01 credit was not allocated explicitly.");
            }
            if (Scalar("SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM supplier_payments WHERE purchase_session_id=" + creditSessionId) != 957.23m)
            {
                throw new InvalidOperationException("SES-003102 direct payment was not reduced to 957.23.");
            }
            if (suppliers.GetById(creditSupplierId).Debt != 0m)
            {
                throw new InvalidOperationException("SES-003102 still exposes supplier debt after credit allocation.");
            }

            // A posted receipt must survive a failure of its cash settlement.
            var failureSupplierId = suppliers.Save(new Supplier { Name = "Settlement failure fixture" }, 1);
            var failurePurchaseId = purchases.CreatePurchase(new Purchase
            {
                SupplierId = failureSupplierId,
                WarehouseId = 1,
                DocumentDate = DateTime.Today
            }, 1);
            // This snapshot lets the check below require exactly one more unit after the one-item
            // session is posted.
            var stockBefore = Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId);
            var settlementFailureSession = CreateDraftSession(purchases, failurePurchaseId, productId, 100m);
            // The checks that follow expect this cash settlement to fail while the receipt itself
            // stays posted.
            purchases.PostSession(settlementFailureSession, 1, new SupplierSettlement
            {
                SupplierId = failureSupplierId,
                Amount = 100m,
                PaymentMethod = "Cash",
                CashRegisterId = 999999
            }, null);
            var afterSettlementFailure = purchases.GetSessionById(settlementFailureSession);
            // A failed settlement must leave the session posted, with nothing paid and the full
            // 100 still owed.
            Check(afterSettlementFailure.Status == "Posted" &&
                afterSettlementFailure.PaidAmount == 0m &&
                afterSettlementFailure.DebtAmount == 100m,
                "A failed cash settlement rolled back or misreported the posted session.");
            Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId) == stockBefore + 1m,
                "A failed cash settlement rolled back the received stock.");
            // Exactly one audit row is expected, so the failure must be recorded once and not once
            // per retry or step.
            Check(Scalar("SELECT COUNT(*) FROM audit_log WHERE action='PURCHASE_SESSION_SETTLEMENT_FAILED' AND entity_id=" + settlementFailureSession) == 1m,
                "Settlement failure was not recorded for diagnostics.");
        }

        /// <summary>
        /// Posts a one-item session with an External settlement equal to its amount, so the session
        /// starts fully paid. The caller gets the id back so that it can overwrite the stored
        /// total.
        /// </summary>
        private static long PostPaidSession(
            PurchaseRepository repository,
            long purchaseId,
            long productId,
            long supplierId,
            decimal amount)
        {
            var sessionId = CreateDraftSession(repository, purchaseId, productId, amount);
            repository.PostSession(sessionId, 1, new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = amount,
                PaymentMethod = "External"
            }, null);
            return sessionId;
        }

        /// <summary>
        /// Creates a draft, reloads it, replaces its items with one unit costing amount, and saves
        /// it. The session total should therefore equal amount when it is posted.
        /// </summary>
        private static long CreateDraftSession(
            PurchaseRepository repository,
            long purchaseId,
            long productId,
            decimal amount)
        {
            var sessionId = repository.CreateDraftSession(purchaseId, 1);
            var session = repository.GetSessionById(sessionId);
            session.Items = new List<PurchaseItem>
            {
                new PurchaseItem
                {
                    ProductId = productId,
                    InternalCode = "98914",
                    ProductName = "Legacy supplier rounding fixture",
                    UnitName = "шт",
                    Quantity = 1m,
                    UnitCost = amount,
                    RetailPrice = amount
                }
            };
            repository.SaveDraftSession(session, 1);
            return sessionId;
        }

        /// <summary>
        /// Overwrites total_cost directly, bypassing the repositories, to plant a value with more
        /// than two decimal places. The total is written as an invariant-culture string so the
        /// decimal separator is always a dot. The transaction commits only if exactly one row
        /// changed, otherwise it throws.
        /// </summary>
        private static void SetLegacyRawTotal(long sessionId, decimal rawTotal)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE purchase_sessions SET total_cost=@total WHERE id=@id;";
                cmd.Parameters.AddWithValue("@total", rawTotal.ToString(CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@id", sessionId);
                if (cmd.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException("Failed to create the legacy rounding fixture.");
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Posted session totals minus all supplier payments, added up as REAL with no rounding.
        /// This is the legacy arithmetic that the guard in Run compares against accounting
        /// rounding. COALESCE turns a side with no rows into 0.
        /// </summary>
        private static decimal RawSupplierBalance(long supplierId)
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
SELECT COALESCE((
    SELECT SUM(CAST(ps.total_cost AS REAL))
    FROM purchase_sessions ps
    JOIN purchases p ON p.id=ps.purchase_id
    WHERE p.supplier_id=@supplier AND ps.status='Posted'
),0)-COALESCE((
    SELECT SUM(CAST(sp.amount AS REAL))
    FROM supplier_payments sp
    WHERE sp.supplier_id=@supplier
),0);";
                cmd.Parameters.AddWithValue("@supplier", supplierId);
                return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Opens a new connection for each call and works outside any transaction. Callers build
        /// the SQL by concatenating numeric ids only.
        /// </summary>
        private static decimal Scalar(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static void Exec(string sql)
        {
            using (var connection = Database.OpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Succeeds only when the action throws InvalidOperationException. If the action returns
        /// normally, it throws a message about an accepted advance, which fits only the advance
        /// check in Run.
        /// </summary>
        private static void MustFail(Action action)
        {
            try
            {
                action();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            throw new InvalidOperationException("A supplier advance was accepted.");
        }

        private static void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    /// <summary>
    /// Every query runs on the caller's connection and transaction, so it sees rows the same
    /// transaction has already written but not yet committed.
    /// </summary>
    public static class SupplierPaymentRules
    {
        /// <summary>
        /// Matches the input case-insensitively to one of five canonical spellings, so "cash"
        /// becomes "Cash". Null or any other value throws InvalidOperationException.
        /// </summary>
        public static string NormalizeMethod(string method)
        {
            if (string.Equals(method, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(method, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(method, "BankTransfer", StringComparison.OrdinalIgnoreCase)) return "BankTransfer";
            if (string.Equals(method, "Other", StringComparison.OrdinalIgnoreCase)) return "Other";
            if (string.Equals(method, "External", StringComparison.OrdinalIgnoreCase)) return "External";
            throw new InvalidOperationException("Непідтримуваний спосіб оплати постачальнику.");
        }

        /// <summary>
        /// Checks in this order: connection, supplier id, rounded amount, method, that the supplier
        /// exists, the optional session limit, then the supplier-wide debt. It throws at the first
        /// failure and has no return value. excludePaymentId lets an existing payment be checked
        /// again without counting itself.
        /// </summary>
        public static void ValidatePayment(
            SqliteConnection connection,
            SqliteTransaction tx,
            long supplierId,
            decimal amount,
            string method,
            long? purchaseSessionId = null,
            long? excludePaymentId = null)
        {
            if (connection == null) throw new ArgumentNullException("connection");
            if (supplierId <= 0) throw new InvalidOperationException("Не вибрано постачальника.");
            // The amount is rounded first, so every comparison below works in accounting kopecks.
            amount = PricingRules.ToAccountingMoney(amount);
            // Any rounded amount above 0.004 passes, so with two-place rounding the smallest
            // payment accepted is 0.01.
            if (amount <= 0.004m) throw new InvalidOperationException("Сума оплати постачальнику повинна бути більшою за нуль.");
            // The result is discarded. The call is here only so that an unsupported method throws.
            NormalizeMethod(method);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(*) FROM suppliers WHERE id=@id;";
                cmd.Parameters.AddWithValue("@id", supplierId);
                // The count must be exactly 1, otherwise the supplier is treated as not found.
                if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                    throw new InvalidOperationException("Постачальника не знайдено.");
            }

            if (purchaseSessionId.HasValue)
            {
                decimal total;
                decimal paid;
                long? supplier;
                string status;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
SELECT ps.total_cost, ps.status, p.supplier_id
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.id=@id;";
                    cmd.Parameters.AddWithValue("@id", purchaseSessionId.Value);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            throw new InvalidOperationException("Сесію закупівлі для оплати не знайдено.");
                        }
                        // total_cost may be stored as text with more than two decimal places, so
                        // it is parsed through ToDecimal instead of being read as a number.
                        total = ToDecimal(reader.GetValue(0));
                        status = reader.GetString(1);
                        supplier = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2);
                    }
                }
                if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Оплату можна прив'язати лише до проведеної сесії закупівлі.");
                }
                // A purchase with a NULL supplier_id never matches, so a payment cannot be tied to
                // that purchase's sessions.
                if (!supplier.HasValue || supplier.Value != supplierId)
                {
                    throw new InvalidOperationException("Постачальник платежу не відповідає постачальнику сесії закупівлі.");
                }
                // Session paid is the sum of the direct payments plus the allocated credits.
                // excludePaymentId applies only to the direct payments.
                paid = SumSessionSettlements(
                    connection,
                    tx,
                    purchaseSessionId.Value,
                    excludePaymentId);
                // Example: a 957.24 session with 0.01 allocated and no direct payments leaves
                // 957.23 outstanding. A payment of 957.24 is refused and 957.23 is accepted.
                var sessionOutstanding = PricingRules.ToAccountingMoney(total - paid);
                if (amount > sessionOutstanding)
                {
                    throw new InvalidOperationException(
                        "Сума оплати перевищує неоплачений залишок цієї сесії (" +
                        Math.Max(0m, sessionOutstanding).ToString("N2") + LocalizationService.T(" грн)."));
                }
            }

            // The supplier-wide limit applies even when a session is given, so a payment must fit
            // both the session and the total debt.
            var outstanding = GetOutstandingAmount(connection, tx, supplierId, excludePaymentId);
            if (amount > outstanding)
            {
                throw new InvalidOperationException(
                    "Сума оплати перевищує поточний борг перед постачальником (" +
                    Math.Max(0m, outstanding).ToString("N2") + LocalizationService.T(" грн). ") +
                    "Авансові платежі в цій версії OutPOSt не обліковуються.");
            }
        }

        /// <summary>
        /// Rounds each posted session total on its own before adding it, so 830.37564 counts as
        /// 830.38. Payments are rounded in the same way. The result can be negative when payments
        /// exceed purchases. Only supplier_payments rows are subtracted, and
        /// supplier_payment_allocations is not read here.
        /// </summary>
        internal static decimal GetOutstandingAmount(
            SqliteConnection connection,
            SqliteTransaction tx,
            long supplierId,
            long? excludePaymentId = null)
        {
            decimal purchases = 0m;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
SELECT ps.total_cost
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE p.supplier_id=@supplier AND ps.status='Posted';";
                cmd.Parameters.AddWithValue("@supplier", supplierId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        purchases += PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(0)));
                    }
                }
            }
            purchases = PricingRules.ToAccountingMoney(purchases);
            // Counts all of the supplier's payments, whether they are tied to a session or not.
            var paid = SumPayments(connection, tx, "supplier_id=@scopeId", supplierId, excludePaymentId);
            return PricingRules.ToAccountingMoney(purchases - paid);
        }

        private static decimal SumPayments(
            SqliteConnection connection,
            SqliteTransaction tx,
            string scopeSql,
            long scopeId,
            long? excludePaymentId)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT amount FROM supplier_payments WHERE " + scopeSql +
                    " AND (@excludeId IS NULL OR id<>@excludeId);";
                cmd.Parameters.AddWithValue("@scopeId", scopeId);
                cmd.Parameters.AddWithValue("@excludeId", excludePaymentId.HasValue ? (object)excludePaymentId.Value : System.DBNull.Value);
                decimal sum = 0m;
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) sum += PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(0)));
                }
                return PricingRules.ToAccountingMoney(sum);
            }
        }

        /// <summary>
        /// Combines direct payments tied to the session with credits allocated to it. Allocation
        /// rows ignore excludePaymentId.
        /// </summary>
        private static decimal SumSessionSettlements(
            SqliteConnection connection,
            SqliteTransaction tx,
            long sessionId,
            long? excludePaymentId)
        {
            var direct = SumPayments(
                connection,
                tx,
                "purchase_session_id=@scopeId",
                sessionId,
                excludePaymentId);
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT amount FROM supplier_payment_allocations WHERE purchase_session_id=@id;";
                cmd.Parameters.AddWithValue("@id", sessionId);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) direct += PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(0)));
                }
            }
            return PricingRules.ToAccountingMoney(direct);
        }

        /// <summary>
        /// Null or DBNull becomes 0. Any other value goes through its invariant string form and
        /// NumberStyles.Any, so stored text such as "830.37564" keeps every digit. Text that cannot
        /// be parsed silently becomes 0.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == System.DBNull.Value) return 0m;
            decimal parsed;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }
    }

    /// <summary>
    /// Each operation is normalized to its past-tense form, so event names, dedupe keys and
    /// payloads all use the same spelling.
    /// </summary>
    public static class SyncProtocol
    {
        public const int ProtocolVersion = 1;
        public const string ContractName = "outpost.entity-change";

        /// <summary>
        /// Trims the input and matches it case-insensitively, so " create " and "Created" both
        /// become "Created". Null becomes empty and then throws ArgumentException, as does any
        /// other unknown value.
        /// </summary>
        public static string NormalizeOperation(string operation)
        {
            var normalized = (operation ?? string.Empty).Trim();
            if (normalized.Equals("Create", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Created", StringComparison.OrdinalIgnoreCase)) return "Created";
            if (normalized.Equals("Update", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Updated", StringComparison.OrdinalIgnoreCase)) return "Updated";
            if (normalized.Equals("Delete", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Deleted", StringComparison.OrdinalIgnoreCase)) return "Deleted";
            throw new ArgumentException("Unsupported sync operation: " + normalized, "operation");
        }

        /// <summary>
        /// Example: ("Sale", "delete") gives "SaleDeleted". A blank entity type throws before the
        /// operation is checked.
        /// </summary>
        public static string EventType(string entityType, string operation)
        {
            var normalizedEntityType = (entityType ?? string.Empty).Trim();
            if (normalizedEntityType.Length == 0) throw new ArgumentException("Entity type is required.", "entityType");
            return normalizedEntityType + NormalizeOperation(operation);
        }

        /// <summary>
        /// Matching is case-sensitive after trimming, so "product" gets "Unknown" while "Product"
        /// gets "SharedMaster".
        /// </summary>
        public static string AuthorityPolicy(string entityType)
        {
            switch ((entityType ?? string.Empty).Trim())
            {
                case "Company":
                case "Store":
                case "Warehouse":
                case "CashRegister":
                case "User":
                    return "EnrollmentControlled";
                case "Product":
                case "ProductCategory":
                case "Supplier":
                case "Customer":
                    return "SharedMaster";
                case "CashShift":
                case "Inventory":
                case "CashMovement":
                case "Sale":
                case "PurchaseSession":
                case "SupplierPayment":
                case "DebtTransaction":
                case "Purchase":
                case "WriteOff":
                case "SaleReturn":
                case "StockMovement":
                    return "StoreTransactional";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Example: ("Sale", " ABC ", "update", 3) gives "Sale:abc:Updated:3". Only the global id
        /// is lowercased, and the entity type keeps its case. An unsupported operation throws.
        /// </summary>
        public static string BuildDedupeKey(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision)
        {
            return (entityType ?? string.Empty).Trim() + ":" +
                (entityGlobalId ?? string.Empty).Trim().ToLowerInvariant() + ":" +
                NormalizeOperation(operation) + ":" + revision;
        }

        /// <summary>
        /// A blank store or device id becomes null, and JavaScriptSerializer writes it as a JSON
        /// null. EventType receives the operation that is already normalized. A blank entity type
        /// or unsupported operation throws before any JSON is built.
        /// </summary>
        public static string BuildPayloadJson(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision,
            string storeGlobalId,
            string deviceId)
        {
            var normalizedOperation = NormalizeOperation(operation);
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["contract"] = ContractName,
                ["version"] = ProtocolVersion,
                ["eventType"] = EventType(entityType, normalizedOperation),
                ["entityType"] = (entityType ?? string.Empty).Trim(),
                ["entityGlobalId"] = (entityGlobalId ?? string.Empty).Trim(),
                ["operation"] = normalizedOperation,
                ["revision"] = revision,
                ["storeGlobalId"] = string.IsNullOrWhiteSpace(storeGlobalId) ? null : storeGlobalId.Trim(),
                ["deviceId"] = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim(),
                ["authority"] = AuthorityPolicy(entityType),
                ["snapshotMode"] = "DeferredAggregate"
            };
            return new JavaScriptSerializer().Serialize(payload);
        }

        /// <summary>
        /// Any exception produces a fixed minimal JSON with only the contract, version and snapshot
        /// mode. These values are written out literally, so a change to ContractName or
        /// ProtocolVersion must also be made in this string.
        /// </summary>
        public static string SafeBuildPayloadJson(
            string entityType,
            string entityGlobalId,
            string operation,
            long revision,
            string storeGlobalId,
            string deviceId)
        {
            try
            {
                return BuildPayloadJson(entityType, entityGlobalId, operation, revision, storeGlobalId, deviceId);
            }
            catch
            {
                return "{\"contract\":\"outpost.entity-change\",\"version\":1,\"snapshotMode\":\"DeferredAggregate\"}";
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters. Null is hashed as the
        /// empty string.
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                var hash = sha.ComputeHash(bytes);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns the empty string on failure, which a caller can tell apart from a real
        /// 64-character digest.
        /// </summary>
        public static string SafeSha256Hex(string text)
        {
            try { return Sha256Hex(text); }
            catch { return string.Empty; }
        }
    }
}
