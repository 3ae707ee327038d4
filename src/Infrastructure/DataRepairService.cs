/*
 * Finds product-warehouse stock balances, summed from stock_movements, whose magnitude exceeds a
 * limit, and pulls each back to that limit by adding a compensating movement instead of editing
 * existing rows. CountExtremeStockBalances only counts them. CapExtremeStockBalances counts first
 * and returns without a backup when nothing is out of range. Otherwise it takes a backup, then
 * inserts the corrections and audit entries in one transaction, which is rolled back and the error
 * rethrown on any failure. The limit is normalized to at most 999.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
   /// <summary>
   /// Result of a repair; Backup stays null when nothing needed correcting.
   /// </summary>
   public sealed class StockRepairResult
   {
      public int CorrectedProducts { get; set; }
      public decimal MaximumAbsoluteQuantity { get; set; }
      public BackupInfo Backup { get; set; }
   }

   public sealed class DataRepairService
   {
      private readonly BackupService _backupService = new BackupService();

      public int CountExtremeStockBalances(decimal maximumAbsoluteQuantity = 999m)
      {
         maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
         using (SqliteConnection connection = Database.OpenConnection())
         using (SqliteCommand command = connection.CreateCommand())
         {
            // Quantities are cast to REAL before summing, and the limit is passed as text and cast
            // as well, so the comparison is numeric.
            command.CommandText = @"
SELECT COUNT(*) FROM (
    SELECT product_id, warehouse_id, SUM(CAST(quantity AS REAL)) AS balance
    FROM stock_movements
    GROUP BY product_id, warehouse_id
    HAVING ABS(SUM(CAST(quantity AS REAL))) > CAST(@maximum AS REAL)
);";
            command.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
            return Convert.ToInt32(command.ExecuteScalar());
         }
      }

      public StockRepairResult CapExtremeStockBalances(long userId, decimal maximumAbsoluteQuantity = 999m)
      {
         maximumAbsoluteQuantity = NormalizeMaximum(maximumAbsoluteQuantity);
         if (CountExtremeStockBalances(maximumAbsoluteQuantity) == 0)
         {
            return new StockRepairResult
            {
               CorrectedProducts = 0,
               MaximumAbsoluteQuantity = maximumAbsoluteQuantity
            };
         }

         // The backup is taken before the transaction opens, so it holds the data as it was before
         // any correction.
         BackupInfo backup = _backupService.CreatePreRepairBackup();
         using (SqliteConnection connection = Database.OpenConnection())
         using (SqliteTransaction transaction = connection.BeginTransaction())
         {
            try
            {
               string now = DateTime.UtcNow.ToString("o");
               int corrected = 0;
               var anomalies = new List<StockAnomaly>();
               using (SqliteCommand select = connection.CreateCommand())
               {
                  select.Transaction = transaction;
                  // The inner join to products supplies the name and purchase price, so only
                  // balances whose product row exists are repaired; the largest deviations come
                  // first.
                  select.CommandText = @"
SELECT sm.product_id, sm.warehouse_id,
       SUM(CAST(sm.quantity AS REAL)) AS balance,
       COALESCE(p.purchase_price,0), p.name
FROM stock_movements sm
JOIN products p ON p.id=sm.product_id
GROUP BY sm.product_id, sm.warehouse_id
HAVING ABS(SUM(CAST(sm.quantity AS REAL))) > CAST(@maximum AS REAL)
ORDER BY ABS(balance) DESC;";
                  select.Parameters.AddWithValue("@maximum", ToDb(maximumAbsoluteQuantity));
                  using (SqliteDataReader reader = select.ExecuteReader())
                  {
                     while (reader.Read())
                     {
                        anomalies.Add(new StockAnomaly
                        {
                           ProductId = reader.GetInt64(0),
                           WarehouseId = reader.GetInt64(1),
                           Balance = ToDecimal(reader.GetValue(2)),
                           UnitCost = ToDecimal(reader.GetValue(3)),
                           ProductName = reader.GetString(4)
                        });
                     }
                  }
               }

               foreach (StockAnomaly item in anomalies)
               {
                  // A balance here cannot be zero, since its magnitude exceeds the limit, so its
                  // sign selects the target. With a limit of 999, a balance of 1500 gets a
                  // movement of -501, and -2000 gets +1001.
                  decimal target = item.Balance > 0 ? maximumAbsoluteQuantity : -maximumAbsoluteQuantity;
                  decimal delta = target - item.Balance;
                  // A near-zero difference is skipped, and that pair is not counted as corrected.
                  if (Math.Abs(delta) < 0.000001m)
                     continue;

                  using (SqliteCommand insert = connection.CreateCommand())
                  {
                     insert.Transaction = transaction;
                     // The correction is recorded as a new movement costed at the purchase price
                     // (0 when that is null), so the summed movements equal the capped balance.
                     insert.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@product,@warehouse,'DataRepairCap',@quantity,@cost,'DataRepair',NULL,@user,@now);";
                     insert.Parameters.AddWithValue("@product", item.ProductId);
                     insert.Parameters.AddWithValue("@warehouse", item.WarehouseId);
                     insert.Parameters.AddWithValue("@quantity", ToDb(delta));
                     insert.Parameters.AddWithValue("@cost", ToDb(item.UnitCost));
                     insert.Parameters.AddWithValue("@user", userId);
                     insert.Parameters.AddWithValue("@now", now);
                     insert.ExecuteNonQuery();
                  }

                  using (SqliteCommand audit = connection.CreateCommand())
                  {
                     audit.Transaction = transaction;
                     audit.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'STOCK_EXTREME_VALUE_REPAIRED','Product',@product,@details,@now);";
                     audit.Parameters.AddWithValue("@user", userId);
                     audit.Parameters.AddWithValue("@product", item.ProductId);
                     // Details hold the product name and the old and new balance, each with at
                     // most three decimals.
                     audit.Parameters.AddWithValue("@details", item.ProductName + "; " + item.Balance.ToString("0.###", CultureInfo.InvariantCulture) + " -> " + target.ToString("0.###", CultureInfo.InvariantCulture));
                     audit.Parameters.AddWithValue("@now", now);
                     audit.ExecuteNonQuery();
                  }
                  corrected++;
               }

               // One summary row is always written after the loop, even if every pair was skipped;
               // it holds the corrected count and the limit.
               using (SqliteCommand audit = connection.CreateCommand())
               {
                  audit.Transaction = transaction;
                  audit.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'STOCK_EXTREME_VALUES_REPAIR','Database',NULL,@details,@now);";
                  audit.Parameters.AddWithValue("@user", userId);
                  audit.Parameters.AddWithValue("@details", "Виправлено залишків: " + corrected + "; межа ±" + maximumAbsoluteQuantity.ToString("0.###", CultureInfo.InvariantCulture));
                  audit.Parameters.AddWithValue("@now", now);
                  audit.ExecuteNonQuery();
               }

               transaction.Commit();
               return new StockRepairResult
               {
                  CorrectedProducts = corrected,
                  MaximumAbsoluteQuantity = maximumAbsoluteQuantity,
                  Backup = backup
               };
            }
            catch
            {
               // Undoes every row inserted in this call; the backup made earlier is kept, and the
               // exception is rethrown.
               transaction.Rollback();
               throw;
            }
         }
      }

      private sealed class StockAnomaly
      {
         public long ProductId { get; set; }
         public long WarehouseId { get; set; }
         public decimal Balance { get; set; }
         public decimal UnitCost { get; set; }
         public string ProductName { get; set; }
      }

      /// <summary>
      /// A limit of zero or less, or above 999, falls back to 999, and fractions are dropped; for
      /// example, 12.7 becomes 12 and 1500 becomes 999.
      /// </summary>
      private static decimal NormalizeMaximum(decimal value)
      {
         if (value <= 0 || value > 999m)
            return 999m;
         return decimal.Truncate(value);
      }

      /// <summary>
      /// Invariant culture keeps '.' as the decimal separator, so SQLite's CAST reads the number
      /// whatever the UI culture is.
      /// </summary>
      private static string ToDb(decimal value)
      {
         return value.ToString(CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Null and DBNull become 0, and doubles and floats are converted directly; other types, such
      /// as integers, are parsed from their invariant string form.
      /// </summary>
      private static decimal ToDecimal(object value)
      {
         if (value == null || value == DBNull.Value)
            return 0;
         if (value is decimal)
            return (decimal)value;
         if (value is double)
            return Convert.ToDecimal((double)value);
         if (value is float)
            return Convert.ToDecimal((float)value);
         return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
      }
   }
}
