/*
 * Reads, validates and saves the automatic discount rules in the promotions table, finds a
 * customer's active group, and totals per-promotion sales for a date range. Load and CustomerGroup
 * have static forms that take a connection and an optional transaction, so they can run inside a
 * caller's transaction. Save uses that form of Load inside its own write transaction to keep promo
 * codes unique. Save checks every field before touching the database, then permission, references,
 * the row write and an audit entry run as one transaction that rolls back on any exception.
 * Decimals are written as invariant text and dates as yyyy-MM-dd, and Load reads them back with
 * ToDecimal and ParseDay.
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
    /// <summary>Automatic discount rules (table promotions) and the customer-group lookup they use.</summary>
    public sealed class PromotionManagementRepository
    {
        /// <summary>
        /// Opens its own connection and reads with no transaction.
        /// </summary>
        public List<Promotion> Load()
        {
            using (var connection = Database.OpenConnection())
                return Load(connection, null);
        }

        /// <summary>
        /// Rows come back active first, then by latest start date, then by highest id. A start date
        /// that cannot be parsed falls back to today. An end date is null both when the column is
        /// NULL and when its text cannot be parsed.
        /// </summary>
        public static List<Promotion> Load(SqliteConnection connection, SqliteTransaction tx)
        {
            var result = new List<Promotion>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // COALESCE turns a NULL promo_code into an empty string; Save stores an empty code
                // as NULL, so the two sides agree.
                command.CommandText = @"
SELECT id, name, is_active, scope_type, scope_id, discount_type, discount_value, minimum_quantity,
       customer_group_id, COALESCE(promo_code,''), starts_at, ends_at
FROM promotions ORDER BY is_active DESC, starts_at DESC, id DESC;";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new Promotion
                        {
                            Id = reader.GetInt64(0),
                            Name = reader.GetString(1),
                            IsActive = Convert.ToInt64(reader.GetValue(2)) != 0,
                            ScopeType = reader.GetString(3),
                            ScopeId = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4),
                            DiscountType = reader.GetString(5),
                            DiscountValue = ToDecimal(reader.GetValue(6)),
                            MinimumQuantity = ToDecimal(reader.GetValue(7)),
                            CustomerGroupId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8),
                            PromoCode = reader.GetString(9),
                            StartsAt = ParseDay(reader.GetString(10)) ?? DateTime.Today,
                            EndsAt = reader.IsDBNull(11) ? null : ParseDay(reader.GetString(11))
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>The active group of the customer, or null without a customer or group.</summary>
        public static long? CustomerGroup(SqliteConnection connection, SqliteTransaction tx, long? customerId)
        {
            // Without a customer id no query runs.
            if (!customerId.HasValue) return null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // The join keeps only groups that are active. ExecuteScalar returns the first
                // column of the first row, so when a customer belongs to several active groups
                // only one of them is returned.
                command.CommandText = @"
SELECT m.customer_group_id FROM customer_group_members m
JOIN customer_groups g ON g.id=m.customer_group_id AND g.is_active=1
WHERE m.customer_id=@customer;";
                command.Parameters.AddWithValue("@customer", customerId.Value);
                object value = command.ExecuteScalar();
                // No matching row and a NULL column both give null.
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        /// <summary>Inserts (Id ≤ 0) or updates a promotion after checking every field; returns its id.</summary>
        public long Save(Promotion promotion, long userId)
        {
            if (promotion == null) throw new ArgumentNullException(nameof(promotion));
            // The name is trimmed before its length is checked, so a name of only spaces counts as
            // empty. The 200-character limit applies to the trimmed text.
            string name = (promotion.Name ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException("Вкажіть назву акції.");
            if (name.Length > 200) throw new InvalidOperationException("Назва акції задовга.");
            // A null scope or discount type defaults to "All" or "Percent". Other values are
            // compared ordinally, so "all" or "percent" is rejected.
            string scope = promotion.ScopeType ?? "All";
            if (scope != "All" && scope != "Category" && scope != "Product")
                throw new InvalidOperationException("Оберіть область дії акції.");
            // A Category or Product scope needs a target id; an "All" scope needs none.
            if (scope != "All" && !promotion.ScopeId.HasValue)
                throw new InvalidOperationException(scope == "Category" ? "Оберіть категорію для акції." : "Оберіть товар для акції.");
            string type = promotion.DiscountType ?? "Percent";
            if (type != "Percent" && type != "Amount" && type != "FixedPrice")
                throw new InvalidOperationException("Оберіть тип знижки.");
            // A negative value is always refused. Zero is allowed only for FixedPrice, for example
            // a fixed price of 0. Percent 0 fails here, and Percent 150 passes here but fails the
            // next check.
            if (promotion.DiscountValue < 0m || (type != "FixedPrice" && promotion.DiscountValue == 0m))
                throw new InvalidOperationException("Знижка має бути більшою за нуль.");
            if (type == "Percent" && promotion.DiscountValue > 100m)
                throw new InvalidOperationException("Відсоток знижки не може перевищувати 100.");
            if (promotion.MinimumQuantity <= 0m)
                throw new InvalidOperationException("Мінімальна кількість має бути більшою за нуль.");
            // Only the date parts are compared, so a rule may start and end on the same day.
            if (promotion.EndsAt.HasValue && promotion.EndsAt.Value.Date < promotion.StartsAt.Date)
                throw new InvalidOperationException("Дата завершення акції раніша за дату початку.");
            // The code is trimmed; an empty result is stored as NULL, and longer than 64
            // characters is refused.
            string code = (promotion.PromoCode ?? string.Empty).Trim();
            if (code.Length > 64) throw new InvalidOperationException("Промокод задовгий.");

            // Every database check and write below shares this one write transaction, so the
            // existence checks, the uniqueness check, the row and the audit entry succeed or fail
            // together.
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Demand is called with the user and "products.edit" before any other read.
                    // Any exception it raises goes to the catch block and rolls back the
                    // transaction.
                    LoyaltyProgramRepository.Demand(connection, tx, userId, "products.edit");
                    if (scope != "All")
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Which table the scope id is checked against depends on the scope:
                            // categories for Category, products for Product.
                            command.CommandText = scope == "Category"
                                ? "SELECT COUNT(*) FROM product_categories WHERE id=@id;"
                                : "SELECT COUNT(*) FROM products WHERE id=@id;";
                            command.Parameters.AddWithValue("@id", promotion.ScopeId.Value);
                            if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                                throw new InvalidOperationException(scope == "Category" ? "Категорію не знайдено." : "Товар не знайдено.");
                        }
                    }
                    if (promotion.CustomerGroupId.HasValue)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // The chosen customer group must exist and be active at save time.
                            command.CommandText = "SELECT COUNT(*) FROM customer_groups WHERE id=@id AND is_active=1;";
                            command.Parameters.AddWithValue("@id", promotion.CustomerGroupId.Value);
                            if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                                throw new InvalidOperationException("Група клієнтів недоступна.");
                        }
                    }
                    if (code.Length > 0)
                    {
                        // Codes are matched without regard to case at the till, so two rules may
                        // not share one code in any letter case.
                        foreach (var other in Load(connection, tx))
                            if (other.Id != promotion.Id && string.Equals((other.PromoCode ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("Промокод уже використовується в акції «" + other.Name + "».");
                    }

                    // One UTC timestamp is shared by the new row's created_at and the audit entry.
                    string now = DateTime.UtcNow.ToString("o");
                    long id = promotion.Id;
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // An Id of 0 or less inserts the row and returns last_insert_rowid. A
                        // positive Id updates the row and returns changes(), where 0 means no
                        // promotion had that id.
                        command.CommandText = id <= 0
                            ? @"INSERT INTO promotions(name,is_active,scope_type,scope_id,discount_type,discount_value,minimum_quantity,customer_group_id,promo_code,starts_at,ends_at,created_by,created_at)
VALUES(@name,@active,@scope,@scopeId,@type,@value,@minimum,@group,@code,@starts,@ends,@user,@now); SELECT last_insert_rowid();"
                            : @"UPDATE promotions SET name=@name,is_active=@active,scope_type=@scope,scope_id=@scopeId,discount_type=@type,discount_value=@value,
minimum_quantity=@minimum,customer_group_id=@group,promo_code=@code,starts_at=@starts,ends_at=@ends WHERE id=@id; SELECT changes();";
                        // @id is bound for both statements; the insert text simply does not use
                        // it.
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@name", name);
                        command.Parameters.AddWithValue("@active", promotion.IsActive ? 1 : 0);
                        command.Parameters.AddWithValue("@scope", scope);
                        // The scope id is stored only for Category and Product scopes, so a
                        // leftover ScopeId on an "All" rule is dropped.
                        command.Parameters.AddWithValue("@scopeId", scope == "All" ? DBNull.Value : (object)promotion.ScopeId.Value);
                        command.Parameters.AddWithValue("@type", type);
                        // Decimals are written as invariant text whatever the UI culture, so 12.5
                        // is stored as "12.5".
                        command.Parameters.AddWithValue("@value", promotion.DiscountValue.ToString(CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@minimum", promotion.MinimumQuantity.ToString(CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@group", promotion.CustomerGroupId.HasValue ? (object)promotion.CustomerGroupId.Value : DBNull.Value);
                        command.Parameters.AddWithValue("@code", code.Length == 0 ? DBNull.Value : (object)code);
                        // Only the date part is stored, as yyyy-MM-dd, which matches the first
                        // format ParseDay tries.
                        command.Parameters.AddWithValue("@starts", promotion.StartsAt.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        command.Parameters.AddWithValue("@ends", promotion.EndsAt.HasValue ? (object)promotion.EndsAt.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
                        command.Parameters.AddWithValue("@user", userId);
                        command.Parameters.AddWithValue("@now", now);
                        // The same scalar means two things: the new id after an insert, or the
                        // number of changed rows after an update.
                        long value = Convert.ToInt64(command.ExecuteScalar());
                        if (id <= 0) id = value;
                        else if (value != 1) throw new InvalidOperationException("Акцію не знайдено.");
                    }
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,'PROMOTION_SAVED','Promotion',@id,@details,@now);";
                        command.Parameters.AddWithValue("@user", userId);
                        command.Parameters.AddWithValue("@id", id);
                        // The audit details hold the name, the discount type and the value, plus a
                        // suffix when the rule is inactive.
                        command.Parameters.AddWithValue("@details", name + "; " + type + " " + promotion.DiscountValue.ToString(CultureInfo.InvariantCulture) + (promotion.IsActive ? "" : "; призупинена"));
                        command.Parameters.AddWithValue("@now", now);
                        command.ExecuteNonQuery();
                    }
                    tx.Commit();
                    // The id is written back to the caller's object only after commit, so a failed
                    // save leaves it unchanged.
                    promotion.Id = id;
                    return id;
                }
                catch
                {
                    // The transaction is rolled back and the original exception is rethrown
                    // unchanged.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Per promotion for posted sales of the period: receipts that carry it, its recorded
        /// discount, and the revenue of those receipts less their returns posted up to the end date.
        /// </summary>
        public List<PromotionStatisticsRow> GetStatistics(DateTime fromLocalDate, DateTime toLocalDate)
        {
            // Equal dates are allowed and cover that one day.
            if (fromLocalDate.Date > toLocalDate.Date) throw new InvalidOperationException("Дата «від» не може бути пізнішою за дату «до».");
            var rows = new List<PromotionStatisticsRow>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Each sale_promotions row links one posted sale to one promotion; only sales
                // created in [@from, @to) count. Receipts are distinct sale ids per promotion. The
                // discount is summed from the link rows. Revenue is each sale's total minus its
                // posted returns created before @to, with sums done in REAL. Timestamps are
                // compared as text.
                command.CommandText = @"
SELECT p.id, p.name, COUNT(DISTINCT sp.sale_id), SUM(CAST(sp.discount_amount AS REAL)),
       SUM(CAST(s.total_amount AS REAL)
           - COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted' AND r.created_at<@to),0))
FROM sale_promotions sp
JOIN sales s ON s.id=sp.sale_id AND s.status='Posted' AND s.created_at>=@from AND s.created_at<@to
JOIN promotions p ON p.id=sp.promotion_id
GROUP BY p.id, p.name ORDER BY p.name COLLATE NOCASE;";
                // Local midnight of the start day is converted to UTC. The end bound is local
                // midnight of the day after the end date and is exclusive. A single-day range
                // therefore runs from that day's local midnight to the next local midnight.
                command.Parameters.AddWithValue("@from", fromLocalDate.Date.ToUniversalTime().ToString("o"));
                command.Parameters.AddWithValue("@to", toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o"));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new PromotionStatisticsRow
                        {
                            PromotionId = reader.GetInt64(0),
                            Name = reader.GetString(1),
                            ReceiptCount = Convert.ToInt32(reader.GetValue(2)),
                            DiscountAmount = Math.Round(ToDecimal(reader.GetValue(3)), 2),
                            NetRevenue = Math.Round(ToDecimal(reader.GetValue(4)), 2)
                        });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The plain yyyy-MM-dd form is tried first. Otherwise any timestamp in round-trip form is
        /// cut to its date, and text that fits neither gives null.
        /// </summary>
        private static DateTime? ParseDay(string value)
        {
            DateTime result;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)) return result.Date;
            return null;
        }
    }
}
