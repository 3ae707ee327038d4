/*
 * Keeps a register's cash shifts and cash movements in SQLite and holds every shift to one rule:
 * the expected balance is the opening balance plus the sum of its movements. Read methods each
 * open their own connection, find the newest open shift with FindOpenShiftId and build results
 * with ReadShift, ReadMovements or ExpectedForShift. Write methods validate input, open a write
 * transaction, look up the open shift inside it, write their rows plus one audit_log row, then
 * commit, or roll back and rethrow on any exception. RequireOpenShift and InsertMovement are
 * public so other code can record cash inside its own transaction; editing a movement in a closed
 * shift recomputes that shift's stored totals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Cash shifts and cash movements of a register (tables cash_shifts and cash_movements).
    /// The cash a shift should hold is its opening balance plus the sum of its movements; money
    /// leaving the drawer (withdrawals, refunds) is stored as a negative amount.
    /// </summary>
    public sealed class CashRepository
    {
        /// <summary>
        /// Register used by every method whose caller passes no register id.
        /// </summary>
        private const long DefaultRegisterId = 1;

        /// <summary>
        /// Looks up the open shift id without a transaction, then loads the full row; returns null
        /// when the register has no open shift. ReadShift fills in the live expected balance for an
        /// open shift.
        /// </summary>
        public CashShift GetOpenShift(long registerId = DefaultRegisterId)
        {
            using (var connection = Database.OpenConnection())
            {
                // A null transaction is passed because this is a plain read on a connection with
                // no transaction.
                long? id = FindOpenShiftId(connection, null, registerId);
                return id.HasValue ? ReadShift(connection, null, id.Value) : null;
            }
        }

        /// <summary>Opening balance plus every movement of the open shift; 0 without an open shift.</summary>
        public decimal GetExpectedBalance(long registerId = DefaultRegisterId)
        {
            using (var connection = Database.OpenConnection())
            {
                long? id = FindOpenShiftId(connection, null, registerId);
                // Without an open shift this returns 0 rather than the last closing balance;
                // GetCurrentCashBalance is the method that falls back to the previous shift.
                return id.HasValue ? ExpectedForShift(connection, null, id.Value) : 0m;
            }
        }

        /// <summary>
        /// The cash in the drawer now: the expected balance of the open shift, or, between shifts,
        /// what the last closed shift left (its counted balance, or the expected one if it was
        /// closed without a count).
        /// </summary>
        public decimal GetCurrentCashBalance(long registerId = DefaultRegisterId)
        {
            using (var connection = Database.OpenConnection())
            {
                long? id = FindOpenShiftId(connection, null, registerId);
                // Between shifts the figure comes from the most recent shift that is not open,
                // preferring its counted balance over its expected one.
                return id.HasValue ? ExpectedForShift(connection, null, id.Value) : LastClosingBalance(connection, registerId);
            }
        }

        /// <summary>The balance the previous shift was closed with, offered as the next opening balance.</summary>
        public decimal GetSuggestedOpeningBalance(long registerId = DefaultRegisterId)
        {
            // Uses the same lookup as GetCurrentCashBalance's fallback, so the suggested opening
            // equals the cash left by the last non-open shift.
            using (var connection = Database.OpenConnection())
                return LastClosingBalance(connection, registerId);
        }

        /// <summary>Sums of the open shift's movements by movement type (withdrawals and refunds negative).</summary>
        public Dictionary<string, decimal> GetOpenShiftBreakdown(long registerId = DefaultRegisterId)
        {
            // Ordinal keys, so movement types that differ only in letter case are summed
            // separately.
            var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
            using (var connection = Database.OpenConnection())
            {
                long? id = FindOpenShiftId(connection, null, registerId);
                if (!id.HasValue) return result;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT movement_type, amount FROM cash_movements WHERE cash_shift_id=@id;";
                    command.Parameters.AddWithValue("@id", id.Value);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string type = reader.GetString(0);
                            decimal amount;
                            // TryGetValue leaves amount at 0 for a type seen for the first time,
                            // so the first row starts the sum. Example: CashOut rows of -100.00
                            // and -50.25 give CashOut = -150.25.
                            result.TryGetValue(type, out amount);
                            result[type] = amount + ToDecimal(reader.GetValue(1));
                        }
                    }
                }
            }
            // Loops over a copy of the keys so the dictionary can be written during the loop;
            // rounding happens once on each total, not on each row.
            var keys = new List<string>(result.Keys);
            foreach (string key in keys) result[key] = decimal.Round(result[key], 2);
            return result;
        }

        /// <summary>
        /// Movements of one shift, newest first by created_at and then id, with at most limit rows
        /// (at least one).
        /// </summary>
        public List<CashMovement> GetMovements(long shiftId, int limit = 500)
        {
            using (var connection = Database.OpenConnection())
                return ReadMovements(connection, "m.cash_shift_id=@shift", limit, "@shift", shiftId);
        }

        /// <summary>Withdrawals of one local calendar day on the register, from any shift.</summary>
        public List<CashMovement> GetCashOutsForDate(DateTime localDate, long registerId = DefaultRegisterId, int limit = 1000)
        {
            // Local midnight and the next local midnight are turned into UTC ISO 8601 strings and
            // compared as text against created_at, which the writers store in the same "o" format
            // from UtcNow. In UTC+2, the 10th gives from = the 9th at 22:00Z and to = the 10th at
            // 22:00Z. A value whose Kind is Utc is not shifted.
            string from = localDate.Date.ToUniversalTime().ToString("o");
            string to = localDate.Date.AddDays(1).ToUniversalTime().ToString("o");
            using (var connection = Database.OpenConnection())
                return ReadMovements(connection,
                    "m.cash_register_id=@register AND m.movement_type='CashOut' AND m.created_at>=@from AND m.created_at<@to",
                    limit, "@register", registerId, "@from", from, "@to", to);
        }

        /// <summary>
        /// Shifts of the register, newest id first. The ids are collected and that reader is closed
        /// before ReadShift runs one query per id on the same connection.
        /// </summary>
        public List<CashShift> GetRecentShifts(long registerId = DefaultRegisterId, int limit = 100)
        {
            var ids = new List<long>();
            var result = new List<CashShift>();
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@register ORDER BY id DESC LIMIT @limit;";
                    command.Parameters.AddWithValue("@register", registerId);
                    // A zero or negative limit still returns one row.
                    command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) ids.Add(reader.GetInt64(0));
                }
                foreach (long id in ids)
                {
                    CashShift shift = ReadShift(connection, null, id);
                    // ReadShift returns null when the row no longer exists; such ids are skipped.
                    if (shift != null) result.Add(shift);
                }
            }
            return result;
        }

        /// <summary>
        /// Opens a shift: checks the balance, confirms the register is active, confirms no shift is
        /// open, inserts the row and audits it, all in one write transaction. Returns the new shift
        /// id.
        /// </summary>
        public long OpenShift(long registerId, decimal openingBalance, long userId)
        {
            // Rejects negative sums and sums finer than a kopeck: 10.005 fails, 10.50 and 0 pass.
            if (openingBalance < 0m || decimal.Round(openingBalance, 2) != openingBalance)
                throw new InvalidOperationException("Початковий залишок має бути невід'ємною сумою з точністю до копійок.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The register must exist and have is_active=1; otherwise the transaction
                        // is rolled back by the catch below.
                        command.CommandText = "SELECT COUNT(*) FROM cash_registers WHERE id=@register AND is_active=1;";
                        command.Parameters.AddWithValue("@register", registerId);
                        if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                            throw new InvalidOperationException("Касу не знайдено або її вимкнено.");
                    }
                    // This check runs inside the transaction; a concurrent opener that slips past
                    // it is caught by the constraint handler below.
                    if (FindOpenShiftId(connection, tx, registerId).HasValue)
                        throw new InvalidOperationException("Касова зміна вже відкрита.");
                    // One timestamp is shared by the shift row and its audit row so they match
                    // exactly.
                    string now = DateTime.UtcNow.ToString("o");
                    long id;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // last_insert_rowid() runs in the same command right after the insert, so
                        // it returns the new shift's id.
                        command.CommandText = @"
INSERT INTO cash_shifts(cash_register_id, status, opening_balance, opened_by, opened_at)
VALUES(@register, 'Open', @opening, @user, @now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@register", registerId);
                        command.Parameters.AddWithValue("@opening", ToDb(openingBalance));
                        command.Parameters.AddWithValue("@user", userId);
                        command.Parameters.AddWithValue("@now", now);
                        id = Convert.ToInt64(command.ExecuteScalar());
                    }
                    // The audit text records the opening balance with two decimals, formatted the
                    // same on every machine.
                    Audit(connection, tx, userId, "CASH_SHIFT_OPENED", id, "Початковий залишок " + openingBalance.ToString("N2", CultureInfo.InvariantCulture), now);
                    tx.Commit();
                    return id;
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
                {
                    // The partial unique index allows one open shift per register; a concurrent
                    // opener that got there first surfaces here as a constraint failure.
                    tx.Rollback();
                    throw new InvalidOperationException("Касова зміна вже відкрита.", ex);
                }
                catch
                {
                    // Every other failure, including the validation exceptions above, rolls back
                    // and rethrows unchanged.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the open shift with the counted cash; the expected balance and the difference
        /// (counted minus expected) are stored with it.
        /// </summary>
        public CashShift CloseShift(long registerId, decimal actualBalance, long userId)
        {
            // Same check as at opening: a counted balance of 0 is allowed, negative or sub-kopeck
            // sums are not.
            if (actualBalance < 0m || decimal.Round(actualBalance, 2) != actualBalance)
                throw new InvalidOperationException("Фактичний залишок має бути невід'ємною сумою з точністю до копійок.");
            long shiftId;
            // Uses the completion connection when business writes are restricted, so a shift can
            // still be closed.
            using (var connection = OpenShiftCloseConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The open shift is looked up again inside the transaction rather than trusted
                    // from an earlier read.
                    long? open = FindOpenShiftId(connection, tx, registerId);
                    if (!open.HasValue) throw new InvalidOperationException("Відкритої касової зміни немає.");
                    shiftId = open.Value;
                    // The expected balance is computed within the same transaction that stores it
                    // with the shift.
                    decimal expected = ExpectedForShift(connection, tx, shiftId);
                    string now = DateTime.UtcNow.ToString("o");
                    // CloseCore stores counted minus expected; with 1200.00 expected and 1180.50
                    // counted the difference is -19.50. It throws if the shift was closed
                    // meanwhile, which rolls back here.
                    CloseCore(connection, tx, shiftId, expected, actualBalance, userId, now);
                    Audit(connection, tx, userId, "CASH_SHIFT_CLOSED", shiftId,
                        "Очікувалось " + expected.ToString("N2", CultureInfo.InvariantCulture) + "; фактично " + actualBalance.ToString("N2", CultureInfo.InvariantCulture)
                        + "; різниця " + decimal.Round(actualBalance - expected, 2).ToString("N2", CultureInfo.InvariantCulture), now);
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
            // After commit the shift is read again on an ordinary connection, so the caller gets
            // the stored closing balances and closer name.
            using (var connection = Database.OpenConnection())
                return ReadShift(connection, null, shiftId);
        }

        /// <summary>
        /// A shift opened on an earlier local calendar day is closed with its expected balance as
        /// the counted one, so a new day never continues yesterday's shift. Returns whether a
        /// shift was closed.
        /// </summary>
        public bool AutoCloseExpiredShift(long registerId = DefaultRegisterId)
        {
            // A plain read first, so the usual case (today's shift or none) takes no write lock.
            CashShift current = GetOpenShift(registerId);
            // No transaction is opened when no shift is open or it was opened today by date; any
            // shift opened on an earlier day goes on to be closed.
            if (current == null || current.OpenedAt.Date >= DateTime.Today) return false;
            using (var connection = OpenShiftCloseConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The state is checked again inside the write transaction, since another
                    // caller may have closed or reopened a shift since the plain read; when
                    // nothing remains to close it commits with no changes.
                    long? open = FindOpenShiftId(connection, tx, registerId);
                    if (!open.HasValue) { tx.Commit(); return false; }
                    DateTime openedAt;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT opened_at FROM cash_shifts WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", open.Value);
                        // opened_at is read inside the transaction, so the date test below applies
                        // to the shift actually being closed.
                        openedAt = ParseDate(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
                    }
                    // Second date test on the fresh value; a shift found to be today's is left
                    // open.
                    if (openedAt.Date >= DateTime.Today) { tx.Commit(); return false; }
                    decimal expected = ExpectedForShift(connection, tx, open.Value);
                    string now = DateTime.UtcNow.ToString("o");
                    // Counted equals expected, so the stored difference is 0. The null user leaves
                    // closed_by NULL, which ReadShift uses to show an automatic-close label
                    // instead of a name.
                    CloseCore(connection, tx, open.Value, expected, expected, null, now);
                    // Audited with no user; the detail text names the day the shift was opened and
                    // the balance it was closed with.
                    Audit(connection, tx, null, "CASH_SHIFT_AUTO_CLOSED", open.Value,
                        "Зміна від " + openedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " закрита автоматично; залишок " + expected.ToString("N2", CultureInfo.InvariantCulture), now);
                    tx.Commit();
                    return true;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Records a deposit into the open shift as a positive CashIn movement and returns its id.
        /// There is no upper limit on the sum.
        /// </summary>
        public long AddCashIn(long registerId, decimal amount, string comment, long userId)
        {
            amount = ValidateManualAmount(amount);
            // The comment is trimmed, required and cut to 500 characters before any database work.
            comment = RequireComment(comment);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Throws, and so rolls back, when the register has no open shift.
                    long shiftId = RequireOpenShift(connection, tx, registerId);
                    string now = DateTime.UtcNow.ToString("o");
                    long id = InsertMovement(connection, tx, shiftId, registerId, "CashIn", amount, null, null, comment, userId, now);
                    Audit(connection, tx, userId, "CASH_IN", id, amount.ToString("N2", CultureInfo.InvariantCulture) + AccountingCurrency.Text(" грн; ") + comment, now);
                    tx.Commit();
                    return id;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// A withdrawal cannot take more than the shift should hold. With a supplier it is also a
        /// cash payment to that supplier, recorded in supplier_payments and linked both ways.
        /// </summary>
        public long AddCashOut(long registerId, decimal amount, string comment, long userId, long? supplierId = null)
        {
            // A withdrawal: positive amount and required comment are validated before the
            // transaction starts.
            amount = ValidateManualAmount(amount);
            comment = RequireComment(comment);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    long shiftId = RequireOpenShift(connection, tx, registerId);
                    decimal expected = ExpectedForShift(connection, tx, shiftId);
                    // The 0.004 margin only absorbs rounding: amounts are whole kopecks, so with
                    // 100.00 expected, 100.00 passes and 100.01 fails.
                    if (expected + 0.004m < amount)
                        throw new InvalidOperationException("У касі недостатньо готівки. Очікується: " + expected.ToString("N2") + AccountingCurrency.Text(" грн."));
                    string now = DateTime.UtcNow.ToString("o");
                    // Stored as a negative amount, so ExpectedForShift subtracts it from the
                    // drawer.
                    long id = InsertMovement(connection, tx, shiftId, registerId, "CashOut", -amount, null, null, comment, userId, now);
                    // With a supplier, the payment row is written and cross-linked before the
                    // audit and commit, so a failure there undoes the withdrawal too.
                    if (supplierId.HasValue) LinkSupplierPayment(connection, tx, id, supplierId.Value, amount, comment, userId, now);
                    Audit(connection, tx, userId, "CASH_OUT", id, amount.ToString("N2", CultureInfo.InvariantCulture) + AccountingCurrency.Text(" грн; ") + comment
                        + (supplierId.HasValue ? "; постачальник #" + supplierId.Value : string.Empty), now);
                    tx.Commit();
                    return id;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Corrects a manual deposit or withdrawal in place. The amount is given as a positive
        /// sum; a withdrawal keeps its negative sign. A closed shift gets its expected balance and
        /// difference recalculated.
        /// </summary>
        public void UpdateManualMovement(long movementId, decimal amount, string comment, long userId, long? supplierId = null)
        {
            // The new sum is validated as positive; its sign is chosen below from the stored
            // movement type.
            amount = ValidateManualAmount(amount);
            comment = RequireComment(comment);
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    string type, referenceType;
                    long shiftId, registerId;
                    long? referenceId, oldSupplierId;
                    decimal oldAmount;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "SELECT movement_type, amount, cash_shift_id, cash_register_id, reference_type, reference_id, supplier_id FROM cash_movements WHERE id=@id;";
                        command.Parameters.AddWithValue("@id", movementId);
                        using (var reader = command.ExecuteReader())
                        {
                            // An unknown movement id rolls back with an exception.
                            if (!reader.Read()) throw new InvalidOperationException("Рух коштів не знайдено.");
                            type = reader.GetString(0);
                            oldAmount = ToDecimal(reader.GetValue(1));
                            shiftId = reader.GetInt64(2);
                            registerId = reader.GetInt64(3);
                            referenceType = reader.IsDBNull(4) ? null : reader.GetString(4);
                            referenceId = reader.IsDBNull(5) ? (long?)null : reader.GetInt64(5);
                            oldSupplierId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6);
                        }
                    }
                    // Only manual deposits and withdrawals can be edited; any other movement type
                    // is refused.
                    if (type != "CashIn" && type != "CashOut")
                        throw new InvalidOperationException("Операції продажу, повернення та погашення боргу вручну не редагуються.");
                    // A deposit is never tied to a supplier, so any supplier passed for it is
                    // dropped.
                    if (type == "CashIn") supplierId = null;
                    // A withdrawal keeps its negative sign: amount 250 becomes -250.
                    decimal newAmount = type == "CashOut" ? -amount : amount;
                    decimal expected = ExpectedForShift(connection, tx, shiftId);
                    // The shift's expected balance after the edit is expected minus old plus new.
                    // With expected 300.00 and an old withdrawal of -100.00, a new withdrawal of
                    // 250 gives 150.00 and is allowed; 450 gives -50.00 and is refused.
                    if (expected - oldAmount + newAmount < -0.004m)
                        throw new InvalidOperationException("Після виправлення очікуваний залишок каси стане від'ємним.");

                    string now = DateTime.UtcNow.ToString("o");
                    // A linked supplier payment that belongs to a purchase session or has
                    // allocations is refused here.
                    if (referenceType == "SupplierPayment" && referenceId.HasValue)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            command.CommandText = @"SELECT CASE WHEN purchase_session_id IS NOT NULL
OR EXISTS(SELECT 1 FROM supplier_payment_allocations WHERE source_payment_id=@id) THEN 1 ELSE 0 END
FROM supplier_payments WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", referenceId.Value);
                            // With no supplier_payments row the query returns nothing, which
                            // counts as 0 and lets the edit go on.
                            if (Convert.ToInt64(command.ExecuteScalar() ?? 0L) != 0)
                                throw new InvalidOperationException("Це вилучення є оплатою закупівлі. Виправте оплату в розділі закупівель.");
                        }
                    }

                    // Three outcomes follow: linked with a supplier given updates both rows;
                    // linked with no supplier unlinks and deletes the payment; unlinked with a
                    // supplier creates a new payment.
                    bool linked = referenceType == "SupplierPayment" && referenceId.HasValue;
                    bool keepLink = linked && supplierId.HasValue;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The unlinking form clears supplier and reference columns in the same
                        // update that changes amount and comment.
                        command.CommandText = keepLink
                            ? "UPDATE cash_movements SET amount=@amount, comment=@comment, supplier_id=@supplier WHERE id=@id;"
                            : "UPDATE cash_movements SET amount=@amount, comment=@comment, supplier_id=NULL, reference_type=NULL, reference_id=NULL WHERE id=@id;";
                        command.Parameters.AddWithValue("@amount", ToDb(newAmount));
                        command.Parameters.AddWithValue("@comment", comment);
                        command.Parameters.AddWithValue("@supplier", supplierId.HasValue ? (object)supplierId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@id", movementId);
                        command.ExecuteNonQuery();
                    }
                    if (keepLink)
                    {
                        // The supplier payment behind the withdrawal follows the corrected sum.
                        SupplierPaymentRules.ValidatePayment(connection, tx, supplierId.Value, amount, "Cash", null, referenceId.Value);
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // The supplier payment stores the positive sum while the cash movement
                            // stores it as negative.
                            command.CommandText = "UPDATE supplier_payments SET supplier_id=@supplier, amount=@amount, comment=@comment WHERE id=@id;";
                            command.Parameters.AddWithValue("@supplier", supplierId.Value);
                            command.Parameters.AddWithValue("@amount", ToDb(amount));
                            command.Parameters.AddWithValue("@comment", comment);
                            command.Parameters.AddWithValue("@id", referenceId.Value);
                            command.ExecuteNonQuery();
                        }
                        // Called after both rows hold the new values, with the payment id,
                        // supplier, positive amount and movement id.
                        TransactionIntegrity.EnsureSupplierPayment(connection, tx, referenceId.Value, supplierId.Value, amount, "Cash", movementId);
                    }
                    else if (linked)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Runs after the movement's reference columns were cleared, so the
                            // movement no longer points at the deleted payment.
                            command.CommandText = "DELETE FROM supplier_payments WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", referenceId.Value);
                            command.ExecuteNonQuery();
                        }
                    }
                    // An unlinked withdrawal that now names a supplier gets a fresh payment row
                    // linked both ways.
                    if (supplierId.HasValue && !linked) LinkSupplierPayment(connection, tx, movementId, supplierId.Value, amount, comment, userId, now);

                    // Leaves open shifts alone; a closed shift gets expected and difference
                    // recomputed with the corrected movement.
                    RecalculateClosedShift(connection, tx, shiftId);
                    // The audit shows the old sum as an absolute value next to the new positive
                    // sum; the supplier change is listed only when the supplier id changed.
                    Audit(connection, tx, userId, "CASH_MOVEMENT_EDITED", movementId,
                        type + ": " + Math.Abs(oldAmount).ToString("N2", CultureInfo.InvariantCulture) + " → " + amount.ToString("N2", CultureInfo.InvariantCulture)
                        + (oldSupplierId != supplierId ? "; постачальник " + (oldSupplierId.HasValue ? "#" + oldSupplierId.Value : "—") + " → " + (supplierId.HasValue ? "#" + supplierId.Value : "—") : string.Empty)
                        + "; " + comment, now);
                    tx.Commit();
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>The open shift of the register inside the caller's transaction; throws when there is none.</summary>
        public static long RequireOpenShift(SqliteConnection connection, SqliteTransaction tx, long registerId)
        {
            // Looked up on the caller's connection and transaction, so the result matches the rows
            // that transaction will write.
            long? id = FindOpenShiftId(connection, tx, registerId);
            if (!id.HasValue)
                throw new InvalidOperationException("Для готівкової операції спочатку відкрийте касову зміну.");
            return id.Value;
        }

        /// <summary>Writes one cash movement inside the caller's transaction and returns its id.</summary>
        public static long InsertMovement(SqliteConnection connection, SqliteTransaction tx, long shiftId, long registerId,
            string movementType, decimal amount, string referenceType, long? referenceId, string comment, long? userId, string createdAt)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO cash_movements(cash_shift_id, cash_register_id, movement_type, amount, reference_type, reference_id, comment, user_id, created_at)
VALUES(@shift, @register, @type, @amount, @referenceType, @referenceId, @comment, @user, @now);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@shift", shiftId);
                command.Parameters.AddWithValue("@register", registerId);
                command.Parameters.AddWithValue("@type", movementType);
                // Rounded to kopecks; the caller supplies the sign (negative for money leaving the
                // drawer).
                command.Parameters.AddWithValue("@amount", ToDb(decimal.Round(amount, 2)));
                command.Parameters.AddWithValue("@referenceType", (object)referenceType ?? DBNull.Value);
                command.Parameters.AddWithValue("@referenceId", referenceId.HasValue ? (object)referenceId.Value : DBNull.Value);
                // A blank or whitespace comment is stored as NULL; ReadMovements turns it back
                // into an empty string.
                command.Parameters.AddWithValue("@comment", string.IsNullOrWhiteSpace(comment) ? (object)DBNull.Value : comment);
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                // A null timestamp falls back to the current UTC time in the same ISO 8601 format
                // the date filters compare against.
                command.Parameters.AddWithValue("@now", createdAt ?? DateTime.UtcNow.ToString("o"));
                return Convert.ToInt64(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// The completion connection lets a shift be closed when business writes are otherwise
        /// not allowed; with a write entitlement the ordinary connection is used.
        /// </summary>
        private static SqliteConnection OpenShiftCloseConnection()
        {
            // The completion connection is used only when the entitlement policy is on and
            // business writes are not allowed.
            return DesktopEntitlement.IsPolicyEnabled && !DesktopEntitlement.CanBusinessWrite()
                ? Database.OpenCashShiftCompletionConnection()
                : Database.OpenConnection();
        }

        /// <summary>
        /// Marks the shift closed with expected, counted and difference. The status='Open'
        /// condition means only one closer can update the row; any other row count throws and the
        /// caller rolls back.
        /// </summary>
        private static void CloseCore(SqliteConnection connection, SqliteTransaction tx, long shiftId, decimal expected, decimal actual, long? userId, string now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
UPDATE cash_shifts SET status='Closed', expected_closing_balance=@expected, actual_closing_balance=@actual,
       difference=@difference, closed_by=@user, closed_at=@now
WHERE id=@id AND status='Open';";
                command.Parameters.AddWithValue("@expected", ToDb(expected));
                command.Parameters.AddWithValue("@actual", ToDb(actual));
                // Difference is counted minus expected, rounded to kopecks, so a surplus is
                // positive and a shortage negative.
                command.Parameters.AddWithValue("@difference", ToDb(decimal.Round(actual - expected, 2)));
                // A null user writes closed_by as NULL, which marks an automatic close.
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@now", now);
                command.Parameters.AddWithValue("@id", shiftId);
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("Касову зміну вже закрито іншою операцією.");
            }
        }

        /// <summary>
        /// Links a withdrawal to a supplier: validates, inserts a cash supplier_payments row
        /// pointing at the movement, points the movement back at that payment, then runs the
        /// integrity check and queues an accounting event, all in the caller's transaction.
        /// </summary>
        private static void LinkSupplierPayment(SqliteConnection connection, SqliteTransaction tx, long movementId, long supplierId,
            decimal amount, string comment, long userId, string now)
        {
            // The validation runs before any row is written, so a refusal leaves nothing to undo
            // except the caller's transaction.
            SupplierPaymentRules.ValidatePayment(connection, tx, supplierId, amount, "Cash", null, null);
            long paymentId;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
INSERT INTO supplier_payments(supplier_id, purchase_session_id, amount, payment_method, cash_movement_id, comment, user_id, created_at)
VALUES(@supplier, NULL, @amount, 'Cash', @movement, @comment, @user, @now);
SELECT last_insert_rowid();";
                command.Parameters.AddWithValue("@supplier", supplierId);
                command.Parameters.AddWithValue("@amount", ToDb(amount));
                command.Parameters.AddWithValue("@movement", movementId);
                command.Parameters.AddWithValue("@comment", comment);
                command.Parameters.AddWithValue("@user", userId);
                command.Parameters.AddWithValue("@now", now);
                // The new payment id comes from last_insert_rowid() in the same command as the
                // insert.
                paymentId = Convert.ToInt64(command.ExecuteScalar());
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The movement gets supplier_id and a SupplierPayment reference, which
                // UpdateManualMovement later uses to find the payment.
                command.CommandText = "UPDATE cash_movements SET supplier_id=@supplier, reference_type='SupplierPayment', reference_id=@payment WHERE id=@id;";
                command.Parameters.AddWithValue("@supplier", supplierId);
                command.Parameters.AddWithValue("@payment", paymentId);
                command.Parameters.AddWithValue("@id", movementId);
                command.ExecuteNonQuery();
            }
            TransactionIntegrity.EnsureSupplierPayment(connection, tx, paymentId, supplierId, amount, "Cash", movementId);
            // The accounting event is queued inside the same transaction, so it is discarded if
            // the caller rolls back.
            Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSupplierPaymentPosted(connection, tx, paymentId);
        }

        /// <summary>Closed shifts keep expected = opening + movements and difference = actual − expected.</summary>
        private static void RecalculateClosedShift(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            // Recomputes stored totals of a closed shift after one of its movements changed; a
            // missing shift or an open one is left as is.
            string status;
            decimal? actual;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT status, actual_closing_balance FROM cash_shifts WHERE id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    status = reader.GetString(0);
                    actual = reader.IsDBNull(1) ? (decimal?)null : ToDecimal(reader.GetValue(1));
                }
            }
            // Open shifts are skipped because their expected balance is always computed live when
            // read.
            if (status != "Closed") return;
            decimal expected = ExpectedForShift(connection, tx, shiftId);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE cash_shifts SET expected_closing_balance=@expected, difference=@difference WHERE id=@id;";
                command.Parameters.AddWithValue("@expected", ToDb(expected));
                // A closed shift with no counted balance keeps a NULL difference.
                command.Parameters.AddWithValue("@difference", actual.HasValue ? (object)ToDb(decimal.Round(actual.Value - expected, 2)) : DBNull.Value);
                command.Parameters.AddWithValue("@id", shiftId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the newest open shift id of the register, or null; if several rows were open,
        /// the highest id wins.
        /// </summary>
        private static long? FindOpenShiftId(SqliteConnection connection, SqliteTransaction tx, long registerId)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT id FROM cash_shifts WHERE cash_register_id=@register AND status='Open' ORDER BY id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@register", registerId);
                object value = command.ExecuteScalar();
                // ExecuteScalar gives null when no row matches, which becomes a null result.
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        /// <summary>
        /// Sums the opening balance and every movement amount of the shift. UNION ALL keeps equal
        /// values; a plain UNION would merge them. Example: opening 500.00 with movements 200.00,
        /// -150.00 and 200.00 gives 750.00, whereas UNION would drop one 200.00.
        /// </summary>
        internal static decimal ExpectedForShift(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            decimal total = 0m;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT opening_balance FROM cash_shifts WHERE id=@id UNION ALL SELECT amount FROM cash_movements WHERE cash_shift_id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                // Summed as decimals rather than in SQL REAL, so kopecks never drift.
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) total += ToDecimal(reader.GetValue(0));
            }
            // The total is rounded to kopecks before callers compare or store it.
            return decimal.Round(total, 2);
        }

        /// <summary>
        /// The balance left by the register's most recent non-open shift: counted balance, else
        /// expected balance, else 0. It runs outside any transaction.
        /// </summary>
        private static decimal LastClosingBalance(SqliteConnection connection, long registerId)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT COALESCE(actual_closing_balance, expected_closing_balance, 0)
FROM cash_shifts WHERE cash_register_id=@register AND status<>'Open'
ORDER BY id DESC LIMIT 1;";
                command.Parameters.AddWithValue("@register", registerId);
                return decimal.Round(ToDecimal(command.ExecuteScalar()), 2);
            }
        }

        /// <summary>
        /// Loads one shift with register and user names, or null when the id does not exist.
        /// </summary>
        private static CashShift ReadShift(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            CashShift shift = null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT s.id, s.cash_register_id, COALESCE(r.name,''), s.status, s.opening_balance, s.expected_closing_balance,
       s.actual_closing_balance, s.difference, s.opened_at, s.closed_at,
       COALESCE(ou.display_name,''), cu.display_name, s.closed_by
FROM cash_shifts s
LEFT JOIN cash_registers r ON r.id=s.cash_register_id
LEFT JOIN users ou ON ou.id=s.opened_by
LEFT JOIN users cu ON cu.id=s.closed_by
WHERE s.id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    // Missing register or opener rows give empty names. ClosedByName is the
                    // closer's name; when closed_by is NULL but closed_at is set it is the
                    // localized automatic label; otherwise it is empty.
                    shift = new CashShift
                    {
                        Id = reader.GetInt64(0),
                        CashRegisterId = reader.GetInt64(1),
                        RegisterName = reader.GetString(2),
                        Status = reader.GetString(3),
                        OpeningBalance = ToDecimal(reader.GetValue(4)),
                        ExpectedClosingBalance = ToDecimal(reader.GetValue(5)),
                        ActualClosingBalance = reader.IsDBNull(6) ? (decimal?)null : ToDecimal(reader.GetValue(6)),
                        Difference = reader.IsDBNull(7) ? (decimal?)null : ToDecimal(reader.GetValue(7)),
                        OpenedAt = ParseDate(reader.GetString(8)),
                        ClosedAt = reader.IsDBNull(9) ? (DateTime?)null : ParseDate(reader.GetString(9)),
                        OpenedByName = reader.GetString(10),
                        ClosedByName = !reader.IsDBNull(11) ? reader.GetString(11)
                            : reader.IsDBNull(12) && !reader.IsDBNull(9) ? LocalizationService.T("Автоматично") : string.Empty
                    };
                }
            }
            // An open shift has no stored expected balance yet; it is shown as of now.
            if (shift.IsOpen) shift.ExpectedClosingBalance = ExpectedForShift(connection, tx, shift.Id);
            // An open shift is returned with the expected balance computed live, not the stored
            // column.
            return shift;
        }

        /// <summary>
        /// The where text is inserted into the SQL as given, while values go in as parameters
        /// passed in name, value, name, value order.
        /// </summary>
        private static List<CashMovement> ReadMovements(SqliteConnection connection, string where, int limit, params object[] parameters)
        {
            var result = new List<CashMovement>();
            using (var command = connection.CreateCommand())
            {
                // Newest first by created_at, with id breaking ties between movements written at
                // the same instant.
                command.CommandText = @"
SELECT m.id, m.cash_shift_id, m.cash_register_id, m.movement_type, m.amount, m.reference_type, m.reference_id,
       COALESCE(m.comment,''), m.supplier_id, COALESCE(s.name,''), COALESCE(u.display_name,''), m.created_at
FROM cash_movements m
LEFT JOIN suppliers s ON s.id=m.supplier_id
LEFT JOIN users u ON u.id=m.user_id
WHERE " + where + @"
ORDER BY m.created_at DESC, m.id DESC
LIMIT @limit;";
                // Reads the parameters two at a time as name and value; an odd last element is
                // ignored.
                for (int i = 0; i + 1 < parameters.Length; i += 2) command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
                command.Parameters.AddWithValue("@limit", Math.Max(1, limit));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new CashMovement
                        {
                            Id = reader.GetInt64(0),
                            CashShiftId = reader.GetInt64(1),
                            CashRegisterId = reader.GetInt64(2),
                            MovementType = reader.GetString(3),
                            Amount = ToDecimal(reader.GetValue(4)),
                            ReferenceType = reader.IsDBNull(5) ? null : reader.GetString(5),
                            ReferenceId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6),
                            Comment = reader.GetString(7),
                            SupplierId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            SupplierName = reader.GetString(9),
                            UserName = reader.GetString(10),
                            CreatedAt = ParseDate(reader.GetString(11))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Manual sums must be above zero and whole kopecks: 0 and 12.345 fail, 12.34 passes.
        /// </summary>
        private static decimal ValidateManualAmount(decimal amount)
        {
            if (amount <= 0m || decimal.Round(amount, 2) != amount)
                throw new InvalidOperationException("Введіть додатну суму з точністю до копійок.");
            return amount;
        }

        private static string RequireComment(string comment)
        {
            // Null becomes empty and surrounding spaces are trimmed before the length checks.
            comment = (comment ?? string.Empty).Trim();
            if (comment.Length == 0) throw new InvalidOperationException("Вкажіть коментар або причину операції.");
            // Longer comments are cut to their first 500 characters instead of being refused.
            if (comment.Length > 500) comment = comment.Substring(0, 500);
            return comment;
        }

        private static void Audit(SqliteConnection connection, SqliteTransaction tx, long? userId, string action, long entityId, string details, string now)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at) VALUES(@user, @action, @entity, @id, @details, @now);";
                // The entity type follows the action name: actions starting with CASH_SHIFT are
                // recorded as CashShift, all others (CASH_IN, CASH_OUT, CASH_MOVEMENT_EDITED) as
                // CashMovement.
                command.Parameters.AddWithValue("@entity", action.StartsWith("CASH_SHIFT", StringComparison.Ordinal) ? "CashShift" : "CashMovement");
                command.Parameters.AddWithValue("@user", userId.HasValue ? (object)userId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@action", action);
                command.Parameters.AddWithValue("@id", entityId);
                command.Parameters.AddWithValue("@details", details);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }
    }
}
