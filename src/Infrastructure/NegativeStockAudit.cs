/*
 * Finds product–warehouse pairs whose summed stock movements are below zero and explains each one
 * without changing stock. Analyze runs one grouping query to find the pairs. It then calls
 * Classify for each pair on the same connection; Classify replays that pair's movements in time
 * order to set the balance, a cause code and a recommended action. The finished report can be
 * summarised as text, exported as a semicolon-separated CSV, or passed to CreateInventoryDrafts,
 * which groups the chosen rows by warehouse for InventoryRepository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;
using static OutPOSt.Data.RepositoryDb;

namespace OutPOSt.Infrastructure
{
    /// <summary>One product on one warehouse whose recorded stock is below zero, with the likely cause.</summary>
    public sealed class NegativeStockAuditRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field of IsSelected. A change raises PropertyChanged so a bound tick box
        /// refreshes.
        /// </summary>
        private bool _isSelected;
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public bool IsActive { get; set; }
        public long WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        /// <summary>
        /// Set by Classify, not by the grouping query: the replayed decimal sum rounded to three
        /// decimals.
        /// </summary>
        public decimal CurrentBalance { get; set; }
        /// <summary>Import, Sale or Other: the kind of movement that took the balance below zero.</summary>
        public string CauseCode { get; set; }
        /// <summary>
        /// Cause and RecommendedAction hold localized display text. CauseCode is the value that
        /// ToShortText counts by.
        /// </summary>
        public string Cause { get; set; }
        public string RecommendedAction { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the same value again raises no event.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public sealed class NegativeStockAuditReport
    {
        /// <summary>
        /// Local time, which also forms the exported file name down to the second.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public List<NegativeStockAuditRow> Rows { get; set; } = new List<NegativeStockAuditRow>();
        /// <summary>Balances below −999, usually a unit or import mistake rather than real sales.</summary>
        public int ExtremeCount => Rows.Count(x => x.CurrentBalance < -999m);
        public int InactiveCount => Rows.Count(x => !x.IsActive);

        /// <summary>
        /// Each row falls into exactly one of the three groups, so import + sale + other equals the
        /// total. A row with a null CauseCode counts as "other".
        /// </summary>
        public string ToShortText()
        {
            if (Rows.Count == 0) return LocalizationService.T("Від’ємних залишків не знайдено.");
            return LocalizationService.T("Від’ємних позицій") + ": " + Rows.Count.ToString("N0")
                + " · " + LocalizationService.T("імпорт") + ": " + Rows.Count(x => x.CauseCode == "Import").ToString("N0")
                + " · " + LocalizationService.T("продаж") + ": " + Rows.Count(x => x.CauseCode == "Sale").ToString("N0")
                + " · " + LocalizationService.T("інше") + ": " + Rows.Count(x => x.CauseCode != "Import" && x.CauseCode != "Sale").ToString("N0");
        }
    }

    /// <summary>
    /// Read-only analysis of negative stock: it replays each product's movements on a warehouse
    /// in order and names the movement that last took the balance below zero. Correction goes
    /// only through inventory drafts that a person counts; nothing here changes stock.
    /// </summary>
    public sealed class NegativeStockAuditService
    {
        public NegativeStockAuditReport Analyze()
        {
            var report = new NegativeStockAuditReport();
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    // The inner JOIN drops movements of products that no longer exist. The LEFT
                    // JOIN keeps movements whose warehouse is missing, with an empty name. HAVING
                    // uses −0.0001 so that a floating-point leftover such as −0.00001 is not
                    // reported as a shortage.
                    command.CommandText = @"
SELECT m.product_id, m.warehouse_id, COALESCE(p.internal_code,''), p.name, p.is_active, COALESCE(w.name,''),
       SUM(CAST(m.quantity AS REAL))
FROM stock_movements m
JOIN products p ON p.id=m.product_id
LEFT JOIN warehouses w ON w.id=m.warehouse_id
GROUP BY m.product_id, m.warehouse_id
HAVING SUM(CAST(m.quantity AS REAL)) < -0.0001
ORDER BY p.name COLLATE NOCASE, m.warehouse_id;";
                    // Classify runs only after this reader has been disposed, so its own commands
                    // do not overlap an open reader on the connection.
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            report.Rows.Add(new NegativeStockAuditRow
                            {
                                ProductId = reader.GetInt64(0),
                                WarehouseId = reader.GetInt64(1),
                                InternalCode = reader.GetString(2),
                                ProductName = reader.GetString(3),
                                IsActive = Convert.ToInt64(reader.GetValue(4)) != 0,
                                WarehouseName = reader.GetString(5)
                            });
                        }
                    }
                }
                // One extra query per row: a report of 500 rows costs 501 queries in total.
                foreach (var row in report.Rows) Classify(connection, row);
            }
            return report;
        }

        /// <summary>One inventory draft per warehouse with the selected products; actual quantities stay empty.</summary>
        public List<InventoryDraftInfo> CreateInventoryDrafts(IEnumerable<NegativeStockAuditRow> rows, long userId)
        {
            // Maps warehouse id to the distinct product ids to count there.
            var byWarehouse = new Dictionary<long, List<long>>();
            foreach (var row in rows ?? Enumerable.Empty<NegativeStockAuditRow>())
            {
                if (row == null) continue;
                List<long> products;
                if (!byWarehouse.TryGetValue(row.WarehouseId, out products)) byWarehouse[row.WarehouseId] = products = new List<long>();
                // A product listed twice for the same warehouse is added once. A product short on
                // two warehouses appears in both lists and so in both drafts.
                if (!products.Contains(row.ProductId)) products.Add(row.ProductId);
            }
            // This service only groups the ids; the repository creates and stores the drafts.
            return new InventoryRepository().CreateNegativeStockAuditInventories(byWarehouse, userId);
        }

        /// <summary>Writes the report as a CSV file in the exports folder and returns its path.</summary>
        public string ExportReport(NegativeStockAuditReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The name comes from CreatedAt, so exporting the same report twice within one second
            // writes to the same path and overwrites the file.
            string path = Path.Combine(AppPaths.ExportDirectory,
                "negative-stock-audit-" + report.CreatedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv");
            var text = new StringBuilder();
            text.AppendLine("Код;Товар;Активний;Склад;Залишок;Причина;Рекомендація");
            foreach (var row in report.Rows)
            {
                text.AppendLine(string.Join(";", new[]
                {
                    Csv(row.InternalCode), Csv(row.ProductName), row.IsActive ? "так" : "ні", Csv(row.WarehouseName),
                    row.CurrentBalance.ToString("0.###", CultureInfo.InvariantCulture), Csv(row.Cause), Csv(row.RecommendedAction)
                }));
            }
            // UTF8Encoding(true) writes a byte-order mark ahead of the Cyrillic header.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
            return path;
        }

        private static void Classify(SqliteConnection connection, NegativeStockAuditRow row)
        {
            decimal balance = 0m;
            string causeType = null, causeReference = null;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT movement_type, COALESCE(reference_type,''), quantity FROM stock_movements
WHERE product_id=@product AND warehouse_id=@warehouse ORDER BY created_at, id;";
                command.Parameters.AddWithValue("@product", row.ProductId);
                command.Parameters.AddWithValue("@warehouse", row.WarehouseId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Example: quantities +5, −7, +10, −10 give balances 5, −2, 8, −2. Both −7
                        // and the last −10 cross below zero, so the cause ends up as the last −10.
                        // A balance between −0.0001 and 0 still counts as not negative.
                        decimal before = balance;
                        balance += ToDecimal(reader.GetValue(2));
                        // The last movement that crossed from zero or above to below zero is the
                        // one that produced the current shortage.
                        if (before >= -0.0001m && balance < -0.0001m)
                        {
                            causeType = reader.GetString(0);
                            causeReference = reader.GetString(1);
                        }
                    }
                }
            }
            row.CurrentBalance = Math.Round(balance, 3);
            // The cause is Import when the crossing movement's type is ClientShopSync or its
            // reference is ClientShopImport, even if the type is also Sale. When no crossing was
            // recorded, causeType is null and the row becomes Other without a bracketed type.
            if (causeType == "ClientShopSync" || causeReference == "ClientShopImport")
            {
                row.CauseCode = "Import";
                row.Cause = LocalizationService.T("Від’ємний залишок перенесено з Client-Shop");
                row.RecommendedAction = LocalizationService.T("Перерахуйте товар і проведіть контрольну інвентаризацію");
            }
            else if (causeType == "Sale")
            {
                row.CauseCode = "Sale";
                row.Cause = LocalizationService.T("Продаж понад обліковий залишок");
                row.RecommendedAction = LocalizationService.T("Перевірте, чи оприбутковано закупівлю; далі — контрольна інвентаризація");
            }
            else
            {
                row.CauseCode = "Other";
                row.Cause = LocalizationService.T("Списання або інший рух") + (string.IsNullOrEmpty(causeType) ? string.Empty : " (" + causeType + ")");
                row.RecommendedAction = LocalizationService.T("Перегляньте рухи товару та проведіть контрольну інвентаризацію");
            }
            // Uses the same −999 threshold as ExtremeCount. It replaces only the recommendation;
            // the cause stays as classified.
            if (row.CurrentBalance < -999m)
                row.RecommendedAction = LocalizationService.T("Залишок нижче −999: перевірте одиниці виміру та імпорт перед інвентаризацією");
        }

        /// <summary>
        /// A value containing ';', '"', CR or LF is quoted and its inner quotes doubled: a"b;c
        /// becomes "a""b;c". Null becomes an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            return value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }
}
