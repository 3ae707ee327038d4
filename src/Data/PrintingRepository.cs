/*
 * Builds a print snapshot of one posted purchase session. It loads the session through
 * PurchaseRepository, then reads the session's lines and their products' barcodes over one
 * connection. The first query fills the snapshot rows in line-id order and indexes them by product
 * id. The second query uses that index to attach each barcode to every row of its product, so the
 * index must be complete before barcodes are read. A session that is missing, not posted or
 * without lines raises InvalidOperationException with a localized message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Read-only snapshots for printing documents.
    /// </summary>
    public sealed class PrintingRepository
    {
        /// <summary>
        /// A posted purchase session with its lines as posted (quantity, cost, markup, retail
        /// price, line total) and the product's current price, category and barcodes.
        /// </summary>
        public PurchasePrintSnapshot GetPostedSession(long sessionId)
        {
            // The session is looked up before any connection is opened. A missing session comes
            // back as null here and becomes an exception, not an empty snapshot.
            PurchaseSession session = new PurchaseRepository().GetSessionById(sessionId);
            if (session == null) throw new InvalidOperationException(LocalizationService.T("Сесію закупівлі не знайдено."));
            // The status check ignores case, so a stored "posted" or "POSTED" also passes.
            if (!string.Equals(session.Status, "Posted", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(LocalizationService.T("Друкувати можна лише проведену сесію."));

            var snapshot = new PurchasePrintSnapshot { Session = session };
            var byProduct = new Dictionary<long, List<PurchasePrintRow>>();
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The inner join to products drops lines whose product row is gone. The left
                    // join keeps products without a category and gives them an empty category
                    // name. Column 9 is the retail price as posted on the line, while column 11 is
                    // the product's retail price now.
                    command.CommandText = @"
SELECT pi.id, pi.product_id, COALESCE(pr.internal_code,''), pr.sku, pr.name, COALESCE(pr.unit_name,'шт'),
       pi.quantity, pi.unit_cost, COALESCE(pi.markup_percent,0), pi.retail_price, pi.line_total,
       pr.retail_price, COALESCE(c.name,'')
FROM purchase_items pi
JOIN products pr ON pr.id=pi.product_id
LEFT JOIN product_categories c ON c.id=pr.category_id
WHERE pi.session_id=@session
ORDER BY pi.id;";
                    command.Parameters.AddWithValue("@session", sessionId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var row = new PurchasePrintRow
                            {
                                Id = reader.GetInt64(0),
                                ProductId = reader.GetInt64(1),
                                InternalCode = reader.GetString(2),
                                Sku = reader.IsDBNull(3) ? null : reader.GetString(3),
                                Name = reader.GetString(4),
                                UnitName = reader.GetString(5),
                                Quantity = ToDecimal(reader.GetValue(6)),
                                UnitCost = ToDecimal(reader.GetValue(7)),
                                MarkupPercent = ToDecimal(reader.GetValue(8)),
                                RetailPrice = ToDecimal(reader.GetValue(9)),
                                LineTotal = ToDecimal(reader.GetValue(10)),
                                CurrentPrice = ToDecimal(reader.GetValue(11)),
                                CategoryName = reader.GetString(12)
                            };
                            snapshot.Rows.Add(row);
                            List<PurchasePrintRow> rows;
                            // The list is created the first time a product is seen and is shared
                            // by all later rows of that product.
                            if (!byProduct.TryGetValue(row.ProductId, out rows)) byProduct[row.ProductId] = rows = new List<PurchasePrintRow>();
                            rows.Add(row);
                        }
                    }
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The subquery limits barcodes to products of this session. Ordering by
                    // product and then by barcode id keeps each product's barcodes in the order
                    // they were inserted.
                    command.CommandText = @"
SELECT b.product_id, b.barcode FROM product_barcodes b
WHERE b.product_id IN (SELECT product_id FROM purchase_items WHERE session_id=@session)
ORDER BY b.product_id, b.id;";
                    command.Parameters.AddWithValue("@session", sessionId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            List<PurchasePrintRow> rows;
                            // A barcode whose product id is not in the index is skipped rather
                            // than failing.
                            if (byProduct.TryGetValue(reader.GetInt64(0), out rows))
                                foreach (PurchasePrintRow row in rows) row.Barcodes.Add(reader.GetString(1));
                        }
                    }
                }
            }
            // This check runs after both readers and the connection are closed. A session with no
            // lines is refused instead of producing a blank document.
            if (snapshot.Rows.Count == 0) throw new InvalidOperationException(LocalizationService.T("У проведеній сесії немає позицій."));
            return snapshot;
        }

        /// <summary>
        /// SQLite hands numeric columns back as long, double or text depending on how the value was
        /// stored. Null and DBNull become 0. Anything that is not decimal, long or double is
        /// formatted invariantly and parsed with NumberStyles.Float, so text "12.50" gives 12.50
        /// and "1e3" gives 1000, but a thousands separator fails to parse.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal d) return d;
            if (value is long l) return l;
            if (value is double f) return Convert.ToDecimal(f);
            return decimal.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
