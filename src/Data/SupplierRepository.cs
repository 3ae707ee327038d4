/*
 * Keeps suppliers in SQLite and reports what is bought from and paid to each of them. The three
 * writing methods, Save, SetActive and AddPayment, first demand the purchase-write licence, then
 * open a write transaction, check the acting user against the suppliers.manage permission inside
 * it, write an audit row, commit, and roll back and rethrow on any exception. Read feeds GetAll
 * and GetById and adds per-supplier totals in C#, rounding every session total and payment before
 * summing. AddPayment validates, optionally takes cash out of an open shift, stores the payment,
 * links the cash movement back to it and spreads the amount over unpaid sessions, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Suppliers, their purchase history and payments. A supplier's debt is its posted session
    /// totals minus every payment made to it, each amount rounded to accounting money per row,
    /// the same way SupplierPaymentRules measures the outstanding amount.
    /// </summary>
    public sealed class SupplierRepository
    {
        /// <summary>
        /// With onlyActive false, hidden suppliers are listed too. Sorted by name.
        /// </summary>
        public List<Supplier> GetAll(bool onlyActive)
        {
            using (var connection = Database.OpenConnection())
            {
                // Passing no id lists every supplier; onlyActive decides whether hidden ones are
                // kept.
                return Read(connection, null, onlyActive);
            }
        }

        /// <summary>
        /// Returns null when no supplier has this id; hidden suppliers are returned.
        /// </summary>
        public Supplier GetById(long id)
        {
            using (var connection = Database.OpenConnection())
            {
                // onlyActive is false here, so a hidden supplier is still found by id.
                return Read(connection, id, false).FirstOrDefault();
            }
        }

        /// <summary>
        /// Inserts a new supplier (Id 0) or updates an existing one, and returns its id; the id is
        /// also written back to the object. Names are unique regardless of case.
        /// </summary>
        public long Save(Supplier supplier, long userId)
        {
            // The licence is demanded before any input is checked or a connection is opened.
            if (supplier == null) throw new ArgumentNullException("supplier");
            new LicenseService().DemandPurchaseWrite();
            // Clean trims each field and rejects one that is too long after trimming; the
            // Ukrainian field name ends up in the error text.
            string name = Clean(supplier.Name, 200, "Назва");
            // A name of only spaces is trimmed to empty and rejected here.
            if (name.Length == 0) throw new InvalidOperationException("Вкажіть назву постачальника.");
            string phone = Clean(supplier.Phone, 80, "Телефон");
            string email = Clean(supplier.Email, 200, "Email");
            string address = Clean(supplier.Address, 500, "Адреса");
            string taxId = Clean(supplier.TaxId, 40, "Код ЄДРПОУ / ІПН");
            string comment = Clean(supplier.Comment, 1000, "Коментар");
            // The normalized currency is what gets stored and what is written back to the object
            // after commit.
            string currency = PurchaseCurrency.Normalize(supplier.CurrencyCode);

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The permission check runs inside the transaction, before any read or write
                    // of supplier rows.
                    DemandManager(connection, tx, userId, "збереження постачальника");
                    // SQLite's NOCASE folds only Latin letters, so names are compared here, where
                    // "АГРО" and "агро" count as one name too.
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Every other supplier's name is read, hidden ones included, so a hidden
                        // supplier also blocks reuse of its name; for a new supplier (Id 0 or
                        // below) no row is excluded.
                        command.CommandText = "SELECT name FROM suppliers WHERE id<>@id;";
                        command.Parameters.AddWithValue("@id", supplier.Id);
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                                if (string.Equals(reader.GetString(0).Trim(), name, StringComparison.CurrentCultureIgnoreCase))
                                    throw new InvalidOperationException("Постачальник «" + name + "» уже є у списку.");
                    }

                    // One timestamp is shared by the row, its updated_at and the audit entry, in
                    // round-trip ISO-8601 UTC form.
                    string now = DateTime.UtcNow.ToString("o");
                    long id = supplier.Id;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // Any id of 0 or below means a new supplier; both branches end with a
                        // SELECT, and that value is what ExecuteScalar returns.
                        if (id <= 0)
                        {
                            command.CommandText = @"
INSERT INTO suppliers(name, phone, email, address, tax_id, comment, is_active, currency_code, created_at, updated_at)
VALUES(@name, @phone, @email, @address, @taxId, @comment, @active, @currency, @now, @now);
SELECT last_insert_rowid();";
                        }
                        else
                        {
                            // changes() reports how many rows the UPDATE touched, so an id that
                            // does not exist gives 0.
                            command.CommandText = @"
UPDATE suppliers
SET name=@name, phone=@phone, email=@email, address=@address, tax_id=@taxId, comment=@comment,
    is_active=@active, currency_code=@currency, updated_at=@now
WHERE id=@id;
SELECT changes();";
                            command.Parameters.AddWithValue("@id", id);
                        }
                        command.Parameters.AddWithValue("@name", name);
                        command.Parameters.AddWithValue("@phone", NullIfBlank(phone));
                        command.Parameters.AddWithValue("@email", NullIfBlank(email));
                        command.Parameters.AddWithValue("@address", NullIfBlank(address));
                        command.Parameters.AddWithValue("@taxId", NullIfBlank(taxId));
                        command.Parameters.AddWithValue("@comment", NullIfBlank(comment));
                        command.Parameters.AddWithValue("@active", supplier.IsActive ? 1 : 0);
                        command.Parameters.AddWithValue("@currency", currency);
                        command.Parameters.AddWithValue("@now", now);
                        // After an INSERT this is the new row id; after an UPDATE it is the count
                        // of changed rows, which must be exactly 1.
                        long result = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                        if (id <= 0) id = result;
                        else if (result != 1) throw new InvalidOperationException("Постачальника не знайдено.");
                    }

                    // The action is chosen from supplier.Id, which still holds the caller's value,
                    // because the local id has already been replaced by the new row id. This call
                    // resolves to the private Audit of this class, which writes entity type
                    // Supplier.
                    Audit(connection, tx, userId, supplier.Id <= 0 ? "SUPPLIER_CREATED" : "SUPPLIER_UPDATED", id,
                        name + (supplier.IsActive ? string.Empty : "; приховано"), now);
                    // The object is changed only after a successful commit, so a failed save
                    // leaves the caller's Supplier as it was.
                    tx.Commit();
                    supplier.Id = id;
                    supplier.Name = name;
                    supplier.CurrencyCode = currency;
                    return id;
                }
                catch
                {
                    // Rollback undoes the insert or update together with the audit row, and the
                    // original exception is rethrown.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Hides (deactivates) or restores a supplier. History, debt and payments stay; a hidden
        /// supplier is only left out of the lists where new documents are made.
        /// </summary>
        public void SetActive(long id, bool active, long userId)
        {
            new LicenseService().DemandPurchaseWrite();
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The action text passed to the permission check depends on whether the
                    // supplier is being restored or hidden.
                    DemandManager(connection, tx, userId, active ? "відновлення постачальника" : "приховування постачальника");
                    string now = DateTime.UtcNow.ToString("o");
                    int current;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT is_active FROM suppliers WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", id);
                        object value = command.ExecuteScalar();
                        // A missing row or a NULL is_active both report the supplier as not found.
                        if (value == null || value == DBNull.Value) throw new InvalidOperationException("Постачальника не знайдено.");
                        current = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    }
                    // Repeating the same state changes nothing and writes no audit row.
                    if ((current != 0) != active)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE suppliers SET is_active=@active, updated_at=@now WHERE id=@id;";
                            command.Parameters.AddWithValue("@active", active ? 1 : 0);
                            command.Parameters.AddWithValue("@now", now);
                            command.Parameters.AddWithValue("@id", id);
                            command.ExecuteNonQuery();
                        }
                        Audit(connection, tx, userId, active ? "SUPPLIER_RESTORED" : "SUPPLIER_HIDDEN", id,
                            "Історію закупівель та розрахунків збережено.", now);
                    }
                    // The commit also runs when nothing was changed, which ends the transaction
                    // normally.
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Posted sessions of the supplier, newest first, with what has been paid on each.
        /// </summary>
        public List<SupplierPurchaseRow> GetPurchases(long supplierId)
        {
            var result = new List<SupplierPurchaseRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Paid joins two sources: payments made directly on the session and allocated
                // parts of general payments; each amount is rounded to 2 places before summing.
                // The document number is taken from the session, then from the purchase, then left
                // empty.
                command.CommandText = @"
SELECT p.id, p.number, ps.id, ps.number, ps.session_date, ps.total_cost,
       COALESCE((SELECT SUM(ROUND(CAST(sp.amount AS REAL),2)) FROM supplier_payments sp WHERE sp.purchase_session_id=ps.id),0)
     + COALESCE((SELECT SUM(ROUND(CAST(spa.amount AS REAL),2)) FROM supplier_payment_allocations spa WHERE spa.purchase_session_id=ps.id),0),
       COALESCE(ps.document_number, p.document_number, '')
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE p.supplier_id=@supplier AND ps.status='Posted'
ORDER BY ps.session_date DESC, ps.id DESC;";
                command.Parameters.AddWithValue("@supplier", supplierId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new SupplierPurchaseRow
                        {
                            PurchaseId = reader.GetInt64(0),
                            PurchaseNumber = reader.GetString(1),
                            SessionId = reader.GetInt64(2),
                            SessionNumber = reader.GetString(3),
                            Date = ParseDate(reader.GetString(4)),
                            Amount = PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(5))),
                            Paid = PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(6))),
                            DocumentNumber = reader.GetString(7)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Every payment made to the supplier, newest first.
        /// </summary>
        public List<SupplierPayment> GetPayments(long supplierId)
        {
            var result = new List<SupplierPayment>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The inner JOIN with suppliers drops payments whose supplier row is missing; the
                // session and the user may be missing and then read as empty text.
                command.CommandText = @"
SELECT sp.id, sp.supplier_id, COALESCE(s.name,''), sp.purchase_session_id, COALESCE(ps.number,''),
       sp.amount, sp.payment_method, sp.cash_movement_id, COALESCE(sp.comment,''),
       COALESCE(u.display_name,''), sp.created_at
FROM supplier_payments sp
JOIN suppliers s ON s.id=sp.supplier_id
LEFT JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id
LEFT JOIN users u ON u.id=sp.user_id
WHERE sp.supplier_id=@supplier
ORDER BY sp.created_at DESC, sp.id DESC;";
                command.Parameters.AddWithValue("@supplier", supplierId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new SupplierPayment
                        {
                            Id = reader.GetInt64(0),
                            SupplierId = reader.GetInt64(1),
                            SupplierName = reader.GetString(2),
                            PurchaseSessionId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                            SessionNumber = reader.GetString(4),
                            Amount = ToDecimal(reader.GetValue(5)),
                            PaymentMethod = reader.GetString(6),
                            CashMovementId = reader.IsDBNull(7) ? (long?)null : reader.GetInt64(7),
                            Comment = reader.GetString(8),
                            UserName = reader.GetString(9),
                            CreatedAt = ParseDate(reader.GetString(10))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pays off supplier debt that is not tied to one session. The payment may not exceed the
        /// current debt (advances are not kept); it is allocated to the unpaid posted sessions,
        /// oldest first, so each session shows what was paid on it. A cash payment takes the money
        /// out of the open shift of the given register.
        /// </summary>
        public long AddPayment(long supplierId, decimal amount, string method, string comment, long userId, long cashRegisterId = 1)
        {
            new LicenseService().DemandPurchaseWrite();
            // The amount is brought to accounting money first, so validation, the cash movement,
            // the payment row and the allocations all use the same rounded value.
            amount = PricingRules.ToAccountingMoney(amount);
            // A blank method becomes Other before normalization; the result decides below whether
            // cash is taken.
            method = SupplierPaymentRules.NormalizeMethod(string.IsNullOrWhiteSpace(method) ? "Other" : method);
            comment = Clean(comment, 1000, "Коментар");

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    DemandManager(connection, tx, userId, "оплата постачальнику");
                    // Validation runs in the same transaction as the writes, so the debt it checks
                    // against is the one the new payment is recorded against.
                    SupplierPaymentRules.ValidatePayment(connection, tx, supplierId, amount, method, null, null);
                    string now = DateTime.UtcNow.ToString("o");

                    long? cashMovementId = null;
                    // Only a payment whose normalized method is exactly Cash touches the register.
                    if (method == "Cash")
                        cashMovementId = TakeCash(connection, tx, supplierId, cashRegisterId, amount, comment, userId, now);

                    long paymentId;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
INSERT INTO supplier_payments(supplier_id, purchase_session_id, amount, payment_method, cash_movement_id, comment, user_id, created_at)
VALUES(@supplier, NULL, @amount, @method, @cash, @comment, @user, @now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@supplier", supplierId);
                        command.Parameters.AddWithValue("@amount", ToDb(amount));
                        command.Parameters.AddWithValue("@method", method);
                        command.Parameters.AddWithValue("@cash", cashMovementId.HasValue ? (object)cashMovementId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@comment", NullIfBlank(comment));
                        command.Parameters.AddWithValue("@user", userId);
                        command.Parameters.AddWithValue("@now", now);
                        // The INSERT is followed by SELECT last_insert_rowid(), so this scalar is
                        // the new payment id.
                        paymentId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    }

                    // This back-link completes the pairing: the payment points at the cash
                    // movement and the cash movement now points at the payment.
                    if (cashMovementId.HasValue)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = "UPDATE cash_movements SET reference_id=@payment WHERE id=@id;";
                            command.Parameters.AddWithValue("@payment", paymentId);
                            command.Parameters.AddWithValue("@id", cashMovementId.Value);
                            command.ExecuteNonQuery();
                        }
                    }

                    // The payment row itself has no session, so only the allocation rows tie it to
                    // particular sessions.
                    AllocateToUnpaidSessions(connection, tx, supplierId, paymentId, amount, userId, now);
                    // These three calls run before the commit, so if any of them throws, the
                    // payment, the cash movement and the allocations are all rolled back.
                    TransactionIntegrity.EnsureSupplierPayment(connection, tx, paymentId, supplierId, amount, method, cashMovementId);
                    Accounting.AccountingOutboxWriter.EnqueueSupplierPaymentPosted(connection, tx, paymentId);
                    Audit(connection, tx, userId, "SUPPLIER_PAYMENT", supplierId,
                        amount.ToString("N2") + AccountingCurrency.Text(" грн; ") + method + "; " + (comment ?? string.Empty), now);
                    // The payment id is returned only after the commit succeeded.
                    tx.Commit();
                    return paymentId;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Allocation rows are written inside the caller's transaction; nothing here commits.
        /// </summary>
        private static void AllocateToUnpaidSessions(SqliteConnection connection, SqliteTransaction tx,
            long supplierId, long paymentId, decimal amount, long userId, string now)
        {
            var sessions = new List<KeyValuePair<long, decimal>>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Paid per session is counted the same way as in GetPurchases; the new payment
                // itself has no session id, so it is not yet counted. Sessions are taken in
                // posting order, oldest first, with id breaking ties.
                command.CommandText = @"
SELECT ps.id, ps.total_cost,
       COALESCE((SELECT SUM(ROUND(CAST(sp.amount AS REAL),2)) FROM supplier_payments sp WHERE sp.purchase_session_id=ps.id),0)
     + COALESCE((SELECT SUM(ROUND(CAST(spa.amount AS REAL),2)) FROM supplier_payment_allocations spa WHERE spa.purchase_session_id=ps.id),0)
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE p.supplier_id=@supplier AND ps.status='Posted'
ORDER BY ps.posted_at, ps.id;";
                command.Parameters.AddWithValue("@supplier", supplierId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Total and paid are each rounded before subtracting and the difference is
                        // rounded again, so the open amount is a whole number of kopecks.
                        decimal open = PricingRules.ToAccountingMoney(
                            PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(1)))
                            - PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(2))));
                        // Anything at or below 0.004 is treated as already paid, which ignores
                        // sub-kopeck leftovers; overpaid sessions give a negative open amount and
                        // are skipped too.
                        if (open > 0.004m) sessions.Add(new KeyValuePair<long, decimal>(reader.GetInt64(0), open));
                    }
                }
            }

            decimal remaining = amount;
            foreach (var session in sessions)
            {
                // The loop stops once less than half a kopeck is left.
                if (remaining <= 0.004m) break;
                // Each session takes the smaller of what is left and what it still owes: 150 paid
                // against open amounts of 100 and 80 writes allocations of 100 and 50. Any amount
                // left after the last open session gets no allocation row.
                decimal part = Math.Min(remaining, session.Value);
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
INSERT INTO supplier_payment_allocations(source_payment_id, purchase_session_id, amount, user_id, created_at)
VALUES(@payment, @session, @amount, @user, @now);";
                    command.Parameters.AddWithValue("@payment", paymentId);
                    command.Parameters.AddWithValue("@session", session.Key);
                    command.Parameters.AddWithValue("@amount", ToDb(part));
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@now", now);
                    command.ExecuteNonQuery();
                }
                // The remainder is rounded after each step so decimal leftovers do not build up
                // across sessions.
                remaining = PricingRules.ToAccountingMoney(remaining - part);
            }
        }

        /// <summary>
        /// Writes the negative CashOut movement of a cash payment in the open shift of the register,
        /// refusing when no shift is open or the drawer holds less than the amount.
        /// </summary>
        private static long TakeCash(SqliteConnection connection, SqliteTransaction tx, long supplierId,
            long cashRegisterId, decimal amount, string comment, long userId, string now)
        {
            long shiftId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // When the register has more than one open shift, the one with the highest id is
                // used.
                command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@r AND status='Open' ORDER BY id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@r", cashRegisterId);
                object value = command.ExecuteScalar();
                // No open shift stops the payment with an error, and the caller's transaction is
                // rolled back.
                if (value == null || value == DBNull.Value)
                    throw new InvalidOperationException("Для оплати постачальнику готівкою спочатку відкрийте касову зміну.");
                shiftId = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            decimal cash;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // Drawer cash is the opening balance plus every signed movement of the shift,
                // summed as REAL in SQL and then read as a decimal.
                command.CommandText = "SELECT opening_balance + COALESCE((SELECT SUM(CAST(amount AS REAL)) FROM cash_movements WHERE cash_shift_id=@s),0) FROM cash_shifts WHERE id=@s;";
                command.Parameters.AddWithValue("@s", shiftId);
                cash = ToDecimal(command.ExecuteScalar());
            }
            // The 0.004 tolerance lets a drawer that is short by less than half a kopeck pass:
            // 99.997 + 0.004 is not below 100.
            if (cash + 0.004m < amount)
                throw new InvalidOperationException("У касі недостатньо готівки для оплати постачальнику.");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO cash_movements(cash_shift_id, cash_register_id, movement_type, amount, reference_type, reference_id, comment, user_id, created_at, supplier_id)
VALUES(@s, @r, 'CashOut', @amount, 'SupplierPayment', NULL, @comment, @user, @now, @supplier);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@s", shiftId);
                command.Parameters.AddWithValue("@r", cashRegisterId);
                // The amount is stored negated, so a payment of 250.00 writes -250 and lowers the
                // drawer total computed above; reference_id stays NULL until AddPayment fills in
                // the payment id.
                command.Parameters.AddWithValue("@amount", ToDb(-amount));
                command.Parameters.AddWithValue("@comment", NullIfBlank(comment));
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@supplier", supplierId);
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Reads suppliers with their totals. Session totals and payments are rounded per row
        /// before summing, so hidden fractions of older rows never show up as debt.
        /// </summary>
        private static List<Supplier> Read(SqliteConnection connection, long? id, bool onlyActive)
        {
            var suppliers = new List<Supplier>();
            using (var command = connection.CreateCommand())
            {
                // A null id binds DBNull so every supplier is read; COALESCE turns missing
                // optional fields into empty text and a missing currency into UAH.
                command.CommandText = @"
SELECT id, name, COALESCE(phone,''), COALESCE(email,''), COALESCE(address,''), COALESCE(tax_id,''),
       COALESCE(comment,''), is_active, COALESCE(currency_code,'UAH'), created_at, updated_at
FROM suppliers
WHERE (@id IS NULL OR id=@id) AND (@onlyActive=0 OR is_active=1)
ORDER BY name COLLATE NOCASE, id;";
                command.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);
                command.Parameters.AddWithValue("@onlyActive", onlyActive ? 1 : 0);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        suppliers.Add(new Supplier
                        {
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1),
                            Phone = reader.GetString(2),
                            Email = reader.GetString(3),
                            Address = reader.GetString(4),
                            TaxId = reader.GetString(5),
                            Comment = reader.GetString(6),
                            IsActive = reader.GetInt64(7) != 0,
                            CurrencyCode = reader.GetString(8),
                            CreatedAt = ParseDate(reader.GetString(9)),
                            UpdatedAt = ParseDate(reader.GetString(10))
                        });
                    }
                }
            }
            // With no suppliers the two total queries are skipped.
            if (suppliers.Count == 0) return suppliers;

            // Maps id to supplier so the totals rows can be matched in one pass; rows of suppliers
            // not in this list are ignored.
            var byId = suppliers.ToDictionary(x => x.Id);
            using (var command = connection.CreateCommand())
            {
                // Only posted sessions of purchases that have a supplier count toward purchases
                // and the last purchase date.
                command.CommandText = @"
SELECT p.supplier_id, ps.total_cost, ps.session_date
FROM purchase_sessions ps
JOIN purchases p ON p.id=ps.purchase_id
WHERE ps.status='Posted' AND p.supplier_id IS NOT NULL AND (@id IS NULL OR p.supplier_id=@id);";
                command.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Supplier supplier;
                        if (!byId.TryGetValue(reader.GetInt64(0), out supplier)) continue;
                        // Each session total is rounded before adding, so a sum of 10.004 and
                        // 10.004 is 20.00, not 20.01.
                        supplier.TotalPurchases += PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(1)));
                        DateTime date = ParseDate(reader.GetString(2));
                        // LastPurchaseAt keeps the latest session date seen; rows come in no set
                        // order.
                        if (!supplier.LastPurchaseAt.HasValue || date > supplier.LastPurchaseAt.Value)
                            supplier.LastPurchaseAt = date;
                    }
                }
            }
            using (var command = connection.CreateCommand())
            {
                // Only supplier_payments rows are summed; allocation rows only split payments
                // already counted here, so adding them would count the money twice.
                command.CommandText = "SELECT supplier_id, amount FROM supplier_payments WHERE (@id IS NULL OR supplier_id=@id);";
                command.Parameters.AddWithValue("@id", id.HasValue ? (object)id.Value : DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Supplier supplier;
                        if (byId.TryGetValue(reader.GetInt64(0), out supplier))
                            supplier.PaidAmount += PricingRules.ToAccountingMoney(ToDecimal(reader.GetValue(1)));
                    }
                }
            }
            // A final rounding of both totals, which are already sums of rounded amounts.
            foreach (var supplier in suppliers)
            {
                supplier.TotalPurchases = PricingRules.ToAccountingMoney(supplier.TotalPurchases);
                supplier.PaidAmount = PricingRules.ToAccountingMoney(supplier.PaidAmount);
            }
            return suppliers;
        }

        /// <summary>
        /// The acting user is read again from the database, so a deactivated account or one that
        /// lost the right cannot change suppliers through a window left open.
        /// </summary>
        private static void DemandManager(SqliteConnection connection, SqliteTransaction tx, long userId, string action)
        {
            // The user is looked up again on the same connection, so a missing or deactivated
            // account is refused before the permission check.
            User actor = new UserRepository().GetById(connection, userId);
            if (actor == null || !actor.IsActive) throw new UnauthorizedAccessException("Користувач неактивний.");
            // PermissionService.Demand is handed the suppliers.manage right and the action text of
            // the calling method.
            PermissionService.Demand(actor, "suppliers.manage", action);
        }

        private static void Audit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, long entityId, string details, string now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@user, @action, 'Supplier', @id, @details, @now);";
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@id", entityId);
                // A null details text is stored as an empty string.
                command.Parameters.AddWithValue("@details", details ?? string.Empty);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        private static string Clean(string value, int max, string field)
        {
            // Null becomes empty and surrounding spaces are removed before the length check, so
            // padding does not count toward the limit.
            value = (value ?? string.Empty).Trim();
            if (value.Length > max) throw new InvalidOperationException(field + ": не більше " + max + " символів.");
            return value;
        }

        private static DateTime ParseDate(string value)
        {
            DateTime date;
            // A plain date such as a session date is returned as written, with no time-zone shift.
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            // Any other parsable time is converted to local time, a time without zone being
            // treated as UTC by ToLocalTime; an unparsable value gives DateTime.MinValue.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date)
                ? date.ToLocalTime()
                : DateTime.MinValue;
        }
    }
}
