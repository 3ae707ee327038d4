/*
 * Gathers promotion lookup, customer groups, loyalty, expiring batches, shop-wide analytics and
 * label-print logging behind one class. Most methods open a fresh SQLite connection per call and
 * run SQL directly, while promotion lists, loyalty adjustments, batch saving and product insights
 * are handed to other repositories. Customer-group writes open a write transaction, check the
 * "customers.edit" permission through LoyaltyProgramRepository.Demand, change rows and add an
 * audit record through ReplenishmentRepository.Audit before committing, so the change and its
 * audit row are committed together. Product stock is not read from a column but derived by summing
 * stock_movements quantities. Decimals cross the database boundary through invariant-culture
 * conversions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    public sealed class OptionalModulesRepository
    {
        public List<Promotion> GetPromotions() => new PromotionManagementRepository().Load();
        public long SavePromotion(Promotion p, long userId) => new PromotionManagementRepository().Save(p, userId);

        /// <summary>
        /// Prices one product line as a single SaleItem and lets PromotionCalculator choose the
        /// promotion; returns null for a non-positive quantity or when no promotion applies.
        /// </summary>
        public PromotionResult FindBestPromotion(long productId, long? categoryId, decimal quantity, decimal unitPrice, long? customerId, string promoCode = null)
        {
            // This guard also keeps the division by quantity further down from ever dividing by
            // zero.
            if (quantity <= 0) return null;

            using var c = Database.OpenConnection();

            var p = new SaleItem
            {
                ProductId = productId,
                CategoryId = categoryId,
                Quantity = quantity,
                UnitPrice = unitPrice
            };

            using (var stockCommand = c.CreateCommand())
            {
                stockCommand.CommandText = "SELECT minimum_price FROM products WHERE id=@id";
                stockCommand.Parameters.AddWithValue("@id", productId);
                object value = stockCommand.ExecuteScalar();

                // A missing product row or a NULL minimum price becomes 0 before the item reaches
                // the calculator.
                p.MinimumPrice = value == null || value == DBNull.Value
                    ? 0m
                    : Dec(value);
            }

            // Promotions and the customer group are read on the same connection with no
            // transaction; customerId may be null.
            var promotions = PromotionManagementRepository.Load(c, null);
            var group = PromotionManagementRepository.CustomerGroup(c, null, customerId);

            // Promotions are checked against today's local date, and the calculator writes its
            // choice back onto the SaleItem.
            PromotionCalculator.Apply(
                p,
                promotions,
                group,
                promoCode,
                DateTime.Today);

            if (!p.PromotionId.HasValue) return null;

            return new PromotionResult
            {
                PromotionId = p.PromotionId.Value,
                PromotionName = p.PromotionName,
                DiscountAmount = p.PromotionDiscountAmount,
                FinalUnitPrice = PromotionCalculator.Money(p.LineTotal / quantity)
            };
        }

        public List<CustomerGroup> GetCustomerGroups()
        {
            var r = new List<CustomerGroup>();
            using var c = Database.OpenConnection();
            using var q = c.CreateCommand();
            // Names are sorted case-insensitively, and inactive groups are included.
            q.CommandText = "SELECT id,name,is_active FROM customer_groups ORDER BY name COLLATE NOCASE;";
            using var x = q.ExecuteReader();
            while (x.Read()) r.Add(new CustomerGroup { Id = x.GetInt64(0), Name = x.GetString(1), IsActive = x.GetInt32(2) != 0 });
            return r;
        }
        public long SaveCustomerGroup(CustomerGroup group, long userId)
        {
            if (group == null || string.IsNullOrWhiteSpace(group.Name)) throw new InvalidOperationException("Вкажіть назву групи клієнтів.");
            using var c = Database.OpenConnection();
            using var t = Database.BeginWriteTransaction(c);
            LoyaltyProgramRepository.Demand(c, t, userId, "customers.edit");
            // The duplicate check compares trimmed names without regard to case and skips the
            // group's own id, so renaming a group to its current name in different case is
            // allowed.
            if (GetCustomerGroups().Any(g => g.Id != group.Id && string.Equals(g.Name.Trim(), group.Name.Trim(), StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Група з такою назвою вже існує.");
            string now = DateTime.UtcNow.ToString("o"); long id = group.Id;
            // An id of 0 or less inserts a new group, otherwise the row is updated; each statement
            // ends with a SELECT that returns the id, so ExecuteScalar yields it in both cases,
            // e.g. a new group gets last_insert_rowid().
            using (var q = c.CreateCommand()) { q.Transaction = t; q.CommandText = id <= 0 ? "INSERT INTO customer_groups(name,is_active,created_at) VALUES(@name,@active,@now); SELECT last_insert_rowid();" : "UPDATE customer_groups SET name=@name,is_active=@active WHERE id=@id; SELECT @id;"; if (id > 0) q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@name", group.Name.Trim()); q.Parameters.AddWithValue("@active", group.IsActive ? 1 : 0); q.Parameters.AddWithValue("@now", now); id = Convert.ToInt64(q.ExecuteScalar()); }
            ReplenishmentRepository.Audit(c, t, userId, "CUSTOMER_GROUP_SAVED", "CustomerGroup", id, group.Name, now);
            t.Commit(); return id;
        }
        public void AssignCustomerGroup(long customerId, long? groupId, long userId)
        {
            if (customerId <= 0) throw new InvalidOperationException("Оберіть клієнта.");
            using var c = Database.OpenConnection();
            using var t = Database.BeginWriteTransaction(c);
            LoyaltyProgramRepository.Demand(c, t, userId, "customers.edit");
            // A group id must name an active group; a null group id instead removes the customer's
            // membership.
            if (groupId.HasValue && !GetCustomerGroups().Any(g => g.Id == groupId && g.IsActive)) throw new InvalidOperationException("Група недоступна.");
            string now = DateTime.UtcNow.ToString("o");
            using (var q = c.CreateCommand())
            {
                q.Transaction = t;
                if (groupId.HasValue)
                {
                    // The upsert on customer_id keeps at most one group per customer, replacing
                    // any earlier one; it relies on a unique constraint on that column.
                    q.CommandText = "INSERT INTO customer_group_members(customer_id,customer_group_id) VALUES(@customer,@group) ON CONFLICT(customer_id) DO UPDATE SET customer_group_id=excluded.customer_group_id;";
                    q.Parameters.AddWithValue("@group", groupId.Value);
                }
                else q.CommandText = "DELETE FROM customer_group_members WHERE customer_id=@customer;";
                q.Parameters.AddWithValue("@customer", customerId); q.ExecuteNonQuery();
            }
            // The audit detail holds the new group id, or "none" when the membership was cleared.
            ReplenishmentRepository.Audit(c, t, userId, "CUSTOMER_GROUP_ASSIGNED", "Customer", customerId, groupId.HasValue ? groupId.Value.ToString() : "none", now);
            t.Commit();
        }
        public long? GetCustomerGroupId(long customerId)
        {
            using var c = Database.OpenConnection();
            using var q = c.CreateCommand();
            q.CommandText = "SELECT customer_group_id FROM customer_group_members WHERE customer_id=@id;";
            q.Parameters.AddWithValue("@id", customerId);
            object v = q.ExecuteScalar();
            // A customer with no membership row gets null.
            return v == null || v == DBNull.Value ? (long?)null : Convert.ToInt64(v);
        }
        public decimal GetLoyaltyBalance(long customerId) { using var c = Database.OpenConnection(); return LoyaltyProgramRepository.Balance(c, null, customerId); }
        public void AdjustLoyalty(long customerId, decimal amount, string comment, long userId) => new LoyaltyProgramRepository().Adjust(customerId, amount, comment, userId);

        /// <summary>
        /// Lists batches that have an expiry date on or before today plus expiryWithinDays,
        /// skipping archived ones and, unless includeEmpty is set, those with no quantity left; the
        /// default of 3650 days covers roughly ten years.
        /// </summary>
        public List<InventoryBatch> GetBatches(int expiryWithinDays = 3650, bool includeEmpty = false)
        {
            var r = new List<InventoryBatch>(); using var c = Database.OpenConnection(); using var q = c.CreateCommand(); q.CommandText = @"
SELECT b.id,b.product_id,COALESCE(p.internal_code,''),p.name,b.warehouse_id,w.name,COALESCE(b.batch_number,''),b.expiry_date,b.quantity,b.unit_cost,b.supplier_id,COALESCE(s.name,''),COALESCE(b.comment,'')
FROM inventory_batches b JOIN inventory_batch_control ctl ON ctl.batch_id=b.id JOIN products p ON p.id=b.product_id JOIN warehouses w ON w.id=b.warehouse_id LEFT JOIN suppliers s ON s.id=b.supplier_id
WHERE ctl.archived=0 AND b.expiry_date<>'' AND (@empty=1 OR CAST(b.quantity AS REAL)>0) AND b.expiry_date<=@until ORDER BY b.expiry_date,p.name COLLATE NOCASE;";
            // Negative day counts are clamped to 0, so -5 gives a cutoff of today; the cutoff is a
            // yyyy-MM-dd string compared as text against expiry_date.
            q.Parameters.AddWithValue("@empty", includeEmpty ? 1 : 0); q.Parameters.AddWithValue("@until", DateTime.Today.AddDays(Math.Max(0, expiryWithinDays)).ToString("yyyy-MM-dd"));
            // Quantity and cost are converted with the invariant culture, while the expiry date
            // goes through DateTime.Parse with the current culture.
            using var x = q.ExecuteReader(); while (x.Read()) r.Add(new InventoryBatch { Id = x.GetInt64(0), ProductId = x.GetInt64(1), InternalCode = x.GetString(2), ProductName = x.GetString(3), WarehouseId = x.GetInt64(4), WarehouseName = x.GetString(5), BatchNumber = x.GetString(6), ExpiryDate = DateTime.Parse(x.GetString(7)), Quantity = Dec(x.GetValue(8)), UnitCost = Dec(x.GetValue(9)), SupplierId = x.IsDBNull(10) ? (long?)null : x.GetInt64(10), SupplierName = x.GetString(11), Comment = x.GetString(12) });
            return r;
        }

        /// <summary>
        /// Saves through BatchExpiryRepository by building a BatchSaveRequest from the batch's
        /// stock group for the same product and warehouse.
        /// </summary>
        public long SaveBatch(InventoryBatch b, long userId)
        {
            if (b == null) throw new InvalidOperationException("Оберіть партію.");
            User u = new UserRepository().GetById(userId);
            BatchExpiryRepository exp = new BatchExpiryRepository();
            // A missing group throws with a message; SingleOrDefault also throws if more than one
            // group matches.
            BatchGroup group = exp.Load(u).Groups.SingleOrDefault(x => x.ProductId == b.ProductId && x.WarehouseId == b.WarehouseId) ?? throw new InvalidOperationException("Немає складського залишку для реєстрації партії.");
            BatchEntry existing = group.Entries.SingleOrDefault(x => x.Id == b.Id);
            // The group's revision is passed along to the save; a default expiry date becomes
            // null, and an existing entry keeps its purchase session while a new batch gets none.
            BatchSaveRequest r = new BatchSaveRequest { Id = b.Id, ProductId = b.ProductId, WarehouseId = b.WarehouseId, GroupRevision = group.Revision, BatchNumber = b.BatchNumber, ExpiryDate = b.ExpiryDate == default ? (DateTime?)null : b.ExpiryDate, Quantity = b.Quantity, UnitCost = b.UnitCost, SupplierId = b.SupplierId, PurchaseSessionId = existing?.PurchaseSessionId, Comment = b.Comment, Reason = "Реєстрація через сумісний інтерфейс" };
            return exp.Save(r, u);
        }

        public AdvancedAnalyticsSummary GetAnalyticsSummary()
        {
            var r = new AdvancedAnalyticsSummary(); using var c = Database.OpenConnection();
            r.ActiveProducts = Int(c, "SELECT COUNT(*) FROM products WHERE item_kind='Goods' AND is_active=1;");
            // Products with no movements count as out of stock because COALESCE turns the missing
            // sum into 0.
            r.OutOfStockProducts = Int(c, "SELECT COUNT(*) FROM products p WHERE p.item_kind='Goods' AND p.is_active=1 AND COALESCE((SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id),0)<=0;");
            // Only products with a positive minimum_stock are considered; an out-of-stock product
            // with a minimum also counts here.
            r.LowStockProducts = Int(c, "SELECT COUNT(*) FROM products p WHERE p.item_kind='Goods' AND p.is_active=1 AND CAST(p.minimum_stock AS REAL)>0 AND COALESCE((SELECT SUM(CAST(quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id),0)<=CAST(p.minimum_stock AS REAL);");
            // Int binds the cutoff as @from: active goods with no posted sale in the last 60 days,
            // measured in UTC.
            r.NoSales60Days = Int(c, "SELECT COUNT(*) FROM products p WHERE p.item_kind='Goods' AND p.is_active=1 AND NOT EXISTS(SELECT 1 FROM sale_items si JOIN sales s ON s.id=si.sale_id WHERE si.product_id=p.id AND s.status='Posted' AND s.posted_at>=@from);", DateTime.UtcNow.AddDays(-60).ToString("o"));
            // Negative stock balances add nothing to the value, e.g. stock 4 at cost 2.50 adds
            // 10.00 while stock -3 adds 0; cost and retail are valued at the product's current
            // prices.
            using (var q = c.CreateCommand()) { q.CommandText = "SELECT COALESCE(SUM(CASE WHEN stock>0 THEN stock*cost ELSE 0 END),0),COALESCE(SUM(CASE WHEN stock>0 THEN stock*retail ELSE 0 END),0) FROM (SELECT p.id,CAST(p.purchase_price AS REAL) cost,CAST(p.retail_price AS REAL) retail,COALESCE(SUM(CAST(sm.quantity AS REAL)),0) stock FROM products p LEFT JOIN stock_movements sm ON sm.product_id=p.id WHERE p.item_kind='Goods' AND p.is_active=1 GROUP BY p.id);"; using var x = q.ExecuteReader(); if (x.Read()) { r.InventoryCost = Dec(x.GetValue(0)); r.InventoryRetail = Dec(x.GetValue(1)); } }
            ReportRepository reports = new ReportRepository();
            // The sales window starts at today minus 29 days and ends now.
            ReportSummary sales = reports.GetSummary(DateTime.Today.AddDays(-29), DateTime.Now);
            r.Sales30Days = sales.NetRevenue; r.GrossProfit30Days = sales.GrossProfit;
            // Customer debt is the net sum of every debt transaction amount.
            r.CustomerDebt = Scalar(c, "SELECT COALESCE(SUM(CAST(amount AS REAL)),0) FROM customer_debt_transactions;");
            // Supplier debt is posted purchase totals minus all supplier payments, each value
            // rounded to two decimals before summing.
            r.SupplierDebt = Scalar(c, "SELECT COALESCE((SELECT SUM(ROUND(CAST(ps.total_cost AS REAL),2)) FROM purchase_sessions ps WHERE ps.status='Posted'),0)-COALESCE((SELECT SUM(ROUND(CAST(sp.amount AS REAL),2)) FROM supplier_payments sp),0);");
            return r;
        }

        /// <summary>
        /// Maps active-product analytics rows into insight rows; a limit of 0 or less is raised to
        /// 1, so at most one row comes back.
        /// </summary>
        public List<ProductInsightRow> GetProductInsights(int limit = int.MaxValue)
        {
            var rows = new AnalyticsRepository().Load(new AnalyticsQuery { ActiveFilter = 1 })
                .Rows.Take(Math.Max(1, limit));

            return rows.Select(x => new ProductInsightRow
            {
                ProductId = x.ProductId,
                InternalCode = x.InternalCode,
                ProductName = x.ProductName,
                CategoryName = x.CategoryName,
                Stock = x.Stock,
                InventoryCost = x.InventoryCost,
                Sold30Days = x.SoldQuantity - x.ReturnedQuantity,
                Revenue30Days = x.NetRevenue,
                GrossProfit30Days = x.GrossProfit,
                DaysSinceLastSale = x.DaysSinceLastSale,
                DaysCover = x.DaysCover,
                AbcClass = x.AbcClass,
                State = x.State
            }).ToList();
        }


        /// <summary>
        /// Writes one log row per print request, with at least one copy, "Standard" as the template
        /// when none is given, and a UTC timestamp.
        /// </summary>
        public void LogLabelPrint(long productId, int copies, decimal retailPrice, string template, long userId)
        {
            using var c = Database.OpenConnection();
            using var q = c.CreateCommand();
            q.CommandText = "INSERT INTO label_print_log(product_id,copies,retail_price,template_code,user_id,printed_at) VALUES(@product,@copies,@price,@template,@user,@now);";
            q.Parameters.AddWithValue("@product", productId);
            q.Parameters.AddWithValue("@copies", Math.Max(1, copies));
            q.Parameters.AddWithValue("@price", D(retailPrice));
            q.Parameters.AddWithValue("@template", template ?? "Standard");
            q.Parameters.AddWithValue("@user", userId);
            q.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
            q.ExecuteNonQuery();
        }

        private static int Int(SqliteConnection c, string sql, string parameter = null)
        {
            using var q = c.CreateCommand();
            q.CommandText = sql;
            if (parameter != null)
                q.Parameters.AddWithValue("@from", parameter);

            return Convert.ToInt32(q.ExecuteScalar());
        }

        private static decimal Scalar(SqliteConnection c, string sql)
        {
            using var q = c.CreateCommand();
            q.CommandText = sql;
            return Dec(q.ExecuteScalar());
        }


        /// <summary>
        /// Invariant culture lets values stored as text with a '.' separator, such as "12.50",
        /// convert the same way on any machine.
        /// </summary>
        private static decimal Dec(object v) => Convert.ToDecimal(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Formats decimals with '.' as the separator so stored text matches what Dec reads back.
        /// </summary>
        private static string D(decimal v) => v.ToString(CultureInfo.InvariantCulture);

        private static object Db(string v) => string.IsNullOrWhiteSpace(v) ? (object)DBNull.Value : v.Trim();
    }
}
