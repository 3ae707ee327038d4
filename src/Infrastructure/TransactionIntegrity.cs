/*
 * Checks, inside the caller's open SQLite transaction, that a finished document (a sale, a return,
 * the posting or unposting of a purchase session, a write-off, an inventory, a cash movement, a
 * customer debt payment or a supplier payment) was written completely and consistently. Each
 * public Ensure method takes the connection, its transaction, the document id and the figures the
 * caller computed. It then runs a series of header, status, row-count and money-sum queries
 * through the shared private helpers. The first mismatch throws InvalidOperationException, so the
 * checks after it do not run. The class keeps no state between calls, and every command is bound
 * to the same tx.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Контрольні перевірки фінальних документів всередині тієї самої SQLite transaction.
    /// Якщо перевірка не проходить, викликач ламає блок using і транзакція автоматично скасовується.
    /// </summary>
    public static class TransactionIntegrity
    {
        /// <summary>
        /// MoneyEquals compares against this after rounding both sides to cents, so a difference of
        /// exactly one cent passes and two cents fail: 10.00 vs 10.01 gives 0.01 &lt; 0.011, while
        /// 10.00 vs 10.02 gives 0.02.
        /// </summary>
        private const decimal MoneyTolerance = 0.011m;

        /// <summary>
        /// Counts only the rows of a document's item table whose item_kind is 'Goods'. Only those
        /// lines are expected to produce stock movements, so the expected movement count comes from
        /// the database itself rather than from the caller. For example, three lines of which one
        /// is not Goods give 2.
        /// </summary>
        private static int StockItemCount(
            SqliteConnection db,
            SqliteTransaction tx,
            string table,
            string key,
            long id)
        {
            using SqliteCommand command = db.CreateCommand();
            // Microsoft.Data.Sqlite throws when a command runs on a connection with a pending
            // transaction but has no Transaction set. Every command in this class assigns tx for
            // that reason.
            command.Transaction = tx;
            command.CommandText =
                $"SELECT COUNT(*) FROM {table} WHERE {key}=@id AND item_kind='Goods'";
            command.Parameters.AddWithValue("@id", id);
            // COUNT(*) always returns a single integer row, so the scalar is never null here.
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// expectedCash and expectedDebt are the parts of the total the caller paid in cash and on
        /// credit. Each one is compared with its own ledger independently of the other.
        /// </summary>
        public static void EnsureSale(
            SqliteConnection connection,
            SqliteTransaction tx,
            long saleId,
            int expectedItemCount,
            decimal expectedTotal,
            decimal expectedCash,
            decimal expectedDebt)
        {
            // The header must exist, be in the Posted state and carry total_amount equal to
            // expectedTotal before any line-level check runs.
            EnsureDocumentHeader(connection, tx, "sales", saleId, expectedTotal, "total_amount", "Продаж");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM sale_items WHERE sale_id=@id;",
                saleId, expectedItemCount,
                "Кількість позицій продажу не збігається з кошиком.");
            // The expected number of stock movements is the count of Goods lines, not
            // expectedItemCount. A sale of 3 lines with 1 non-Goods line must have exactly 2
            // 'Sale' movements.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='Sale' AND reference_id=@id AND movement_type='Sale';",
                saleId, StockItemCount(connection, tx, "sale_items", "sale_id", saleId),
                "Не всі складські рухи продажу були записані.");
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_items WHERE sale_id=@id;",
                saleId, expectedTotal,
                "Сума позицій продажу не збігається з підсумком.");
            // All payment rows of the sale, whatever their method, must add up to the full total.
            // Cash and debt are then checked separately against their own ledgers.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id;",
                saleId, expectedTotal,
                "Сума оплат продажу не збігається з підсумком.");
            // When no cash was taken, no rows match, COALESCE yields 0, and expectedCash must be
            // 0.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='Sale' AND reference_id=@id AND movement_type='Sale';",
                saleId, expectedCash,
                "Рух готівки продажу не збігається з оплатою готівкою.");
            // Only 'CreditSale' rows count, so other debt entries linked to this sale_id do not
            // affect the sum.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE sale_id=@id AND transaction_type='CreditSale';",
                saleId, expectedDebt,
                "Борг продажу не збігається з оплатою в борг.");
        }

        /// <summary>
        /// Mirrors EnsureSale for a return document. The payment tables and ledger rows are keyed
        /// by return_id, and money leaving the register or reducing debt is expected with a
        /// negative sign.
        /// </summary>
        public static void EnsureReturn(
            SqliteConnection connection,
            SqliteTransaction tx,
            long returnId,
            int expectedItemCount,
            decimal expectedTotal,
            decimal expectedCash,
            decimal expectedDebt)
        {
            EnsureDocumentHeader(connection, tx, "sale_returns", returnId, expectedTotal, "total_amount", "Повернення");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM sale_return_items WHERE return_id=@id;",
                returnId, expectedItemCount,
                "Кількість позицій повернення не збігається з документом.");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='SaleReturn' AND reference_id=@id AND movement_type='SaleReturn';",
                returnId, StockItemCount(connection, tx, "sale_return_items", "return_id", returnId),
                "Не всі складські рухи повернення були записані.");
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM sale_return_items WHERE return_id=@id;",
                returnId, expectedTotal,
                "Сума позицій повернення не збігається з підсумком.");
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM sale_return_payments WHERE return_id=@id;",
                returnId, expectedTotal,
                "Сума способів повернення коштів не збігається з підсумком.");
            // The cash ledger records a refund as an outflow, so a cash refund of 200 must appear
            // as -200. The movement type here is 'Return', while the reference type is
            // 'SaleReturn'.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='SaleReturn' AND reference_id=@id AND movement_type='Return';",
                returnId, -expectedCash,
                "Рух готівки повернення не збігається із сумою виплати готівкою.");
            // A return that cancels credit lowers the customer's balance. A debt part of 150 must
            // therefore appear as -150 in the 'SaleReturn' debt rows.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE return_id=@id AND transaction_type='SaleReturn';",
                returnId, -expectedDebt,
                "Зменшення боргу при поверненні не збігається з документом.");
        }

        /// <summary>
        /// Checks the posted state of a purchase session. The draft lines must have moved into
        /// purchase_items, each with a stock movement, and the supplier payments must equal
        /// expectedSettlement, which is 0 when nothing was paid at posting.
        /// </summary>
        public static void EnsurePurchaseSession(
            SqliteConnection connection,
            SqliteTransaction tx,
            long sessionId,
            int expectedItemCount,
            decimal expectedTotalCost,
            decimal expectedSettlement)
        {
            EnsureStatus(connection, tx, "purchase_sessions", sessionId, "Posted",
                "Сесію закупівлі не переведено у стан Posted.");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM purchase_items WHERE session_id=@id;",
                sessionId, expectedItemCount,
                "Не всі позиції закупівлі були перенесені з чернетки.");
            // Unlike sales, every purchase line is expected to produce a 'Purchase' movement. The
            // expected value is expectedItemCount itself, with no Goods filter.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' AND reference_id=@id AND movement_type='Purchase';",
                sessionId, expectedItemCount,
                "Не всі складські рухи закупівлі були записані.");
            // Posting must have emptied the draft table for this session, so any leftover draft
            // row fails.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id=@id;",
                sessionId, 0,
                "Після проведення сесії залишилися чернеткові позиції.");
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM purchase_items WHERE session_id=@id;",
                sessionId, expectedTotalCost,
                "Собівартість проведеної сесії не збігається із сумою позицій.");
            // Sums every supplier_payments row tied to the session. With no payments, COALESCE
            // gives 0.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM supplier_payments WHERE purchase_session_id=@id;",
                sessionId, expectedSettlement,
                "Розрахунок із постачальником не збігається з вибраною сумою оплати.");
        }


        /// <summary>
        /// The inverse of EnsurePurchaseSession, used after unposting. The session is back in
        /// Draft, its lines are back in the draft table, and nothing it produced remains in the
        /// posted-item, stock, payment or allocation tables.
        /// </summary>
        public static void EnsurePurchaseSessionReturnedToDraft(
            SqliteConnection connection,
            SqliteTransaction tx,
            long sessionId,
            int expectedDraftItemCount)
        {
            EnsureStatus(connection, tx, "purchase_sessions", sessionId, "Draft",
                "Сесію закупівлі не повернуто у стан Draft.");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM purchase_session_draft_items WHERE session_id=@id;",
                sessionId, expectedDraftItemCount,
                "Не всі позиції проведеної закупівлі повернулися в редаговану чернетку.");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM purchase_items WHERE session_id=@id;",
                sessionId, 0,
                "Після розпроведення залишилися проведені позиції закупівлі.");
            // The movement_type is not filtered here, so a movement of any type still referencing
            // the session fails the check.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='PurchaseSession' AND reference_id=@id;",
                sessionId, 0,
                "Після розпроведення залишилися складські рухи цієї сесії.");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM supplier_payments WHERE purchase_session_id=@id;",
                sessionId, 0,
                "Після розпроведення залишилися платежі постачальнику цієї сесії.");
            // Overpayment allocations are a separate table from supplier_payments, so it needs its
            // own zero-count check.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM supplier_payment_allocations WHERE purchase_session_id=@id;",
                sessionId, 0,
                "Після розпроведення залишилося зарахування переплати постачальнику.");
        }
        /// <summary>
        /// expectedMovementCount lets the caller expect a different number of 'WriteOff' movements
        /// than items. When it is null, one movement per item is expected.
        /// </summary>
        public static void EnsureWriteOff(
            SqliteConnection connection,
            SqliteTransaction tx,
            long documentId,
            int expectedItemCount,
            decimal expectedTotalCost,
            int? expectedMovementCount = null)
        {
            EnsureDocumentHeader(connection, tx, "write_offs", documentId, expectedTotalCost, "total_cost", "Списання");
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM write_off_items WHERE write_off_id=@id;",
                documentId, expectedItemCount,
                "Кількість позицій списання не збігається з документом.");
            // ?? falls back to expectedItemCount. For example, 4 items and null give 4 movements,
            // while 4 items and 6 give 6.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='WriteOff' AND reference_id=@id AND movement_type='WriteOff';",
                documentId, expectedMovementCount ?? expectedItemCount,
                "Не всі складські рухи списання були записані.");
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(line_total AS REAL)),0) FROM write_off_items WHERE write_off_id=@id;",
                documentId, expectedTotalCost,
                "Собівартість списання не збігається із сумою позицій.");
        }

        /// <summary>
        /// movementStartId restricts the count to correction movements whose id is above it. Rows
        /// that already existed before that point are then not counted against
        /// expectedCorrectionCount.
        /// </summary>
        public static void EnsureInventory(
            SqliteConnection connection,
            SqliteTransaction tx,
            long inventoryId,
            int expectedCorrectionCount,
            long movementStartId = 0)
        {
            EnsureStatus(connection, tx, "inventories", inventoryId, "Posted",
                "Інвентаризацію не переведено у стан Posted.");
            // The bound is a long formatted with the invariant culture and appended as a literal,
            // because the helper binds only @id. With the default 0, it counts corrections whose
            // id is above 0.
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM stock_movements WHERE reference_type='Inventory' AND reference_id=@id AND movement_type='InventoryCorrection' AND id>" +
                movementStartId.ToString(CultureInfo.InvariantCulture) + ";",
                inventoryId, expectedCorrectionCount,
                "Кількість складських коригувань інвентаризації не збігається з розрахунком.");
        }

        /// <summary>
        /// Reads one cash movement and checks its shift, register, type, amount and supplier. It
        /// then checks the link to a supplier payment in both directions: a supplier CashOut needs
        /// exactly one matching cash payment that points back to it, and any other movement must
        /// not reference a supplier payment.
        /// </summary>
        public static void EnsureCashMovement(
            SqliteConnection connection,
            SqliteTransaction tx,
            long movementId,
            long shiftId,
            long registerId,
            string movementType,
            decimal expectedAmount,
            long? expectedSupplierId)
        {
            // These are declared outside the using block so that the reference read from the row
            // is still available after the reader and command are disposed.
            string? expectedReferenceType = null;
            long? expectedReferenceId = null;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"SELECT cash_shift_id,cash_register_id,movement_type,amount,supplier_id,reference_type,reference_id
FROM cash_movements WHERE id=@id;";
                command.Parameters.AddWithValue("@id", movementId);
                using SqliteDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                    throw new InvalidOperationException("Касовий рух не був записаний. Операцію скасовано.");
                // The movement type is compared case-insensitively, and the amount through
                // MoneyEquals, so a sign difference still fails.
                if (reader.GetInt64(0) != shiftId ||
                    reader.GetInt64(1) != registerId ||
                    !string.Equals(reader.GetString(2), movementType, StringComparison.OrdinalIgnoreCase) ||
                    !MoneyEquals(ToDecimal(reader.GetValue(3)), expectedAmount))
                {
                    throw new InvalidOperationException("Касовий рух не збігається з операцією. Операцію скасовано.");
                }
                // The nullable comparison treats null against null as equal. A movement without a
                // supplier passes only when expectedSupplierId is also null.
                if ((reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4)) != expectedSupplierId)
                    throw new InvalidOperationException("Постачальник касового руху не збігається з вибраним. Операцію скасовано.");
                // These values are not checked here. They feed the link checks below, which depend
                // on whether a supplier payment is expected.
                expectedReferenceType = reader.IsDBNull(5) ? null : reader.GetString(5);
                expectedReferenceId = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6);
            }

            // One link is expected only when the type is exactly "CashOut" and a supplier is
            // given. Every other combination expects zero supplier_payments rows pointing at this
            // movement.
            int expectedPaymentLinks = movementType == "CashOut" && expectedSupplierId.HasValue ? 1 : 0;
            EnsureCount(connection, tx,
                "SELECT COUNT(*) FROM supplier_payments WHERE cash_movement_id=@id;",
                movementId, expectedPaymentLinks,
                "Зв'язок касового вилучення з оплатою постачальнику некоректний.");
            // With exactly one link confirmed, LIMIT 1 reads that row. Otherwise, the branch below
            // rejects a movement whose reference_type still names a supplier payment.
            if (expectedPaymentLinks == 1)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = @"SELECT id,supplier_id,amount,payment_method
FROM supplier_payments WHERE cash_movement_id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id", movementId);
                using SqliteDataReader reader = command.ExecuteReader();
                if (!reader.Read())
                    throw new InvalidOperationException("Оплату постачальнику для касового вилучення не знайдено.");
                long paymentId = reader.GetInt64(0);
                long paymentSupplierId = reader.GetInt64(1);
                decimal paymentAmount = ToDecimal(reader.GetValue(2));
                string paymentMethod = reader.GetString(3);
                // The payment stores a positive amount, while the cash-out amount may be signed.
                // With expectedAmount -500, the payment must be 500 and in the 'Cash' method, and
                // the movement's reference must point back to this payment's id.
                if (paymentSupplierId != expectedSupplierId!.Value ||
                    !MoneyEquals(paymentAmount, Math.Abs(expectedAmount)) ||
                    !string.Equals(paymentMethod, "Cash", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(expectedReferenceType, "SupplierPayment", StringComparison.OrdinalIgnoreCase) ||
                    expectedReferenceId != paymentId)
                {
                    throw new InvalidOperationException("Касове вилучення та оплата постачальнику не узгоджені. Операцію скасовано.");
                }
            }
            else if (string.Equals(expectedReferenceType, "SupplierPayment", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Касова операція має зайве посилання на оплату постачальнику. Операцію скасовано.");
            }
        }

        /// <summary>
        /// Checks one debt transaction of a customer, the customer's whole balance after it, and
        /// the cash that the debt transaction brought in.
        /// </summary>
        public static void EnsureDebtReduction(
            SqliteConnection connection,
            SqliteTransaction tx,
            long customerId,
            long debtTransactionId,
            decimal expectedSignedAmount,
            decimal expectedBalance,
            decimal expectedCashMovement)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT customer_id,amount FROM customer_debt_transactions WHERE id=@id;";
                command.Parameters.AddWithValue("@id", debtTransactionId);
                using SqliteDataReader reader = command.ExecuteReader();
                // A missing row, a row belonging to another customer, or a different signed amount
                // all produce the same error. For example, a payment of 100 against a debt is
                // expected as -100.
                if (!reader.Read() ||
                    reader.GetInt64(0) != customerId ||
                    !MoneyEquals(ToDecimal(reader.GetValue(1)), expectedSignedAmount))
                {
                    throw new InvalidOperationException("Операція з боргом не була записана повністю. Операцію скасовано.");
                }
            }

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The balance is the sum of every debt transaction of the customer, not only this
                // one. If the debt was 300 and the payment is -100, expectedBalance must be 200.
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                if (!MoneyEquals(ToDecimal(command.ExecuteScalar()), expectedBalance))
                    throw new InvalidOperationException("Баланс боргу після операції не збігається з очікуваним. Операцію скасовано.");
            }

            // When the payment was not in cash, no 'DebtPayment' movement matches, COALESCE gives
            // 0, and expectedCashMovement must be 0.
            EnsureMoney(connection, tx,
                "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE reference_type='CustomerDebtTransaction' AND reference_id=@id AND movement_type='DebtPayment';",
                debtTransactionId, expectedCashMovement,
                "Рух готівки погашення боргу не збігається з операцією.");
        }


        /// <summary>
        /// Checks a supplier payment row and, when cashMovementId is given, the cash movement it
        /// claims. The two rows must reference each other and carry opposite signs.
        /// </summary>
        public static void EnsureSupplierPayment(
            SqliteConnection connection,
            SqliteTransaction tx,
            long paymentId,
            long supplierId,
            decimal expectedAmount,
            string expectedMethod,
            long? cashMovementId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT supplier_id,amount,payment_method,cash_movement_id FROM supplier_payments WHERE id=@id;";
                command.Parameters.AddWithValue("@id", paymentId);
                using SqliteDataReader reader = command.ExecuteReader();
                if (!reader.Read() ||
                    reader.GetInt64(0) != supplierId ||
                    !MoneyEquals(ToDecimal(reader.GetValue(1)), expectedAmount) ||
                    !string.Equals(reader.GetString(2), expectedMethod, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Оплата постачальнику не була записана повністю. Операцію скасовано.");
                // A null column matches only a null cashMovementId. A non-cash payment therefore
                // must not be linked to any movement, and a cash payment must be linked to the
                // given one.
                long? recordedMovementId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3);
                if (recordedMovementId != cashMovementId)
                    throw new InvalidOperationException("Зв'язок оплати постачальнику з касою некоректний. Операцію скасовано.");
            }

            // The cash row must name the same supplier and record the amount as an outflow. A
            // payment of 500 needs -500, with reference_type 'SupplierPayment' and reference_id
            // equal to paymentId.
            if (cashMovementId.HasValue)
            {
                using SqliteCommand command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = @"SELECT supplier_id,amount,reference_type,reference_id
FROM cash_movements WHERE id=@id;";
                command.Parameters.AddWithValue("@id", cashMovementId.Value);
                using SqliteDataReader reader = command.ExecuteReader();
                // The IsDBNull checks run before GetInt64, because reading a NULL column as Int64
                // would throw instead of reaching the intended message.
                if (!reader.Read() ||
                    reader.IsDBNull(0) ||
                    reader.GetInt64(0) != supplierId ||
                    !MoneyEquals(ToDecimal(reader.GetValue(1)), -expectedAmount) ||
                    !string.Equals(reader.GetString(2), "SupplierPayment", StringComparison.OrdinalIgnoreCase) ||
                    reader.IsDBNull(3) ||
                    reader.GetInt64(3) != paymentId)
                {
                    throw new InvalidOperationException("Касове вилучення для оплати постачальнику некоректне. Операцію скасовано.");
                }
            }
        }


        /// <summary>
        /// table and amountColumn are placed into the SQL text, since only values can be bound as
        /// parameters. caption only labels the error messages.
        /// </summary>
        private static void EnsureDocumentHeader(
            SqliteConnection connection,
            SqliteTransaction tx,
            string table,
            long id,
            decimal expectedAmount,
            string amountColumn,
            string caption)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = $"SELECT status,{amountColumn} FROM {table} WHERE id=@id;";
            command.Parameters.AddWithValue("@id", id);
            using SqliteDataReader reader = command.ExecuteReader();
            // No row means the header that the caller just wrote within this transaction is not
            // visible.
            if (!reader.Read())
                throw new InvalidOperationException($"{caption} зник під час транзакції. Операцію скасовано.");
            // The status comparison ignores case, so 'posted' passes as well.
            if (!string.Equals(reader.GetString(0), "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{caption} не має стану Posted. Операцію скасовано.");
            decimal actual = ToDecimal(reader.GetValue(1));
            if (!MoneyEquals(actual, expectedAmount))
                throw new InvalidOperationException($"{caption}: сума заголовка не збігається з розрахунком. Операцію скасовано.");
        }

        /// <summary>
        /// Shared by purchase sessions and inventories to compare a single status column with the
        /// expected value.
        /// </summary>
        private static void EnsureStatus(
            SqliteConnection connection,
            SqliteTransaction tx,
            string table,
            long id,
            string expectedStatus,
            string error)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = $"SELECT status FROM {table} WHERE id=@id;";
            command.Parameters.AddWithValue("@id", id);
            // ExecuteScalar returns null when no row matches, and DBNull when the status column is
            // NULL. Both are treated as a mismatch.
            object? raw = command.ExecuteScalar();
            if (raw == null || raw == DBNull.Value ||
                !string.Equals(Convert.ToString(raw, CultureInfo.InvariantCulture), expectedStatus, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(error + " Операцію скасовано.");
            }
        }

        private static void EnsureCount(
            SqliteConnection connection,
            SqliteTransaction tx,
            string sql,
            long id,
            int expected,
            string error)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.AddWithValue("@id", id);
            // SQLite returns COUNT as an Int64, and Convert.ToInt32 narrows it for comparison with
            // the int expected value.
            int actual = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (actual != expected)
                throw new InvalidOperationException($"{error} Очікується: {expected}, записано: {actual}. Операцію скасовано.");
        }

        /// <summary>
        /// Runs a SUM query and compares the result through MoneyEquals. The amounts in the message
        /// are formatted to two decimals in the current culture.
        /// </summary>
        private static void EnsureMoney(
            SqliteConnection connection,
            SqliteTransaction tx,
            string sql,
            long id,
            decimal expected,
            string error)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            command.Parameters.AddWithValue("@id", id);
            decimal actual = ToDecimal(command.ExecuteScalar());
            if (!MoneyEquals(actual, expected))
            {
                // The expected value is shown as the caller passed it, and the actual value after
                // ToDecimal, so the message may show a visible gap of one cent even though the
                // check uses rounding.
                throw new InvalidOperationException(
                    $"{error} Очікується: {expected.ToString("0.00", CultureInfo.CurrentCulture)}, записано: {actual.ToString("0.00", CultureInfo.CurrentCulture)}. Операцію скасовано.");
            }
        }

        /// <summary>
        /// decimal.Round uses banker's rounding. For example, 0.125 becomes 0.12 and 0.135 becomes
        /// 0.14, and the tolerance is applied only after that.
        /// </summary>
        private static bool MoneyEquals(decimal left, decimal right)
            => Math.Abs(decimal.Round(left, 2) - decimal.Round(right, 2)) < MoneyTolerance;

        /// <summary>
        /// Turns whatever SQLite returns (integer, REAL from SUM(CAST ... AS REAL), text or NULL)
        /// into a decimal, with null and DBNull giving 0.
        /// </summary>
        private static decimal ToDecimal(object? value)
        {
            if (value == null || value == DBNull.Value)
                return 0m;
            // The value goes through its invariant string form. A REAL sum such as
            // 0.30000000000000004 becomes that exact decimal and then rounds to 0.30 in
            // MoneyEquals. NumberStyles.Any also accepts exponent notation, and text that cannot
            // be parsed yields 0.
            return decimal.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out decimal result)
                ? result
                : 0m;
        }
    }
}
