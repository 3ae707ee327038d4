/*
 * Records customer returns against posted sales in SQLite and reads them back. GetReturnableItems
 * and GetDebtReturnLimit give a return screen each sale line's sold and already-returned figures
 * and the most debt that can be written off. PostReturn validates the request, then inside one
 * write transaction recomputes every line from the original sale and writes the return header,
 * lines, stock movements, payments, cash and debt entries, audit row and queued follow-up work
 * before committing. Amounts are written as invariant-culture decimal text, summed in SQL as REAL,
 * and read back through ToDecimal, which turns unreadable values into zero. GetRecentReturns,
 * GetById and TodayReturns are read-only views of the stored returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// The class has no fields, and each public method opens and disposes its own connection. The
    /// private static helpers take the caller's connection and transaction so their reads run
    /// inside PostReturn's write transaction.
    /// </summary>
    public sealed class ReturnRepository
    {
        /// <summary>
        /// Lists every line of the sale in id order, with totals already returned. Only returns
        /// whose status is Posted count toward those totals.
        /// </summary>
        public List<SaleReturnItem> GetReturnableItems(long saleId)
        {
            var result = new List<SaleReturnItem>();
            using (var connection = Database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The two correlated subqueries sum quantity and line_total of earlier posted
                // returns for each sale line. COALESCE turns "no returns" into 0 and a null sku
                // into an empty string, so the GetString and ToDecimal reads below never meet NULL
                // in those columns.
                command.CommandText = @"
SELECT si.id, si.product_id, si.product_name, COALESCE(si.sku,''), si.unit_name,
       si.quantity, si.unit_price, si.discount_amount, si.line_total, si.unit_cost,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0),
       COALESCE((SELECT SUM(CAST(sri.line_total AS REAL))
                 FROM sale_return_items sri
                 JOIN sale_returns sr ON sr.id=sri.return_id
                 WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0), si.item_kind, si.service_cost_known
FROM sale_items si
WHERE si.sale_id=@saleId
ORDER BY si.id;";
                command.Parameters.AddWithValue("@saleId", saleId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column 5 is the sold quantity and column 10 the quantity already
                        // returned. The caller compares the two to find what is left, e.g. 5 sold
                        // and 2 returned leaves 3.
                        var sold = ToDecimal(reader.GetValue(5));
                        var returned = ToDecimal(reader.GetValue(10));
                        // Quantity starts at 0 so the screen decides how much to return.
                        // PostReturn later checks each quantity with UnitRules.IsValidQuantity and
                        // overwrites the price, cost and earlier-return fields from the database
                        // through ValidateReturnQuantity.
                        result.Add(new SaleReturnItem
                        {
                            SaleItemId = reader.GetInt64(0),
                            ProductId = reader.GetInt64(1),
                            ProductName = reader.GetString(2),
                            Sku = reader.GetString(3),
                            UnitName = reader.GetString(4),
                            SoldQuantity = sold,
                            AlreadyReturnedQuantity = returned,
                            Quantity = 0m,
                            UnitPrice = ToDecimal(reader.GetValue(6)),
                            OriginalDiscountAmount = ToDecimal(reader.GetValue(7)),
                            OriginalLineTotal = ToDecimal(reader.GetValue(8)),
                            UnitCost = ToDecimal(reader.GetValue(9)),
                            AlreadyReturnedAmount = ToDecimal(reader.GetValue(11)),
                            ItemKind = reader.GetString(12),
                            ServiceCostKnown = reader.GetInt64(13) == 1
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns 0 for sales without a customer. Otherwise it returns the smallest of three caps:
        /// debt recorded on the sale's payments minus debt already written off by posted returns
        /// (floored at 0), the customer's current total debt (floored at 0), and
        /// MiniT400DebtRepository.RemainingForSale. Example: 500 paid by debt, 200 written off
        /// earlier and a customer debt of 250 give min(300, 250) = 250 before the third cap
        /// applies.
        /// </summary>
        public decimal GetDebtReturnLimit(long saleId)
        {
            using (var connection = Database.OpenConnection())
            {
                long? customerId;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT customer_id FROM sales WHERE id=@id;";
                    command.Parameters.AddWithValue("@id", saleId);
                    var raw = command.ExecuteScalar();
                    // ExecuteScalar yields null when the sale row is missing and DBNull when
                    // customer_id is empty. Both cases mean no customer.
                    customerId = raw == null || raw == DBNull.Value ? (long?)null : Convert.ToInt64(raw);
                }
                if (!customerId.HasValue) return 0m;

                decimal debtPaid;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id AND payment_type='Debt';";
                    command.Parameters.AddWithValue("@id", saleId);
                    debtPaid = ToDecimal(command.ExecuteScalar());
                }

                decimal returnedDebt;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COALESCE(SUM(CAST(rp.amount AS REAL)),0) FROM sale_return_payments rp JOIN sale_returns sr ON sr.id=rp.return_id WHERE sr.sale_id=@id AND sr.status='Posted' AND rp.payment_type='Debt';";
                    command.Parameters.AddWithValue("@id", saleId);
                    returnedDebt = ToDecimal(command.ExecuteScalar());
                }

                var saleRemaining = Math.Max(0m, debtPaid - returnedDebt);
                // This preview reads outside any transaction. PostReturn repeats the same
                // calculation through GetSaleDebtReturnLimit inside its write transaction, so the
                // figure shown here can differ from the one enforced if data changes in between.
                var customerDebt = GetCustomerDebtNoTransaction(connection, customerId.Value);
                var account=Math.Min(Math.Min(saleRemaining,Math.Max(0m,customerDebt)),MiniT400DebtRepository.RemainingForSale(connection,null,customerId.Value,saleId));
                // Rounded to cents so the screen and the check in PostReturn compare like with
                // like.
                return decimal.Round(account,2);
            }
        }

        /// <summary>
        /// Posts a return and returns its new id. Checks that need no database run first; the
        /// transaction then reloads the sale and its lines and re-runs the money checks, and any
        /// exception rolls everything back. Id, Number, SaleNumber and CreatedAt on saleReturn are
        /// filled only after commit, so a failed call leaves Id at 0 and the same object can be
        /// posted again.
        /// </summary>
        public long PostReturn(SaleReturn saleReturn,long userId,bool enqueueFiscalReturn=false,bool enqueueMiniT400Return=false)
        {
            // Queuing either fiscal return requires the full edition, and this is checked before
            // anything else.
            if(enqueueFiscalReturn || enqueueMiniT400Return) LiteEdition.DemandFullFeature();
            if(saleReturn==null)throw new ArgumentNullException(nameof(saleReturn));
            // A positive Id means an earlier call already posted this object.
            if(saleReturn.Id>0)throw new InvalidOperationException("Це повернення вже проведене.");
            if(saleReturn.SaleId<=0)throw new InvalidOperationException("Не вибрано початковий продаж.");
            if(saleReturn.Items==null||saleReturn.Items.Count==0)throw new InvalidOperationException("Не вибрано товари для повернення.");
            // When the sale has a MiniT400 record, the return must also be queued to it, and only
            // when that record's Status is Done (compared ignoring case). Sales without such a
            // record cannot request the MiniT400 return at all.
            var original=new MiniT400Repository().GetForSale(saleReturn.SaleId);
            if(original!=null && !enqueueMiniT400Return)
                throw new InvalidOperationException("Цей продаж фіскалізувався через MINI-T400ME. Повернення повинно бути проведене як апаратний фіскальний чек повернення, а не лише локально.");
            if(enqueueMiniT400Return && (original==null || !string.Equals(original.Status,"Done",StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Початковий чек MINI-T400ME не має підтвердженого стану Done. Спочатку перевірте початковий продаж у РРО.");
            PrroCashierWorkflowAutoBridge.DemandCanPostReturn(saleReturn.SaleId,enqueueFiscalReturn,enqueueMiniT400Return);

            decimal total=0m;
            // This first pass uses the line data the caller supplied, so quantity and empty-total
            // errors surface before a transaction is opened. The transaction repeats the
            // calculation after ValidateReturnQuantity reloads each original line.
            foreach(var item in saleReturn.Items)
            {
                if(!UnitRules.IsValidQuantity(item.UnitName,item.Quantity))throw new InvalidOperationException("Кількість повернення повинна бути більшою за нуль: "+item.ProductName+".");
                CalculateReturnLine(item);
                total+=item.LineTotal;
            }
            saleReturn.TotalAmount=decimal.Round(total,2);
            if(saleReturn.TotalAmount<=0m)throw new InvalidOperationException("Сума повернення повинна бути більшою за нуль.");
            // A null Payments is treated as an empty list and rejected. The list is assigned back
            // so later loops see the normalized types and rounded amounts.
            var payments=saleReturn.Payments??new List<ReturnPayment>();
            if(payments.Count==0)throw new InvalidOperationException("Для повернення не вказано спосіб виплати або зменшення боргу.");
            decimal paymentTotal=0m,cashTotal=0m,debtTotal=0m;
            foreach(var payment in payments)
            {
                if(payment==null)throw new InvalidOperationException("Порожній запис способу повернення коштів.");
                // Normalization throws for any type other than Cash, Card or Debt, so the totals
                // below only sort Cash and Debt. Card counts only toward paymentTotal.
                payment.PaymentType=NormalizeReturnPaymentType(payment.PaymentType);
                payment.Amount=decimal.Round(payment.Amount,2);
                // After rounding to cents, anything at or below 0.004 is at most 0.00, so this
                // rejects zero and negative parts.
                if(payment.Amount<=0.004m)throw new InvalidOperationException("Кожна частина повернення повинна бути більшою за нуль.");
                paymentTotal+=payment.Amount;
                if(payment.PaymentType=="Cash")cashTotal+=payment.Amount;
                if(payment.PaymentType=="Debt")debtTotal+=payment.Amount;
            }
            saleReturn.Payments=payments;
            // The split must match the goods total to the cent, e.g. goods of 150.00 paid as Cash
            // 100.00 plus Debt 50.00.
            if(decimal.Round(paymentTotal,2)!=saleReturn.TotalAmount)throw new InvalidOperationException("Сума повернення коштів не збігається із сумою товарів.");
            LiteEdition.EnsureLocalCashShift(userId);

            using(var connection=Database.OpenConnection())
            using(var tx=Database.BeginWriteTransaction(connection))
            {
                try
                {
                    // Warehouse, register and customer come from the sale row rather than from the
                    // caller, and the sale must still have status Posted.
                    var sale=LoadSaleHeader(connection,tx,saleReturn.SaleId);
                    saleReturn.WarehouseId=sale.WarehouseId;
                    saleReturn.CashRegisterId=sale.CashRegisterId;
                    saleReturn.CustomerId=sale.CustomerId;
                    // Every line is checked and refreshed before any write, so one bad line aborts
                    // the return with nothing inserted.
                    foreach(var item in saleReturn.Items)ValidateReturnQuantity(connection,tx,saleReturn.SaleId,item);
                    decimal calculatedTotal=0m;
                    foreach(var item in saleReturn.Items)
                    {
                        CalculateReturnLine(item);
                        calculatedTotal+=item.LineTotal;
                    }
                    // If another return was posted between the screen load and now, the recomputed
                    // total can differ from the caller's payment split. In that case the call
                    // fails rather than posting mismatched amounts.
                    saleReturn.TotalAmount=decimal.Round(calculatedTotal,2);
                    if(decimal.Round(paymentTotal,2)!=saleReturn.TotalAmount)throw new InvalidOperationException("Сума повернення змінилася після перевірки початкового чека. Відкрийте повернення ще раз.");

                    long? shiftId=null;
                    // A cash payout looks up the register's shift through
                    // CashRepository.RequireOpenShift and compares it with the cash expected in
                    // the drawer. The 0.004 absorbs REAL rounding, e.g. 99.996 expected still
                    // allows a 100.00 payout.
                    if(cashTotal>0m)
                    {
                        shiftId=CashRepository.RequireOpenShift(connection,tx,sale.CashRegisterId);
                        decimal expected=GetExpectedCash(connection,tx,shiftId.Value);
                        if(expected+0.004m<cashTotal)throw new InvalidOperationException("У касі недостатньо готівки для повернення. Очікується: "+expected.ToString("N2")+AccountingCurrency.Text(" грн."));
                    }
                    // A debt write-off needs a customer on the sale. It may not exceed the
                    // per-sale limit from GetSaleDebtReturnLimit or the customer's current debt.
                    if(debtTotal>0m)
                    {
                        if(!sale.CustomerId.HasValue)throw new InvalidOperationException("Зменшити борг можна лише для продажу, прив'язаного до клієнта.");
                        decimal currentDebt=GetCustomerDebt(connection,tx,sale.CustomerId.Value);
                        decimal saleRemaining=GetSaleDebtReturnLimit(connection,tx,saleReturn.SaleId,sale.CustomerId.Value);
                        if(debtTotal>saleRemaining+0.004m)throw new InvalidOperationException("Для цього чека можна зменшити борг максимум на "+saleRemaining.ToString("N2")+AccountingCurrency.Text(" грн."));
                        if(currentDebt+0.004m<debtTotal)throw new InvalidOperationException("Сума зменшення боргу перевищує поточний борг клієнта ("+currentDebt.ToString("N2")+AccountingCurrency.Text(" грн).")) ;
                    }
                    // One UTC round-trip timestamp is shared by every row written below, so the
                    // header, lines, movements, payments and audit row carry the same time.
                    string now=DateTime.UtcNow.ToString("o");
                    // The batch snapshot is taken before any line or stock movement is inserted
                    // and is handed to ApplyReturn after they are written.
                    var batchSnapshot=BatchFlowRepository.BeforeReturn(connection,tx,saleReturn.Items);
                    long returnId;
                    using(var command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        // The number depends on the row id, so the header is inserted with a
                        // placeholder number and status Posted, then renamed by the next
                        // statement.
                        command.CommandText=@"
INSERT INTO sale_returns(number,sale_id,warehouse_id,cash_register_id,customer_id,status,total_amount,created_by,created_at,posted_at)
VALUES('PENDING',@saleId,@warehouseId,@registerId,@customerId,'Posted',@total,@userId,@now,@now);
SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@saleId",saleReturn.SaleId);
                        command.Parameters.AddWithValue("@warehouseId",sale.WarehouseId);
                        command.Parameters.AddWithValue("@registerId",sale.CashRegisterId);
                        command.Parameters.AddWithValue("@customerId",sale.CustomerId.HasValue?(object)sale.CustomerId.Value:DBNull.Value);
                        command.Parameters.AddWithValue("@total",ToDb(saleReturn.TotalAmount));
                        command.Parameters.AddWithValue("@userId",userId);
                        command.Parameters.AddWithValue("@now",now);
                        returnId=Convert.ToInt64(command.ExecuteScalar());
                    }
                    // D6 pads the id to at least six digits, e.g. id 42 gives RET-000042; larger
                    // ids just grow longer.
                    string returnNumber="RET-"+returnId.ToString("D6");
                    using(var command=connection.CreateCommand()){command.Transaction=tx;command.CommandText="UPDATE sale_returns SET number=@number WHERE id=@id;";command.Parameters.AddWithValue("@number",returnNumber);command.Parameters.AddWithValue("@id",returnId);command.ExecuteNonQuery();}
                    // Each line is stored with the values that ValidateReturnQuantity and
                    // CalculateReturnLine set. Its new id is written back to the item before
                    // PrroFiscalMarkPersistence receives it.
                    foreach(var item in saleReturn.Items)
                    {
                        using(var command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            command.CommandText=@"
INSERT INTO sale_return_items(return_id,sale_item_id,product_id,product_name,sku,unit_name,quantity,unit_price,discount_amount,line_total,unit_cost,item_kind,service_cost_known)
VALUES(@returnId,@saleItemId,@productId,@name,@sku,@unit,@quantity,@unitPrice,@discount,@lineTotal,@unitCost,@itemKind,@serviceCostKnown);
SELECT last_insert_rowid();";
                            command.Parameters.AddWithValue("@returnId",returnId);
                            command.Parameters.AddWithValue("@saleItemId",item.SaleItemId);
                            command.Parameters.AddWithValue("@productId",item.ProductId);
                            command.Parameters.AddWithValue("@name",item.ProductName??string.Empty);
                            command.Parameters.AddWithValue("@sku",string.IsNullOrWhiteSpace(item.Sku)?(object)DBNull.Value:item.Sku);
                            // A blank unit falls back to a fixed default name, and a blank sku is
                            // stored as NULL.
                            command.Parameters.AddWithValue("@unit",string.IsNullOrWhiteSpace(item.UnitName)?"шт":item.UnitName);
                            command.Parameters.AddWithValue("@quantity",ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitPrice",ToDb(item.UnitPrice));
                            command.Parameters.AddWithValue("@discount",ToDb(item.DiscountAmount));
                            command.Parameters.AddWithValue("@lineTotal",ToDb(item.LineTotal));
                            command.Parameters.AddWithValue("@unitCost",ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@itemKind",item.ItemKind);
                            command.Parameters.AddWithValue("@serviceCostKnown",item.ServiceCostKnown!=false?1:0);
                            item.Id=Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture);
                            PrroFiscalMarkPersistence.PersistReturnItem(connection,tx,item.Id,item);
                        }
                        // Only non-service lines put stock back, as a positive SaleReturn movement
                        // into the sale's warehouse at the original unit cost.
                        if(!item.IsService)
                        using(var command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            command.CommandText=@"
INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)
VALUES(@productId,@warehouseId,'SaleReturn',@quantity,@unitCost,'SaleReturn',@returnId,@userId,@now);";
                            command.Parameters.AddWithValue("@productId",item.ProductId);
                            command.Parameters.AddWithValue("@warehouseId",sale.WarehouseId);
                            command.Parameters.AddWithValue("@quantity",ToDb(item.Quantity));
                            command.Parameters.AddWithValue("@unitCost",ToDb(item.UnitCost));
                            command.Parameters.AddWithValue("@returnId",returnId);
                            command.Parameters.AddWithValue("@userId",userId);
                            command.Parameters.AddWithValue("@now",now);
                            command.ExecuteNonQuery();
                        }
                    }
                    BatchFlowRepository.ApplyReturn(connection,tx,batchSnapshot,saleReturn.Items,returnId,userId,now);
                    foreach(var payment in saleReturn.Payments)
                    {
                        using(var command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            command.CommandText="INSERT INTO sale_return_payments(return_id,payment_type,amount,created_at) VALUES(@returnId,@type,@amount,@now);";
                            command.Parameters.AddWithValue("@returnId",returnId);
                            command.Parameters.AddWithValue("@type",payment.PaymentType);
                            command.Parameters.AddWithValue("@amount",ToDb(payment.Amount));
                            command.Parameters.AddWithValue("@now",now);
                            command.ExecuteNonQuery();
                        }
                    }
                    // Cash leaves the drawer, so the movement amount is negative. The same shift's
                    // movements feed GetExpectedCash on later returns.
                    if(cashTotal>0m&&shiftId.HasValue)CashRepository.InsertMovement(connection,tx,shiftId.Value,sale.CashRegisterId,"Return",-decimal.Round(cashTotal,2),"SaleReturn",returnId,returnNumber,userId,now);
                    // This call runs for every return, whether or not debt was written off.
                    MiniT400DebtRepository.InvalidateReturn(connection,tx,saleReturn.SaleId);
                    // The debt entry is negative so that GetCustomerDebt, which sums all of a
                    // customer's entries, drops by the amount written off. For example, a 50.00
                    // write-off stores -50.00.
                    if(debtTotal>0m&&sale.CustomerId.HasValue)
                    {
                        using(var command=connection.CreateCommand())
                        {
                            command.Transaction=tx;
                            command.CommandText=@"
INSERT INTO customer_debt_transactions(customer_id,transaction_type,amount,sale_id,return_id,payment_type,due_date,comment,user_id,created_at)
VALUES(@customerId,'SaleReturn',@amount,@saleId,@returnId,'Debt',NULL,@comment,@userId,@now);";
                            command.Parameters.AddWithValue("@customerId",sale.CustomerId.Value);
                            command.Parameters.AddWithValue("@amount",ToDb(-decimal.Round(debtTotal,2)));
                            command.Parameters.AddWithValue("@saleId",saleReturn.SaleId);
                            command.Parameters.AddWithValue("@returnId",returnId);
                            command.Parameters.AddWithValue("@comment",returnNumber+" — повернення товару");
                            command.Parameters.AddWithValue("@userId",userId);
                            command.Parameters.AddWithValue("@now",now);
                            command.ExecuteNonQuery();
                        }
                    }
                    // Queue rows are written inside the transaction, so they exist only if the
                    // return commits.
                    if(enqueueFiscalReturn)
                        FiscalRepository.EnqueueReturn(connection,tx,returnId,null,now);
                    if(enqueueMiniT400Return)
                        MiniT400Repository.EnqueueReturn(connection,tx,returnId,saleReturn.SaleId,now);
                    using(var command=connection.CreateCommand())
                    {
                        command.Transaction=tx;
                        command.CommandText=@"
INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at)
VALUES(@userId,'SALE_RETURN_POSTED','SaleReturn',@id,@details,@now);";
                        command.Parameters.AddWithValue("@userId",userId);
                        command.Parameters.AddWithValue("@id",returnId);
                        command.Parameters.AddWithValue("@details",returnNumber+"; чек "+sale.Number+"; "+saleReturn.TotalAmount.ToString("N2")+AccountingCurrency.Text(" грн; ")+saleReturn.Items.Count+" позицій");
                        command.Parameters.AddWithValue("@now",now);
                        command.ExecuteNonQuery();
                    }
                    // The integrity check, accounting outbox and loyalty update run last, still
                    // inside the transaction, so an exception from any of them rolls back the
                    // whole return.
                    TransactionIntegrity.EnsureReturn(connection,tx,returnId,saleReturn.Items.Count,saleReturn.TotalAmount,cashTotal,debtTotal);
                    Infrastructure.Accounting.AccountingOutboxWriter.EnqueueSaleReturnPosted(connection,tx,returnId);
                    LoyaltyProgramRepository.RecordReturn(connection,tx,saleReturn.SaleId,returnId,userId,now);
                    tx.Commit();
                    saleReturn.Id=returnId;
                    saleReturn.Number=returnNumber;
                    saleReturn.SaleNumber=sale.Number;
                    // CreatedAt is set in local time here, while the stored created_at is UTC.
                    // GetById and GetRecentReturns convert the stored value to local time through
                    // ParseDate.
                    saleReturn.CreatedAt=DateTime.Now;
                    // This call runs only after the commit has succeeded.
                    PrroCashierWorkflowAutoBridge.AfterReturnCommitted(saleReturn,enqueueFiscalReturn,enqueueMiniT400Return);
                    return returnId;
                }
                catch
                {
                    // Rolling back and then using a bare throw keeps the original exception and
                    // stack for the caller.
                    tx.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the newest returns first, at most limit of them. Each one comes with a readable
        /// payment breakdown and the state of its queued fiscal receipts.
        /// </summary>
        public List<SaleReturn> GetRecentReturns(int limit=300)
        {
            var result=new List<SaleReturn>();
            using(var connection=Database.OpenConnection())
            using(var command=connection.CreateCommand())
            {
                // The CTE applies the limit before any join, so payment summaries are built only
                // for the selected returns. GROUP_CONCAT joins one "label: amount" piece per
                // payment with a comma, maps Cash, Card and Debt to display labels, and prints
                // amounts with two decimals. Returns whose sale row is missing are dropped by the
                // inner join; the other joins are optional and fall back to empty text or 0.
                command.CommandText=@"
WITH selected_returns AS (
    SELECT r.id,r.number,r.sale_id,r.status,r.total_amount,r.created_at,r.created_by,r.customer_id
    FROM sale_returns r
    ORDER BY r.id DESC
    LIMIT @limit
), payment_summary AS (
    SELECT rp.return_id,
           GROUP_CONCAT(CASE rp.payment_type
               WHEN 'Cash' THEN 'Готівка'
               WHEN 'Card' THEN 'Картка'
               WHEN 'Debt' THEN 'Зменшення боргу'
               ELSE rp.payment_type END || ': ' || printf('%.2f',CAST(rp.amount AS REAL)), ', ') AS summary
    FROM sale_return_payments rp
    INNER JOIN selected_returns sr ON sr.id=rp.return_id
    GROUP BY rp.return_id
)
SELECT r.id,r.number,r.sale_id,COALESCE(s.number,''),r.status,r.total_amount,r.created_at,
       COALESCE(u.display_name,''),COALESCE(c.name,''),COALESCE(pay.summary,''),
       COALESCE(fr.status,''),COALESCE(fr.fiscal_code,''),COALESCE(fr.request_id,''),
       COALESCE(fr.attempt_count,0),COALESCE(fr.last_error,''),
       COALESCE(mr.status,''),mr.receipt_after,COALESCE(mr.last_error,'')
FROM selected_returns r
JOIN sales s ON s.id=r.sale_id
LEFT JOIN users u ON u.id=r.created_by
LEFT JOIN customers c ON c.id=r.customer_id
LEFT JOIN payment_summary pay ON pay.return_id=r.id
LEFT JOIN fiscal_receipts fr ON fr.provider='Checkbox' AND fr.return_id=r.id
LEFT JOIN mini_t400_return_receipts mr ON mr.return_id=r.id
ORDER BY r.id DESC;";
                command.Parameters.AddWithValue("@limit",limit);
                using(var reader=command.ExecuteReader())
                while(reader.Read())
                {
                    // receipt_after is the only optional column read without COALESCE, so a NULL
                    // there becomes a null MiniT400ReceiptNumber.
                    result.Add(new SaleReturn
                    {Id=reader.GetInt64(0),Number=reader.GetString(1),SaleId=reader.GetInt64(2),SaleNumber=reader.GetString(3),Status=reader.GetString(4),
                        TotalAmount=ToDecimal(reader.GetValue(5)),CreatedAt=ParseDate(reader.GetString(6)),CreatedByName=reader.GetString(7),CustomerName=reader.GetString(8),PaymentSummary=reader.GetString(9),
                        FiscalStatus=reader.GetString(10),FiscalCode=reader.GetString(11),FiscalRequestId=reader.GetString(12),FiscalAttemptCount=Convert.ToInt32(reader.GetValue(13)),FiscalLastError=reader.GetString(14),
                        MiniT400Status=reader.GetString(15),MiniT400ReceiptNumber=reader.IsDBNull(16)?(long?)null:reader.GetInt64(16),MiniT400LastError=reader.GetString(17)});
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when no return has this id. Otherwise it returns the header plus its lines
        /// and payments in id order, read with three queries on one connection.
        /// </summary>
        public SaleReturn GetById(long id)
        {
            SaleReturn result=null;
            using(var connection=Database.OpenConnection())
            {
                using(var command=connection.CreateCommand())
                {
                    // Each fiscal column has its own correlated subquery with LIMIT 1, so each
                    // field reads at most one fiscal row and the header stays a single row.
                    command.CommandText=@"
SELECT r.id,r.number,r.sale_id,COALESCE(s.number,''),r.warehouse_id,r.cash_register_id,r.customer_id,
       COALESCE(c.name,''),r.status,r.total_amount,r.created_at,COALESCE(u.display_name,''),
       COALESCE((SELECT fr.status FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.fiscal_code FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.request_id FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),''),
       COALESCE((SELECT fr.attempt_count FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),0),
       COALESCE((SELECT fr.last_error FROM fiscal_receipts fr WHERE fr.provider='Checkbox' AND fr.return_id=r.id LIMIT 1),'')
FROM sale_returns r JOIN sales s ON s.id=r.sale_id
LEFT JOIN customers c ON c.id=r.customer_id LEFT JOIN users u ON u.id=r.created_by WHERE r.id=@id;";
                    command.Parameters.AddWithValue("@id",id);
                    using(var reader=command.ExecuteReader())
                    if(reader.Read())result=new SaleReturn
                    {Id=reader.GetInt64(0),Number=reader.GetString(1),SaleId=reader.GetInt64(2),SaleNumber=reader.GetString(3),WarehouseId=reader.GetInt64(4),CashRegisterId=reader.GetInt64(5),
                        CustomerId=reader.IsDBNull(6)?(long?)null:reader.GetInt64(6),CustomerName=reader.GetString(7),Status=reader.GetString(8),TotalAmount=ToDecimal(reader.GetValue(9)),CreatedAt=ParseDate(reader.GetString(10)),CreatedByName=reader.GetString(11),
                        FiscalStatus=reader.GetString(12),FiscalCode=reader.GetString(13),FiscalRequestId=reader.GetString(14),FiscalAttemptCount=Convert.ToInt32(reader.GetValue(15)),FiscalLastError=reader.GetString(16)};
                }
                // Stops before the line and payment queries when the header is absent.
                if(result==null)return null;
                using(var command=connection.CreateCommand())
                {
                    command.CommandText="SELECT id,sale_item_id,product_id,product_name,COALESCE(sku,''),unit_name,quantity,unit_price,discount_amount,line_total,unit_cost,item_kind,service_cost_known FROM sale_return_items WHERE return_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id",id);
                    using(var reader=command.ExecuteReader())
                    while(reader.Read())result.Items.Add(new SaleReturnItem
                    {Id=reader.GetInt64(0),SaleItemId=reader.GetInt64(1),ProductId=reader.GetInt64(2),ProductName=reader.GetString(3),Sku=reader.GetString(4),UnitName=reader.GetString(5),
                        Quantity=ToDecimal(reader.GetValue(6)),UnitPrice=ToDecimal(reader.GetValue(7)),DiscountAmount=ToDecimal(reader.GetValue(8)),LineTotal=ToDecimal(reader.GetValue(9)),UnitCost=ToDecimal(reader.GetValue(10)),ItemKind=reader.GetString(11),ServiceCostKnown=reader.GetInt64(12)==1});
                }
                using(var command=connection.CreateCommand())
                {
                    command.CommandText="SELECT id,payment_type,amount FROM sale_return_payments WHERE return_id=@id ORDER BY id;";
                    command.Parameters.AddWithValue("@id",id);
                    using(var reader=command.ExecuteReader())
                    while(reader.Read())result.Payments.Add(new ReturnPayment
                    {Id=reader.GetInt64(0),PaymentType=reader.GetString(1),Amount=ToDecimal(reader.GetValue(2))});
                }
            }
            return result;
        }

        /// <summary>
        /// Sums posted returns created during the current local day. The local midnight bounds are
        /// converted to UTC round-trip strings, the same format PostReturn stores, so the text
        /// comparison in SQL follows time order.
        /// </summary>
        public decimal TodayReturns()
        {
            using(var connection=Database.OpenConnection())
            using(var command=connection.CreateCommand())
            {
                string start=DateTime.Today.ToUniversalTime().ToString("o");
                string end=DateTime.Today.AddDays(1).ToUniversalTime().ToString("o");
                command.CommandText="SELECT COALESCE(SUM(CAST(total_amount AS REAL)),0) FROM sale_returns WHERE status='Posted' AND created_at>=@start AND created_at<@end;";
                command.Parameters.AddWithValue("@start",start);command.Parameters.AddWithValue("@end",end);
                return ToDecimal(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Loads the original sale line and requires it to belong to the given sale. It rejects a
        /// quantity above what is still unreturned, with a 0.0001 tolerance: 3 sold and 1 returned
        /// allows up to 2.0001. On success it overwrites the item's product, price, cost, discount
        /// and earlier-return figures with stored values, so CalculateReturnLine then works from
        /// the database rather than from caller input.
        /// </summary>
        private static void ValidateReturnQuantity(SqliteConnection connection,SqliteTransaction tx,long saleId,SaleReturnItem item)
        {
            using(var command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText=@"
SELECT si.product_id,si.product_name,COALESCE(si.sku,''),si.unit_name,si.quantity,si.unit_price,si.discount_amount,si.unit_cost,si.line_total,
       COALESCE((SELECT SUM(CAST(sri.quantity AS REAL)) FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0),
       COALESCE((SELECT SUM(CAST(sri.line_total AS REAL)) FROM sale_return_items sri JOIN sale_returns sr ON sr.id=sri.return_id WHERE sri.sale_item_id=si.id AND sr.status='Posted'),0), si.item_kind, si.service_cost_known
FROM sale_items si WHERE si.id=@saleItemId AND si.sale_id=@saleId;";
                command.Parameters.AddWithValue("@saleItemId",item.SaleItemId);
                command.Parameters.AddWithValue("@saleId",saleId);
                using(var reader=command.ExecuteReader())
                {
                    if(!reader.Read())throw new InvalidOperationException("Позицію початкового чека не знайдено.");
                    // Kind and service flag are copied even before the quantity check, and they
                    // decide later whether a stock movement is written.
                    item.ItemKind=reader.GetString(11);item.ServiceCostKnown=reader.GetInt64(12)==1;
                    decimal soldQty=ToDecimal(reader.GetValue(4));
                    decimal returnedQty=ToDecimal(reader.GetValue(9));
                    if(item.Quantity>soldQty-returnedQty+0.0001m)throw new InvalidOperationException("Неможливо повернути більше, ніж залишилося у чеку: "+reader.GetString(1)+".");
                    item.ProductId=reader.GetInt64(0);item.ProductName=reader.GetString(1);item.Sku=reader.GetString(2);item.UnitName=reader.GetString(3);
                    item.SoldQuantity=soldQty;item.AlreadyReturnedQuantity=returnedQty;item.UnitPrice=ToDecimal(reader.GetValue(5));item.OriginalDiscountAmount=ToDecimal(reader.GetValue(6));
                    item.UnitCost=ToDecimal(reader.GetValue(7));item.OriginalLineTotal=ToDecimal(reader.GetValue(8));item.AlreadyReturnedAmount=ToDecimal(reader.GetValue(10));
                }
            }
        }
        /// <summary>
        /// Throws when the sale is missing or its status is not exactly Posted.
        /// </summary>
        private static SaleHeader LoadSaleHeader(SqliteConnection connection,SqliteTransaction tx,long saleId)
        {
            using(var command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT number,warehouse_id,cash_register_id,customer_id,status FROM sales WHERE id=@id;";
                command.Parameters.AddWithValue("@id",saleId);
                using(var reader=command.ExecuteReader())
                {
                    if(!reader.Read())throw new InvalidOperationException("Початковий чек не знайдено.");
                    if(reader.GetString(4)!="Posted")throw new InvalidOperationException("Повернення можна створити лише для проведеного продажу.");
                    return new SaleHeader{Number=reader.GetString(0),WarehouseId=reader.GetInt64(1),CashRegisterId=reader.GetInt64(2),CustomerId=reader.IsDBNull(3)?(long?)null:reader.GetInt64(3)};
                }
            }
        }
        /// <summary>
        /// Prices a return line from the original line total, so the sale's discount is refunded in
        /// proportion. With no sold quantity it uses quantity times unit price. A partial return
        /// uses OriginalLineTotal / SoldQuantity * Quantity, rounded to cents. Returning all that
        /// is left refunds what remains of the original total, so rounding leftovers land on the
        /// last return: a 10.00 line of 3 units refunds 3.33, 3.33 and then 3.34. DiscountAmount is
        /// the gap to the undiscounted price, e.g. 1 of 3 units at 10.00 on a 27.00 line gives 9.00
        /// and a discount of 1.00.
        /// </summary>
        private static void CalculateReturnLine(SaleReturnItem item)
        {
            decimal plainLine=decimal.Round(item.Quantity*item.UnitPrice,2);
            decimal remaining=item.SoldQuantity-item.AlreadyReturnedQuantity;
            decimal lineTotal;
            // A quantity within 0.0001 of the remainder counts as the full remainder. Math.Max
            // keeps that final refund from going negative.
            if(item.SoldQuantity<=0m)lineTotal=plainLine;
            else if(Math.Abs(item.Quantity-remaining)<0.0001m)lineTotal=decimal.Round(Math.Max(0m,item.OriginalLineTotal-item.AlreadyReturnedAmount),2);
            else lineTotal=decimal.Round(item.OriginalLineTotal/item.SoldQuantity*item.Quantity,2);
            item.LineTotal=lineTotal;item.DiscountAmount=decimal.Round(plainLine-lineTotal,2);
        }
        /// <summary>
        /// Cash in the shift is the opening balance plus the signed sum of its movements, so
        /// earlier returns, recorded as negative Return movements, lower it. A missing shift gives
        /// no row and therefore 0.
        /// </summary>
        private static decimal GetExpectedCash(SqliteConnection connection,SqliteTransaction tx,long shiftId)
        {
            using(var command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT CAST(s.opening_balance AS REAL)+COALESCE((SELECT SUM(CAST(cm.amount AS REAL)) FROM cash_movements cm WHERE cm.cash_shift_id=s.id),0) FROM cash_shifts s WHERE s.id=@id;";
                command.Parameters.AddWithValue("@id",shiftId);
                return ToDecimal(command.ExecuteScalar());
            }
        }
        /// <summary>
        /// Applies the same three caps as GetDebtReturnLimit, but reads through the write
        /// transaction and takes the customer id from the caller.
        /// </summary>
        private static decimal GetSaleDebtReturnLimit(SqliteConnection connection,SqliteTransaction tx,long saleId,long customerId)
        {
            decimal debtPaid;
            using(var command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM payments WHERE sale_id=@id AND payment_type='Debt';";
                command.Parameters.AddWithValue("@id",saleId);
                debtPaid=ToDecimal(command.ExecuteScalar());
            }
            decimal returnedDebt;
            using(var command=connection.CreateCommand())
            {
                command.Transaction=tx;
                command.CommandText="SELECT COALESCE(SUM(CAST(rp.amount AS REAL)),0) FROM sale_return_payments rp JOIN sale_returns sr ON sr.id=rp.return_id WHERE sr.sale_id=@id AND sr.status='Posted' AND rp.payment_type='Debt';";
                command.Parameters.AddWithValue("@id",saleId);
                returnedDebt=ToDecimal(command.ExecuteScalar());
            }
            decimal customerDebt=GetCustomerDebt(connection,tx,customerId);
            var saleAccount=Math.Min(Math.Max(0m,debtPaid-returnedDebt),Math.Max(0m,customerDebt));
            var lotRemaining=MiniT400DebtRepository.RemainingForSale(connection,tx,customerId,saleId);
            return decimal.Round(Math.Min(saleAccount,lotRemaining),2);
        }
        /// <summary>
        /// Customer debt is the plain sum of that customer's signed debt entries; return write-offs
        /// are stored as negative amounts and so reduce it.
        /// </summary>
        private static decimal GetCustomerDebtNoTransaction(SqliteConnection connection,long customerId){using(var command=connection.CreateCommand()){command.CommandText="SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";command.Parameters.AddWithValue("@id",customerId);return ToDecimal(command.ExecuteScalar());}}
        /// <summary>
        /// Same query as GetCustomerDebtNoTransaction, but bound to the transaction so the read
        /// belongs to PostReturn's checks.
        /// </summary>
        private static decimal GetCustomerDebt(SqliteConnection connection,SqliteTransaction tx,long customerId){using(var command=connection.CreateCommand()){command.Transaction=tx;command.CommandText="SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions WHERE customer_id=@id;";command.Parameters.AddWithValue("@id",customerId);return ToDecimal(command.ExecuteScalar());}}
        /// <summary>
        /// Maps any casing of Cash, Card or Debt to the exact form that later comparisons and
        /// sale_return_payments expect. Null, empty and other values throw.
        /// </summary>
        private static string NormalizeReturnPaymentType(string value)
        {
            if(string.Equals(value,"Cash",StringComparison.OrdinalIgnoreCase))return "Cash";
            if(string.Equals(value,"Card",StringComparison.OrdinalIgnoreCase))return "Card";
            if(string.Equals(value,"Debt",StringComparison.OrdinalIgnoreCase))return "Debt";
            throw new InvalidOperationException("Непідтримуваний спосіб повернення. Дозволено: готівка, картка або зменшення боргу.");
        }
        /// <summary>
        /// Holds the original sale's fields that PostReturn copies onto the return and uses for the
        /// cash, stock, debt and audit entries.
        /// </summary>
        private sealed class SaleHeader
        {public string Number;public long WarehouseId;public long CashRegisterId;public long? CustomerId;}
        /// <summary>
        /// Writes decimals as invariant-culture text, so a comma-decimal locale cannot change what
        /// is stored; 12.5 stays "12.5".
        /// </summary>
        private static string ToDb(decimal value){return value.ToString(CultureInfo.InvariantCulture);}
        /// <summary>
        /// Reads SQLite values of any type through an invariant string parse. Null, DBNull and
        /// unparsable values all become 0, so a bad amount reads as zero instead of throwing.
        /// </summary>
        private static decimal ToDecimal(object value){if(value==null||value==DBNull.Value)return 0m;decimal r;return decimal.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Any,CultureInfo.InvariantCulture,out r)?r:0m;}
        /// <summary>
        /// Keeps the UTC kind of stored round-trip timestamps and then converts them to local time.
        /// Unreadable text becomes DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value){DateTime date;return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out date)?date.ToLocalTime():DateTime.MinValue;}
    }
}
