/*
 * Self-tests for purchasing, supplier orders and payroll. Each is a static Run that sets up data,
 * calls the repository or policy under test, and asserts through Check and Throws from
 * SelfTestChecks. The purchase and supplier-order tests first call RequireIsolatedDatabase and
 * create a product through CatalogStockFixtures. They then read results back as text with raw SQL
 * through Scalar and ScalarLong. The reconciliation test calls only the policy. The payroll test
 * checks the pure calculations first and stops before touching users and saved documents unless
 * Database.IsAutomatedTestContext is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// A posted purchase line is rounded to kopecks (1.5 × 33.33 = 49.995 → 50.00), the session
    /// total is the sum of the rounded lines, and the stock grows by the exact quantity.
    /// </summary>
    internal static class PurchaseRoundingSelfTest
    {
        internal static void Run()
        {
            // Called before any data is written, since the test creates purchases and stock rows
            // and removes none of them.
            RequireIsolatedDatabase("Purchase rounding");
            long productId = CatalogStockFixtures.Product("97201", "QA округлення закупівлі");
            var purchases = new PurchaseRepository();
            long purchaseId = purchases.CreatePurchase(new Purchase { WarehouseId = 1, SupplierName = "QA rounding", DocumentDate = DateTime.Today }, 1);
            long sessionId = purchases.CreateDraftSession(purchaseId, 1);
            var session = purchases.GetSessionById(sessionId);
            // PostSession receives only the session id, so the line added to this loaded object
            // must be saved with SaveDraftSession first.
            session.Items.Add(new PurchaseItem
            {
                ProductId = productId, InternalCode = "97201", ProductName = "QA округлення закупівлі", UnitName = "шт",
                Quantity = 1.5m, UnitCost = 33.33m, RetailPrice = 15m, CurrentRetailPrice = 15m, MarkupPercent = 30m
            });
            purchases.SaveDraftSession(session, 1);
            purchases.PostSession(sessionId, 1, null, null);
            // Scalar returns text, so the stored amounts are parsed with the invariant culture to
            // compare them as decimals whatever the machine's locale.
            decimal line = decimal.Parse(Scalar("SELECT line_total FROM purchase_items WHERE session_id=" + sessionId + ";"), CultureInfo.InvariantCulture);
            decimal total = decimal.Parse(Scalar("SELECT total_cost FROM purchase_sessions WHERE id=" + sessionId + ";"), CultureInfo.InvariantCulture);
            Check(line == 50m && total == 50m, "Purchase line or session total was not rounded to kopecks: " + line + " / " + total + ".");
            // The quantities are summed as REAL and compared as text, so the check passes only
            // when the stored movements add up to the string 1.5.
            Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId + ";") == "1.5", "Posting did not add exactly 1.5 to stock.");
            Check(Scalar("SELECT status FROM purchase_sessions WHERE id=" + sessionId + ";") == "Posted", "The session was not posted.");
        }
    }

    /// <summary>
    /// Purchase stock reconciliation: a negative count or a count without a book snapshot is
    /// invalid, floating noise is no correction, and only a change that is both large and many
    /// times the book stock is high risk.
    /// </summary>
    internal static class PurchaseReconciliationSelfTest
    {
        internal static void Run()
        {
            // Argument order as used here is book snapshot, counted quantity, unit; a count of −1
            // against a book stock of 5 must be invalid.
            Check(!PurchaseReconciliationSafetyPolicy.Evaluate(5m, -1m, "шт").IsValid, "A negative count was accepted.");
            Check(!PurchaseReconciliationSafetyPolicy.Evaluate(null, 3m, "шт").IsValid, "A count without a book snapshot was accepted.");
            // A difference of 0.00000000000001 kg must produce no reconciliation at all, not a
            // tiny correction.
            Check(!PurchaseReconciliationSafetyPolicy.Evaluate(5.00000000000001m, 5m, "кг").HasReconciliation, "Floating noise became a correction.");
            var ordinary = PurchaseReconciliationSafetyPolicy.Evaluate(20m, 90m, "шт");
            // Book 20, count 90: the difference is 70, which is 3.5 times the book stock, so it
            // must be accepted without being marked high risk.
            Check(ordinary.HasReconciliation && ordinary.Difference == 70m && !ordinary.IsHighRisk, "A change under five times the book stock was high risk.");
            var risky = PurchaseReconciliationSafetyPolicy.Evaluate(0m, 60m, "шт");
            // Book 0, count 60: a change of 60 on an empty stock must be high risk and must carry
            // a reason text.
            Check(risky.HasReconciliation && risky.IsHighRisk && !string.IsNullOrEmpty(risky.RiskReason), "A large change on an empty book stock was not high risk.");
        }
    }

    /// <summary>
    /// Supplier order workflow: a draft cannot be received, a cancelled order stays cancelled and
    /// cannot be received either, and the remaining quantity never goes below zero.
    /// </summary>
    internal static class SupplierOrderWorkflowSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Supplier order workflow");
            long productId = CatalogStockFixtures.Product("97202", "QA замовлення постачальнику");
            string now = DateTime.UtcNow.ToString("o");
            // The supplier, order and item are inserted directly with SQL, so the order starts in
            // Draft without going through the repository; the item stores quantity 10 and cost 4.5
            // as text.
            Execute("INSERT INTO suppliers(name,is_active,created_at,updated_at) VALUES('QA supplier order',1,'" + now + "','" + now + "');");
            long supplierId = ScalarLong("SELECT id FROM suppliers WHERE name='QA supplier order';");
            Execute("INSERT INTO supplier_orders(number,supplier_id,warehouse_id,status,order_date,created_by,created_at) VALUES('QA-SO-1'," + supplierId + ",1,'Draft','" + DateTime.Today.ToString("yyyy-MM-dd") + "',1,'" + now + "');");
            long orderId = ScalarLong("SELECT id FROM supplier_orders WHERE number='QA-SO-1';");
            Execute("INSERT INTO supplier_order_items(supplier_order_id,product_id,ordered_quantity,unit_cost) VALUES(" + orderId + "," + productId + ",'10','4.5');");
            var repository = new ReplenishmentRepository();
            // The same ReceiveRemaining call is tried twice, on the draft and after cancelling,
            // and both attempts must throw InvalidOperationException.
            Throws<InvalidOperationException>(() => repository.ReceiveRemaining(orderId, 1), "A draft order was received.");
            repository.CancelOrder(orderId, 1);
            Check(repository.GetOrder(orderId).Status == "Cancelled", "The order was not cancelled.");
            Throws<InvalidOperationException>(() => repository.ReceiveRemaining(orderId, 1), "A cancelled order was received.");
            // Both refused receipts together must have left no stock movement for the product.
            Check(Scalar("SELECT COUNT(*) FROM stock_movements WHERE product_id=" + productId + ";") == "0", "A refused receipt changed stock.");
            // Ordered 5, received 4, rejected 3: 5 − 4 − 3 would be −2, and the test expects 0.
            Check(new SupplierOrderItem { OrderedQuantity = 5m, ReceivedQuantity = 4m, RejectedQuantity = 3m }.RemainingQuantity == 0m, "Remaining quantity went below zero.");
        }
    }

    /// <summary>
    /// Director and payroll: the daily turnover bonus steps at its threshold, the guaranteed
    /// minimum and the limit bound the accrual, advances never make the payable negative, and the
    /// director cabinet opens only for the active main administrator.
    /// </summary>
    internal static class DirectorPayrollSelfTest
    {
        internal static void Run()
        {
            var steps = new PayrollRule { DailySteps = true, StepThreshold = 5000m, StepSize = 1000m, StepAmount = 50m };
            // With threshold 5000, step size 1000 and amount 50, the test expects 0 just under the
            // threshold, 50 at it and 150 at 7999.
            Check(PayrollRepository.Step(steps, 4999.99m) == 0m && PayrollRepository.Step(steps, 5000m) == 50m && PayrollRepository.Step(steps, 7999m) == 150m, "Daily turnover steps are wrong.");

            // Rate 500 per day plus 5 percent of net revenue, with the accrual bounded between
            // 2000 and 3000.
            var rule = new PayrollRule { FixedMode = "Day", Rate = 500m, CommissionBase = "NetRevenue", Percent = 5m, Minimum = 2000m, Maximum = 3000m };
            var range = new AnalyticsQuery { FromLocal = new DateTime(2026, 10, 1), ToLocalExclusive = new DateTime(2026, 10, 8), AsOfLocal = new DateTime(2026, 10, 8) };
            var facts = new PayrollFacts { Days = 2, Sales = 10000m, Returns = 1000m };
            var low = PayrollRepository.Calculate("QA", rule, new PayrollInput { EmployeeId = 2, Range = range }, facts);
            // 2 days × 500 + 5 % of 9000 = 1450, raised to the 2000 minimum.
            Check(low.Fixed == 1000m && low.Commission == 450m && low.Accrued == 2000m, "The guaranteed minimum was not applied.");
            // The same facts object is changed and reused: 5 days × 500 plus 5 % of 40000 gives
            // 4500, which the 3000 limit cuts down; the 5000 advance exceeds that, so the payable
            // must be 0 rather than −2000.
            facts.Days = 5; facts.Sales = 41000m;
            var high = PayrollRepository.Calculate("QA", rule, new PayrollInput { EmployeeId = 2, Range = range, Advance = 5000m, Reason = "QA аванс" }, facts);
            Check(high.Accrued == 3000m && high.Payable == 0m, "The limit or the non-negative payable was not applied.");

            // Everything below reads user 1 and writes payroll rules and documents, so it runs
            // only in the automated test context.
            if (!Database.IsAutomatedTestContext) return;
            var director = new UserRepository().GetById(1);
            // Demand must pass for user 1 without throwing, and must throw
            // UnauthorizedAccessException for an unknown id.
            DirectorAccess.Demand(director);
            Throws<UnauthorizedAccessException>(() => DirectorAccess.Demand(new User { Id = 987654 }), "The director cabinet opened for an unknown user.");
            var payroll = new PayrollRepository();
            payroll.SaveRule(director, new PayrollRule { EmployeeId = director.Id, FixedMode = "Day", Rate = 100m }, "QA ставка");
            // With the saved rule of 100 per day and one manually entered day, the expected
            // payable is 100.
            var preview = payroll.Preview(director, new PayrollInput
            {
                EmployeeId = director.Id, ManualTime = true, Days = 1, Reason = "QA розрахунок",
                Range = new AnalyticsQuery { Period = "Custom", FromLocal = DateTime.Today.AddDays(-2), ToLocalExclusive = DateTime.Today.AddDays(-1), AsOfLocal = DateTime.Now }
            });
            // The same operation id is passed to both saves, so the second call must return the
            // first document's id instead of creating another document.
            var operation = Guid.NewGuid();
            long document = payroll.SavePreview(director, preview, operation);
            Check(preview.Payable == 100m && payroll.SavePreview(director, preview, operation) == document, "A retried payroll save created a second document.");
            // Exactly one document with that id and status Saved must be listed.
            Check(payroll.Documents(director).Count(x => x.Id == document && x.Status == "Saved") == 1, "The saved payroll snapshot is missing.");
        }
    }
}
