/*
 * Posts point-of-sale receipts into a SQLite database and reads them back for history lists,
 * period totals and today's counters. It also offers two corrections to sales that are already
 * posted. PostSale validates and prices the cart in memory first. It then writes the sale, its
 * lines, stock and cash movements, debt, promotions, receipt queues, audit, outbox and loyalty
 * rows inside one write transaction, and commits only after every step has succeeded.
 * RecalculateExactTotals and ChangeSinglePaymentType rewrite a posted sale paid by a single cash
 * or card payment, and only while no fiscal record stands in the way; both then call
 * RecalculateShiftAfterPaymentEdit for the affected cash shift. Money goes into the database as
 * invariant-culture text through ToDb and comes back through ToDecimal, and timestamps are stored
 * as UTC round-trip strings, so each date window is built as local-day bounds turned into the same
 * string form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Accounting;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// The class has no fields. Each public method opens its own connection through
    /// Database.OpenConnection. The private static helpers take the caller's connection and
    /// transaction, so their reads and writes join that transaction.
    /// </summary>
    public sealed class SaleRepository
    {
        /// <summary>
        /// Returns the new sales row id. The Sale object is both input and output: totals, line
        /// totals, unit costs, item ids, negative-stock warnings and normalised payment types are
        /// written back into it, while Id, Number and CreatedAt are filled only after the commit.
        /// The three receipt flags decide which queue receives the sale. negativeStockAuthorization
        /// carries the seller confirmation or the approver id that the stock policy may require.
        /// </summary>
        public long PostSale(Sale sale, long userId, bool enqueueFiscalReceipt = false, bool enqueueMiniT400Receipt = false, NegativeStockAuthorization negativeStockAuthorization = null, bool deferMiniT400Receipt = false)
        {
            // This runs before any argument check, so a request for any receipt queue goes through
            // LiteEdition.DemandFullFeature even when the sale would be rejected below.
            if ((enqueueFiscalReceipt || enqueueMiniT400Receipt || deferMiniT400Receipt)) OutPOSt.Infrastructure.LiteEdition.DemandFullFeature();
            if (sale == null) throw new ArgumentNullException("sale");
            // A positive Id is assigned only after a successful commit, so this refuses to post
            // the same Sale object a second time.
            if (sale.Id > 0) throw new InvalidOperationException("Цей продаж уже проведений. Повторне проведення заборонено.");
            if (sale.Items == null || sale.Items.Count == 0) throw new InvalidOperationException("У чеку немає товарів.");
            // Warehouse and cash register must both be chosen; the sale row, the stock evaluation
            // and the stock and cash movements all reference them.
            if (sale.WarehouseId <= 0) throw new InvalidOperationException("Не вибрано склад.");
            if (sale.CashRegisterId <= 0) throw new InvalidOperationException("Не вибрано касу.");

            // Totals are rebuilt from the lines on every call. Whatever the caller put into
            // Subtotal, DiscountAmount and TotalAmount is discarded.
            sale.Subtotal = 0;
            sale.DiscountAmount = 0;
            sale.TotalAmount = 0;

            foreach (SaleItem item in sale.Items)
            {
                // Each line must point at a product, even a service line, because
                // GetProductMinimumPrice later looks the product up and refuses missing or
                // inactive ones.
                if (item.ProductId <= 0) throw new InvalidOperationException("Одна з позицій не має товару.");
                // Whether a quantity is valid depends on the unit, as judged by
                // UnitRules.IsValidQuantity, so UnitName and Quantity are checked together.
                if (!UnitRules.IsValidQuantity(item.UnitName, item.Quantity))
                    throw new InvalidOperationException("Кількість повинна бути більшою за нуль: " + item.ProductName + ".");
                if (item.UnitPrice < 0)
                    throw new InvalidOperationException("Ціна не може бути від'ємною.");

                // Gross is rounded to kopecks away from zero before the discount is checked. For
                // example, 3 × 12.345 = 37.035 becomes 37.04, and any discount up to 37.04 (plus
                // the 0.0001 tolerance) is accepted.
                decimal gross = decimal.Round(item.Quantity * item.UnitPrice, 2, MidpointRounding.AwayFromZero);
                if (item.DiscountAmount < 0 || item.DiscountAmount > gross + 0.0001m)
                    throw new InvalidOperationException("Знижка позиції перевищує її вартість.");
                // The line total is whatever PricingRules.ToSaleLineTotal makes of gross minus
                // discount; in the example, a 2.00 discount passes 35.04 to it.
                // BuildExactTotalRecalculationPreview repeats the same formula, so the two must
                // change together.
                item.LineTotal = PricingRules.ToSaleLineTotal(gross - item.DiscountAmount);
                sale.DiscountAmount += item.DiscountAmount;
                // Subtotal is built as line total plus discount, not from gross, so it reflects
                // any adjustment ToSaleLineTotal made to the line.
                sale.Subtotal += item.LineTotal + item.DiscountAmount;
                sale.TotalAmount += item.LineTotal;
            }
            // These roundings use decimal.Round's default midpoint-to-even rule, unlike the
            // away-from-zero rounding applied to each gross amount.
            sale.Subtotal = decimal.Round(sale.Subtotal, 2);
            sale.DiscountAmount = decimal.Round(sale.DiscountAmount, 2);
            sale.TotalAmount = decimal.Round(sale.TotalAmount, 2);

            // Any total at or below 0.004 counts as zero, so a receipt fully discounted to 0.00 is
            // rejected.
            if (sale.TotalAmount <= 0.004m)
                throw new InvalidOperationException("Сума продажу повинна бути більшою за нуль.");

            // A null Payments list becomes an empty one, so the count check gives the no-payment
            // message instead of a null reference.
            List<Payment> payments = sale.Payments ?? new List<Payment>();
            if (payments.Count == 0)
                throw new InvalidOperationException("Для продажу не вказано спосіб оплати.");

            decimal paymentsTotal = 0m;
            foreach (Payment payment in payments)
            {
                // A null entry aborts the sale; it is not skipped.
                if (payment == null) throw new InvalidOperationException("Порожній запис оплати в чеку.");
                // Payment types are made canonical here as Cash, Card or Debt, and any other value
                // aborts the sale. Every later comparison, and the payments rows written below,
                // rely on this exact casing.
                payment.PaymentType = NormalizeSalePaymentType(payment.PaymentType);
                // Each amount is rounded before the zero check. 0.004 and 0.005 both round to 0.00
                // and are rejected, while 0.006 becomes 0.01.
                payment.Amount = decimal.Round(payment.Amount, 2);
                if (payment.Amount <= 0.004m)
                    throw new InvalidOperationException("Кожна оплата в чеку повинна бути більшою за нуль.");
                paymentsTotal += payment.Amount;
            }
            sale.Payments = payments;
            // The payments must match the total to the kopeck, with no tolerance. For a 45.04
            // total, Cash 20.00 plus Card 25.03 fails.
            if (decimal.Round(paymentsTotal, 2) != decimal.Round(sale.TotalAmount, 2))
                throw new InvalidOperationException("Сума оплат не збігається із сумою чека.");

            // Debt parts are summed because several Debt payments may appear. Any debt requires a
            // customer here and, inside the transaction, must pass ValidateCustomerCredit.
            decimal debtAmount = 0m;
            foreach (Payment payment in sale.Payments ?? new List<Payment>())
                if (string.Equals(payment.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase))
                    debtAmount += payment.Amount;
            debtAmount = decimal.Round(debtAmount, 2);
            if (debtAmount > 0m && (!sale.CustomerId.HasValue || sale.CustomerId.Value <= 0))
                throw new InvalidOperationException("Для продажу в борг обов'язково виберіть клієнта.");

            // cashAmount decides whether an open cash shift is required. It is also the single
            // amount written as the sale's cash movement, however many cash payments there are.
            decimal cashAmount = 0m;
            foreach (Payment payment in sale.Payments ?? new List<Payment>())
                if (string.Equals(payment.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                    cashAmount += payment.Amount;
            cashAmount = decimal.Round(cashAmount, 2);

            // This is called before the connection and transaction are opened, so it takes no part
            // in the sale transaction.
            LiteEdition.EnsureLocalCashShift(userId);
            // Every write below shares this one write transaction. The catch at the end rolls
            // everything back and rethrows, so either the whole sale is stored or none of it is.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    LoyaltyProgramRepository.ValidateSale(connection, tx, sale);
                    // The credit check runs in the same transaction that will insert the new debt
                    // row, so it sees the balance the new debt row will be added to.
                    if (debtAmount > 0m)
                        ValidateCustomerCredit(connection, tx, sale.CustomerId.Value, debtAmount);

                    // cashShiftId stays null for a sale without cash, so such a sale never needs
                    // an open shift.
                    long? cashShiftId = null;
                    if (cashAmount > 0m)
                        cashShiftId = CashRepository.RequireOpenShift(connection, tx, sale.CashRegisterId);

                    // This is called before anything below reads item.IsService or item.ItemKind,
                    // so the stock evaluation, costing and line inserts all branch on the frozen
                    // kinds.
                    ServiceCatalogPolicy.FreezeSaleKinds(connection, tx, sale.Items);
                    var negativeStockControl = new NegativeStockControlRepository();
                    // The evaluation yields two lists. RestrictedRows decide whether the policy
                    // below can stop the sale; NegativeRows are reported in the audit details, the
                    // SALE_POSTED log and sale.NegativeStockWarnings.
                    var negativeStockEvaluation = negativeStockControl.Evaluate(connection, tx, sale.Items, sale.WarehouseId);
                    List<NegativeStockEvaluationRow> negativeRows = negativeStockEvaluation.NegativeRows;
                    if (negativeStockEvaluation.RestrictedRows.Count > 0)
                    {
                        // How each policy treats restricted rows: Warn needs
                        // SellerConfirmedWarning. Block always refuses. AdminOverride needs an
                        // approver id that IsAuthorizedApprover accepts within this transaction,
                        // and it alone throws UnauthorizedAccessException. Any other policy value
                        // lets the restricted rows through.
                        NegativeStockPolicy policy = negativeStockEvaluation.Settings.Policy;
                        if (policy == NegativeStockPolicy.Warn && (negativeStockAuthorization == null || !negativeStockAuthorization.SellerConfirmedWarning))
                            throw new InvalidOperationException("Продаж створить від’ємний залишок. Потрібне явне підтвердження продавця.");
                        if (policy == NegativeStockPolicy.Block)
                            throw new InvalidOperationException("Продаж заблоковано налаштуванням контролю залишків. Зменште кількість або оформіть виняток для товару/групи.");
                        if (policy == NegativeStockPolicy.AdminOverride &&
                            (negativeStockAuthorization == null ||
                             negativeStockAuthorization.ApprovedByUserId == null ||
                             !NegativeStockControlRepository.IsAuthorizedApprover(connection, tx, negativeStockAuthorization.ApprovedByUserId.Value)))
                            throw new UnauthorizedAccessException("Продаж понад залишок потребує PIN-підтвердження активного користувача з відповідним правом.");
                    }
                    // Each warning reads like "Milk (5 → -2)" for current stock 5 and projected
                    // stock −2, with " [source]" added for exception rows. Numbers show up to
                    // three decimals in the current culture.
                    List<string> negativeStockItems = negativeRows
                        .Select(x => x.ProductName + " (" + x.CurrentStock.ToString("0.###") + " → " + x.ProjectedStock.ToString("0.###") + ")" + (x.IsException ? " [" + x.ExceptionSource + "]" : string.Empty))
                        .ToList();

                    foreach (SaleItem item in sale.Items)
                    {
                        // The minimum price is compared with the effective unit price after
                        // discount. A line total of 35.04 over quantity 3 gives 11.68, so a
                        // minimum of 11.70 rejects the sale, while a minimum of 11.68 passes
                        // thanks to the 0.0001 tolerance. A minimum of 0 disables the check.
                        decimal minimumPrice = GetProductMinimumPrice(connection, tx, item.ProductId);
                        decimal soldUnitPrice = item.Quantity == 0 ? 0 : item.LineTotal / item.Quantity;
                        if (minimumPrice > 0 && soldUnitPrice + 0.0001m < minimumPrice)
                            throw new InvalidOperationException("Ціна товару нижча за мінімально дозволену: " + item.ProductName + ".");
                    }

                    // One UTC round-trip timestamp is shared by every row this sale writes, so all
                    // of them carry identical created_at text. The period queries compare that
                    // text as strings.
                    DateTime nowUtc = DateTime.UtcNow;
                    string nowText = nowUtc.ToString("o");
                    // The batch plan is computed before any stock movement of this sale is
                    // inserted, and it is applied only after every line has been written.
                    BatchFlowRepository.SalePlan batchPlan = BatchFlowRepository.PlanSale(connection, tx, sale.Items, sale.WarehouseId);

                    using (SqliteCommand insertSale = connection.CreateCommand())
                    {
                        insertSale.Transaction = tx;
                        // The number column gets a placeholder first, because the real number is
                        // derived from the row id that last_insert_rowid() returns in the same
                        // command.
                        insertSale.CommandText = @"
INSERT INTO sales(number, warehouse_id, cash_register_id, customer_id, status, subtotal,
                  discount_amount, total_amount, created_by, created_at, posted_at)
VALUES('PENDING', @warehouseId, @cashRegisterId, @customerId, 'Posted', @subtotal,
       @discount, @total, @userId, @now, @now);
SELECT last_insert_rowid();";
                        insertSale.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                        insertSale.Parameters.AddWithValue("@cashRegisterId", sale.CashRegisterId);
                        // A sale without a customer stores NULL, which the history queries turn
                        // into an empty customer name.
                        insertSale.Parameters.AddWithValue("@customerId", sale.CustomerId.HasValue ? (object)sale.CustomerId.Value : DBNull.Value);
                        insertSale.Parameters.AddWithValue("@subtotal", ToDb(sale.Subtotal));
                        insertSale.Parameters.AddWithValue("@discount", ToDb(sale.DiscountAmount));
                        insertSale.Parameters.AddWithValue("@total", ToDb(sale.TotalAmount));
                        insertSale.Parameters.AddWithValue("@userId", userId);
                        insertSale.Parameters.AddWithValue("@now", nowText);
                        long saleId = Convert.ToInt64(insertSale.ExecuteScalar());

                        // D6 pads to at least six digits: id 42 gives SALE-000042, and id 1234567
                        // gives SALE-1234567.
                        string saleNumber = "SALE-" + saleId.ToString("D6");
                        using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.Transaction = tx;
                            update.CommandText = "UPDATE sales SET number=@number WHERE id=@id;";
                            update.Parameters.AddWithValue("@number", saleNumber);
                            update.Parameters.AddWithValue("@id", saleId);
                            update.ExecuteNonQuery();
                        }

                        // This audit row is written whenever any negative row exists, even when
                        // the policy needed no confirmation. It records the policy name, who
                        // confirmed or approved, and the warning strings.
                        if (negativeRows.Count > 0)
                        {
                            using (SqliteCommand audit = connection.CreateCommand())
                            {
                                audit.Transaction = tx;
                                audit.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_NEGATIVE_STOCK_ALLOWED', 'Sale', @saleId, @details, @now);";
                                audit.Parameters.AddWithValue("@userId", userId);
                                audit.Parameters.AddWithValue("@saleId", saleId);
                                audit.Parameters.AddWithValue("@details", "Режим=" + negativeStockEvaluation.Settings.Policy.ToString() + (negativeStockAuthorization != null && negativeStockAuthorization.SellerConfirmedWarning ? "; продавець підтвердив" : string.Empty) + (negativeStockAuthorization != null && negativeStockAuthorization.ApprovedByUserId.HasValue ? "; підтвердив користувач #" + (negativeStockAuthorization.ApprovedByUserId.Value) : string.Empty) + "; позиції: " + string.Join(", ", negativeStockItems));
                                audit.Parameters.AddWithValue("@now", nowText);
                                audit.ExecuteNonQuery();
                            }
                        }

                        // Lines are inserted in cart order. Each line's row id is written back
                        // into item.Id before PersistSaleItem uses it.
                        foreach (SaleItem item in sale.Items)
                        {
                            // Services keep the cost the caller supplied. Goods take the product's
                            // purchase_price through GetProductAverageCost. The chosen value is
                            // stored on the line, on the stock movement and on the item object.
                            decimal unitCost = item.IsService ? item.UnitCost : GetProductAverageCost(connection, tx, item.ProductId);
                            item.UnitCost = unitCost;

                            using (SqliteCommand insertItem = connection.CreateCommand())
                            {
                                insertItem.Transaction = tx;
                                insertItem.CommandText = @"
INSERT INTO sale_items(sale_id, product_id, product_code, barcode, product_name, sku, unit_name,
                       quantity, unit_price, discount_amount, line_total, unit_cost, item_kind, service_cost_known)
VALUES(@saleId, @productId, @productCode, @barcode, @productName, @sku, @unitName,
       @quantity, @unitPrice, @discount, @lineTotal, @unitCost, @itemKind, @serviceCostKnown);
SELECT last_insert_rowid();";
                                insertItem.Parameters.AddWithValue("@saleId", saleId);
                                insertItem.Parameters.AddWithValue("@productId", item.ProductId);
                                insertItem.Parameters.AddWithValue("@productCode", string.IsNullOrWhiteSpace(item.InternalCode) ? (object)DBNull.Value : item.InternalCode);
                                insertItem.Parameters.AddWithValue("@barcode", string.IsNullOrWhiteSpace(item.Barcode) ? (object)DBNull.Value : item.Barcode);
                                insertItem.Parameters.AddWithValue("@productName", item.ProductName ?? string.Empty);
                                insertItem.Parameters.AddWithValue("@sku", string.IsNullOrWhiteSpace(item.Sku) ? (object)DBNull.Value : item.Sku);
                                // A blank unit name is stored as "шт", so every stored line
                                // carries a unit name.
                                insertItem.Parameters.AddWithValue("@unitName", string.IsNullOrWhiteSpace(item.UnitName) ? "шт" : item.UnitName);
                                insertItem.Parameters.AddWithValue("@quantity", ToDb(item.Quantity));
                                insertItem.Parameters.AddWithValue("@unitPrice", ToDb(item.UnitPrice));
                                insertItem.Parameters.AddWithValue("@discount", ToDb(item.DiscountAmount));
                                insertItem.Parameters.AddWithValue("@lineTotal", ToDb(item.LineTotal));
                                insertItem.Parameters.AddWithValue("@unitCost", ToDb(unitCost));
                                insertItem.Parameters.AddWithValue("@itemKind", item.ItemKind);
                                // Only an explicit false stores 0; every other value stores 1.
                                // GetById reads the column back as true only when it equals 1.
                                insertItem.Parameters.AddWithValue("@serviceCostKnown", item.ServiceCostKnown != false ? 1 : 0);
                                item.Id = Convert.ToInt64(insertItem.ExecuteScalar(), CultureInfo.InvariantCulture);

                                // This runs right after the line insert, so it can reference the
                                // new sale_items id.
                                PrroFiscalMarkPersistence.PersistSaleItem(connection, tx, item.Id, item);
                            }

                            // Services create no stock movement. Goods move out as a negative
                            // quantity, so selling 3 writes −3 against the sale's warehouse at the
                            // line's unit cost.
                            if (!item.IsService)
                            {
                                using (SqliteCommand movement = connection.CreateCommand())
                                {
                                    movement.Transaction = tx;
                                    movement.CommandText = @"
INSERT INTO stock_movements(product_id, warehouse_id, movement_type, quantity, unit_cost,
                            reference_type, reference_id, user_id, created_at)
VALUES(@productId, @warehouseId, 'Sale', @quantity, @unitCost,
       'Sale', @saleId, @userId, @now);";
                                    movement.Parameters.AddWithValue("@productId", item.ProductId);
                                    movement.Parameters.AddWithValue("@warehouseId", sale.WarehouseId);
                                    movement.Parameters.AddWithValue("@quantity", ToDb(-item.Quantity));
                                    movement.Parameters.AddWithValue("@unitCost", ToDb(unitCost));
                                    movement.Parameters.AddWithValue("@saleId", saleId);
                                    movement.Parameters.AddWithValue("@userId", userId);
                                    movement.Parameters.AddWithValue("@now", nowText);
                                    movement.ExecuteNonQuery();
                                }
                            }
                        }

                        // The batch plan made before the inserts is applied now that every line
                        // and movement exists, tagged with the sale id and the shared timestamp.
                        BatchFlowRepository.ApplySale(connection, tx, batchPlan, saleId, userId, nowText);
                        // A promotion is recorded only when loyalty plus promotion discount
                        // explain the line discount within 0.011. A 5.00 discount made of 2.00
                        // loyalty and 3.00 promotion qualifies; if the discount became 4.00, the
                        // 1.00 gap excludes the line. Qualifying lines are grouped, so each
                        // promotion gets one row holding its summed promotion discount.
                        foreach (var promotion in sale.Items.Where(x => x.PromotionId.HasValue && x.PromotionDiscountAmount > 0m && Math.Abs(x.DiscountAmount - x.LoyaltyDiscountAmount - x.PromotionDiscountAmount) < 0.011m).GroupBy(x => x.PromotionId.Value))
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = tx;
                                command.CommandText = "\r\nINSERT INTO sale_promotions(sale_id,promotion_id,discount_amount)\r\nVALUES(@sale,@promotion,@discount);";
                                command.Parameters.AddWithValue("@sale", saleId);
                                command.Parameters.AddWithValue("@promotion", promotion.Key);
                                command.Parameters.AddWithValue("@discount", ToDb(promotion.Sum(x => x.PromotionDiscountAmount)));
                                command.ExecuteNonQuery();
                            }
                        }

                        // One payments row is written per payment, in list order, with the
                        // canonical types set during validation.
                        foreach (Payment payment in sale.Payments)
                        {
                            using (SqliteCommand insertPayment = connection.CreateCommand())
                            {
                                insertPayment.Transaction = tx;
                                insertPayment.CommandText = @"
INSERT INTO payments(sale_id, payment_type, amount, created_at)
VALUES(@saleId, @type, @amount, @now);";
                                insertPayment.Parameters.AddWithValue("@saleId", saleId);
                                insertPayment.Parameters.AddWithValue("@type", payment.PaymentType);
                                insertPayment.Parameters.AddWithValue("@amount", ToDb(payment.Amount));
                                insertPayment.Parameters.AddWithValue("@now", nowText);
                                insertPayment.ExecuteNonQuery();
                            }
                        }

                        // One cash movement carries the whole cash part. It is linked to the shift
                        // RequireOpenShift returned and labelled with the sale number.
                        if (cashAmount > 0m && cashShiftId.HasValue)
                            CashRepository.InsertMovement(connection, tx, cashShiftId.Value, sale.CashRegisterId, "Sale", cashAmount, "Sale", saleId, saleNumber, userId, nowText);

                        // The debt part becomes a CreditSale transaction for the customer.
                        // ValidateCustomerCredit sums this table as the current debt, so this row
                        // raises the balance seen by the next credit sale. Only the date part of
                        // DebtDueDate is kept.
                        if (debtAmount > 0m)
                        {
                            using (SqliteCommand debt = connection.CreateCommand())
                            {
                                debt.Transaction = tx;
                                debt.CommandText = @"
INSERT INTO customer_debt_transactions(customer_id, transaction_type, amount, sale_id, payment_type, due_date, comment, user_id, created_at)
VALUES(@customerId, 'CreditSale', @amount, @saleId, 'Debt', @dueDate, NULL, @userId, @now);";
                                debt.Parameters.AddWithValue("@customerId", sale.CustomerId.Value);
                                debt.Parameters.AddWithValue("@amount", ToDb(debtAmount));
                                debt.Parameters.AddWithValue("@saleId", saleId);
                                debt.Parameters.AddWithValue("@dueDate", sale.DebtDueDate.HasValue ? (object)sale.DebtDueDate.Value.Date.ToString("o") : DBNull.Value);
                                debt.Parameters.AddWithValue("@userId", userId);
                                debt.Parameters.AddWithValue("@now", nowText);
                                debt.ExecuteNonQuery();
                            }
                        }

                        if (enqueueFiscalReceipt)
                        {
                            // The id returned by the queue insert is stored on the sale object;
                            // FiscalStatus becomes Pending only after the commit.
                            sale.FiscalRequestId = FiscalRepository.EnqueueSale(connection, tx, saleId, null, nowText);
                        }

                        // Receipt routing: a fiscal request (enqueueFiscalReceipt) suppresses both
                        // MiniT400 paths. Otherwise, a debt sale with either MiniT400 flag is
                        // deferred along with its debt and total, and a debt-free sale with
                        // enqueueMiniT400Receipt is queued. A debt-free sale with only
                        // deferMiniT400Receipt set gets neither.
                        if (debtAmount > 0m && (enqueueMiniT400Receipt || deferMiniT400Receipt) && !enqueueFiscalReceipt)
                            MiniT400DebtRepository.Defer(connection, tx, saleId, debtAmount, sale.TotalAmount, userId, nowText);
                        else if (enqueueMiniT400Receipt && debtAmount <= 0m && !enqueueFiscalReceipt)
                            MiniT400Repository.EnqueueSale(connection, tx, saleId, nowText);

                        using (SqliteCommand log = connection.CreateCommand())
                        {
                            log.Transaction = tx;
                            log.CommandText = @"
INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at)
VALUES(@userId, 'SALE_POSTED', 'Sale', @saleId, @details, @now);";
                            log.Parameters.AddWithValue("@userId", userId);
                            log.Parameters.AddWithValue("@saleId", saleId);
                            // The details hold the number, line count and total in the current
                            // culture's N2 format, then, when present, the debt part with the
                            // customer id and the negative-stock warnings.
                            log.Parameters.AddWithValue("@details", saleNumber + "; " + sale.Items.Count + " позицій; " + sale.TotalAmount.ToString("N2") + AccountingCurrency.Text(" грн") + (debtAmount > 0m ? "; у борг " + debtAmount.ToString("N2") + AccountingCurrency.Text(" грн; клієнт #") + sale.CustomerId.Value : string.Empty) + (negativeStockItems.Count > 0 ? "; мінусовий залишок: " + string.Join(", ", negativeStockItems) : string.Empty));
                            log.Parameters.AddWithValue("@now", nowText);
                            log.ExecuteNonQuery();
                        }

                        // The integrity check runs after the sale's own rows are written, and
                        // receives the expected line count, total, cash and debt. Anything it
                        // throws lands in the catch and rolls the whole sale back.
                        TransactionIntegrity.EnsureSale(connection, tx, saleId, sale.Items.Count, sale.TotalAmount, cashAmount, debtAmount);

                        // The outbox and loyalty records belong to the same transaction, so they
                        // exist only if the sale commits.
                        AccountingOutboxWriter.EnqueueSalePosted(connection, tx, saleId);

                        LoyaltyProgramRepository.RecordSale(connection, tx, sale, saleId, userId, nowText);

                        // The warnings are copied into the sale before the commit, so the caller
                        // sees them on success.
                        sale.NegativeStockWarnings = new List<string>(negativeStockItems);

                        tx.Commit();
                        // Id and Number are set only after the commit, so the Id > 0 guard at the
                        // top stays meaningful after a rollback. CreatedAt is local time read now,
                        // a little later than the stored UTC created_at.
                        sale.Id = saleId;
                        sale.Number = saleNumber;
                        sale.CreatedAt = DateTime.Now;
                        if (enqueueFiscalReceipt)
                            sale.FiscalStatus = "Pending";
                        // This runs only after the data is committed, and it receives one combined
                        // flag for the two MiniT400 options.
                        PrroCashierWorkflowAutoBridge.AfterSaleCommitted(
                            sale,
                            enqueueFiscalReceipt,
                            enqueueMiniT400Receipt || deferMiniT400Receipt);
                        return saleId;
                    }
                }
                catch
                {
                    // Any failure, including validation errors thrown inside the try, undoes every
                    // write of this sale and rethrows the original exception.
                    tx.Rollback();
                    throw;
                }
            }
        }



        /// <summary>
        /// Returns the newest sales whose created_at falls in the local days from fromLocalDate
        /// through toLocalDate, with no status filter. Each carries the seller, customer, payment
        /// summary, returned amount, return status, and the state of its fiscal_receipts (provider
        /// 'Checkbox') and mini_t400_receipts rows. Items and Payments are not loaded; GetById does
        /// that.
        /// </summary>
        public List<Sale> GetSalesByPeriod(DateTime fromLocalDate, DateTime toLocalDate, int limit = 5000)
        {
            var result = new List<Sale>();

            // Only the date part is kept, and it is converted from local time to UTC; the end
            // bound is the start of the day after toLocalDate, used with <. For one local day at
            // UTC+2, the window runs from 22:00 UTC of the previous day to 22:00 UTC of that day.
            // A value whose Kind is Utc is not shifted.
            string fromUtc = fromLocalDate.Date.ToUniversalTime().ToString("o");
            string toUtc = toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // selected_sales picks the limited set first, so the payment and return aggregates
                // are computed only for those rows. A payment summary reads like "Готівка: 100.00,
                // Картка: 50.00", and unknown types keep their raw name. Returned ≥ total − 0.004
                // marks the sale fully returned; returned > 0.004 marks it partly returned; so
                // total 100.00 with returns of 30.00 is partial.
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    WHERE s.created_at >= @fromUtc AND s.created_at < @toUtc
    ORDER BY s.created_at DESC, s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.created_at DESC, ss.id DESC;";

                command.Parameters.AddWithValue("@fromUtc", fromUtc);
                command.Parameters.AddWithValue("@toUtc", toUtc);
                // A limit below 1 becomes 1.
                command.Parameters.AddWithValue("@limit", limit < 1 ? 1 : limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column positions must match the SELECT order. Column 15 goes through
                        // Convert because attempt_count is numeric, and column 18 is checked for
                        // NULL because a sale may have no mini_t400_receipts row.
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Totals the sales and their payments over the same local-day window as GetSalesByPeriod,
        /// counting every sale row whatever its status. Each amount becomes integer kopecks before
        /// summing, so REAL rounding drift cannot build up: 0.1 and 0.2 become 10 and 20 and give
        /// exactly 0.30 after dividing by 100.
        /// </summary>
        public SalesHistoryTotals GetHistoryTotalsByPeriod(DateTime fromLocalDate, DateTime toLocalDate)
        {
            // Only dates are compared, so the same day for both bounds is allowed.
            if (fromLocalDate.Date > toLocalDate.Date) throw new ArgumentException("Дата «від» не може бути пізнішою за дату «до».");
            string fromUtc = fromLocalDate.Date.ToUniversalTime().ToString("o");
            string toUtc = toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The CROSS JOIN of two single-row aggregates yields exactly one row, and COALESCE
                // turns an empty period into zeros. Payment types other than Cash, Card and Debt
                // go into the other column.
                command.CommandText = @"
WITH period_sales AS (
    SELECT id,CAST(ROUND(CAST(total_amount AS REAL)*100) AS INTEGER) AS total_kopecks
    FROM sales WHERE created_at>=@fromUtc AND created_at<@toUtc
), sale_totals AS (
    SELECT COUNT(*) AS sale_count,COALESCE(SUM(total_kopecks),0) AS total FROM period_sales
), payment_totals AS (
    SELECT
        COALESCE(SUM(CASE WHEN p.payment_type='Cash' THEN CAST(ROUND(CAST(p.amount AS REAL)*100) AS INTEGER) ELSE 0 END),0) AS cash,
        COALESCE(SUM(CASE WHEN p.payment_type='Card' THEN CAST(ROUND(CAST(p.amount AS REAL)*100) AS INTEGER) ELSE 0 END),0) AS card,
        COALESCE(SUM(CASE WHEN p.payment_type='Debt' THEN CAST(ROUND(CAST(p.amount AS REAL)*100) AS INTEGER) ELSE 0 END),0) AS debt,
        COALESCE(SUM(CASE WHEN p.payment_type NOT IN ('Cash','Card','Debt') THEN CAST(ROUND(CAST(p.amount AS REAL)*100) AS INTEGER) ELSE 0 END),0) AS other
    FROM payments p INNER JOIN period_sales s ON s.id=p.sale_id
)
SELECT s.sale_count,s.total,p.cash,p.card,p.debt,p.other FROM sale_totals s CROSS JOIN payment_totals p;";
                command.Parameters.AddWithValue("@fromUtc", fromUtc);
                command.Parameters.AddWithValue("@toUtc", toUtc);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    // If no row comes back, a default SalesHistoryTotals is returned.
                    if (!reader.Read()) return new SalesHistoryTotals();
                    return new SalesHistoryTotals
                    {
                        SaleCount = reader.GetInt64(0),
                        TotalAmount = reader.GetInt64(1) / 100m,
                        CashAmount = reader.GetInt64(2) / 100m,
                        CardAmount = reader.GetInt64(3) / 100m,
                        DebtAmount = reader.GetInt64(4) / 100m,
                        OtherAmount = reader.GetInt64(5) / 100m
                    };
                }
            }
        }

        /// <summary>
        /// Returns sold lines of Posted sales in the local-day window, newest first, optionally
        /// filtered by searchText. Each line carries the quantity and amount already returned
        /// through posted returns, plus the seller and customer names.
        /// </summary>
        public List<SaleProductHistoryRow> GetSoldProductsByPeriod(DateTime fromLocalDate, DateTime toLocalDate, string searchText = null, int limit = 20000)
        {
            var rows = new List<SaleProductHistoryRow>();
            string fromUtc = fromLocalDate.Date.ToUniversalTime().ToString("o");
            string toUtc = toLocalDate.Date.AddDays(1).ToUniversalTime().ToString("o");
            // The search text is trimmed; an empty string switches the filter off inside the SQL.
            string search = (searchText ?? string.Empty).Trim();

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // normalized_contains_ci and contains_ci are not SQLite built-ins, so the
                // connection from Database.OpenConnection must provide them. The name is matched
                // through the normalised variant; code, barcode and SKU through contains_ci. The
                // limit counts lines, not sales, so the oldest sale in the result can be cut off
                // partway through its lines.
                command.CommandText = @"
WITH selected_items AS (
    SELECT si.id, si.sale_id, si.product_id, COALESCE(si.product_code,'') AS product_code,
           COALESCE(si.barcode,'') AS barcode, si.product_name, COALESCE(si.sku,'') AS sku,
           COALESCE(si.unit_name,'шт') AS unit_name, si.quantity,
           si.unit_price, si.discount_amount, si.line_total, s.number, s.created_at,
           s.created_by, s.customer_id
    FROM sale_items si
    JOIN sales s ON s.id=si.sale_id
    WHERE s.status='Posted'
      AND s.created_at>=@fromUtc AND s.created_at<@toUtc
      AND (@search='' OR normalized_contains_ci(si.product_name,@search)=1
           OR contains_ci(COALESCE(si.product_code,''),@search)=1
           OR contains_ci(COALESCE(si.barcode,''),@search)=1
           OR contains_ci(COALESCE(si.sku,''),@search)=1)
    ORDER BY s.created_at DESC, si.id DESC
    LIMIT @limit
), returned AS (
    SELECT sri.sale_item_id,
           SUM(CAST(sri.quantity AS REAL)) returned_quantity,
           SUM(CAST(sri.line_total AS REAL)) returned_amount
    FROM sale_return_items sri
    JOIN sale_returns sr ON sr.id=sri.return_id AND sr.status='Posted'
    JOIN selected_items selected ON selected.id=sri.sale_item_id
    GROUP BY sri.sale_item_id
)
SELECT selected.id, selected.sale_id, selected.number, selected.created_at, selected.product_id,
       selected.product_code, selected.barcode, selected.product_name, selected.sku, selected.unit_name,
       selected.quantity, selected.unit_price, selected.discount_amount, selected.line_total,
       COALESCE(returned.returned_quantity,0), COALESCE(returned.returned_amount,0),
       COALESCE(u.display_name,''), COALESCE(c.name,'')
FROM selected_items selected
LEFT JOIN returned ON returned.sale_item_id=selected.id
LEFT JOIN users u ON u.id=selected.created_by
LEFT JOIN customers c ON c.id=selected.customer_id
ORDER BY selected.created_at DESC, selected.id DESC;";
                command.Parameters.AddWithValue("@fromUtc", fromUtc);
                command.Parameters.AddWithValue("@toUtc", toUtc);
                command.Parameters.AddWithValue("@search", search);
                // The limit is clamped to 1..50000: 0 becomes 1, and 100000 becomes 50000.
                command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(50000, limit)));
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new SaleProductHistoryRow
                        {
                            SaleItemId = reader.GetInt64(0),
                            SaleId = reader.GetInt64(1),
                            SaleNumber = reader.GetString(2),
                            SoldAt = ParseDate(reader.GetString(3)),
                            ProductId = reader.GetInt64(4),
                            InternalCode = reader.GetString(5),
                            Barcode = reader.GetString(6),
                            ProductName = reader.GetString(7),
                            Sku = reader.GetString(8),
                            UnitName = reader.GetString(9),
                            Quantity = ToDecimal(reader.GetValue(10)),
                            UnitPrice = ToDecimal(reader.GetValue(11)),
                            DiscountAmount = ToDecimal(reader.GetValue(12)),
                            LineTotal = ToDecimal(reader.GetValue(13)),
                            ReturnedQuantity = ToDecimal(reader.GetValue(14)),
                            ReturnedAmount = ToDecimal(reader.GetValue(15)),
                            SellerName = reader.GetString(16),
                            CustomerName = reader.GetString(17)
                        });
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Same row shape as GetSalesByPeriod, but picks the newest sales by id with no date window
        /// and no status filter, ordered by id rather than by created_at.
        /// </summary>
        public List<Sale> GetRecentSales(int limit = 300)
        {
            var result = new List<Sale>();

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
WITH selected_sales AS (
    SELECT s.id, s.number, s.status, s.subtotal, s.discount_amount, s.total_amount,
           s.created_at, s.created_by, s.customer_id
    FROM sales s
    
    ORDER BY s.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT p.sale_id,
           GROUP_CONCAT(CASE p.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'В борг'
               ELSE p.payment_type END || ': ' || printf('%.2f', CAST(p.amount AS REAL)), ', ') AS summary
    FROM payments p
    INNER JOIN selected_sales ss ON ss.id=p.sale_id
    GROUP BY p.sale_id
), return_summary AS (
    SELECT r.sale_id, SUM(CAST(r.total_amount AS REAL)) AS returned_amount
    FROM sale_returns r
    INNER JOIN selected_sales ss ON ss.id=r.sale_id
    WHERE r.status='Posted'
    GROUP BY r.sale_id
)
SELECT ss.id, ss.number, ss.status, ss.subtotal, ss.discount_amount, ss.total_amount,
       ss.created_at, COALESCE(u.display_name, ''), COALESCE(c.name, ''),
       COALESCE(pay.summary, ''), COALESCE(ret.returned_amount,0),
       CASE
         WHEN COALESCE(ret.returned_amount,0) >= CAST(ss.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE(ret.returned_amount,0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE(fr.status,''), COALESCE(fr.fiscal_code,''), COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0), COALESCE(fr.last_error,''),
       COALESCE(mr.status,''), mr.receipt_after, COALESCE(mr.last_error,'')
FROM selected_sales ss
LEFT JOIN users u ON u.id=ss.created_by
LEFT JOIN customers c ON c.id=ss.customer_id
LEFT JOIN payment_summary pay ON pay.sale_id=ss.id
LEFT JOIN return_summary ret ON ret.sale_id=ss.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.sale_id=ss.id
LEFT JOIN mini_t400_receipts mr ON mr.sale_id=ss.id
ORDER BY ss.id DESC;";
                // The limit is passed unclamped. 0 returns no rows, and a negative value removes
                // the cap, since SQLite treats a negative LIMIT as unbounded.
                command.Parameters.AddWithValue("@limit", limit);

                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new Sale
                        {
                            Id = reader.GetInt64(0),
                            Number = reader.GetString(1),
                            Status = reader.GetString(2),
                            Subtotal = ToDecimal(reader.GetValue(3)),
                            DiscountAmount = ToDecimal(reader.GetValue(4)),
                            TotalAmount = ToDecimal(reader.GetValue(5)),
                            CreatedAt = ParseDate(reader.GetString(6)),
                            CreatedByName = reader.GetString(7),
                            CustomerName = reader.GetString(8),
                            PaymentSummary = reader.GetString(9),
                            ReturnedAmount = ToDecimal(reader.GetValue(10)),
                            ReturnStatus = reader.GetString(11),
                            FiscalStatus = reader.GetString(12),
                            FiscalCode = reader.GetString(13),
                            FiscalRequestId = reader.GetString(14),
                            FiscalAttemptCount = Convert.ToInt32(reader.GetValue(15)),
                            FiscalLastError = reader.GetString(16),
                            MiniT400Status = reader.GetString(17),
                            MiniT400ReceiptNumber = reader.IsDBNull(18) ? (long?)null : reader.GetInt64(18),
                            MiniT400LastError = reader.GetString(19)
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads one sale's header, lines and payments through three queries on one connection
        /// without a transaction, and returns null for an unknown id. Lines and payments are added
        /// to sale.Items and sale.Payments, so a new Sale must start with both lists created.
        /// </summary>
        public Sale GetById(long saleId)
        {
            Sale sale = null;
            using (SqliteConnection connection = Database.OpenConnection())
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The posted-returns sum is computed three times: once as the value and twice
                    // inside the status CASE, using the same thresholds as the list queries. Each
                    // fiscal_receipts and mini_t400_receipts field is its own LIMIT 1 subquery.
                    command.CommandText = @"
SELECT s.id, s.number, s.warehouse_id, s.cash_register_id, s.status,
       s.subtotal, s.discount_amount, s.total_amount, s.created_at,
       COALESCE(u.display_name, ''), s.customer_id, COALESCE(c.name, ''),
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0),
       CASE
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) >= CAST(s.total_amount AS REAL)-0.004 THEN 'Повернено'
         WHEN COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) > 0.004 THEN 'Часткове повернення'
         ELSE ''
       END,
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.request_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),0),
       COALESCE((SELECT fr.last_error FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT mr.status FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),''),
       (SELECT mr.receipt_after FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),
       COALESCE((SELECT mr.last_error FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),'')
FROM sales s
LEFT JOIN users u ON u.id=s.created_by
LEFT JOIN customers c ON c.id=s.customer_id
WHERE s.id=@id;";
                    command.Parameters.AddWithValue("@id", saleId);

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            sale = new Sale
                            {
                                Id = reader.GetInt64(0),
                                Number = reader.GetString(1),
                                WarehouseId = reader.GetInt64(2),
                                CashRegisterId = reader.GetInt64(3),
                                Status = reader.GetString(4),
                                Subtotal = ToDecimal(reader.GetValue(5)),
                                DiscountAmount = ToDecimal(reader.GetValue(6)),
                                TotalAmount = ToDecimal(reader.GetValue(7)),
                                CreatedAt = ParseDate(reader.GetString(8)),
                                CreatedByName = reader.GetString(9),
                                CustomerId = reader.IsDBNull(10) ? (long?)null : reader.GetInt64(10),
                                CustomerName = reader.GetString(11),
                                ReturnedAmount = ToDecimal(reader.GetValue(12)),
                                ReturnStatus = reader.GetString(13),
                                FiscalStatus = reader.GetString(14),
                                FiscalCode = reader.GetString(15),
                                FiscalRequestId = reader.GetString(16),
                                FiscalAttemptCount = Convert.ToInt32(reader.GetValue(17)),
                                FiscalLastError = reader.GetString(18),
                                MiniT400Status = reader.GetString(19),
                                MiniT400ReceiptNumber = reader.IsDBNull(20) ? (long?)null : reader.GetInt64(20),
                                MiniT400LastError = reader.GetString(21)
                            };
                        }
                    }
                }

                // When the header is missing, no line or payment query is run.
                if (sale == null) return null;

                using (SqliteCommand items = connection.CreateCommand())
                {
                    // The returned quantity totals posted returns of each line; it feeds
                    // AlreadyReturnedQuantity. Lines come back in insertion order.
                    items.CommandText = @"
SELECT si.id, si.product_id, COALESCE(si.product_code, ''), COALESCE(si.barcode, ''), si.product_name, COALESCE(si.sku, ''), si.unit_name,
       si.quantity, si.unit_price, si.discount_amount, si.line_total, si.unit_cost,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0), si.item_kind,si.service_cost_known
FROM sale_items si
WHERE si.sale_id=@id
ORDER BY si.id;";
                    items.Parameters.AddWithValue("@id", saleId);

                    using (SqliteDataReader reader = items.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sale.Items.Add(new SaleItem
                            {
                                Id = reader.GetInt64(0),
                                ProductId = reader.GetInt64(1),
                                InternalCode = reader.GetString(2),
                                Barcode = reader.GetString(3),
                                ProductName = reader.GetString(4),
                                Sku = reader.GetString(5),
                                UnitName = reader.GetString(6),
                                Quantity = ToDecimal(reader.GetValue(7)),
                                UnitPrice = ToDecimal(reader.GetValue(8)),
                                DiscountAmount = ToDecimal(reader.GetValue(9)),
                                LineTotal = ToDecimal(reader.GetValue(10)),
                                UnitCost = ToDecimal(reader.GetValue(11)),
                                AlreadyReturnedQuantity = ToDecimal(reader.GetValue(12)), ItemKind=reader.GetString(13), ServiceCostKnown=reader.GetInt64(14)==1
                            });
                        }
                    }
                }

                // Payments come back in insertion order, with the types exactly as stored.
                using (SqliteCommand paymentsCommand = connection.CreateCommand())
                {
                    paymentsCommand.CommandText = "SELECT id, payment_type, amount FROM payments WHERE sale_id=@id ORDER BY id;";
                    paymentsCommand.Parameters.AddWithValue("@id", saleId);

                    using (SqliteDataReader reader = paymentsCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sale.Payments.Add(new Payment
                            {
                                Id = reader.GetInt64(0),
                                PaymentType = reader.GetString(1),
                                Amount = ToDecimal(reader.GetValue(2))
                            });
                        }
                    }
                }
            }

            return sale;
        }

        /// <summary>
        /// Calculates the exact total of a Posted sale without changing any stock,
        /// cash or fiscal documents. It is allowed only for settled cash/card
        /// receipts that were not fiscalized on Checkbox or MINI-T400ME.
        /// </summary>
        public SaleTotalRecalculationPreview GetExactTotalRecalculationPreview(long saleId)
        {
            // The preview is built with no transaction. RecalculateExactTotals builds it again
            // inside its write transaction before changing anything.
            using (SqliteConnection connection = Database.OpenConnection())
                return BuildExactTotalRecalculationPreview(connection, null, saleId);
        }

        /// <summary>
        /// Rewrites the line, sale, payment and cash totals of a posted sale with
        /// exactly recalculated values. Quantities, unit prices, discounts and
        /// stock movements are intentionally never touched.
        /// </summary>
        public SaleTotalRecalculationResult RecalculateExactTotals(
            long saleId,
            long userId,
            bool miniT400SafeRetryVerified = false)
        {
            // The first preview is checked before the safety backup is made, so a blocked sale is
            // refused without creating a backup. The checks are repeated on the in-transaction
            // state below.
            SaleTotalRecalculationPreview preview = GetExactTotalRecalculationPreview(saleId);
            if (!preview.CanRecalculate)
                throw new InvalidOperationException(preview.BlockReason ?? "Сума чека вже розрахована точно; змін не потрібно.");
            // A MiniT400 receipt in the NeedsReview state passes only when the caller sets
            // miniT400SafeRetryVerified.
            if (preview.RequiresMiniT400Reconciliation && !miniT400SafeRetryVerified)
                throw new InvalidOperationException("Чек MINI-T400ME має стан «Потрібна увага». Перед перерахунком треба звірити лічильник чеків РРО.");

            // A safety backup is taken before the irreversible correction.
            BackupInfo safetyBackup = new OutPOSt.Infrastructure.BackupService().CreatePreRepairBackup();
            // All updates below share one write transaction. Any exception, including the
            // row-count guards, rolls back and rethrows, while the backup made above remains.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // The preview is rebuilt inside the transaction, and its values, not the
                    // earlier ones, are the ones written.
                    SaleTotalRecalculationPreview locked = BuildExactTotalRecalculationPreview(connection, tx, saleId);
                    if (!locked.CanRecalculate)
                        throw new InvalidOperationException(locked.BlockReason ?? "Сума чека вже розрахована точно; змін не потрібно.");
                    if (locked.RequiresMiniT400Reconciliation && !miniT400SafeRetryVerified)
                        throw new InvalidOperationException("Безпечну повторну фіскалізацію MINI-T400ME не підтверджено. Перерахунок скасовано.");

                    // Guard the existing row so a concurrent edit cannot be overwritten
                    // between preview and UPDATE. A changed row count aborts the transaction.
                    foreach (SaleLineTotalRecalculation line in locked.Lines)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // Every line is rewritten, including lines whose total does not
                            // change, and each update must touch exactly one row.
                            command.CommandText = "UPDATE sale_items SET line_total=@total WHERE id=@item AND sale_id=@sale;";
                            command.Parameters.AddWithValue("@total", ToDb(line.NewTotal));
                            command.Parameters.AddWithValue("@item", line.SaleItemId);
                            command.Parameters.AddWithValue("@sale", saleId);
                            if (command.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException("Одну з позицій продажу було змінено іншою операцією. Перерахунок скасовано.");
                        }
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // status='Posted' in the WHERE makes the update miss a sale that is no
                        // longer posted, and the row count turns that into an abort. The new
                        // subtotal is the new total plus the summed line discounts.
                        command.CommandText = @"UPDATE sales
SET subtotal=@subtotal, discount_amount=@discount, total_amount=@total
WHERE id=@sale AND status='Posted';";
                        command.Parameters.AddWithValue("@subtotal", ToDb(locked.NewSubtotal));
                        command.Parameters.AddWithValue("@discount", ToDb(locked.DiscountAmount));
                        command.Parameters.AddWithValue("@total", ToDb(locked.NewTotal));
                        command.Parameters.AddWithValue("@sale", saleId);
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Продаж більше не перебуває у проведеному стані. Перерахунок скасовано.");
                    }

                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // The single payment receives the whole new total. The row count must be
                        // exactly 1, matching the one-payment rule the preview already enforces.
                        command.CommandText = "UPDATE payments SET amount=@amount WHERE sale_id=@sale;";
                        command.Parameters.AddWithValue("@amount", ToDb(locked.NewTotal));
                        command.Parameters.AddWithValue("@sale", saleId);
                        if (command.ExecuteNonQuery() != 1)
                            throw new InvalidOperationException("Автоматично перераховувати можна лише чек з однією оплатою.");
                    }

                    long? shiftId = null;
                    // For a cash sale, exactly one Sale cash movement must exist. Its shift is
                    // remembered so the shift's balances can be recomputed after the amount
                    // changes.
                    if (string.Equals(locked.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase))
                    {
                        using (SqliteCommand find = connection.CreateCommand())
                        {
                            find.Transaction = tx;
                            find.CommandText = @"SELECT cash_shift_id
FROM cash_movements
WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            find.Parameters.AddWithValue("@sale", saleId);
                            using (SqliteDataReader reader = find.ExecuteReader())
                            {
                                if (!reader.Read()) throw new InvalidOperationException("Для готівкового чека не знайдено рух каси. Перерахунок скасовано.");
                                shiftId = reader.GetInt64(0);
                                if (reader.Read()) throw new InvalidOperationException("Для чека знайдено кілька рухів каси. Потрібна ручна перевірка обліку.");
                            }
                        }
                        using (SqliteCommand update = connection.CreateCommand())
                        {
                            update.Transaction = tx;
                            update.CommandText = @"UPDATE cash_movements
SET amount=@amount
WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                            update.Parameters.AddWithValue("@amount", ToDb(locked.NewTotal));
                            update.Parameters.AddWithValue("@sale", saleId);
                            if (update.ExecuteNonQuery() != 1)
                                throw new InvalidOperationException("Рух готівки було змінено іншою операцією. Перерахунок скасовано.");
                        }
                    }

                    // A Checkbox request that was never attempted gets its stored
                    // request payload cleared.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        // updated_at records the change. When no matching Pending row exists, the
                        // update changes nothing, and that is not treated as an error.
                        command.CommandText = @"UPDATE fiscal_receipts
SET request_json=NULL, updated_at=@now
WHERE provider='Checkbox' AND sale_id=@sale AND status='Pending' AND attempt_count=0;";
                        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        command.Parameters.AddWithValue("@sale", saleId);
                        command.ExecuteNonQuery();
                    }

                    // The shift is recomputed only for cash sales.
                    // RecalculateShiftAfterPaymentEdit writes only when that shift is closed.
                    if (shiftId.HasValue) RecalculateShiftAfterPaymentEdit(connection, tx, shiftId.Value);
                    using (SqliteCommand audit = connection.CreateCommand())
                    {
                        audit.Transaction = tx;
                        audit.CommandText = @"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'SALE_TOTAL_RECALCULATED','Sale',@sale,@details,@now);";
                        audit.Parameters.AddWithValue("@user", userId);
                        audit.Parameters.AddWithValue("@sale", saleId);
                        // The details record the sale number, the old and new totals, the
                        // changed-line count from the preview, and a note that quantities, prices,
                        // discounts and stock movements were untouched.
                        audit.Parameters.AddWithValue("@details", locked.SaleNumber + ": " + locked.OldTotal.ToString("N2") + " → " + locked.NewTotal.ToString("N2") + AccountingCurrency.Text(" грн; точний перерахунок позицій=") + locked.ChangedLineCount.ToString() + "; кількість, ціни, знижки та складські рухи не змінювалися");
                        audit.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        audit.ExecuteNonQuery();
                    }

                    // Debt is passed as 0, and cash as the full new total only for a cash sale,
                    // since the preview admits only a single Cash or Card payment.
                    TransactionIntegrity.EnsureSale(
                        connection,
                        tx,
                        saleId,
                        locked.Lines.Count,
                        locked.NewTotal,
                        string.Equals(locked.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase) ? locked.NewTotal : 0m,
                        0m);
                    tx.Commit();
                    // SafetyBackupPath is null when CreatePreRepairBackup returned null.
                    return new SaleTotalRecalculationResult
                    {
                        Preview = locked,
                        SafetyBackupPath = safetyBackup?.FilePath
                    };
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads one sale and recomputes each line total with the same rounding and
        /// PricingRules.ToSaleLineTotal call that PostSale uses, without writing anything. Problems
        /// go into BlockReason; only a missing sale throws. tx may be null, as in
        /// GetExactTotalRecalculationPreview.
        /// </summary>
        private static SaleTotalRecalculationPreview BuildExactTotalRecalculationPreview(
            SqliteConnection connection,
            SqliteTransaction tx,
            long saleId)
        {
            var preview = new SaleTotalRecalculationPreview { SaleId = saleId };
            string status;
            decimal oldReturnedAmount;
            string fiscalStatus;
            string fiscalProviderId;
            string fiscalCode;
            int fiscalAttempts;
            string miniStatus;

            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                // An empty fiscal or MiniT400 field means no matching receipt row, and the checks
                // at the end treat that as not fiscalised.
                command.CommandText = @"SELECT s.number,s.status,s.total_amount,
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0),
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.provider_receipt_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.sale_id=s.id LIMIT 1),0),
       COALESCE((SELECT mr.status FROM mini_t400_receipts mr WHERE mr.sale_id=s.id LIMIT 1),'')
FROM sales s WHERE s.id=@sale;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Продаж не знайдено.");
                    preview.SaleNumber = reader.GetString(0);
                    status = reader.GetString(1);
                    preview.OldTotal = ToDecimal(reader.GetValue(2));
                    oldReturnedAmount = ToDecimal(reader.GetValue(3));
                    fiscalStatus = reader.GetString(4);
                    fiscalProviderId = reader.GetString(5);
                    fiscalCode = reader.GetString(6);
                    fiscalAttempts = Convert.ToInt32(reader.GetValue(7));
                    miniStatus = reader.GetString(8);
                    preview.FiscalStatus = fiscalStatus;
                    preview.MiniT400Status = miniStatus;
                }
            }

            decimal discount = 0m;
            decimal total = 0m;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT id,product_name,quantity,unit_price,discount_amount,line_total FROM sale_items WHERE sale_id=@sale ORDER BY id;";
                command.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        decimal quantity = ToDecimal(reader.GetValue(2));
                        decimal unitPrice = ToDecimal(reader.GetValue(3));
                        decimal lineDiscount = ToDecimal(reader.GetValue(4));
                        decimal grossExact = decimal.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
                        // A bad line does not stop the scan. It sets BlockReason and still adds to
                        // the totals, so the preview lists every line.
                        if (quantity <= 0 || unitPrice < 0 || lineDiscount < 0 || lineDiscount > grossExact + 0.0001m)
                            preview.BlockReason = "Одна з позицій має некоректну кількість, ціну або знижку. Потрібна ручна перевірка.";
                        decimal lineTotal = PricingRules.ToSaleLineTotal(grossExact - lineDiscount);
                        preview.Lines.Add(new SaleLineTotalRecalculation
                        {
                            SaleItemId = reader.GetInt64(0),
                            ProductName = reader.GetString(1),
                            OldTotal = ToDecimal(reader.GetValue(5)),
                            NewTotal = lineTotal
                        });
                        discount += lineDiscount;
                        total += lineTotal;
                    }
                }
            }

            // Worked example: lines of 35.04 (discount 2.00) and 10.00 give NewTotal 45.04,
            // DiscountAmount 2.00 and NewSubtotal 47.04.
            preview.DiscountAmount = decimal.Round(discount, 2, MidpointRounding.AwayFromZero);
            preview.NewTotal = decimal.Round(total, 2, MidpointRounding.AwayFromZero);
            preview.NewSubtotal = decimal.Round(preview.NewTotal + preview.DiscountAmount, 2, MidpointRounding.AwayFromZero);
            using (SqliteCommand payments = connection.CreateCommand())
            {
                payments.Transaction = tx;
                payments.CommandText = "SELECT payment_type,amount FROM payments WHERE sale_id=@sale ORDER BY id;";
                payments.Parameters.AddWithValue("@sale", saleId);
                using (SqliteDataReader reader = payments.ExecuteReader())
                {
                    // Only the first payment's type is kept; a second payment row sets the
                    // single-payment block.
                    if (!reader.Read())
                    {
                        preview.BlockReason = "У чеку не знайдено оплату.";
                    }
                    else
                    {
                        preview.PaymentType = reader.GetString(0);
                        if (reader.Read()) preview.BlockReason = "Автоматично перераховувати можна лише чек з однією оплатою.";
                    }
                }
            }

            // Each branch overwrites BlockReason rather than adding to it. A line or payment
            // problem set above survives only when no branch here matches. With no payment row,
            // PaymentType is null, so unless an earlier branch matches, the Cash/Card message
            // replaces the missing-payment one. The Cash/Card test is case-sensitive. For
            // MiniT400, Done, Sending and any non-empty state other than Pending or NeedsReview
            // block the recalculation.
            if (!string.Equals(status, "Posted", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason = "Перерахунок доступний лише для проведеного продажу.";
            else if (oldReturnedAmount > 0.004m)
                preview.BlockReason = "Чек має оформлене повернення. Його суму не можна змінювати автоматично.";
            else if (preview.Lines.Count == 0)
                preview.BlockReason = "У чеку немає позицій.";
            else if (preview.NewTotal <= 0.004m)
                preview.BlockReason = "Точна сума чека повинна бути більшою за нуль.";
            else if (preview.PaymentType != "Cash" && preview.PaymentType != "Card")
                preview.BlockReason = "Перерахунок доступний лише для чека, повністю оплаченого готівкою або карткою.";
            // Any trace of a transmission to Checkbox (status, attempts,
            // provider identifier or fiscal code) blocks the recalculation.
            else if (string.Equals(fiscalStatus, "Done", StringComparison.OrdinalIgnoreCase)
                     || fiscalAttempts > 0
                     || !string.IsNullOrWhiteSpace(fiscalProviderId)
                     || !string.IsNullOrWhiteSpace(fiscalCode)
                     || (!string.IsNullOrWhiteSpace(fiscalStatus) && !string.Equals(fiscalStatus, "Pending", StringComparison.OrdinalIgnoreCase)))
                preview.BlockReason = "Чек уже передавався у ПРРО Checkbox. Автоматична зміна суми могла б створити розбіжність із фіскальним документом.";
            else if (string.Equals(miniStatus, "Done", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason = "Чек уже фіскалізовано на MINI-T400ME; змінювати його суму заборонено.";
            else if (string.Equals(miniStatus, "Sending", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason = "Чек зараз передається в MINI-T400ME. Дочекайтеся завершення операції.";
            else if (!string.IsNullOrWhiteSpace(miniStatus)
                     && !string.Equals(miniStatus, "Pending", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(miniStatus, "NeedsReview", StringComparison.OrdinalIgnoreCase))
                preview.BlockReason = "Стан чека MINI-T400ME не дозволяє безпечний автоматичний перерахунок: " + miniStatus + ".";

            // This flag is set independently of BlockReason, so a NeedsReview receipt is flagged
            // even when another reason already blocks. RecalculateExactTotals then requires
            // miniT400SafeRetryVerified.
            preview.RequiresMiniT400Reconciliation = string.Equals(miniStatus, "NeedsReview", StringComparison.OrdinalIgnoreCase);
            return preview;
        }

        /// <summary>
        /// Switches a posted, unreturned sale paid by one Cash or Card payment to the other type,
        /// and moves its cash movement to match. Fiscal traces are checked through the repositories
        /// first and again inside the write transaction. Choosing the current type commits without
        /// any write or audit row.
        /// </summary>
        public void ChangeSinglePaymentType(long saleId, string newType, long userId)
        {
            // newType is compared case-sensitively, so only exactly "Cash" or "Card" is accepted.
            if (newType != "Cash" && newType != "Card")
                throw new InvalidOperationException("Можна змінювати лише Готівка ↔ Картка.");
            if (new FiscalRepository().GetForSale(saleId) != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу створено фіскальний запис ПРРО. Це захищає локальний і фіскальний чек від розбіжності.");
            if (new MiniT400Repository().GetForSale(saleId) != null)
                throw new InvalidOperationException("Тип оплати вже не можна змінити: продаж передавався в MINI-T400ME. Зміна Готівка ↔ Картка створила б розбіжність із апаратним РРО.");

            // The fiscal delivery state is checked again inside the write transaction,
            // so a record created after the checks above still blocks the edit.
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteTransaction tx = Database.BeginWriteTransaction(connection))
            {
                try
                {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // The in-transaction check covers fiscal_receipts of every provider, and
                    // deferred MiniT400 debt sales too.
                    command.CommandText = @"SELECT CASE WHEN
EXISTS(SELECT 1 FROM fiscal_receipts WHERE sale_id=@id) OR
EXISTS(SELECT 1 FROM mini_t400_receipts WHERE sale_id=@id) OR
EXISTS(SELECT 1 FROM mini_t400_deferred_debt_sales WHERE sale_id=@id)
THEN 1 ELSE 0 END;";
                    command.Parameters.AddWithValue("@id", saleId);
                    if (Convert.ToInt32(command.ExecuteScalar()) != 0)
                        throw new InvalidOperationException("Тип оплати вже не можна змінити: для продажу існує фіскальний запис.");
                }

                long cashRegisterId;
                string number;
                string saleCreatedAt;
                decimal returned;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    // Only a Posted sale matches; any other status is reported as sale not found.
                    // created_at is kept for the shift lookup in the Card → Cash branch.
                    command.CommandText = @"
SELECT s.cash_register_id,s.number,s.created_at,
       COALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0)
FROM sales s WHERE s.id=@id AND s.status='Posted';";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Продаж не знайдено.");
                        cashRegisterId = reader.GetInt64(0);
                        number = reader.GetString(1);
                        saleCreatedAt = reader.GetString(2);
                        returned = ToDecimal(reader.GetValue(3));
                    }
                }
                if (returned > 0.004m)
                    throw new InvalidOperationException("Тип оплати не можна змінити після оформлення повернення по цьому чеку.");

                long paymentId;
                string oldType;
                decimal amount;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "SELECT id,payment_type,amount FROM payments WHERE sale_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        var rows = new List<Payment>();
                        while (reader.Read()) rows.Add(new Payment { Id = reader.GetInt64(0), PaymentType = reader.GetString(1), Amount = ToDecimal(reader.GetValue(2)) });
                        // Exactly one payment row typed Cash or Card, with exact casing, is
                        // required, so debt and split payments are refused.
                        if (rows.Count != 1 || (rows[0].PaymentType != "Cash" && rows[0].PaymentType != "Card"))
                            throw new InvalidOperationException("Змінити тип оплати можна лише для чека, який повністю оплачений одним способом: готівкою або карткою.");
                        paymentId = rows[0].Id;
                        oldType = rows[0].PaymentType;
                        amount = rows[0].Amount;
                    }
                }
                // Same type: the transaction commits with nothing written.
                if (oldType == newType)
                {
                    tx.Commit();
                    return;
                }

                long? newShiftId = null;
                string cashCreatedAt = saleCreatedAt;
                // Cash → Card: the shift of the first Sale cash movement is remembered before
                // every such movement of the sale is deleted, so that shift can be recomputed
                // without the sale's cash.
                if (oldType == "Cash")
                {
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"SELECT cash_shift_id FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale LIMIT 1;";
                        command.Parameters.AddWithValue("@sale", saleId);
                        object shiftValue = command.ExecuteScalar();
                        if (shiftValue != null && shiftValue != DBNull.Value) newShiftId = Convert.ToInt64(shiftValue);
                    }
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"DELETE FROM cash_movements WHERE movement_type='Sale' AND reference_type='Sale' AND reference_id=@sale;";
                        command.Parameters.AddWithValue("@sale", saleId);
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    // Card → Cash: the movement goes to the newest shift of the sale's register
                    // whose opened_at and closed_at, compared as stored text, enclose the sale's
                    // created_at. In that case the movement keeps the sale time.
                    using (SqliteCommand command = connection.CreateCommand())
                    {
                        command.Transaction = tx;
                        command.CommandText = @"
SELECT id FROM cash_shifts
WHERE cash_register_id=@register AND opened_at<=@saleTime
  AND (closed_at IS NULL OR closed_at>=@saleTime)
ORDER BY id DESC LIMIT 1;";
                        command.Parameters.AddWithValue("@register", cashRegisterId);
                        command.Parameters.AddWithValue("@saleTime", saleCreatedAt);
                        object exact = command.ExecuteScalar();
                        if (exact != null && exact != DBNull.Value)
                            newShiftId = Convert.ToInt64(exact);
                    }
                    if (!newShiftId.HasValue)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.Transaction = tx;
                            // No shift covers the sale time: the movement goes to the
                            // currently open shift and is dated now.
                            command.CommandText = @"SELECT id FROM cash_shifts WHERE cash_register_id=@register AND status='Open' ORDER BY id DESC LIMIT 1;";
                            command.Parameters.AddWithValue("@register", cashRegisterId);
                            object open = command.ExecuteScalar();
                            // When no shift is open either, newShiftId stays null and the check
                            // below refuses the change.
                            if (open != null && open != DBNull.Value)
                            {
                                newShiftId = Convert.ToInt64(open);
                                cashCreatedAt = DateTime.UtcNow.ToString("o");
                            }
                        }
                    }
                    if (!newShiftId.HasValue)
                        throw new InvalidOperationException("Щоб змінити оплату на готівку, спочатку відкрийте касову зміну.");
                    // The movement carries the payment amount, and its label appends a correction
                    // note to the sale number. cashCreatedAt is the sale time for an enclosing
                    // shift, or now for the open shift.
                    CashRepository.InsertMovement(connection, tx, newShiftId.Value, cashRegisterId, "Sale", amount, "Sale", saleId, number + " · тип оплати виправлено", userId, cashCreatedAt);
                }

                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = "UPDATE payments SET payment_type=@type WHERE id=@id;";
                    command.Parameters.AddWithValue("@type", newType);
                    command.Parameters.AddWithValue("@id", paymentId);
                    // The payment id was read in this transaction; any row count other than 1
                    // aborts.
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Оплату продажу було змінено іншою операцією. Виправлення скасовано.");
                }

                // newShiftId is the shift that lost the movement (Cash → Card) or gained it (Card
                // → Cash). For Cash → Card with no movement found, it stays null and no shift is
                // recomputed.
                if (newShiftId.HasValue) RecalculateShiftAfterPaymentEdit(connection, tx, newShiftId.Value);
                string now = DateTime.UtcNow.ToString("o");
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandText = @"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@user,'SALE_PAYMENT_TYPE_CHANGED','Sale',@sale,@details,@now);";
                    command.Parameters.AddWithValue("@user", userId);
                    command.Parameters.AddWithValue("@sale", saleId);
                    command.Parameters.AddWithValue("@details", number + ": " + oldType + " → " + newType + "; " + amount.ToString("N2") + AccountingCurrency.Text(" грн"));
                    command.Parameters.AddWithValue("@now", now);
                    command.ExecuteNonQuery();
                }
                    tx.Commit();
                }
                catch { tx.Rollback(); throw; }
            }
        }

        /// <summary>
        /// Recomputes the expected closing balance and the difference of a closed shift. An unknown
        /// or non-closed shift is left untouched. Example: opening 500.00 with movements of
        /// +1200.00 and −200.00 gives expected 1500.00; a counted actual of 1480.00 gives a
        /// difference of −20.00, and a NULL actual leaves the difference NULL.
        /// </summary>
        private static void RecalculateShiftAfterPaymentEdit(SqliteConnection connection, SqliteTransaction tx, long shiftId)
        {
            decimal opening;
            string status;
            decimal? actual = null;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT opening_balance,status,actual_closing_balance FROM cash_shifts WHERE id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return;
                    opening = ToDecimal(reader.GetValue(0));
                    status = reader.GetString(1);
                    if (!reader.IsDBNull(2)) actual = ToDecimal(reader.GetValue(2));
                }
            }
            if (status != "Closed") return;
            decimal movements;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM cash_movements WHERE cash_shift_id=@id;";
                command.Parameters.AddWithValue("@id", shiftId);
                // The sum covers every movement of the shift, whatever its type.
                movements = ToDecimal(command.ExecuteScalar());
            }
            decimal expected = decimal.Round(opening + movements, 2);
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "UPDATE cash_shifts SET expected_closing_balance=@e,difference=@d WHERE id=@id;";
                command.Parameters.AddWithValue("@e", ToDb(expected));
                command.Parameters.AddWithValue("@d", actual.HasValue ? ToDb(decimal.Round(actual.Value - expected, 2)) : (object)DBNull.Value);
                command.Parameters.AddWithValue("@id", shiftId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts posted sales created during today's local calendar day, converted to UTC bounds
        /// compared as strings.
        /// </summary>
        public int TodayReceiptCount()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string fromUtc = DateTime.Today.ToUniversalTime().ToString("o");
                string toUtc = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");

                command.CommandText = @"SELECT COUNT(*) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end;";
                command.Parameters.AddWithValue("@start", fromUtc);
                command.Parameters.AddWithValue("@end", toUtc);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        public decimal TodayRevenue()
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string fromUtc = DateTime.Today.ToUniversalTime().ToString("o");
                string toUtc = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");

                // Returns are subtracted by their own created_at. A return made today for an
                // earlier sale therefore lowers today's revenue, and the result can be negative.
                command.CommandText = @"SELECT
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sales WHERE status='Posted' AND created_at>=@start AND created_at<@end),0)
-
COALESCE((SELECT SUM(CAST(total_amount AS REAL)) FROM sale_returns WHERE status='Posted' AND created_at>=@start AND created_at<@end),0);";
                command.Parameters.AddWithValue("@start", fromUtc);
                command.Parameters.AddWithValue("@end", toUtc);
                object result = command.ExecuteScalar();
                return ToDecimal(result);
            }
        }

        /// <summary>
        /// Sums one payment type over posted sales created today. The type is compared with SQL =
        /// against stored values, which PostSale writes as Cash, Card or Debt. A blank type returns
        /// 0 without querying.
        /// </summary>
        public decimal TodayPaymentTotal(string paymentType)
        {
            paymentType = (paymentType ?? string.Empty).Trim();
            if (paymentType.Length == 0) return 0m;

            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                string fromUtc = DateTime.Today.ToUniversalTime().ToString("o");
                string toUtc = DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");

                command.CommandText = @"
SELECT COALESCE(SUM(CAST(p.amount AS REAL)),0)
FROM payments p
JOIN sales s ON s.id=p.sale_id
WHERE s.status='Posted'
  AND s.created_at>=@start AND s.created_at<@end
  AND p.payment_type=@type;";
                command.Parameters.AddWithValue("@start", fromUtc);
                command.Parameters.AddWithValue("@end", toUtc);
                command.Parameters.AddWithValue("@type", paymentType);
                object result = command.ExecuteScalar();
                return ToDecimal(result);
            }
        }

        /// <summary>
        /// Requires an active customer whose credit_allowed is non-zero. The current debt is the
        /// sum of the amount column over all of the customer's debt transactions, and a NULL
        /// credit_limit means no limit. With a limit of 1000.00 and a current debt of 900.00, a new
        /// debt of 100.00 passes, while 100.01 gives 1000.01, above 1000.004, and is refused.
        /// </summary>
        private static void ValidateCustomerCredit(SqliteConnection connection, SqliteTransaction tx, long customerId, decimal newDebt)
        {
            bool creditAllowed;
            decimal? creditLimit;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT credit_allowed, credit_limit FROM customers WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", customerId);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) throw new InvalidOperationException("Клієнта не знайдено або він неактивний.");
                    creditAllowed = reader.GetInt64(0) != 0;
                    creditLimit = reader.IsDBNull(1) ? (decimal?)null : ToDecimal(reader.GetValue(1));
                }
            }
            if (!creditAllowed) throw new InvalidOperationException("Для цього клієнта продаж у борг заборонено.");

            decimal currentDebt;
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";
                command.Parameters.AddWithValue("@id", customerId);
                currentDebt = ToDecimal(command.ExecuteScalar());
            }
            if (creditLimit.HasValue && currentDebt + newDebt > creditLimit.Value + 0.004m)
                throw new InvalidOperationException("Ліміт боргу клієнта буде перевищено. Поточний борг: " + currentDebt.ToString("N2") + AccountingCurrency.Text(" грн; ліміт: ") + creditLimit.Value.ToString("N2") + AccountingCurrency.Text(" грн."));
        }

        /// <summary>
        /// Returns a product's stock in one warehouse as the sum of all its stock movement
        /// quantities, or 0 when there are none.
        /// </summary>
        private static decimal GetWarehouseStock(SqliteConnection connection, SqliteTransaction tx, long productId, long warehouseId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = @"
SELECT COALESCE(SUM(CAST(quantity AS REAL)), 0)
FROM stock_movements
WHERE product_id=@productId AND warehouse_id=@warehouseId;";
                command.Parameters.AddWithValue("@productId", productId);
                command.Parameters.AddWithValue("@warehouseId", warehouseId);
                object result = command.ExecuteScalar();
                return ToDecimal(result);
            }
        }

        /// <summary>
        /// A NULL minimum_price gets the same not-found error as a missing or inactive product. A
        /// value of 0 is returned as is and disables the minimum check in PostSale.
        /// </summary>
        private static decimal GetProductMinimumPrice(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT minimum_price FROM products WHERE id=@id AND is_active=1;";
                command.Parameters.AddWithValue("@id", productId);
                object value = command.ExecuteScalar();
                if (value == null || value == DBNull.Value) throw new InvalidOperationException("Товар не знайдено або він неактивний.");
                return ToDecimal(value);
            }
        }


        /// <summary>
        /// Returns the product's purchase_price; a missing product or a NULL price yields 0 through
        /// ToDecimal.
        /// </summary>
        private static decimal GetProductAverageCost(SqliteConnection connection, SqliteTransaction tx, long productId)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.Transaction = tx;
                command.CommandText = "SELECT purchase_price FROM products WHERE id=@id;";
                command.Parameters.AddWithValue("@id", productId);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Makes the type canonical without regard to case, so "cash" becomes "Cash". Null, blank
        /// or any other text throws.
        /// </summary>
        private static string NormalizeSalePaymentType(string value)
        {
            if (string.Equals(value, "Cash", StringComparison.OrdinalIgnoreCase)) return "Cash";
            if (string.Equals(value, "Card", StringComparison.OrdinalIgnoreCase)) return "Card";
            if (string.Equals(value, "Debt", StringComparison.OrdinalIgnoreCase)) return "Debt";
            throw new InvalidOperationException("Непідтримуваний спосіб оплати продажу. Дозволено: готівка, картка або борг.");
        }

        /// <summary>
        /// Decimals are written as invariant-culture text, so no comma separator ever appears.
        /// 1234.5m gives "1234.5", and 12.50m keeps its scale as "12.50".
        /// </summary>
        private static string ToDb(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text, integer and REAL column values are formatted invariantly and parsed again. Null,
        /// DBNull and unparsable values become 0. NumberStyles.Any also accepts exponent forms, so
        /// a REAL sum printed as "1E-05" still parses.
        /// </summary>
        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            decimal result;
            if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result)) return 0;
            return result;
        }

        /// <summary>
        /// Round-trip parsing keeps the UTC marker of stored values, so the result is converted to
        /// local time. Unparsable text returns DateTime.MinValue without conversion.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime result;
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result)) return DateTime.MinValue;
            return result.ToLocalTime();
        }
    }
}
