/*
 * Reads the director's figures from SQLite: posted sales and returns in a period as signed money
 * events, and the customer and supplier balances that are not zero. Each method runs one UNION ALL
 * query and maps its rows into DirectorEvent or DirectorDebtRow, rounding every REAL sum to cents
 * through Money. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Read side of the director cabinet: posted sales and returns of a period as events, and
    /// the current customer and supplier debts. Reads run on the caller's connection and
    /// transaction so they share its snapshot.
    /// </summary>
    public static class DirectorRepository
    {
        /// <summary>
        /// Posted sales and returns created in [FromLocal, ToLocalExclusive). Returns carry a
        /// negative revenue, cost and payments, and the id of the sale they return.
        /// </summary>
        public static List<DirectorEvent> ReadEvents(SqliteConnection connection, SqliteTransaction transaction, DirectorQuery query)
        {
            // A missing Range is reported under the query parameter name too, so callers cannot
            // tell the two cases apart.
            if (query == null || query.Range == null) throw new ArgumentNullException(nameof(query));
            // Both local bounds become UTC round-trip strings to match created_at. For example,
            // local midnight at UTC+2 becomes 22:00 UTC of the previous day.
            var from = query.Range.FromLocal.ToUniversalTime().ToString("o");
            var to = query.Range.ToLocalExclusive.ToUniversalTime().ToString("o");
            var result = new List<DirectorEvent>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Both branches return the same 16 columns in the same order. Sales put 0 in
                // is_return and original_id. Returns take their discount from their item rows. The
                // per-payment-type subqueries are wrapped in COALESCE, so an event with no
                // payments reads 0 rather than NULL. julianday compares instants even when the
                // stored text format differs from the parameter. ORDER BY 9,2 sorts by created_at,
                // then by id.
                command.CommandText = @"
SELECT 0 is_return,s.id,0 original_id,COALESCE(s.created_by,0),COALESCE(u.display_name,''),s.number,COALESCE(w.name,''),COALESCE(r.name,''),s.created_at,
       CAST(s.total_amount AS REAL),CAST(s.discount_amount AS REAL),
       COALESCE((SELECT SUM(CAST(i.quantity AS REAL)*CAST(i.unit_cost AS REAL)) FROM sale_items i WHERE i.sale_id=s.id),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p WHERE p.sale_id=s.id AND p.payment_type='Cash'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p WHERE p.sale_id=s.id AND p.payment_type='Card'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p WHERE p.sale_id=s.id AND p.payment_type='Debt'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM payments p WHERE p.sale_id=s.id AND p.payment_type NOT IN ('Cash','Card','Debt')),0)
FROM sales s LEFT JOIN users u ON u.id=s.created_by LEFT JOIN warehouses w ON w.id=s.warehouse_id LEFT JOIN cash_registers r ON r.id=s.cash_register_id
WHERE s.status='Posted' AND julianday(s.created_at)>=julianday(@from) AND julianday(s.created_at)<julianday(@to)
UNION ALL
SELECT 1,x.id,x.sale_id,COALESCE(x.created_by,0),COALESCE(u.display_name,''),x.number,COALESCE(w.name,''),COALESCE(r.name,''),x.created_at,
       CAST(x.total_amount AS REAL),COALESCE((SELECT SUM(CAST(i.discount_amount AS REAL)) FROM sale_return_items i WHERE i.return_id=x.id),0),
       COALESCE((SELECT SUM(CAST(i.quantity AS REAL)*CAST(i.unit_cost AS REAL)) FROM sale_return_items i WHERE i.return_id=x.id),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM sale_return_payments p WHERE p.return_id=x.id AND p.payment_type='Cash'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM sale_return_payments p WHERE p.return_id=x.id AND p.payment_type='Card'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM sale_return_payments p WHERE p.return_id=x.id AND p.payment_type='Debt'),0),
       COALESCE((SELECT SUM(CAST(p.amount AS REAL)) FROM sale_return_payments p WHERE p.return_id=x.id AND p.payment_type NOT IN ('Cash','Card','Debt')),0)
FROM sale_returns x LEFT JOIN users u ON u.id=x.created_by LEFT JOIN warehouses w ON w.id=x.warehouse_id LEFT JOIN cash_registers r ON r.id=x.cash_register_id
WHERE x.status='Posted' AND julianday(x.created_at)>=julianday(@from) AND julianday(x.created_at)<julianday(@to)
ORDER BY 9,2;";
                command.Parameters.AddWithValue("@from", from);
                command.Parameters.AddWithValue("@to", to);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // Column 0 tells which branch the row came from. The sign below is applied
                        // after rounding.
                        var isReturn = reader.GetInt64(0) == 1;
                        // A return stored with a positive total of 150.00 yields Revenue -150.00,
                        // so adding every event nets sales against returns.
                        decimal sign = isReturn ? -1m : 1m;
                        // The reader indexes mirror the SELECT list, so a new column must be added
                        // in both branches and here. created_at without an offset is read as UTC
                        // and then shown in local time.
                        result.Add(new DirectorEvent
                        {
                            IsReturn = isReturn, Id = reader.GetInt64(1), OriginalSaleId = reader.GetInt64(2), SellerId = reader.GetInt64(3),
                            Seller = reader.GetString(4), Number = reader.GetString(5), Warehouse = reader.GetString(6), Register = reader.GetString(7),
                            At = DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime(),
                            Revenue = sign * Money(reader.GetDouble(9)), Discount = sign * Money(reader.GetDouble(10)), Cost = sign * Money(reader.GetDouble(11)),
                            Cash = sign * Money(reader.GetDouble(12)), Card = sign * Money(reader.GetDouble(13)), Debt = sign * Money(reader.GetDouble(14)), Other = sign * Money(reader.GetDouble(15))
                        });
                    }
            }
            // The list is empty when the period has no posted documents.
            return result;
        }

        /// <summary>
        /// Current non-zero debts: what each customer owes the shop (kind «Клієнт») and what the
        /// shop owes each supplier for posted purchases less its payments (kind «Постачальник»).
        /// </summary>
        public static List<DirectorDebtRow> ReadDebts(SqliteConnection connection, SqliteTransaction transaction)
        {
            var result = new List<DirectorDebtRow>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The customer branch uses an inner join, so a customer with no debt transactions
                // never appears. The supplier branch takes every supplier, subtracts its payments
                // from the cost of its posted purchase sessions, and drops totals that round to
                // 0.00. ORDER BY 3,2 groups rows by kind, then by name.
                command.CommandText = @"
SELECT c.id,c.name,'Клієнт',COALESCE(SUM(CAST(d.amount AS REAL)),0) amount
FROM customers c JOIN customer_debt_transactions d ON d.customer_id=c.id
GROUP BY c.id,c.name HAVING ROUND(amount,2)<>0
UNION ALL
SELECT s.id,s.name,'Постачальник',
       COALESCE((SELECT SUM(CAST(ps.total_cost AS REAL)) FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' AND p.supplier_id=s.id),0)
     - COALESCE((SELECT SUM(CAST(sp.amount AS REAL)) FROM supplier_payments sp WHERE sp.supplier_id=s.id),0) amount
FROM suppliers s WHERE ROUND(amount,2)<>0
ORDER BY 3,2;";
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        result.Add(new DirectorDebtRow { Id = reader.GetInt64(0), Name = reader.GetString(1), Kind = reader.GetString(2), Amount = Money(reader.GetDouble(3)) });
            }
            return result;
        }

        /// <summary>
        /// The double is converted to decimal and rounded half away from zero, so 0.125 gives 0.13
        /// and -0.125 gives -0.13. Because of this symmetry, a return and its sale round to the
        /// same magnitude.
        /// </summary>
        private static decimal Money(double value) { return decimal.Round((decimal)value, 2, MidpointRounding.AwayFromZero); }
    }
}
