using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>Automatic discount rules (table promotions) and the customer-group lookup they use.</summary>
    public sealed class PromotionManagementRepository
    {
        public static List<Promotion> Load(SqliteConnection connection, SqliteTransaction tx)
        {
            var result = new List<Promotion>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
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
            if (!customerId.HasValue) return null;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT m.customer_group_id FROM customer_group_members m
JOIN customer_groups g ON g.id=m.customer_group_id AND g.is_active=1
WHERE m.customer_id=@customer;";
                command.Parameters.AddWithValue("@customer", customerId.Value);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? (long?)null : Convert.ToInt64(value);
            }
        }

        private static DateTime? ParseDay(string value)
        {
            DateTime result;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)) return result.Date;
            return null;
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }
    }
}
