/*
 * Runs a read-only consistency audit over an SQLite database. A fixed sequence of SQL checks
 * compares document headers with their line items, payments, cash movements, debt transactions and
 * stock movements. CheckWorkingDatabase passes the application's effective database path to
 * CheckDatabase, which opens one connection and runs every check in the listed order through
 * AddIssues. Each result row becomes a BusinessLogicAuditIssue in a single
 * BusinessLogicAuditReport, and SaveReport can then write that report to a text file. The report's
 * Issues list is the shared state: AddIssues appends to it and stops at MaxIssues, so once the cap
 * is reached the remaining checks add nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// One anomaly found by a check: Entity comes from the query's first column, Details from its
    /// second, and Code and Area are fixed per check.
    /// </summary>
    public sealed class BusinessLogicAuditIssue
    {
        public string Code { get; set; }
        public string Area { get; set; }
        public string Entity { get; set; }
        public string Details { get; set; }
        public bool IsCritical { get; set; }

        public override string ToString()
        {
            // Produces one line of the saved report, for example "[CRITICAL] SALE_TOTAL · Продажі
            // · Sale #5 S-5 · header=100.00, items=98.00".
            return (IsCritical ? "[CRITICAL] " : "[WARN] ") + Code + " · " + Area + " · " + Entity + " · " + Details;
        }
    }

    public sealed class BusinessLogicAuditReport
    {
        public List<BusinessLogicAuditIssue> Issues { get; } = new List<BusinessLogicAuditIssue>();
        public DateTime CheckedAt { get; set; }
        /// <summary>
        /// Counted again on every access by scanning Issues, so it always matches the current list.
        /// </summary>
        public int CriticalCount { get { int count = 0; foreach (BusinessLogicAuditIssue issue in Issues) if (issue.IsCritical) count++; return count; } }
        /// <summary>
        /// True only when no check returned any row.
        /// </summary>
        public bool IsClean { get { return Issues.Count == 0; } }
        public string ReportPath { get; set; }

        public string ToDisplayText()
        {
            // Also used as the summary line at the top of the saved text file.
            if (IsClean) return "Бізнес-логіка: аномалій не знайдено.";
            return "Знайдено аномалій: " + Issues.Count + ", критичних: " + CriticalCount + ".";
        }
    }

    public sealed class BusinessLogicAuditService
    {
        /// <summary>
        /// Cap on issues across all checks combined, not per check.
        /// </summary>
        private const int MaxIssues = 500;

        /// <summary>
        /// Unlike CheckDatabase, this entry point saves a text report by default.
        /// </summary>
        public BusinessLogicAuditReport CheckWorkingDatabase(bool saveTextReport = true)
        {
            return CheckDatabase(Database.EffectiveDatabasePath, saveTextReport);
        }

        public BusinessLogicAuditReport CheckDatabase(string databasePath, bool saveTextReport = false)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("Не вказано шлях до БД.", "databasePath");
            // CheckedAt is taken before any query runs, in local time.
            BusinessLogicAuditReport report = new BusinessLogicAuditReport { CheckedAt = DateTime.Now };
            // Mode=ReadOnly keeps the checks from writing to the database, and with Pooling=False
            // the file is released when the connection is disposed.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + databasePath + ";Mode=ReadOnly;Pooling=False;Cache=Private"))
            {
                connection.Open();
                // Money checks ignore differences up to 0.011. For example, header 100.00 and
                // items 99.995 differ by 0.005 and pass, while 100.00 and 99.98 differ by 0.02 and
                // are flagged. Because of the LEFT JOIN and COALESCE, a posted sale with no items
                // counts as items 0.
                AddIssues(connection, report, "SALE_TOTAL", "Продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'header=' || printf('%.2f',CAST(s.total_amount AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CAST(line_total AS REAL)) items_total FROM sale_items GROUP BY sale_id) x ON x.sale_id=s.id
WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE(x.items_total,0))>0.011;");
                // The sum of all payment types for a posted sale must equal its header total
                // within the same tolerance.
                AddIssues(connection, report, "SALE_PAYMENT", "Продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'total=' || printf('%.2f',CAST(s.total_amount AS REAL)) || ', payments=' || printf('%.2f',COALESCE(x.paid,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CAST(amount AS REAL)) paid FROM payments GROUP BY sale_id) x ON x.sale_id=s.id
WHERE s.status='Posted' AND ABS(CAST(s.total_amount AS REAL)-COALESCE(x.paid,0))>0.011;");
                // Flags a payment with a type outside Cash/Card/Debt, or with an amount of 0.004
                // or less, so zero and negative amounts are included.
                AddIssues(connection, report, "SALE_PAYMENT_TYPE", "Продажі", true, @"
SELECT 'Payment #' || p.id || ' / Sale #' || p.sale_id,
       'type=' || COALESCE(p.payment_type,'NULL') || ', amount=' || printf('%.2f',CAST(p.amount AS REAL))
FROM payments p
JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted' AND (p.payment_type NOT IN ('Cash','Card','Debt') OR CAST(p.amount AS REAL)<=0.004);");
                // Excludes sales mapped from ClientShop and sales created before the earliest cash
                // shift. If there are no shifts, the '9999-12-31' fallback keeps every sale out.
                // Cash payments and Sale cash movements are expected to carry the same sign.
                AddIssues(connection, report, "SALE_CASH_LINK", "Каса ↔ продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'cash payments=' || printf('%.2f',COALESCE(p.cash_paid,0)) || ', cash movements=' || printf('%.2f',COALESCE(cm.cash_move,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CASE WHEN payment_type='Cash' THEN CAST(amount AS REAL) ELSE 0 END) cash_paid FROM payments GROUP BY sale_id) p ON p.sale_id=s.id
LEFT JOIN (SELECT reference_id,SUM(CAST(amount AS REAL)) cash_move FROM cash_movements WHERE reference_type='Sale' AND movement_type='Sale' GROUP BY reference_id) cm ON cm.reference_id=s.id
WHERE s.status='Posted'
  AND NOT EXISTS(SELECT 1 FROM legacy_entity_map m WHERE m.source_system='ClientShop' AND m.entity_type='Sale' AND m.target_id=s.id)
  AND s.created_at>=COALESCE((SELECT MIN(opened_at) FROM cash_shifts),'9999-12-31')
  AND ABS(COALESCE(p.cash_paid,0)-COALESCE(cm.cash_move,0))>0.011;");
                // Debt-type payments must match CreditSale debt transactions for the same sale;
                // ClientShop-mapped sales are skipped.
                AddIssues(connection, report, "SALE_DEBT_LINK", "Борги ↔ продажі", true, @"
SELECT 'Sale #' || s.id || ' ' || s.number,
       'debt payments=' || printf('%.2f',COALESCE(p.debt_paid,0)) || ', debt rows=' || printf('%.2f',COALESCE(d.debt_amount,0))
FROM sales s
LEFT JOIN (SELECT sale_id,SUM(CASE WHEN payment_type='Debt' THEN CAST(amount AS REAL) ELSE 0 END) debt_paid FROM payments GROUP BY sale_id) p ON p.sale_id=s.id
LEFT JOIN (SELECT sale_id,SUM(CAST(amount AS REAL)) debt_amount FROM customer_debt_transactions WHERE transaction_type='CreditSale' GROUP BY sale_id) d ON d.sale_id=s.id
WHERE s.status='Posted'
  AND NOT EXISTS(SELECT 1 FROM legacy_entity_map m WHERE m.source_system='ClientShop' AND m.entity_type='Sale' AND m.target_id=s.id)
  AND ABS(COALESCE(p.debt_paid,0)-COALESCE(d.debt_amount,0))>0.011;");
                // Same header-versus-items rule as SALE_TOTAL, applied to posted returns.
                AddIssues(connection, report, "RETURN_TOTAL", "Повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'header=' || printf('%.2f',CAST(r.total_amount AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CAST(line_total AS REAL)) items_total FROM sale_return_items GROUP BY return_id) x ON x.return_id=r.id
WHERE r.status='Posted' AND ABS(CAST(r.total_amount AS REAL)-COALESCE(x.items_total,0))>0.011;");
                // The sum of refund payments for a posted return must equal its total.
                AddIssues(connection, report, "RETURN_PAYMENT", "Повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'total=' || printf('%.2f',CAST(r.total_amount AS REAL)) || ', payments=' || printf('%.2f',COALESCE(x.paid,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CAST(amount AS REAL)) paid FROM sale_return_payments GROUP BY return_id) x ON x.return_id=r.id
WHERE r.status='Posted' AND ABS(CAST(r.total_amount AS REAL)-COALESCE(x.paid,0))>0.011;");
                AddIssues(connection, report, "RETURN_PAYMENT_TYPE", "Повернення", true, @"
SELECT 'Return payment #' || p.id || ' / Return #' || p.return_id,
       'type=' || COALESCE(p.payment_type,'NULL') || ', amount=' || printf('%.2f',CAST(p.amount AS REAL))
FROM sale_return_payments p
JOIN sale_returns r ON r.id=p.return_id
WHERE r.status='Posted' AND (p.payment_type NOT IN ('Cash','Card','Debt') OR CAST(p.amount AS REAL)<=0.004);");
                // Only posted returns of posted sales count. The 0.0001 quantity tolerance means
                // sold 2.000 and returned 2.001 is flagged.
                AddIssues(connection, report, "OVER_RETURN", "Повернення", true, @"
SELECT 'Sale item #' || si.id || ' / ' || si.product_name,
       'sold=' || printf('%.3f',CAST(si.quantity AS REAL)) || ', returned=' || printf('%.3f',COALESCE(x.returned,0))
FROM sale_items si
JOIN sales s ON s.id=si.sale_id AND s.status='Posted'
LEFT JOIN (
    SELECT sri.sale_item_id,SUM(CAST(sri.quantity AS REAL)) returned
    FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id
    WHERE sr.status='Posted' GROUP BY sri.sale_item_id
) x ON x.sale_item_id=si.id
WHERE COALESCE(x.returned,0)>CAST(si.quantity AS REAL)+0.0001;");
                // Here the values are added, not subtracted, because a return's cash movement is
                // expected to carry the opposite sign. A 50.00 cash refund with a -50.00 movement
                // sums to 0 and passes.
                AddIssues(connection, report, "RETURN_CASH_LINK", "Каса ↔ повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'cash refund=' || printf('%.2f',COALESCE(p.cash_paid,0)) || ', cash movement=' || printf('%.2f',COALESCE(cm.cash_move,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CASE WHEN payment_type='Cash' THEN CAST(amount AS REAL) ELSE 0 END) cash_paid FROM sale_return_payments GROUP BY return_id) p ON p.return_id=r.id
LEFT JOIN (SELECT reference_id,SUM(CAST(amount AS REAL)) cash_move FROM cash_movements WHERE reference_type='SaleReturn' AND movement_type='Return' GROUP BY reference_id) cm ON cm.reference_id=r.id
WHERE r.status='Posted' AND ABS(COALESCE(p.cash_paid,0)+COALESCE(cm.cash_move,0))>0.011;");
                // Debt refunds and SaleReturn debt transactions are also expected to have opposite
                // signs, so their sum must be near zero.
                AddIssues(connection, report, "RETURN_DEBT_LINK", "Борги ↔ повернення", true, @"
SELECT 'Return #' || r.id || ' ' || r.number,
       'debt refund=' || printf('%.2f',COALESCE(p.debt_paid,0)) || ', debt rows=' || printf('%.2f',COALESCE(d.debt_amount,0))
FROM sale_returns r
LEFT JOIN (SELECT return_id,SUM(CASE WHEN payment_type='Debt' THEN CAST(amount AS REAL) ELSE 0 END) debt_paid FROM sale_return_payments GROUP BY return_id) p ON p.return_id=r.id
LEFT JOIN (SELECT return_id,SUM(CAST(amount AS REAL)) debt_amount FROM customer_debt_transactions WHERE transaction_type='SaleReturn' GROUP BY return_id) d ON d.return_id=r.id
WHERE r.status='Posted' AND ABS(COALESCE(p.debt_paid,0)+COALESCE(d.debt_amount,0))>0.011;");
                // Posted purchase sessions must have a total_cost equal to the sum of their item
                // line totals.
                AddIssues(connection, report, "PURCHASE_TOTAL", "Закупівлі", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'header=' || printf('%.2f',CAST(ps.total_cost AS REAL)) || ', items=' || printf('%.2f',COALESCE(x.items_total,0))
FROM purchase_sessions ps
LEFT JOIN (SELECT session_id,SUM(CAST(line_total AS REAL)) items_total FROM purchase_items GROUP BY session_id) x ON x.session_id=ps.id
WHERE ps.status='Posted' AND ABS(CAST(ps.total_cost AS REAL)-COALESCE(x.items_total,0))>0.011;");
                // Skips ClientShop-mapped sessions and sessions posted before the first
                // PurchaseSession stock movement, and none qualify if no such movement exists.
                // Quantities use the 0.0001 tolerance.
                AddIssues(connection, report, "PURCHASE_STOCK", "Закупівлі ↔ склад", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'items qty=' || printf('%.3f',COALESCE(i.qty,0)) || ', stock qty=' || printf('%.3f',COALESCE(sm.qty,0))
FROM purchase_sessions ps
LEFT JOIN (SELECT session_id,SUM(CAST(quantity AS REAL)) qty FROM purchase_items GROUP BY session_id) i ON i.session_id=ps.id
LEFT JOIN (SELECT reference_id,SUM(CAST(quantity AS REAL)) qty FROM stock_movements WHERE reference_type='PurchaseSession' GROUP BY reference_id) sm ON sm.reference_id=ps.id
WHERE ps.status='Posted'
  AND NOT EXISTS(SELECT 1 FROM legacy_entity_map m WHERE m.source_system='ClientShop' AND m.entity_type='PurchaseSession' AND m.target_id=ps.id)
  AND ps.posted_at>=COALESCE((SELECT MIN(created_at) FROM stock_movements WHERE reference_type='PurchaseSession'),'9999-12-31')
  AND ABS(COALESCE(i.qty,0)-COALESCE(sm.qty,0))>0.0001;");
                // Flags supplier payments with an unknown method or an amount of 0.004 or less,
                // unless they are mapped from ClientShop.
                AddIssues(connection, report, "SUPPLIER_PAYMENT_TYPE", "Постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'method=' || COALESCE(sp.payment_method,'NULL') || ', amount=' || printf('%.2f',CAST(sp.amount AS REAL))
FROM supplier_payments sp
WHERE NOT EXISTS(SELECT 1 FROM legacy_entity_map m WHERE m.source_system='ClientShop' AND m.entity_type='SupplierPaymentSession' AND m.target_id=sp.id)
  AND (sp.payment_method NOT IN ('Cash','Card','BankTransfer','Other','External') OR CAST(sp.amount AS REAL)<=0.004);");
                // A payment bound to a session must point to a posted session whose purchase has
                // the same supplier. The inner joins drop payments whose session or purchase row
                // is absent.
                AddIssues(connection, report, "SUPPLIER_SESSION_LINK", "Постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'payment supplier=' || sp.supplier_id || ', session supplier=' || COALESCE(p.supplier_id,-1)
FROM supplier_payments sp
JOIN purchase_sessions ps ON ps.id=sp.purchase_session_id
JOIN purchases p ON p.id=ps.purchase_id
WHERE sp.purchase_session_id IS NOT NULL AND (ps.status<>'Posted' OR p.supplier_id IS NULL OR p.supplier_id<>sp.supplier_id);");
                // Direct session payments and allocations are each rounded to 2 decimals before
                // summing. For example, total 100.00 with 60.00 paid directly and 40.02 allocated
                // gives 100.02, which exceeds 100.011 and is flagged.
                AddIssues(connection, report, "SUPPLIER_SESSION_OVERPAY", "Постачальники", true, @"
SELECT 'Purchase session #' || ps.id || ' ' || ps.number,
       'total=' || printf('%.2f',CAST(ps.total_cost AS REAL)) || ', paid=' || printf('%.2f',COALESCE(x.paid,0))
FROM purchase_sessions ps
LEFT JOIN (
  SELECT purchase_session_id,SUM(amount) paid FROM (
    SELECT purchase_session_id,ROUND(CAST(amount AS REAL),2) amount FROM supplier_payments WHERE purchase_session_id IS NOT NULL
    UNION ALL
    SELECT purchase_session_id,ROUND(CAST(amount AS REAL),2) amount FROM supplier_payment_allocations
  ) GROUP BY purchase_session_id
) x ON x.purchase_session_id=ps.id
WHERE ps.status='Posted' AND COALESCE(x.paid,0)>ROUND(CAST(ps.total_cost AS REAL),2)+0.011;");
                // Groups allocations by source payment. A source payment is flagged if it is
                // itself bound to a session, allocated to an unposted session or another
                // supplier's purchase, or allocated more than its own amount.
                AddIssues(connection, report, "SUPPLIER_CREDIT_ALLOCATION", "Постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'payment=' || printf('%.2f',CAST(sp.amount AS REAL)) || ', allocated=' || printf('%.2f',SUM(CAST(spa.amount AS REAL)))
FROM supplier_payment_allocations spa
JOIN supplier_payments sp ON sp.id=spa.source_payment_id
JOIN purchase_sessions ps ON ps.id=spa.purchase_session_id
JOIN purchases p ON p.id=ps.purchase_id
GROUP BY sp.id
HAVING sp.purchase_session_id IS NOT NULL OR ps.status<>'Posted' OR p.supplier_id<>sp.supplier_id
    OR SUM(ROUND(CAST(spa.amount AS REAL),2))>ROUND(CAST(sp.amount AS REAL),2)+0.011;");
                // Compares each supplier's lifetime payments with the rounded totals of their
                // posted purchase sessions; suppliers with neither produce 0 against 0.
                AddIssues(connection, report, "SUPPLIER_OVERPAY", "Постачальники", true, @"
SELECT 'Supplier #' || s.id || ' ' || s.name,
       'purchases=' || printf('%.2f',COALESCE(p.total,0)) || ', paid=' || printf('%.2f',COALESCE(sp.paid,0))
FROM suppliers s
LEFT JOIN (SELECT p.supplier_id,SUM(ROUND(CAST(ps.total_cost AS REAL),2)) total FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' GROUP BY p.supplier_id) p ON p.supplier_id=s.id
LEFT JOIN (SELECT supplier_id,SUM(ROUND(CAST(amount AS REAL),2)) paid FROM supplier_payments GROUP BY supplier_id) sp ON sp.supplier_id=s.id
WHERE COALESCE(sp.paid,0)>COALESCE(p.total,0)+0.011;");
                // A Cash payment needs an existing CashOut movement for the same supplier. That
                // movement must reference this payment as SupplierPayment and have an amount that
                // cancels the payment's amount. A non-cash payment must have no movement at all.
                AddIssues(connection, report, "SUPPLIER_CASH_LINK", "Каса ↔ постачальники", true, @"
SELECT 'Supplier payment #' || sp.id,
       'method=' || sp.payment_method || ', movement=' || COALESCE(CAST(sp.cash_movement_id AS TEXT),'NULL')
FROM supplier_payments sp
LEFT JOIN cash_movements cm ON cm.id=sp.cash_movement_id
WHERE (sp.payment_method='Cash' AND (sp.cash_movement_id IS NULL OR cm.id IS NULL OR cm.movement_type<>'CashOut' OR cm.supplier_id<>sp.supplier_id OR ABS(CAST(cm.amount AS REAL)+CAST(sp.amount AS REAL))>0.011 OR cm.reference_type<>'SupplierPayment' OR cm.reference_id<>sp.id))
   OR (sp.payment_method<>'Cash' AND sp.cash_movement_id IS NOT NULL);");
                // The inner join means customers without any debt transactions are never checked.
                AddIssues(connection, report, "NEGATIVE_CUSTOMER_DEBT", "Борги клієнтів", true, @"
SELECT 'Customer #' || c.id || ' ' || c.name,
       'balance=' || printf('%.2f',COALESCE(x.balance,0))
FROM customers c
JOIN (SELECT customer_id,SUM(CAST(amount AS REAL)) balance FROM customer_debt_transactions GROUP BY customer_id) x ON x.customer_id=c.id
WHERE x.balance < -0.011;");
                // A cash register with more than one shift in Open status is flagged.
                AddIssues(connection, report, "MULTIPLE_OPEN_SHIFTS", "Каса", true, @"
SELECT 'Cash register #' || cash_register_id,
       'open shifts=' || COUNT(*)
FROM cash_shifts WHERE status='Open'
GROUP BY cash_register_id HAVING COUNT(*)>1;");
            }
            // The file is written after the connection is disposed. Without saving, ReportPath
            // stays unset.
            if (saveTextReport) report.ReportPath = SaveReport(report);
            return report;
        }

        /// <summary>
        /// Column 0 becomes the entity and column 1 the details. Checks that run after the cap is
        /// reached are not executed at all.
        /// </summary>
        private static void AddIssues(SqliteConnection connection, BusinessLogicAuditReport report, string code, string area, bool critical, string sql)
        {
            if (report.Issues.Count >= MaxIssues) return;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // The cap is checked on each row, so a query that reaches it partway through
                    // stops adding rows.
                    while (reader.Read() && report.Issues.Count < MaxIssues)
                    {
                        // A NULL entity shows as "—", and a missing or NULL second column becomes
                        // an empty string.
                        report.Issues.Add(new BusinessLogicAuditIssue
                        {
                            Code = code,
                            Area = area,
                            Entity = reader.IsDBNull(0) ? "—" : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture),
                            Details = reader.FieldCount < 2 || reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                            IsCritical = critical
                        });
                    }
                }
            }
        }

        private static string SaveReport(BusinessLogicAuditReport report)
        {
            Directory.CreateDirectory(AppPaths.ExportDirectory);
            // The file name uses the save time rather than CheckedAt, to the second. A second save
            // within the same second targets the same file and replaces it.
            string path = Path.Combine(AppPaths.ExportDirectory, "business-logic-audit-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            StringBuilder text = new StringBuilder();
            text.AppendLine("OutPOSt Business Logic Audit");
            text.AppendLine("Checked: " + report.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            text.AppendLine(report.ToDisplayText());
            text.AppendLine();
            foreach (BusinessLogicAuditIssue issue in report.Issues) text.AppendLine(issue.ToString());
            // Printed whenever the list is at the cap, because further anomalies may exist that no
            // check got to report.
            if (report.Issues.Count >= MaxIssues) text.AppendLine("[WARN] Ліміт відображення досягнуто; у базі можуть бути додаткові аномалії.");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            return path;
        }
    }
}
