/*
 * Keeps purchase settings as key/value rows in app_meta. The currency repository reads and writes
 * rates of purchase currencies against an accounting base currency, with each rate stored under a
 * key built from the base and the currency. SaveAll validates a full copy of its input before it
 * opens a write transaction, checks that the user may post purchases, rewrites every known
 * currency key for each base, records the base currency and writes an audit row. The posting
 * repository reads two boolean flags that default to true, uses them to decide whether a supplier
 * settlement is prompted for or built automatically, and saves them after its own SQL permission
 * check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    public sealed class PurchaseCurrencySettingsRepository
    {
        public decimal GetRate(string currency)
        {
            // Opens a connection without a transaction and reads the base currency from that same
            // connection.
            using (var c = Database.OpenConnection()) return GetRate(c, null, currency);
        }

        internal static decimal GetRate(SqliteConnection db, SqliteTransaction tx, string currency)
        {
            // The base currency is read through the same connection and transaction as the rate,
            // so both come from one view of the data.
            return GetRate(db, tx, currency, AccountingCurrency.ReadCode(db, tx));
        }

        internal static decimal GetRate(SqliteConnection db, SqliteTransaction tx, string currency, string baseCurrency)
        {
            currency = PurchaseCurrency.Normalize(currency);
            baseCurrency = PurchaseCurrency.Normalize(baseCurrency);
            // Equal codes after normalization short-circuit to 1 without a query, e.g. base UAH
            // asking for UAH.
            if (currency == baseCurrency)
            {
                return 1m;
            }

            using (var cmd = db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT value FROM app_meta WHERE key=@key";
                cmd.Parameters.AddWithValue("@key", RateKey(baseCurrency, currency));
                string raw = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                // With no row or an empty value the method returns 0, which callers such as
                // LoadRates treat as "no rate".
                if (string.IsNullOrEmpty(raw)) return 0m;
                decimal v;
                // Only digits and a decimal point are accepted, so "41.25" parses while "-1" or
                // "1,5" throws here.
                if (!decimal.TryParse(raw, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v))
                {
                    throw new InvalidOperationException("Пошкоджено збережений курс " + currency + ". Перевірте налаштування закупівель.");
                }
                // A value that parses is still passed through ValidateRate for the pair before it
                // is returned.
                PurchaseCurrency.ValidateRate(currency, v, baseCurrency);
                return v;
            }
        }

        public void Save(decimal? usd, decimal? eur, long userId)
        {
            // Saves USD and EUR against AccountingCurrency.CurrentCode, which SaveAll then writes
            // back as the accounting currency. A null argument deletes that stored rate, and every
            // other known currency's key under this base is deleted too.
            Save(AccountingCurrency.CurrentCode, new Dictionary<string, decimal?> { { "USD", usd }, { "EUR", eur } }, userId);
        }

        private static string RateKey(string baseCurrency, string currency)
        {
            // A UAH base keeps the short key form: base UAH with USD gives
            // purchase_currency_rate_USD, while base EUR with USD gives
            // purchase_currency_rate_EUR_USD.
            return baseCurrency == "UAH" ? "purchase_currency_rate_" + currency : "purchase_currency_rate_" + baseCurrency + "_" + currency;
        }

        public Dictionary<string, decimal?> LoadRates(string baseCurrency)
        {
            baseCurrency = PurchaseCurrency.Normalize(baseCurrency);
            var result = new Dictionary<string, decimal?>();
            using (var db = Database.OpenConnection())
            foreach (string code in PurchaseCurrency.Codes)
            {
                // The base currency is skipped, and currencies with no stored rate are left out of
                // the result; a corrupted stored value throws from GetRate.
                if (code == baseCurrency) continue;
                decimal r = GetRate(db, null, code, baseCurrency);
                if (r > 0m) result.Add(code, r);
            }
            return result;
        }

        public void Save(string baseCurrency, IDictionary<string, decimal?> rates, long userId)
        {
            // Wraps the rates as the only base for SaveAll, copying the dictionary; its keys are
            // normalized later in SaveAll.
            SaveAll(baseCurrency, new Dictionary<string, Dictionary<string, decimal?>> {
                { baseCurrency, new Dictionary<string, decimal?>(rates) } }, userId);
        }

        public void SaveAll(string baseCurrency, IDictionary<string, Dictionary<string, decimal?>> pairs, long userId)
        {
            baseCurrency = PurchaseCurrency.Normalize(baseCurrency);
            if (pairs == null) throw new ArgumentNullException("pairs");
            var copy = new Dictionary<string, Dictionary<string, decimal?>>();
            foreach (var basePair in pairs)
            {
                string normalizedBase = PurchaseCurrency.Normalize(basePair.Key);
                // Two keys that normalize to the same base, or a null rate list, reject the whole
                // call before anything is written.
                if (copy.ContainsKey(normalizedBase) || basePair.Value == null) throw new InvalidOperationException("Перевірте список валют і курсів.");
                var childCopy = new Dictionary<string, decimal?>();
                foreach (var entry in basePair.Value)
                {
                    string code = PurchaseCurrency.Normalize(entry.Key);
                    if (childCopy.ContainsKey(code)) throw new InvalidOperationException("Валюта вже є у списку.");
                    // Rates are validated before any connection opens, so invalid input writes
                    // nothing. Null values skip validation and later mean "delete this rate".
                    if (entry.Value.HasValue) PurchaseCurrency.ValidateRate(code, entry.Value.Value, normalizedBase);
                    childCopy.Add(code, entry.Value);
                }
                copy.Add(normalizedBase, childCopy);
            }
            // From here on only the validated, normalized copy is used.
            pairs = copy;

            using (var c = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(c))
            {
                // The user is looked up inside the write transaction; a missing or inactive user,
                // or one lacking purchases.post, stops the call before any row changes.
                var u = new UserRepository().GetById(c, userId);
                if (u == null || !u.IsActive) throw new UnauthorizedAccessException("Користувач неактивний або не існує.");
                PermissionService.Demand(u, "purchases.post", "налаштування курсів закупівлі");

                foreach (var basePair in pairs)
                foreach (string code in PurchaseCurrency.Codes)
                {
                    using (var cmd = c.CreateCommand())
                    {
                        decimal? r; basePair.Value.TryGetValue(code, out r);
                        cmd.Transaction = tx;
                        cmd.CommandText = r.HasValue
                            ? "INSERT OR REPLACE INTO app_meta(key,value)VALUES(@key,@value)"
                            : "DELETE FROM app_meta WHERE key=@key";
                        cmd.Parameters.AddWithValue("@key", RateKey(basePair.Key, code));
                        if (r.HasValue)
                        {
                            cmd.Parameters.AddWithValue("@value", r.Value.ToString(CultureInfo.InvariantCulture));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }

                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The base currency argument, not the keys of pairs, becomes the accounting
                    // currency, in the same transaction as the rates.
                    cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value)VALUES('accounting_currency_code',@value)";
                    cmd.Parameters.AddWithValue("@value", baseCurrency);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)VALUES(@u,'PURCHASE_CURRENCY_RATES_CHANGED','Settings',0,@d,@at)";
                    cmd.Parameters.AddWithValue("@u", userId);
                    // Records only the new base; no stored amounts are touched by this method.
                    cmd.Parameters.AddWithValue("@d", "base=" + baseCurrency + "; no historical amounts converted");
                    cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
                    cmd.ExecuteNonQuery();
                }
                // Nothing before this commit is kept if any step throws.
                tx.Commit();
            }
        }
    }

    public sealed class PurchasePostingSettingsRepository
    {
        /// <summary>
        /// Both flags are stored as the text "true" or "false".
        /// </summary>
        internal const string SettingKey = "purchase_ask_for_settlement";
        internal const string UseCurrentRetailPriceSettingKey = "purchase_use_current_retail_price_for_existing_products";

        /// <summary>
        /// Each read opens its own connection; a missing or unrecognized value reads as true.
        /// </summary>
        public bool AskForSettlement { get { return ReadBoolean(SettingKey, true); } }

        public bool UseCurrentRetailPriceForExistingProducts { get { return ReadBoolean(UseCurrentRetailPriceSettingKey, true); } }

        /// <summary>
        /// Без постачальника розрахунок неможливий; з налаштуванням вимкнено
        /// застосовується стабільний спосіб "Інший" без списання з каси.
        /// </summary>
        public bool ShouldAskForSettlement(long? supplierId)
        {
            return supplierId.HasValue && AskForSettlement;
        }

        /// <summary>
        /// Without a supplier the result is null and prompt is never called. With the flag on the
        /// prompt's result is returned; with it off an automatic "Other" settlement for the total
        /// is built.
        /// </summary>
        internal SupplierSettlement ResolveSettlement(long? supplierId, decimal total, Func<SupplierSettlement> prompt)
        {
            if (!supplierId.HasValue) return null;
            return AskForSettlement ? prompt() : AutomaticOtherSettlement(supplierId.Value, total);
        }

        /// <summary>
        /// Reads the flag through the caller's connection and transaction. Because a missing value
        /// defaults to true, this returns true only when a supplier is given and "false" is stored
        /// explicitly.
        /// </summary>
        internal static bool ShouldAutomaticallySettle(
            Microsoft.Data.Sqlite.SqliteConnection connection,
            Microsoft.Data.Sqlite.SqliteTransaction tx,
            long? supplierId)
        {
            return supplierId.HasValue && !ReadBoolean(connection, tx, SettingKey, true);
        }

        /// <summary>
        /// The amount is rounded by PricingRules.ToAccountingMoney, and the cash register id is
        /// fixed at 1.
        /// </summary>
        internal static SupplierSettlement AutomaticOtherSettlement(long supplierId, decimal total)
        {
            return new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = PricingRules.ToAccountingMoney(total),
                PaymentMethod = "Other",
                Comment = "Автоматично оплачено способом «Інший»: вікно оплати при проведенні вимкнено. Без списання з каси.",
                CashRegisterId = 1
            };
        }

        /// <summary>
        /// Same shape as the automatic settlement, but with the "External" payment method and its
        /// own comment.
        /// </summary>
        internal static SupplierSettlement ExternalSettlement(long supplierId, decimal total)
        {
            return new SupplierSettlement
            {
                SupplierId = supplierId,
                Amount = PricingRules.ToAccountingMoney(total),
                PaymentMethod = "External",
                Comment = "Оплачено з іншого джерела під час проведення сесії.",
                CashRegisterId = 1
            };
        }

        public void Save(bool askForSettlement, long userId)
        {
            // Keeps the retail-price flag by reading its stored value first, on a separate
            // connection outside the save transaction.
            Save(askForSettlement, UseCurrentRetailPriceForExistingProducts, userId);
        }

        public void Save(bool askForSettlement, bool useCurrentRetailPriceForExistingProducts, long userId)
        {
            using (var connection = Database.OpenConnection())
            using (var tx = Database.BeginWriteTransaction(connection))
            {
                using (var permissions = connection.CreateCommand())
                {
                    permissions.Transaction = tx;
                    // The count is 1 only for an active user who is super admin, has the Admin
                    // role, or has an allowed purchases.post row. The inner join to roles makes a
                    // user whose role_id matches no role count as 0.
                    permissions.CommandText = @"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id
WHERE u.id=@user AND u.is_active=1 AND
(u.is_super_admin=1 OR r.code='Admin' OR EXISTS
(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@permission AND p.is_allowed=1))";
                    permissions.Parameters.AddWithValue("@user", userId);
                    permissions.Parameters.AddWithValue("@permission", "purchases.post");
                    if (Convert.ToInt32(permissions.ExecuteScalar()) != 1)
                    {
                        throw new UnauthorizedAccessException("Недостатньо прав для налаштування проведення закупівель.");
                    }
                }

                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT OR REPLACE INTO app_meta(key,value) VALUES(@key,@value)";
                    cmd.Parameters.AddWithValue("@key", SettingKey);
                    cmd.Parameters.AddWithValue("@value", askForSettlement ? "true" : "false");
                    cmd.ExecuteNonQuery();

                    // The same command is reused for the second flag by swapping the parameter
                    // values.
                    cmd.Parameters["@key"].Value = UseCurrentRetailPriceSettingKey;
                    cmd.Parameters["@value"].Value = useCurrentRetailPriceForExistingProducts ? "true" : "false";
                    cmd.ExecuteNonQuery();

                    // @value is reused for the audit details; @now and @user are bound only here
                    // because the earlier upserts do not use them.
                    cmd.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'PURCHASE_POSTING_SETTINGS_CHANGED','Settings',0,@value,@now)";
                    cmd.Parameters["@value"].Value =
                        "ask_for_settlement=" + (askForSettlement ? "true" : "false") +
                        "; use_current_retail_price=" + (useCurrentRetailPriceForExistingProducts ? "true" : "false");
                    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    cmd.Parameters.AddWithValue("@user", userId);
                    cmd.ExecuteNonQuery();
                    // If the audit insert throws, this commit is skipped and disposing the
                    // transaction discards both flag writes.
                    tx.Commit();
                }
            }
        }

        private static bool ReadBoolean(string key, bool defaultValue)
        {
            using (var connection = Database.OpenConnection())
            {
                return ReadBoolean(connection, null, key, defaultValue);
            }
        }

        /// <summary>
        /// Matches "true" and "false" without regard to case; a missing row, a null value or any
        /// other text such as "1" returns defaultValue.
        /// </summary>
        private static bool ReadBoolean(
            Microsoft.Data.Sqlite.SqliteConnection c,
            Microsoft.Data.Sqlite.SqliteTransaction tx,
            string key,
            bool defaultValue)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT value FROM app_meta WHERE key=@key";
                cmd.Parameters.AddWithValue("@key", key);
                var raw = Convert.ToString(cmd.ExecuteScalar());
                if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)) return false;
                return defaultValue;
            }
        }
    }

    public sealed class ProductLastPurchase
    {
        public decimal UnitCost { get; set; }
        public DateTime AtLocal { get; set; }
        public string Unit { get; set; }
    }
}
