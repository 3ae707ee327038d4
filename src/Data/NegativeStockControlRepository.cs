/*
 * Reads and writes the single settings row that decides how a sale above recorded stock is
 * handled, manages product and category exceptions to that policy, and reads the audit entries
 * recorded for sales allowed below zero. Each write method opens a connection and a write
 * transaction and checks the caller's configure permission through DemandConfigure before changing
 * anything. It then adds an audit entry and commits, so a refused caller or a failed step leaves
 * no partial change. Evaluate and IsAuthorizedApprover also accept the caller's connection and
 * transaction, so a sale being posted reads stock and permissions inside its own transaction.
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
    /// The policy for selling more than the recorded stock (table negative_stock_settings), its
    /// product and category exceptions, and the journal of sales allowed below zero.
    /// </summary>
    public sealed class NegativeStockControlRepository
    {
        /// <summary>
        /// Maps each policy to a localized label. Monitor has no case of its own, so it falls to
        /// the default label, and so does any integer cast to the enum that has no named member.
        /// </summary>
        public static string PolicyTitle(NegativeStockPolicy policy)
        {
            switch (policy)
            {
                case NegativeStockPolicy.Warn: return LocalizationService.T("Попереджати продавця");
                case NegativeStockPolicy.Block: return LocalizationService.T("Блокувати продаж");
                case NegativeStockPolicy.AdminOverride: return LocalizationService.T("Підтвердження PIN-кодом");
                default: return LocalizationService.T("Лише фіксувати в журналі");
            }
        }

        /// <summary>
        /// Opens its own connection without a transaction. When no settings row exists yet, the
        /// defaults of a new NegativeStockSettings come back, as ReadSettings shows.
        /// </summary>
        public NegativeStockSettings GetSettings()
        {
            using (var connection = Database.OpenConnection())
                return ReadSettings(connection, null);
        }

        public void SaveSettings(NegativeStockSettings settings, long userId)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            // The policy is stored by its enum name, and ReadSettings would silently turn an
            // unknown name back into Monitor, so a cast integer with no named member is refused
            // here instead of being saved.
            if (!Enum.IsDefined(typeof(NegativeStockPolicy), settings.Policy))
                throw new InvalidOperationException("Невідомий режим контролю залишків.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The permission check runs inside the transaction before any write; its exception
                // ends the using block without Commit, so the transaction is disposed uncommitted.
                DemandConfigure(connection, tx, userId);
                // One UTC round-trip timestamp is shared by the settings row and the audit entry,
                // so both record the same moment.
                string now = DateTime.UtcNow.ToString("o");
                // This upsert on the fixed id 1 keeps a single settings row: the first save
                // inserts it, and later saves overwrite every column. The forecast flag is stored
                // as 1 or 0.
                using (var command = Command(connection, tx, @"
INSERT INTO negative_stock_settings(id, policy, show_cart_forecast, updated_by, updated_at) VALUES(1, @policy, @forecast, @user, @now)
ON CONFLICT(id) DO UPDATE SET policy=excluded.policy, show_cart_forecast=excluded.show_cart_forecast, updated_by=excluded.updated_by, updated_at=excluded.updated_at;",
                    "@policy", settings.Policy.ToString(), "@forecast", settings.ShowCartForecast ? 1 : 0, "@user", userId, "@now", now))
                    command.ExecuteNonQuery();
                // The audit entry is written in the same transaction, so it exists only if the
                // settings change commits.
                Audit(connection, tx, userId, "NEGATIVE_STOCK_SETTINGS_SAVED", "NegativeStockSettings", 1,
                    "Режим=" + settings.Policy + "; прогноз у чеку=" + (settings.ShowCartForecast ? "так" : "ні"), now);
                tx.Commit();
            }
        }

        /// <summary>
        /// This overload opens its own connection with no transaction. While posting a sale, use
        /// the other overload so the stock reading shares that sale's transaction.
        /// </summary>
        public NegativeStockEvaluation Evaluate(IEnumerable<SaleItem> items, long warehouseId)
        {
            using (var connection = Database.OpenConnection())
                return Evaluate(connection, null, items, warehouseId);
        }

        /// <summary>
        /// Sums the receipt's goods per product (several lines of one product count together)
        /// and compares them with the warehouse stock. Services are left out.
        /// </summary>
        public NegativeStockEvaluation Evaluate(SqliteConnection connection, SqliteTransaction tx, IEnumerable<SaleItem> items, long warehouseId)
        {
            // The settings are read first and attached to the result, so the caller can apply the
            // policy to the rows without another query.
            var evaluation = new NegativeStockEvaluation { Settings = ReadSettings(connection, tx) };
            var quantities = new Dictionary<long, decimal>();
            // quantities keeps the running total per product, while order keeps the order in which
            // products first appear, so rows come out in receipt order rather than dictionary
            // order.
            var order = new List<long>();
            // A null item list is treated as empty and yields an evaluation with settings but no
            // rows.
            foreach (var item in items ?? Enumerable.Empty<SaleItem>())
            {
                // Null lines, services and lines without a positive product id are skipped,
                // because they have no stock to compare.
                if (item == null || item.IsService || item.ProductId <= 0) continue;
                if (!quantities.ContainsKey(item.ProductId)) { quantities[item.ProductId] = 0m; order.Add(item.ProductId); }
                // Example: two receipt lines of product 7 with quantities 2 and 3 produce one
                // entry, 7 → 5, and later one row for product 7.
                quantities[item.ProductId] += item.Quantity;
            }
            foreach (long productId in order)
            {
                var row = new NegativeStockEvaluationRow { ProductId = productId, SaleQuantity = quantities[productId] };
                // Reads the product data together with the current stock, which is the sum of all
                // stock movements of this product in this warehouse. COALESCE gives 0 when there
                // are no movements.
                using (var command = Command(connection, tx, @"
SELECT p.category_id, COALESCE(p.internal_code,''), p.name, p.unit_name,
       COALESCE((SELECT SUM(CAST(m.quantity AS REAL)) FROM stock_movements m WHERE m.product_id=p.id AND m.warehouse_id=@warehouse),0)
FROM products p WHERE p.id=@product;", "@product", productId, "@warehouse", warehouseId))
                using (var reader = command.ExecuteReader())
                {
                    // A product id with no row in products produces no evaluation row, so the
                    // result can hold fewer rows than there are distinct products in the receipt.
                    if (!reader.Read()) continue;
                    row.CategoryId = reader.IsDBNull(0) ? (long?)null : reader.GetInt64(0);
                    row.InternalCode = reader.GetString(1);
                    row.ProductName = reader.GetString(2);
                    row.UnitName = reader.GetString(3);
                    // The stock is summed as REAL in SQL, so it is converted and rounded to three
                    // decimals to drop floating-point noise before it is compared.
                    row.CurrentStock = Math.Round(ToDecimal(reader.GetValue(4)), 3);
                }
                // Example: stock 2 with 5 in the receipt gives a projected stock of −3; a negative
                // projection is what marks a sale below zero.
                row.ProjectedStock = row.CurrentStock - row.SaleQuantity;
                // Finds at most one active exception for the product or for its category. The
                // ORDER BY puts a product exception first, so it wins over a category exception.
                // Without a category the parameter is DBNull, and category_id = NULL never matches
                // in SQL, so only a product exception can apply.
                using (var command = Command(connection, tx, @"
SELECT e.scope_type, COALESCE(c.name,'') FROM negative_stock_exceptions e
LEFT JOIN product_categories c ON c.id=e.category_id
WHERE e.is_active=1 AND ((e.scope_type='Product' AND e.product_id=@product) OR (e.scope_type='Category' AND e.category_id=@category))
ORDER BY CASE e.scope_type WHEN 'Product' THEN 0 ELSE 1 END LIMIT 1;",
                    "@product", productId, "@category", (object)row.CategoryId ?? DBNull.Value))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        row.IsException = true;
                        // A category exception is described by the category name in guillemets;
                        // that name is empty when the category row no longer exists.
                        row.ExceptionSource = reader.GetString(0) == "Product" ? "виняток товару" : "виняток групи «" + reader.GetString(1) + "»";
                    }
                }
                // Every found product gets a row whether or not its projected stock is negative;
                // what to do with the rows is left to the caller and its policy.
                evaluation.Rows.Add(row);
            }
            return evaluation;
        }

        /// <summary>An active user who is a super administrator, an Admin or holds the override permission.</summary>
        public static bool IsAuthorizedApprover(SqliteConnection connection, SqliteTransaction tx, long userId)
        {
            // The join yields at most one row per user id, so the count is 1 only for an existing
            // active user who is a super administrator, has role code Admin, or has an allowed
            // sales.negative_stock_override permission. EXISTS keeps several permission rows from
            // raising the count.
            using (var command = Command(connection, tx, @"
SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@user AND u.is_active=1
  AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key='sales.negative_stock_override' AND p.is_allowed=1));",
                "@user", userId))
                return Convert.ToInt64(command.ExecuteScalar()) == 1;
        }

        /// <summary>
        /// Returns inactive exceptions as well: active ones come first, then the newest id first
        /// within each group.
        /// </summary>
        public List<NegativeStockException> GetExceptions()
        {
            var result = new List<NegativeStockException>();
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null, @"
SELECT e.id, e.scope_type, e.product_id, e.category_id, COALESCE(p.name, c.name, ''), COALESCE(e.reason,''), e.is_active,
       COALESCE(u.display_name,''), e.created_at
FROM negative_stock_exceptions e
LEFT JOIN products p ON p.id=e.product_id
LEFT JOIN product_categories c ON c.id=e.category_id
LEFT JOIN users u ON u.id=e.created_by
ORDER BY e.is_active DESC, e.id DESC;"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // TargetName is the product name, else the category name, else empty.
                    // CreatedAt goes through ParseDate from the RepositoryDb helpers.
                    result.Add(new NegativeStockException
                    {
                        Id = reader.GetInt64(0),
                        ScopeType = reader.GetString(1),
                        ProductId = reader.IsDBNull(2) ? (long?)null : reader.GetInt64(2),
                        CategoryId = reader.IsDBNull(3) ? (long?)null : reader.GetInt64(3),
                        TargetName = reader.GetString(4),
                        Reason = reader.GetString(5),
                        IsActive = Convert.ToInt64(reader.GetValue(6)) != 0,
                        CreatedByName = reader.GetString(7),
                        CreatedAt = ParseDate(reader.GetString(8))
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Creates an active exception for a product or a category; an existing one for the same
        /// target is switched on again with the new reason. Returns its id.
        /// </summary>
        public long SaveException(string scopeType, long targetId, string reason, long userId)
        {
            // The scope is matched case-insensitively and normalized to exactly "Category" or
            // "Product", the values Evaluate compares against. Any other text, including null, is
            // refused.
            string scope = string.Equals(scopeType, "Category", StringComparison.OrdinalIgnoreCase) ? "Category"
                : string.Equals(scopeType, "Product", StringComparison.OrdinalIgnoreCase) ? "Product" : null;
            if (scope == null) throw new InvalidOperationException("Оберіть товар або групу для винятку.");
            // The reason is trimmed first, so a reason made only of whitespace counts as empty and
            // is refused.
            reason = (reason ?? string.Empty).Trim();
            if (reason.Length == 0) throw new InvalidOperationException("Вкажіть причину винятку.");
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                // The permission check runs inside the transaction before the target lookup and
                // any write.
                DemandConfigure(connection, tx, userId);
                // column is always one of two fixed column names chosen by scope and never caller
                // text, which is why it is concatenated into the SQL below.
                string column = scope == "Product" ? "product_id" : "category_id";
                // The target must exist in products or in product_categories, depending on scope;
                // otherwise a scope-specific message is thrown.
                using (var command = Command(connection, tx, scope == "Product"
                    ? "SELECT COUNT(*) FROM products WHERE id=@id;" : "SELECT COUNT(*) FROM product_categories WHERE id=@id;", "@id", targetId))
                    if (Convert.ToInt64(command.ExecuteScalar()) == 0)
                        throw new InvalidOperationException(scope == "Product" ? "Товар не знайдено." : "Групу не знайдено.");
                string now = DateTime.UtcNow.ToString("o");
                long id;
                object existing;
                // Looks for an earlier exception for this target, whether active or not.
                // ExecuteScalar takes the first id found, so that row is reused rather than a
                // second one being added.
                using (var command = Command(connection, tx, "SELECT id FROM negative_stock_exceptions WHERE " + column + "=@id;", "@id", targetId))
                    existing = command.ExecuteScalar();
                // Reuse path: the old row keeps its id and its created_by and created_at, gets the
                // new reason, and becomes active again.
                if (existing != null && existing != DBNull.Value)
                {
                    id = Convert.ToInt64(existing);
                    using (var command = Command(connection, tx, "UPDATE negative_stock_exceptions SET reason=@reason, is_active=1, updated_by=@user, updated_at=@now WHERE id=@id;",
                        "@reason", reason, "@user", userId, "@now", now, "@id", id))
                        command.ExecuteNonQuery();
                }
                else
                {
                    // Insert path: only the scope's column is filled and the other target column
                    // stays null. last_insert_rowid() in the same command returns the new id.
                    using (var command = Command(connection, tx, @"
INSERT INTO negative_stock_exceptions(scope_type, " + column + @", reason, is_active, created_by, created_at, updated_by, updated_at)
VALUES(@scope, @target, @reason, 1, @user, @now, @user, @now); SELECT last_insert_rowid();",
                        "@scope", scope, "@target", targetId, "@reason", reason, "@user", userId, "@now", now))
                        id = Convert.ToInt64(command.ExecuteScalar());
                }
                // The audit details combine scope, target id and reason, for example "Category #3;
                // " followed by the reason text.
                Audit(connection, tx, userId, "NEGATIVE_STOCK_EXCEPTION_SAVED", "NegativeStockException", id, scope + " #" + targetId + "; " + reason, now);
                tx.Commit();
                return id;
            }
        }

        public void SetExceptionActive(long exceptionId, bool active, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                DemandConfigure(connection, tx, userId);
                string now = DateTime.UtcNow.ToString("o");
                // An affected count other than 1 means no exception has this id. The throw ends
                // the transaction uncommitted, before the audit entry is written.
                using (var command = Command(connection, tx, "UPDATE negative_stock_exceptions SET is_active=@active, updated_by=@user, updated_at=@now WHERE id=@id;",
                    "@active", active ? 1 : 0, "@user", userId, "@now", now, "@id", exceptionId))
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Виняток не знайдено.");
                // The audit action name differs for enabling and disabling; the details are left
                // empty.
                Audit(connection, tx, userId, active ? "NEGATIVE_STOCK_EXCEPTION_ENABLED" : "NEGATIVE_STOCK_EXCEPTION_DISABLED", "NegativeStockException", exceptionId, string.Empty, now);
                tx.Commit();
            }
        }

        /// <summary>
        /// Counts audit rows of sales allowed below zero whose created_at text is at or after the
        /// window start computed by Since.
        /// </summary>
        public int GetRecentIncidentCount(int days)
        {
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null,
                "SELECT COUNT(*) FROM audit_log WHERE action='SALE_NEGATIVE_STOCK_ALLOWED' AND created_at>=@from;",
                "@from", Since(days)))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>Sales posted below zero stock in the last days, newest first, with the raw audit details.</summary>
        public List<NegativeStockIncident> GetRecentIncidents(int days, int limit = 500)
        {
            var result = new List<NegativeStockIncident>();
            // Joins the sale by the audit row's entity_id to get its number, and the user to get
            // the name; a missing sale or user gives empty strings. A limit below 1 is raised to
            // 1, and ties on created_at are ordered by id, newest first.
            using (var connection = Database.OpenConnection())
            using (var command = Command(connection, null, @"
SELECT a.id, a.entity_id, COALESCE(s.number,''), COALESCE(u.display_name,''), COALESCE(a.details,''), a.created_at
FROM audit_log a
LEFT JOIN sales s ON s.id=a.entity_id
LEFT JOIN users u ON u.id=a.user_id
WHERE a.action='SALE_NEGATIVE_STOCK_ALLOWED' AND a.created_at>=@from
ORDER BY a.created_at DESC, a.id DESC LIMIT @limit;", "@from", Since(days), "@limit", Math.Max(1, limit)))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // SaleId is null when the audit row carries no entity id.
                    result.Add(new NegativeStockIncident
                    {
                        Id = reader.GetInt64(0),
                        SaleId = reader.IsDBNull(1) ? (long?)null : reader.GetInt64(1),
                        SaleNumber = reader.GetString(2),
                        UserName = reader.GetString(3),
                        Details = reader.GetString(4),
                        CreatedAt = ParseDate(reader.GetString(5))
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Reads row id 1 only. Without that row the defaults of a new NegativeStockSettings are
        /// returned unchanged.
        /// </summary>
        private static NegativeStockSettings ReadSettings(SqliteConnection connection, SqliteTransaction tx)
        {
            var settings = new NegativeStockSettings();
            using (var command = Command(connection, tx, @"
SELECT n.policy, n.show_cart_forecast, n.updated_at, u.display_name
FROM negative_stock_settings n LEFT JOIN users u ON u.id=n.updated_by WHERE n.id=1;"))
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    NegativeStockPolicy policy;
                    // An unknown stored policy name falls back to Monitor instead of failing the
                    // read.
                    settings.Policy = Enum.TryParse(reader.GetString(0), out policy) ? policy : NegativeStockPolicy.Monitor;
                    settings.ShowCartForecast = Convert.ToInt64(reader.GetValue(1)) != 0;
                    // UpdatedAt is null when no time is stored. UpdatedByName is null when no user
                    // is recorded or the user row is missing, because of the LEFT JOIN.
                    settings.UpdatedAt = reader.IsDBNull(2) ? (DateTime?)null : ParseDate(reader.GetString(2));
                    settings.UpdatedByName = reader.IsDBNull(3) ? null : reader.GetString(3);
                }
            }
            return settings;
        }

        /// <summary>
        /// Same query shape as IsAuthorizedApprover, but it checks the
        /// sales.negative_stock_configure permission. Any count other than 1 throws
        /// UnauthorizedAccessException, which stops the caller before its writes.
        /// </summary>
        private static void DemandConfigure(SqliteConnection connection, SqliteTransaction tx, long userId)
        {
            using (var command = Command(connection, tx, @"
SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@user AND u.is_active=1
  AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key='sales.negative_stock_configure' AND p.is_allowed=1));",
                "@user", userId))
                if (Convert.ToInt64(command.ExecuteScalar()) != 1)
                    throw new UnauthorizedAccessException("Недостатньо прав для налаштування продажу без залишку.");
        }

        /// <summary>
        /// Returns local midnight of today minus (days − 1), as UTC round-trip text. Example: days
        /// 7 on a Friday gives the previous Saturday at 00:00 local, so today is one of the seven
        /// days. Days 0 and 1 both give today's midnight, and negative values are treated as 0.
        /// </summary>
        private static string Since(int days)
        {
            return DateTime.Today.AddDays(-Math.Max(0, days - 1)).ToUniversalTime().ToString("o");
        }
    }
}
