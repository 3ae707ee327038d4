/*
 * Keeps customer bonuses as a ledger in loyalty_transactions, a running total per customer in
 * loyalty_accounts, and a single settings row. Quote and BuildQuote read the settings and balance
 * and spread a requested spend over cart lines by each line's room above its minimum price.
 * ValidateSale repeats those checks, plus a promotion recheck, inside the posting transaction.
 * RecordSale then writes the spend and the earn, and RecordReturn reverses them in proportion to
 * what has been returned. AddTransaction inserts every ledger row here and also rewrites the
 * stored balance, so the static methods must share the caller's connection and transaction.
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
    /// Customer bonus program: 1 bonus = 1 unit of money off a receipt. Bonuses are earned only
    /// on the part of a receipt paid in cash or by card after every discount, may cover at most a
    /// configured share of a receipt, and never take a line below its minimum price. A return
    /// gives back the spent bonuses and takes back the earned ones in proportion to what was
    /// returned. The program is off until enabled in its settings.
    /// </summary>
    public sealed class LoyaltyProgramRepository
    {
        /// <summary>
        /// Creates the settings table, where CHECK(id=1) allows only one row, and seeds that row as
        /// disabled with 3% earn and a 20% spend cap. INSERT OR IGNORE leaves an existing row
        /// untouched. The script indexes loyalty_transactions but does not create it, so that table
        /// must already exist before this runs.
        /// </summary>
        public static void EnsureSchema(SqliteConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS loyalty_settings (
    id INTEGER PRIMARY KEY CHECK(id=1),
    enabled INTEGER NOT NULL DEFAULT 0,
    earn_percent TEXT NOT NULL DEFAULT '3',
    maximum_spend_percent TEXT NOT NULL DEFAULT '20',
    updated_by INTEGER NULL,
    updated_at TEXT NULL,
    FOREIGN KEY(updated_by) REFERENCES users(id)
);
INSERT OR IGNORE INTO loyalty_settings(id,enabled,earn_percent,maximum_spend_percent) VALUES(1,0,'3','20');
CREATE INDEX IF NOT EXISTS ix_loyalty_transactions_sale ON loyalty_transactions(sale_id);";
                command.ExecuteNonQuery();
            }
            bool hasReturnColumn = false;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(loyalty_transactions);";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        if (string.Equals(reader.GetString(1), "return_id", StringComparison.OrdinalIgnoreCase)) hasReturnColumn = true;
            }
            // The column is added only when it is absent, so calling EnsureSchema again leaves the
            // schema unchanged.
            if (!hasReturnColumn)
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE loyalty_transactions ADD COLUMN return_id INTEGER NULL REFERENCES sale_returns(id);";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Uses its own connection and no transaction. If the settings row is missing, the caller
        /// gets a default LoyaltyProgramSettings.
        /// </summary>
        public LoyaltyProgramSettings GetSettings()
        {
            using (var connection = Database.OpenConnection())
                return ReadSettings(connection, null);
        }

        public void SaveSettings(LoyaltyProgramSettings settings, long userId)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // Both percentages are checked against 0 to 100 inclusive before any connection is
            // opened, so a bad value never reaches the database.
            if (settings.EarnPercent < 0m || settings.EarnPercent > 100m)
                throw new InvalidOperationException("Відсоток нарахування має бути від 0 до 100.");
            if (settings.MaximumSpendPercent < 0m || settings.MaximumSpendPercent > 100m)
                throw new InvalidOperationException("Максимальна частка чека має бути від 0 до 100.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The permission check runs inside the write transaction, so a refused user causes
                // no update and no audit row.
                Demand(connection, tx, userId, "customers.edit");
                // Round-trip UTC text, the same format used for loyalty_transactions.created_at,
                // which GetHistory compares as strings.
                string now = DateTime.UtcNow.ToString("o");
                using (var command = Command(connection, tx, @"
UPDATE loyalty_settings SET enabled=@enabled, earn_percent=@earn, maximum_spend_percent=@max, updated_by=@user, updated_at=@now WHERE id=1;",
                    "@enabled", settings.Enabled ? 1 : 0, "@earn", ToDb(settings.EarnPercent), "@max", ToDb(settings.MaximumSpendPercent), "@user", userId, "@now", now))
                    command.ExecuteNonQuery();
                // The audit row keeps settings.Revision. ValidateSale compares that property with
                // the revision a sale was quoted under.
                Audit(connection, tx, userId, "LOYALTY_SETTINGS_SAVED", "LoyaltySettings", 1, settings.Revision, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Spreads the requested bonus spend over the cart lines. Each line can take at most its
        /// total above the minimum price; the whole spend is limited by the balance and by the
        /// configured share of the receipt. An impossible request throws.
        /// </summary>
        public LoyaltyCartQuote Quote(IList<SaleItem> cart, long? customerId, decimal spend)
        {
            using (var connection = Database.OpenConnection())
            {
                var settings = ReadSettings(connection, null);
                // Without a customer the balance is taken as zero, so BuildQuote allows only a
                // spend of 0.
                decimal balance = customerId.HasValue ? Balance(connection, null, customerId.Value) : 0m;
                // A null cart is quoted as empty: every capacity sum is 0, so any positive spend
                // throws.
                return BuildQuote(settings, cart ?? new List<SaleItem>(), customerId, balance, spend);
            }
        }

        /// <summary>
        /// Rechecks the receipt's bonus and promotion figures inside the posting transaction, so a
        /// changed setting, promotion or balance since the cart was quoted stops the sale.
        /// </summary>
        public static void ValidateSale(SqliteConnection connection, SqliteTransaction tx, Sale sale)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            decimal requested = sale.LoyaltySpendRequested;
            decimal onLines = sale.Items.Sum(x => x.LoyaltyDiscountAmount);
            // The requested spend must be non-negative and already a money amount, meaning Money
            // leaves it unchanged.
            if (requested < 0m || onLines < 0m || PromotionCalculator.Money(requested) != requested)
                throw new InvalidOperationException("Неприпустима сума бонусів у чеку.");
            // The 0.004 tolerance absorbs sub-cent rounding between the per-line bonus amounts and
            // the requested total; any gap of a full cent or more stops the sale.
            if (Math.Abs(onLines - requested) > 0.004m)
                throw new InvalidOperationException("Бонусна знижка позицій не збігається із запитаною сумою бонусів. Перерахуйте чек.");

            // Promotions are checked before the early return below, so sales without bonuses are
            // still rechecked against current promotions.
            if (sale.PromotionQuoteRequired)
                ValidatePromotions(connection, tx, sale);
            else if (sale.Items.Any(x => x.PromotionId.HasValue && x.PromotionDiscountAmount > 0m))
                throw new InvalidOperationException("Акції вимкнено, але чек містить акційну знижку. Перерахуйте чек.");

            // From here on, only sales that actually spend bonuses need a customer, enabled
            // settings and the same settings revision.
            if (requested <= 0m) return;
            if (!sale.CustomerId.HasValue)
                throw new InvalidOperationException("Для використання бонусів оберіть клієнта.");
            var settings = ReadSettings(connection, tx);
            if (!settings.Enabled)
                throw new InvalidOperationException("Бонусну програму вимкнено. Перерахуйте чек без бонусів.");
            if (!string.Equals(settings.Revision, sale.LoyaltySettingsRevision, StringComparison.Ordinal))
                throw new InvalidOperationException("Налаштування бонусної програми змінилися. Перерахуйте чек.");
            // The balance is read inside the posting transaction, so a spend recorded by another
            // sale in between is seen here.
            decimal balance = Balance(connection, tx, sale.CustomerId.Value);
            if (requested > balance + 0.004m)
                throw new InvalidOperationException("Недостатньо бонусів. Баланс: " + balance.ToString("N2"));
            // Adding back each line's bonus discount recovers the totals the cap was quoted on.
            // Example: lines of 100 and 50 with 10 bonus on the first give LineTotal sum 140 + 10
            // = 150; a 20% cap gives 30.00, so a request of 10 passes.
            decimal beforeBonuses = sale.Items.Sum(x => x.LineTotal + x.LoyaltyDiscountAmount);
            if (requested > PromotionCalculator.FloorMoney(beforeBonuses * settings.MaximumSpendPercent / 100m) + 0.004m)
                throw new InvalidOperationException("Бонуси перевищують дозволену частку чека.");
            // Only lines that carry a bonus discount are held to their minimum price here.
            foreach (var item in sale.Items)
                if (item.LoyaltyDiscountAmount > 0m && item.LineTotal + 0.004m < PromotionCalculator.MinimumLine(item))
                    throw new InvalidOperationException("Бонуси опускають ціну нижче мінімальної: " + item.ProductName + ".");
        }

        /// <summary>Writes the spend and the earn of a posted sale and updates the customer's balance.</summary>
        public static void RecordSale(SqliteConnection connection, SqliteTransaction tx, Sale sale, long saleId, long userId, string now)
        {
            // Sales without a customer earn and spend nothing.
            if (sale == null || !sale.CustomerId.HasValue) return;
            long customerId = sale.CustomerId.Value;
            // The spend comes from the line discounts that ValidateSale checked against the
            // request, and is stored as a negative amount.
            decimal spend = PromotionCalculator.Money(sale.Items.Sum(x => x.LoyaltyDiscountAmount));
            if (spend > 0m)
                AddTransaction(connection, tx, customerId, "SaleSpend", -spend, saleId, null, sale.Number ?? string.Empty, userId, now);

            // The spend is recorded regardless of settings; only the earn depends on the program
            // being enabled with a positive percentage.
            var settings = ReadSettings(connection, tx);
            if (!settings.Enabled || settings.EarnPercent <= 0m) return;
            // Only Cash and Card payments earn bonuses; any other payment type adds nothing.
            decimal paid = (sale.Payments ?? new List<Payment>())
                .Where(x => string.Equals(x.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase) || string.Equals(x.PaymentType, "Card", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.Amount);
            // The paid amount is capped by the sale total, so overpaid cash does not earn.
            // Example: 200 cash on a 150 total at 3% earns FloorMoney(4.50) = 4.50.
            decimal earn = PromotionCalculator.FloorMoney(Math.Min(paid, sale.TotalAmount) * settings.EarnPercent / 100m);
            if (earn > 0m)
                AddTransaction(connection, tx, customerId, "SaleEarn", earn, saleId, null, string.Empty, userId, now);
        }

        /// <summary>
        /// After a posted return the sale's bonuses are reversed in proportion to everything
        /// returned so far: spent bonuses come back, earned ones are taken back (the balance may
        /// go below zero if they were already spent).
        /// </summary>
        public static void RecordReturn(SqliteConnection connection, SqliteTransaction tx, long saleId, long returnId, long userId, string now)
        {
            long? customerId = null;
            decimal saleTotal = 0m;
            using (var command = Command(connection, tx, "SELECT customer_id, total_amount FROM sales WHERE id=@id;", "@id", saleId))
            using (var reader = command.ExecuteReader())
            {
                // An unknown sale id reverses nothing.
                if (!reader.Read()) return;
                customerId = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0);
                saleTotal = ToDecimal(reader.GetValue(1));
            }
            if (!customerId.HasValue || saleTotal <= 0m) return;

            decimal returned;
            // All posted returns of the sale are summed, including the current one, so the share
            // is cumulative rather than per return.
            using (var command = Command(connection, tx, "SELECT total_amount FROM sale_returns WHERE sale_id=@id AND status='Posted';", "@id", saleId))
            using (var reader = command.ExecuteReader())
            {
                returned = 0m;
                while (reader.Read()) returned += ToDecimal(reader.GetValue(0));
            }
            // A returned total within 0.004 of the sale total counts as a full return. Example:
            // sale 200.00 with 50.00 returned gives share 0.25.
            decimal share = returned >= saleTotal - 0.004m ? 1m : Math.Max(0m, returned / saleTotal);

            // Ledger amounts are signed; the negations below turn spends and earn reversals into
            // positive magnitudes so that all four can be compared.
            decimal earned = 0m, spent = 0m, earnReversed = 0m, spendRestored = 0m;
            using (var command = Command(connection, tx, "SELECT transaction_type, amount FROM loyalty_transactions WHERE sale_id=@id;", "@id", saleId))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    decimal amount = ToDecimal(reader.GetValue(1));
                    // Types other than these four, such as manual entries, do not affect the
                    // reversal.
                    switch (reader.GetString(0))
                    {
                        case "SaleEarn": earned += amount; break;
                        case "SaleSpend": spent += -amount; break;
                        case "ReturnEarn": earnReversed += -amount; break;
                        case "ReturnSpend": spendRestored += amount; break;
                    }
                }
            }
            // What is due is the share of the original amount minus what earlier returns already
            // reversed. Example: earned 6.00; a first 25% return takes 1.50, and a second bringing
            // the share to 50% takes 3.00 − 1.50 = 1.50.
            decimal earnDue = PromotionCalculator.Money(earned * share) - earnReversed;
            decimal spendDue = PromotionCalculator.Money(spent * share) - spendRestored;
            // Only positive dues are written, so a repeated call for the same returns adds no
            // rows.
            if (earnDue > 0m)
                AddTransaction(connection, tx, customerId.Value, "ReturnEarn", -earnDue, saleId, returnId, string.Empty, userId, now);
            if (spendDue > 0m)
                AddTransaction(connection, tx, customerId.Value, "ReturnSpend", spendDue, saleId, returnId, string.Empty, userId, now);
        }

        /// <summary>A manual accrual (positive) or write-off (negative) with a reason.</summary>
        public void Adjust(long customerId, decimal amount, string comment, long userId)
        {
            // Zero and amounts with more than two decimals are refused before any database work.
            if (amount == 0m || PromotionCalculator.Money(amount) != amount)
                throw new InvalidOperationException("Вкажіть ненульову суму бонусів, до двох знаків.");
            comment = (comment ?? string.Empty).Trim();
            if (comment.Length == 0) throw new InvalidOperationException("Вкажіть причину корекції бонусів.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                Demand(connection, tx, userId, "customers.edit");
                // Soft-deleted customers (is_deleted=1) count as not found.
                using (var command = Command(connection, tx, "SELECT COUNT(*) FROM customers WHERE id=@id AND is_deleted=0;", "@id", customerId))
                    if (Convert.ToInt64(command.ExecuteScalar()) == 0) throw new InvalidOperationException("Клієнта не знайдено.");
                decimal balance = Balance(connection, tx, customerId);
                // Write-offs may not take the balance below zero; accruals are not limited.
                if (amount < 0m && balance + amount < 0m)
                    throw new InvalidOperationException("Списання перевищує бонусний баланс " + balance.ToString("N2") + ".");
                string now = DateTime.UtcNow.ToString("o");
                // The sign picks the transaction type, and the trimmed reason is stored as the
                // comment.
                AddTransaction(connection, tx, customerId, amount > 0m ? "ManualAccrual" : "ManualWriteOff", amount, null, null, comment, userId, now);
                tx.Commit();
            }
        }

        public List<LoyaltyHistoryRow> GetHistory(DateTime fromLocalDate, DateTime toLocalDate, string search = null, int limit = 5000)
        {
            // Only calendar dates are compared, so times of day on either bound are ignored.
            if (fromLocalDate.Date > toLocalDate.Date) throw new InvalidOperationException("Дата «від» не може бути пізнішою за дату «до».");
            var rows = new List<LoyaltyHistoryRow>();
            // The local day bounds become UTC round-trip strings: from the start of the first day,
            // up to but excluding the start of the day after the last. An empty search matches
            // every row. contains_ci and normalized_contains_ci are not SQLite built-ins and must
            // exist on the connection.
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null, @"
SELECT lt.created_at, c.name, COALESCE(s.number,''), lt.transaction_type, lt.amount, COALESCE(lt.comment,''), COALESCE(u.display_name,'')
FROM loyalty_transactions lt
JOIN customers c ON c.id=lt.customer_id
LEFT JOIN sales s ON s.id=lt.sale_id
LEFT JOIN users u ON u.id=lt.user_id
WHERE lt.created_at>=@from AND lt.created_at<@to
  AND (@search='' OR normalized_contains_ci(c.name,@search)=1 OR contains_ci(COALESCE(c.phone,''),@search)=1 OR contains_ci(COALESCE(s.number,''),@search)=1)
ORDER BY lt.created_at DESC, lt.id DESC LIMIT @limit;",
                "@from", fromLocalDate.Date.ToUniversalTime().ToString("o"), "@to", toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o"),
                "@search", (search ?? string.Empty).Trim(), "@limit", Math.Max(1, limit)))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DateTime created;
                    // The parse result is ignored, so an unparsable timestamp becomes
                    // DateTime.MinValue before the conversion to local time.
                    DateTime.TryParse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created);
                    rows.Add(new LoyaltyHistoryRow
                    {
                        CreatedAt = created.ToLocalTime(),
                        CustomerName = reader.GetString(1),
                        SaleNumber = reader.GetString(2),
                        Operation = reader.GetString(3),
                        Amount = ToDecimal(reader.GetValue(4)),
                        Comment = reader.GetString(5),
                        UserName = reader.GetString(6)
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Reads the running balance that AddTransaction maintains, not a sum over the ledger.
        /// </summary>
        public static decimal Balance(SqliteConnection connection, SqliteTransaction tx, long customerId)
        {
            using (var command = Command(connection, tx, "SELECT balance FROM loyalty_accounts WHERE customer_id=@id;", "@id", customerId))
                return ToDecimal(command.ExecuteScalar());
        }

        /// <summary>
        /// The user must be active and a super administrator, an Admin, or hold the permission;
        /// checked inside the caller's transaction.
        /// </summary>
        public static void Demand(SqliteConnection connection, SqliteTransaction tx, long userId, string permission)
        {
            using (var command = Command(connection, tx, @"
SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@user AND u.is_active=1
  AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@permission AND p.is_allowed=1));",
                "@user", userId, "@permission", permission))
            {
                // The count must be exactly 1: an inactive user, or one whose role_id matches no
                // roles row, is refused.
                if (Convert.ToInt64(command.ExecuteScalar()) != 1)
                    throw new UnauthorizedAccessException("Недостатньо прав для цієї дії з клієнтами та бонусами.");
            }
        }

        private static LoyaltyCartQuote BuildQuote(LoyaltyProgramSettings settings, IList<SaleItem> cart, long? customerId, decimal balance, decimal spend)
        {
            if (spend < 0m || PromotionCalculator.Money(spend) != spend)
                throw new InvalidOperationException("Вкажіть невід’ємну суму бонусів, до двох знаків.");
            // A line's capacity is its total above its minimum price, rounded down with FloorMoney
            // and never negative.
            var capacities = cart.Select(x => Math.Max(0m, PromotionCalculator.FloorMoney(x.LineTotal - PromotionCalculator.MinimumLine(x)))).ToList();
            decimal maximum = 0m;
            // When the program is disabled or there is no customer, maximum stays 0, so only a
            // spend of 0 is accepted.
            if (settings.Enabled && customerId.HasValue)
            {
                decimal share = PromotionCalculator.FloorMoney(cart.Sum(x => x.LineTotal) * settings.MaximumSpendPercent / 100m);
                // The limit is the smallest of the floored balance, the percentage share and the
                // total capacity. Example: cart 500 at 20% gives 100, balance 73.456 floors to
                // 73.45, capacities sum to 60, so the maximum is 60.
                maximum = Math.Max(0m, Math.Min(PromotionCalculator.FloorMoney(balance), Math.Min(share, capacities.Sum())));
            }
            // The message gives the first reason that applies: no customer, then a disabled
            // program, then the amount.
            if (spend > maximum)
                throw new InvalidOperationException(!customerId.HasValue ? "Для використання бонусів спочатку оберіть клієнта."
                    : !settings.Enabled ? "Бонусну програму вимкнено."
                    : "Сума бонусів перевищує доступну для цього чека: " + maximum.ToString("N2") + ".");
            return new LoyaltyCartQuote
            {
                Settings = settings,
                Balance = balance,
                MaximumSpend = maximum,
                Spend = spend,
                LineDiscounts = PromotionCalculator.Allocate(spend, capacities)
            };
        }

        /// <summary>
        /// Each line is rebuilt without its promotion and bonus fields, then priced again with
        /// today's promotions, the customer's group and the sale's code. This shows whether the
        /// stored discount still matches.
        /// </summary>
        private static void ValidatePromotions(SqliteConnection connection, SqliteTransaction tx, Sale sale)
        {
            var promotions = PromotionManagementRepository.Load(connection, tx);
            long? group = PromotionManagementRepository.CustomerGroup(connection, tx, sale.CustomerId);
            foreach (var item in sale.Items)
            {
                var check = new SaleItem
                {
                    ProductId = item.ProductId,
                    CategoryId = item.CategoryId,
                    Quantity = item.Quantity,
                    UnitPrice = item.UnitPrice,
                    DiscountPercent = item.DiscountPercent,
                    MinimumPrice = item.MinimumPrice
                };
                PromotionCalculator.Apply(check, promotions, group, sale.PromotionCode, DateTime.Today);
                // A stored PromotionId counts only when its discount is positive. A difference in
                // either the chosen promotion or its amount beyond 0.004 stops the sale.
                if (check.PromotionId != (item.PromotionDiscountAmount > 0m ? item.PromotionId : null)
                    || Math.Abs(check.PromotionDiscountAmount - item.PromotionDiscountAmount) > 0.004m)
                    throw new InvalidOperationException("Умови акцій змінилися після розрахунку чека. Перерахуйте чек: " + item.ProductName + ".");
            }
        }

        /// <summary>
        /// Inserts the ledger row, then sets the stored balance to the previous balance plus the
        /// amount, rounded with Money. The read and the upsert must share the transaction so that
        /// concurrent entries are not lost.
        /// </summary>
        private static void AddTransaction(SqliteConnection connection, SqliteTransaction tx, long customerId, string type, decimal amount,
            long? saleId, long? returnId, string comment, long userId, string now)
        {
            using (var command = Command(connection, tx, @"
INSERT INTO loyalty_transactions(customer_id, transaction_type, amount, sale_id, return_id, comment, user_id, created_at)
VALUES(@customer, @type, @amount, @sale, @return, @comment, @user, @now);",
                "@customer", customerId, "@type", type, "@amount", ToDb(amount), "@sale", (object)saleId ?? DBNull.Value,
                "@return", (object)returnId ?? DBNull.Value, "@comment", string.IsNullOrEmpty(comment) ? (object)DBNull.Value : comment,
                "@user", userId, "@now", now))
                command.ExecuteNonQuery();
            decimal balance = PromotionCalculator.Money(Balance(connection, tx, customerId) + amount);
            using (var command = Command(connection, tx, @"
INSERT INTO loyalty_accounts(customer_id, balance, updated_at) VALUES(@customer, @balance, @now)
ON CONFLICT(customer_id) DO UPDATE SET balance=excluded.balance, updated_at=excluded.updated_at;",
                "@customer", customerId, "@balance", ToDb(balance), "@now", now))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// If the settings row is missing, a default LoyaltyProgramSettings is returned.
        /// </summary>
        private static LoyaltyProgramSettings ReadSettings(SqliteConnection connection, SqliteTransaction tx)
        {
            var settings = new LoyaltyProgramSettings();
            using (var command = Command(connection, tx, "SELECT enabled, earn_percent, maximum_spend_percent FROM loyalty_settings WHERE id=1;"))
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    settings.Enabled = Convert.ToInt64(reader.GetValue(0)) != 0;
                    settings.EarnPercent = ToDecimal(reader.GetValue(1));
                    settings.MaximumSpendPercent = ToDecimal(reader.GetValue(2));
                }
            }
            return settings;
        }
    }
}
