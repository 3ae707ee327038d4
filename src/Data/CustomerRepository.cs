/*
 * Stores customer cards and their debt ledger in SQLite. Reads load each customer with its debt,
 * net purchases and overdue debt, computed from customer_debt_transactions, sales and
 * sale_returns. Each write opens its own connection and write transaction, passes the user and a
 * permission key to LoyaltyProgramRepository.Demand, does its work, then commits; on any exception
 * it rolls back and rethrows. A payment or write-off inserts one negative debt row, and Allocate
 * spreads that amount over the open credit lots. The sales this fully covers go to
 * MiniT400DebtRepository. Amounts within 0.004 of zero count as zero throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Data
{
    /// <summary>
    /// Customers and their debt. A customer's debt is the plain sum of customer_debt_transactions:
    /// credit sales and corrections are positive, payments, write-offs and returns negative.
    /// Deleted customers are only hidden (is_deleted), so old receipts keep their names.
    /// </summary>
    public sealed class CustomerRepository
    {
        /// <summary>
        /// Shared projection for every customer read; ReadCustomers reads these thirteen columns by
        /// position, so their order must not change. Column 10 is the debt balance, summed as REAL.
        /// Column 11 is net purchases: posted sales minus posted returns, so a customer with 500 in
        /// posted sales and 120 in posted returns shows 380. Column 12 is the latest posted sale's
        /// created_at; MAX compares the stored ISO strings. Callers append their own WHERE clause.
        /// </summary>
        private const string SelectCustomer = @"
SELECT c.id, c.name, COALESCE(c.phone,''), COALESCE(c.email,''), COALESCE(c.comment,''), c.discount_percent,
       c.credit_allowed, c.credit_limit, c.is_active, c.created_at,
       COALESCE((SELECT SUM(CAST(d.amount AS REAL)) FROM customer_debt_transactions d WHERE d.customer_id=c.id),0),
       COALESCE((SELECT SUM(CAST(s.total_amount AS REAL)) FROM sales s WHERE s.customer_id=c.id AND s.status='Posted'),0)
       - COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.customer_id=c.id AND r.status='Posted'),0),
       (SELECT MAX(s.created_at) FROM sales s WHERE s.customer_id=c.id AND s.status='Posted')
FROM customers c";

        /// <summary>
        /// Returns null for a missing or soft-deleted customer. Overdue debt is filled in on the
        /// same connection before the connection is disposed.
        /// </summary>
        public Customer GetById(long id)
        {
            using (var connection = Database.OpenConnection())
            {
                var customer = ReadCustomers(connection, null, SelectCustomer + " WHERE c.id=@id AND c.is_deleted=0;", "@id", id).FirstOrDefault();
                if (customer != null) customer.OverdueDebt = OverdueDebt(connection, null, customer.Id);
                return customer;
            }
        }

        /// <summary>
        /// Customers matching the text (name, phone, e-mail or code), at most limit rows. With
        /// debtOnly only customers who owe money; a date range then keeps those whose credit sales
        /// fall inside it.
        /// </summary>
        public List<Customer> Search(string query, bool debtOnly, int limit = 1000, DateTime? debtFrom = null, DateTime? debtTo = null)
        {
            // Only the order of the two days is checked. Either bound alone is allowed, and both
            // bounds are ignored unless debtOnly is set.
            if (debtFrom.HasValue && debtTo.HasValue && debtFrom.Value.Date > debtTo.Value.Date)
                throw new InvalidOperationException("Дата «від» не може бути пізнішою за дату «до».");
            // The text filter matches a normalized case-insensitive name, a case-insensitive phone
            // or e-mail substring, or an exact customer id typed as text. An empty @query disables
            // it. The debt filter keeps balances above 0.004, so a leftover of 0.003 does not
            // count as owing. Each date bound needs at least one CreditSale row on its side of
            // that bound. The date bounds need not be met by the same row.
            string sql = SelectCustomer + @"
WHERE c.is_deleted=0
  AND (@query='' OR normalized_contains_ci(c.name,@query)=1 OR contains_ci(COALESCE(c.phone,''),@query)=1
       OR contains_ci(COALESCE(c.email,''),@query)=1 OR CAST(c.id AS TEXT)=@query)
  AND (@debtOnly=0 OR COALESCE((SELECT SUM(CAST(d.amount AS REAL)) FROM customer_debt_transactions d WHERE d.customer_id=c.id),0) > 0.004)
  AND (@from IS NULL OR EXISTS(SELECT 1 FROM customer_debt_transactions d WHERE d.customer_id=c.id AND d.transaction_type='CreditSale' AND d.created_at>=@from))
  AND (@to IS NULL OR EXISTS(SELECT 1 FROM customer_debt_transactions d WHERE d.customer_id=c.id AND d.transaction_type='CreditSale' AND d.created_at<@to))
ORDER BY c.name COLLATE NOCASE, c.id
LIMIT @limit;";
            using (var connection = Database.OpenConnection())
            {
                // Dates go in as UTC round-trip strings, so they compare as text with the stored
                // created_at values. debtTo is turned into midnight of the following day and used
                // as an exclusive upper bound, so the whole last day is included. A limit of zero
                // or less becomes 1000.
                var rows = ReadCustomers(connection, null, sql,
                    "@query", (query ?? string.Empty).Trim(), "@debtOnly", debtOnly ? 1 : 0,
                    "@from", debtOnly && debtFrom.HasValue ? (object)debtFrom.Value.Date.ToUniversalTime().ToString("o") : DBNull.Value,
                    "@to", debtOnly && debtTo.HasValue ? (object)debtTo.Value.Date.AddDays(1).ToUniversalTime().ToString("o") : DBNull.Value,
                    "@limit", limit <= 0 ? 1000 : limit);
                // Overdue debt costs extra queries per customer, so it is computed only for rows
                // that carry a debt; the others keep the model's default.
                foreach (var customer in rows.Where(x => x.CurrentDebt > 0.004m))
                    customer.OverdueDebt = OverdueDebt(connection, null, customer.Id);
                return rows;
            }
        }

        /// <summary>
        /// Active customers for a picker. creditOnly keeps those allowed to buy on credit; a
        /// limit of zero or less shows up to 300.
        /// </summary>
        public List<Customer> SearchForPicker(string query, bool debtOnly, bool creditOnly, int limit)
        {
            // The active and credit filters run after Search has applied its LIMIT. The list can
            // therefore be shorter than the limit even when more matching customers exist. No date
            // range is passed, so debt filtering here depends only on the balance.
            return Search(query, debtOnly, limit <= 0 ? 300 : limit)
                .Where(x => x.IsActive && (!creditOnly || x.CreditAllowed))
                .ToList();
        }

        public long Save(Customer customer, long userId)
        {
            if (customer == null) throw new ArgumentNullException(nameof(customer));
            // All checks run on trimmed values before any connection is opened, so invalid input
            // never starts a transaction. An empty phone or e-mail is stored as NULL further down.
            string name = (customer.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException("Вкажіть ім'я або назву клієнта.");
            if (name.Length > 200) throw new InvalidOperationException("Назва клієнта задовга.");
            string phone = (customer.Phone ?? string.Empty).Trim();
            string email = (customer.Email ?? string.Empty).Trim();
            if (phone.Length > 50) throw new InvalidOperationException("Телефон задовгий.");
            // The e-mail needs an '@' that is neither the first nor the last character: "a@b"
            // passes, while "@b" and "a@" are rejected. No further format check is made.
            if (email.Length > 0 && (email.Length > 200 || email.IndexOf('@') <= 0 || email.IndexOf('@') == email.Length - 1))
                throw new InvalidOperationException("Вкажіть коректну електронну пошту або залиште поле порожнім.");
            if (customer.DiscountPercent < 0m || customer.DiscountPercent > 100m)
                throw new InvalidOperationException("Знижка клієнта має бути від 0 до 100 %.");
            if (customer.CreditLimit.HasValue && customer.CreditLimit.Value < 0m)
                throw new InvalidOperationException("Ліміт боргу не може бути від'ємним.");

            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The permission key is passed before any read or write, inside the same
                    // transaction.
                    LoyaltyProgramRepository.Demand(connection, tx, userId, "customers.edit");
                    if (phone.Length > 0)
                    {
                        // Phones must be unique among non-deleted customers. id<>@id lets a
                        // customer keep its own phone on update. For a new customer the id is 0 or
                        // less, so any existing match is a conflict.
                        using (var command = Command(connection, tx, "SELECT name FROM customers WHERE is_deleted=0 AND id<>@id AND phone=@phone LIMIT 1;", "@id", customer.Id, "@phone", phone))
                        {
                            object other = command.ExecuteScalar();
                            if (other != null && other != DBNull.Value)
                                throw new InvalidOperationException("Цей телефон уже вказано в картці клієнта «" + other + "».");
                        }
                    }
                    string now = DateTime.UtcNow.ToString("o");
                    long id = customer.Id;
                    // One parameter set serves both statements. The INSERT does not use @id, and
                    // the same @now fills both created_at and updated_at on insert.
                    var values = new object[]
                    {
                        "@id", id, "@name", name, "@phone", phone.Length == 0 ? (object)DBNull.Value : phone,
                        "@email", email.Length == 0 ? (object)DBNull.Value : email,
                        "@comment", string.IsNullOrWhiteSpace(customer.Comment) ? (object)DBNull.Value : customer.Comment.Trim(),
                        "@discount", ToDb(customer.DiscountPercent), "@credit", customer.CreditAllowed ? 1 : 0,
                        "@limit", customer.CreditLimit.HasValue ? (object)ToDb(customer.CreditLimit.Value) : DBNull.Value,
                        "@active", customer.IsActive ? 1 : 0, "@now", now
                    };
                    // A zero or negative id means a new card. last_insert_rowid in the same
                    // command returns the generated key.
                    if (id <= 0)
                    {
                        using (var command = Command(connection, tx, @"
INSERT INTO customers(name,phone,email,comment,discount_percent,credit_allowed,credit_limit,is_active,is_deleted,created_at,updated_at)
VALUES(@name,@phone,@email,@comment,@discount,@credit,@limit,@active,0,@now,@now); SELECT last_insert_rowid();", values))
                            id = Convert.ToInt64(command.ExecuteScalar());
                    }
                    else
                    {
                        // is_deleted=0 in the WHERE makes an update of a hidden customer affect no
                        // row, and that raises the not-found error.
                        using (var command = Command(connection, tx, @"
UPDATE customers SET name=@name,phone=@phone,email=@email,comment=@comment,discount_percent=@discount,credit_allowed=@credit,
credit_limit=@limit,is_active=@active,updated_at=@now WHERE id=@id AND is_deleted=0;", values))
                            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Клієнта не знайдено.");
                    }
                    // The action is chosen from customer.Id, which still holds its incoming value
                    // here. The model's Id is set only after Commit, so a rolled-back insert
                    // leaves the object as a new card.
                    Audit(connection, tx, userId, customer.Id <= 0 ? "CUSTOMER_CREATED" : "CUSTOMER_UPDATED", "Customer", id, name, now);
                    tx.Commit();
                    customer.Id = id;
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
        /// Hides the customers from working lists. A customer who owes money is deleted only with
        /// writeOffDebt, and the debt is then written off first. Returns the written-off total.
        /// </summary>
        public decimal DeleteCustomers(IEnumerable<long> customerIds, bool writeOffDebt, long userId)
        {
            // Ids of zero or less are dropped and repeats removed. The whole batch runs in one
            // transaction, so an error on any customer undoes the deletions already made for the
            // others.
            var ids = (customerIds ?? Enumerable.Empty<long>()).Where(x => x > 0).Distinct().ToList();
            if (ids.Count == 0) throw new InvalidOperationException("Оберіть клієнтів.");
            decimal writtenOff = 0m;
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    LoyaltyProgramRepository.Demand(connection, tx, userId, "customers.edit");
                    string now = DateTime.UtcNow.ToString("o");
                    foreach (long id in ids)
                    {
                        // The balance is read inside the write transaction, so the amount written
                        // off is the amount on record when the deletion runs.
                        decimal debt = Debt(connection, tx, id);
                        if (debt > 0.004m)
                        {
                            if (!writeOffDebt) throw new InvalidOperationException("Клієнт #" + id + " має борг " + debt.ToString("N2") + AccountingCurrency.Text(" грн."));
                            // Writing off during deletion also passes the separate debt.adjust
                            // key. A user without it fails here, and the whole batch rolls back.
                            LoyaltyProgramRepository.Demand(connection, tx, userId, "debt.adjust");
                            WriteOffCore(connection, tx, id, debt, "Списання боргу під час видалення клієнта", userId, now);
                            writtenOff += debt;
                        }
                        // Deletion only sets flags, so rows that refer to the customer keep
                        // working. Clearing is_active as well keeps the customer out of pickers.
                        // Group memberships, in contrast, are physically removed.
                        using (var command = Command(connection, tx, "UPDATE customers SET is_deleted=1, is_active=0, updated_at=@now WHERE id=@id AND is_deleted=0;", "@now", now, "@id", id))
                            if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Клієнта #" + id + " не знайдено.");
                        using (var command = Command(connection, tx, "DELETE FROM customer_group_members WHERE customer_id=@id;", "@id", id))
                            command.ExecuteNonQuery();
                        Audit(connection, tx, userId, "CUSTOMER_DELETED", "Customer", id, debt > 0.004m ? "списано борг " + debt.ToString("N2", CultureInfo.InvariantCulture) : string.Empty, now);
                    }
                    tx.Commit();
                    // The written-off total adds each customer's rounded debt; for example, debts
                    // of 120.50 and 30.25 return 150.75.
                    return decimal.Round(writtenOff, 2);
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Sums the ledger in decimal with Debt, unlike the REAL sum used by the customer query.
        /// </summary>
        public decimal GetDebt(long customerId)
        {
            using (var connection = Database.OpenConnection())
                return Debt(connection, null, customerId);
        }

        /// <summary>Overdue debt of every customer together.</summary>
        public decimal TotalOverdueDebt()
        {
            // Candidate ids come straight from the debt table, grouped with a positive balance
            // above 0.004. The customers' flags are not consulted. OverdueDebt is then run for
            // each id on the one open connection, and the sum is rounded once at the end.
            using (var connection = Database.OpenConnection())
            {
                var ids = new List<long>();
                using (var command = Command(connection, null, @"
SELECT customer_id FROM customer_debt_transactions GROUP BY customer_id HAVING SUM(CAST(amount AS REAL)) > 0.004;"))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) ids.Add(reader.GetInt64(0));
                return decimal.Round(ids.Sum(id => OverdueDebt(connection, null, id)), 2);
            }
        }

        /// <summary>All debt operations of the customer, oldest first, with the balance after each.</summary>
        public List<CustomerDebtTransaction> GetDebtHistory(long customerId)
        {
            // Rows come ordered by created_at then id, so the running balance follows the order
            // the entries were recorded in. The balance is accumulated unrounded and rounded only
            // per row: amounts 100, -30 and 15.5 give balances 100, 70 and 85.5.
            var rows = new List<CustomerDebtTransaction>();
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null, @"
SELECT d.id, d.customer_id, d.transaction_type, d.amount, d.sale_id, COALESCE(s.number,''), COALESCE(d.payment_type,''),
       d.due_date, COALESCE(d.comment,''), COALESCE(u.display_name,''), d.created_at
FROM customer_debt_transactions d
LEFT JOIN sales s ON s.id=d.sale_id
LEFT JOIN users u ON u.id=d.user_id
WHERE d.customer_id=@id ORDER BY d.created_at, d.id;", "@id", customerId))
            using (var reader = command.ExecuteReader())
            {
                decimal balance = 0m;
                while (reader.Read())
                {
                    decimal amount = ToDecimal(reader.GetValue(3));
                    balance += amount;
                    rows.Add(new CustomerDebtTransaction
                    {
                        Id = reader.GetInt64(0),
                        CustomerId = reader.GetInt64(1),
                        TransactionType = reader.GetString(2),
                        Amount = amount,
                        SaleId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                        SaleNumber = reader.GetString(5),
                        PaymentType = reader.GetString(6),
                        DueDate = reader.IsDBNull(7) ? (DateTime?)null : ParseDay(reader.GetString(7)),
                        Comment = reader.GetString(8),
                        UserName = reader.GetString(9),
                        CreatedAt = ParseDate(reader.GetString(10)),
                        RunningBalance = decimal.Round(balance, 2)
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Passing null allocations makes Allocate repay the oldest credit operations first.
        /// </summary>
        public List<long> RecordDebtPayment(long customerId, decimal amount, string paymentType, string comment, long userId)
        {
            return RecordDebtPaymentAllocated(customerId, amount, paymentType, comment, userId, null);
        }

        /// <summary>
        /// Records a repayment. Cash goes into the open cash shift. The payment is spread over the
        /// customer's outstanding credit operations, either as given in allocations (their
        /// amounts must add up to the payment) or oldest first. Returns the sales whose deferred
        /// fiscal receipt became ready because this payment settled them.
        /// </summary>
        public List<long> RecordDebtPaymentAllocated(long customerId, decimal amount, string paymentType, string comment, long userId,
            IList<DebtPaymentAllocation> allocations = null)
        {
            // The amount is rounded to two places before the checks, so 0.004 rounds to 0 and is
            // rejected as not positive.
            amount = decimal.Round(amount, 2);
            if (amount <= 0m) throw new InvalidOperationException("Сума погашення має бути більшою за нуль.");
            // The tender is matched case-insensitively and stored in its canonical spelling. Any
            // other value, including null, is rejected before a connection is opened.
            string type = string.Equals(paymentType, "Cash", StringComparison.OrdinalIgnoreCase) ? "Cash"
                : string.Equals(paymentType, "Card", StringComparison.OrdinalIgnoreCase) ? "Card"
                : string.Equals(paymentType, "Other", StringComparison.OrdinalIgnoreCase) ? "Other" : null;
            if (type == null) throw new InvalidOperationException("Оберіть спосіб оплати боргу: готівка, картка або інше.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    LoyaltyProgramRepository.Demand(connection, tx, userId, "debt.payment");
                    decimal debt = Debt(connection, tx, customerId);
                    // The 0.004 tolerance lets a payment equal to the displayed debt pass when the
                    // stored balance differs from it by a fraction of a kopeck.
                    if (amount > debt + 0.004m)
                        throw new InvalidOperationException("Сума погашення перевищує борг клієнта (" + debt.ToString("N2") + AccountingCurrency.Text(" грн)."));
                    string now = DateTime.UtcNow.ToString("o");
                    // The ledger row is inserted first because the cash movement and the
                    // allocations both refer to its id.
                    long paymentId = InsertDebtTransaction(connection, tx, customerId, "DebtPayment", -amount, null, type, comment, userId, now);
                    if (type == "Cash")
                    {
                        // Only cash touches the cash shift. The shift and movement helpers get the
                        // constant 1 as an argument; card and other payments create no movement.
                        long shiftId = CashRepository.RequireOpenShift(connection, tx, 1);
                        CashRepository.InsertMovement(connection, tx, shiftId, 1, "DebtPayment", amount, "CustomerDebtTransaction", paymentId,
                            CustomerName(connection, tx, customerId) + " · погашення боргу", userId, now);
                    }
                    // Allocation reads the open lots after the payment row is already in the
                    // ledger. The sales it fully covers are passed on, and the ids returned from
                    // that call become this method's result. The outbox entry is written in the
                    // same transaction, so it is committed or rolled back together with the
                    // payment.
                    var settled = Allocate(connection, tx, customerId, paymentId, amount, type, allocations, userId, now);
                    var ready = MiniT400DebtRepository.SettleFundedSales(connection, tx, settled, now);
                    Infrastructure.Accounting.AccountingOutboxWriter.EnqueueCustomerDebtPaymentPosted(connection, tx, paymentId);
                    tx.Commit();
                    return ready;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>Writes off part or all of the debt; a write-off is not a payment and never funds a fiscal receipt.</summary>
        public void WriteOffDebt(long customerId, decimal amount, string comment, long userId)
        {
            // Same rounding and positivity rule as payments, and a non-empty reason is also
            // required.
            amount = decimal.Round(amount, 2);
            if (amount <= 0m) throw new InvalidOperationException("Сума списання має бути більшою за нуль.");
            if (string.IsNullOrWhiteSpace(comment)) throw new InvalidOperationException("Вкажіть причину списання боргу.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Write-offs use the debt.adjust key, not debt.payment.
                    LoyaltyProgramRepository.Demand(connection, tx, userId, "debt.adjust");
                    decimal debt = Debt(connection, tx, customerId);
                    if (amount > debt + 0.004m)
                        throw new InvalidOperationException("Сума списання перевищує борг клієнта (" + debt.ToString("N2") + AccountingCurrency.Text(" грн)."));
                    WriteOffCore(connection, tx, customerId, amount, comment.Trim(), userId, DateTime.UtcNow.ToString("o"));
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
        /// Shared by WriteOffDebt and DeleteCustomers, which pass the permission key and check the
        /// balance before calling it; this method does neither. The write-off is allocated oldest
        /// first with tender "Other" and kind "ManualUnmapped". The sales it covers are marked as
        /// written off, not settled, so no receipt is funded.
        /// </summary>
        private static void WriteOffCore(SqliteConnection connection, SqliteTransaction tx, long customerId, decimal amount, string comment, long userId, string now)
        {
            long id = InsertDebtTransaction(connection, tx, customerId, "DebtWriteOff", -amount, null, null, comment, userId, now);
            var written = Allocate(connection, tx, customerId, id, amount, "Other", null, userId, now, "ManualUnmapped");
            MiniT400DebtRepository.MarkWrittenOff(connection, tx, written, now);
            Audit(connection, tx, userId, "DEBT_WRITTEN_OFF", "CustomerDebtTransaction", id, amount.ToString("N2", CultureInfo.InvariantCulture) + "; " + comment, now);
        }

        /// <summary>
        /// Spreads a reduction over the outstanding credit operations and records each part in
        /// debt_payment_allocations. Returns the sales whose credit is now fully covered.
        /// </summary>
        private static List<long> Allocate(SqliteConnection connection, SqliteTransaction tx, long customerId, long reductionId, decimal amount,
            string tender, IList<DebtPaymentAllocation> requested, long userId, string now, string forcedKind = null)
        {
            // The lots are read the same way the MINI debt queue reads them, so both agree on what is owed.
            var lots = MiniT400DebtRepository.Outstanding(connection, tx, customerId);
            // Each plan entry pairs an open lot with the amount to apply to it.
            var plan = new List<KeyValuePair<DebtPaymentAllocation, decimal>>();
            if (requested != null)
            {
                // Requested parts of zero are skipped. Each other part must name a lot that is
                // still open, be positive, have at most two decimal places, and not exceed that
                // lot's remaining amount plus 0.004. Otherwise the caller must reopen the payment
                // form.
                foreach (var wanted in requested.Where(x => x != null && x.Amount != 0m))
                {
                    var lot = lots.FirstOrDefault(x => x.CreditTransactionId == wanted.CreditTransactionId);
                    if (lot == null || wanted.Amount < 0m || decimal.Round(wanted.Amount, 2) != wanted.Amount || wanted.Amount > lot.Remaining + 0.004m)
                        throw new InvalidOperationException("Розподіл погашення застарів або перевищує залишок боргу. Відкрийте погашення ще раз.");
                    plan.Add(new KeyValuePair<DebtPaymentAllocation, decimal>(lot, wanted.Amount));
                }
                // The requested parts must add up to the payment within 0.004. For a payment of
                // 150, parts of 100 and 50 pass, while parts of 100 and 40 are rejected.
                if (Math.Abs(plan.Sum(x => x.Value) - amount) > 0.004m)
                    throw new InvalidOperationException("Сума розподілу не дорівнює сумі погашення.");
            }
            else
            {
                // Oldest first, by the lot's date and then its credit row id. A payment of 150
                // against open lots of 100 and 80 takes 100 and 50, leaving 30 on the second lot.
                decimal left = amount;
                foreach (var lot in lots.OrderBy(x => x.CreatedAt).ThenBy(x => x.CreditTransactionId))
                {
                    // Lots with nothing remaining are passed over.
                    if (left <= 0m) break;
                    decimal part = Math.Min(left, lot.Remaining);
                    if (part <= 0m) continue;
                    plan.Add(new KeyValuePair<DebtPaymentAllocation, decimal>(lot, part));
                    left -= part;
                }
            }
            var settled = new List<long>();
            foreach (var item in plan)
            {
                var lot = item.Key;
                // Amounts are stored as whole kopecks: 12.34 becomes 1234. A lot with no source
                // sale is recorded as LegacyOpeningDebt unless a write-off forces its own kind.
                using (var command = Command(connection, tx, @"
INSERT INTO debt_payment_allocations(debt_payment_transaction_id,credit_debt_transaction_id,source_sale_id,amount_kopecks,payment_type,allocation_kind,created_at)
VALUES(@payment,@credit,@sale,@kopecks,@tender,@kind,@now);",
                    "@payment", reductionId, "@credit", lot.CreditTransactionId, "@sale", (object)lot.SourceSaleId ?? DBNull.Value,
                    "@kopecks", (long)decimal.Round(item.Value * 100m), "@tender", tender,
                    "@kind", forcedKind ?? (lot.SourceSaleId.HasValue ? "CreditSale" : "LegacyOpeningDebt"), "@now", now))
                    command.ExecuteNonQuery();
                Audit(connection, tx, userId, "DEBT_PAYMENT_ALLOCATED", "CustomerDebtTransaction", reductionId,
                    (lot.Document ?? string.Empty) + ": " + item.Value.ToString("N2", CultureInfo.InvariantCulture) + " " + tender, now);
                // A sale counts as settled when this part brings its lot to within 0.004 of zero.
                // With a lot of 100, a part of 100 settles it and a part of 99.99 does not.
                if (lot.SourceSaleId.HasValue && lot.Remaining - item.Value <= 0.004m) settled.Add(lot.SourceSaleId.Value);
            }
            return settled;
        }

        /// <summary>Outstanding debt past its due date, with repayments covering the oldest operations first.</summary>
        private static decimal OverdueDebt(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            // A zero balance ends early with no credit query. Otherwise all positive ledger rows
            // are loaded as credits, including corrections, with their due dates.
            decimal debt = Debt(connection, tx, customerId);
            if (debt <= 0.004m) return 0m;
            var credits = new List<Tuple<decimal, DateTime?>>();
            using (var command = Command(connection, tx, @"
SELECT amount, due_date FROM customer_debt_transactions
WHERE customer_id=@customer AND CAST(amount AS REAL) > 0 ORDER BY created_at, id;", "@customer", customerId))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    credits.Add(Tuple.Create(ToDecimal(reader.GetValue(0)), reader.IsDBNull(1) ? (DateTime?)null : ParseDay(reader.GetString(1))));
            // Whatever has been paid off goes against the oldest credits; only the newest part of
            // the credits, worth the current debt, is still owed.
            decimal paid = credits.Sum(x => x.Item1) - debt;
            // Only the uncovered part of a credit whose due day is before today's local date
            // counts as overdue. Example: credits of 100, past due, and 50, not yet due, with debt
            // 80 give paid = 70. The first credit keeps 30 uncovered and is overdue, the second
            // keeps 50 but is not due, so the result is 30.
            decimal overdue = 0m;
            foreach (var credit in credits)
            {
                decimal covered = Math.Min(paid, credit.Item1);
                paid -= covered;
                if (credit.Item2.HasValue && credit.Item2.Value < DateTime.Today) overdue += credit.Item1 - covered;
            }
            // Capping at the current debt keeps the overdue amount from ever exceeding the
            // balance.
            return decimal.Round(Math.Min(overdue, debt), 2);
        }

        /// <summary>
        /// Sums the ledger in decimal, row by row, and rounds once at the end, so many small
        /// fractions add up exactly before rounding.
        /// </summary>
        private static decimal Debt(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            using (var command = Command(connection, tx, "SELECT amount FROM customer_debt_transactions WHERE customer_id=@id;", "@id", customerId))
            using (var reader = command.ExecuteReader())
            {
                decimal total = 0m;
                while (reader.Read()) total += ToDecimal(reader.GetValue(0));
                return decimal.Round(total, 2);
            }
        }

        private static string CustomerName(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            // The customer's flags are not checked, so a hidden customer's name is still found. No
            // row means the customer does not exist, and the whole transaction is aborted.
            using (var command = Command(connection, tx, "SELECT name FROM customers WHERE id=@id;", "@id", customerId))
            {
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Клієнта не знайдено.");
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Rows created here always have a NULL due_date. The sign of amount is chosen by the
        /// caller: payments and write-offs pass a negative value. The new row id comes back from
        /// last_insert_rowid in the same command.
        /// </summary>
        private static long InsertDebtTransaction(SqliteConnection connection, SqliteTransaction tx, long customerId, string type, decimal amount,
            long? saleId, string paymentType, string comment, long userId, string now)
        {
            using (var command = Command(connection, tx, @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customer, @type, @amount, @sale, @payment, NULL, @comment, @user, @now); SELECT last_insert_rowid();",
                "@customer", customerId, "@type", type, "@amount", ToDb(amount), "@sale", (object)saleId ?? DBNull.Value,
                "@payment", (object)paymentType ?? DBNull.Value, "@comment", string.IsNullOrWhiteSpace(comment) ? (object)DBNull.Value : comment.Trim(),
                "@user", userId, "@now", now))
                return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// The parameters are passed through to Command. The customer query turns NULL phone,
        /// e-mail and comment into empty strings, so GetString reads them as text. Credit limit and
        /// last purchase are the only nullable values.
        /// </summary>
        private static List<Customer> ReadCustomers(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] parameters)
        {
            var result = new List<Customer>();
            using (var command = Command(connection, tx, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    result.Add(new Customer
                    {
                        Id = reader.GetInt64(0),
                        Name = reader.GetString(1),
                        Phone = reader.GetString(2),
                        Email = reader.GetString(3),
                        Comment = reader.GetString(4),
                        DiscountPercent = ToDecimal(reader.GetValue(5)),
                        CreditAllowed = Convert.ToInt64(reader.GetValue(6)) != 0,
                        CreditLimit = reader.IsDBNull(7) ? (decimal?)null : ToDecimal(reader.GetValue(7)),
                        IsActive = Convert.ToInt64(reader.GetValue(8)) != 0,
                        CreatedAt = ParseDate(reader.GetString(9)),
                        CurrentDebt = decimal.Round(ToDecimal(reader.GetValue(10)), 2),
                        TotalPurchases = decimal.Round(ToDecimal(reader.GetValue(11)), 2),
                        LastPurchaseAt = reader.IsDBNull(12) ? (DateTime?)null : ParseDate(reader.GetString(12))
                    });
                }
            }
            return result;
        }

        /// <summary>Due dates are stored as a calendar day; only a UTC stamp is moved to local time.</summary>
        private static DateTime? ParseDay(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)) return null;
            // An unparseable value yields null. A value stored with a trailing Z comes back with
            // Utc kind and is moved to local time before its date is taken. Any other value keeps
            // its calendar day as written.
            return (result.Kind == DateTimeKind.Utc ? result.ToLocalTime() : result).Date;
        }
    }
}
