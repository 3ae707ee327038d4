using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Models;
using static OutPOSt.Infrastructure.SelfTestChecks;

namespace OutPOSt.Infrastructure
{
    /// <summary>Fixtures shared by the catalog and stock self tests.</summary>
    internal static class CatalogStockFixtures
    {
        internal static long Product(string code, string name)
        {
            return new ProductRepository().Save(new Product { InternalCode = code, Name = name, UnitName = "шт", PurchasePrice = 10m, RetailPrice = 15m, IsActive = true }, 1, "QA");
        }

        internal static void Stock(long productId, decimal quantity, string createdAtUtc)
        {
            Execute("INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,user_id,created_at) VALUES(" +
                    productId + ",1,'QA'," + quantity.ToString(CultureInfo.InvariantCulture) + ",10,1,'" + createdAtUtc + "');");
        }

        internal static BatchEntry Entry(long id, decimal quantity, DateTime? expiry, string verified)
        {
            return new BatchEntry { Id = id, BatchNumber = "QA-" + id, Quantity = quantity, UnitCost = 10m, ExpiryDate = expiry, VerifiedRevision = verified };
        }
    }

    /// <summary>
    /// Batch expiry register: a group is reconciled only when every batch is verified against the
    /// current stock; then quantity without a known date and the unassigned remainder are shown
    /// apart from the earliest known expiry, and an unverified batch withdraws the remainder.
    /// </summary>
    internal static class BatchExpirySelfTest
    {
        internal static void Run()
        {
            var today = DateTime.Today;
            var group = new BatchGroup { ProductId = 1, WarehouseId = 1, ProductName = "QA", Stock = 10m, StockRevision = "r1" };
            group.Entries.Add(CatalogStockFixtures.Entry(1, 3m, today.AddDays(5), "r1"));
            group.Entries.Add(CatalogStockFixtures.Entry(2, 2m, null, "r1"));
            Check(group.IsReconciled && group.Unassigned == 5m, "A verified group did not report its unassigned remainder.");
            string hint = group.FefoHint(today);
            Check(hint.Contains("QA-1") && hint.Contains("без відомого терміну"), "Unknown expiry was not reported apart from the earliest known date.");
            group.Entries.Add(CatalogStockFixtures.Entry(3, 1m, today.AddDays(-1), "r0"));
            Check(!group.IsReconciled && group.Unassigned == null, "An unverified batch kept the group reconciled.");
            group.Entries[2].IsArchived = true;
            Check(group.IsReconciled, "An archived batch still counted in the reconciliation.");
        }
    }

    /// <summary>
    /// FEFO sale allocation: unexpired batches with a known date, earliest first, then unknown
    /// dates only where allowed; expired batches are never sold and a shortage refuses the sale.
    /// </summary>
    internal static class BatchFlowSelfTest
    {
        internal static void Run()
        {
            var today = DateTime.Today;
            var group = new BatchGroup { ProductName = "QA FEFO" };
            group.Entries.Add(CatalogStockFixtures.Entry(10, 2m, today.AddDays(10), "r"));
            group.Entries.Add(CatalogStockFixtures.Entry(11, 1m, today.AddDays(3), "r"));
            group.Entries.Add(CatalogStockFixtures.Entry(12, 5m, today.AddDays(-1), "r"));
            group.Entries.Add(CatalogStockFixtures.Entry(13, 5m, null, "r"));
            var left = new Dictionary<long, decimal>();
            var first = BatchFlowRepository.Allocate(group, 2m, today, left);
            Check(first.Count == 2 && first[0].BatchId == 11 && first[0].Quantity == 1m && first[1].BatchId == 10, "Sale was not allocated earliest expiry first.");
            Throws<InvalidOperationException>(() => BatchFlowRepository.Allocate(group, 2m, today, new Dictionary<long, decimal>(left)), "A sale took expired or unknown-date batches.");
            group.AllowUnknown = true;
            var second = BatchFlowRepository.Allocate(group, 2m, today, left);
            Check(second.Count == 2 && second[0].BatchId == 10 && second[1].BatchId == 13 && second.All(x => x.BatchId != 12), "Unknown dates were not used after known ones, or an expired batch was sold.");
        }
    }

    /// <summary>
    /// A batch received through a transfer keeps its number and expiry while part of it is still
    /// in transit, keeps its origin and cost, and cannot hold more than actually arrived.
    /// </summary>
    internal static class BatchTransferSelfTest
    {
        internal static void Run()
        {
            var old = new BatchEntry { Id = 5, BatchNumber = "QA-T", ExpiryDate = DateTime.Today.AddDays(30), Quantity = 5m, ConsumedQuantity = 3m };
            var origin = new TransferBatchAllocation { Quantity = 10m, ReceivedQuantity = 8m, UnitCost = 12.5m };
            Func<BatchSaveRequest> edit = () => new BatchSaveRequest { Id = 5, BatchNumber = "QA-T", ExpiryDate = old.ExpiryDate, Quantity = 5m, UnitCost = 12.5m };
            BatchTransferRepository.ValidateEdit(edit(), old, origin);
            var renamed = edit(); renamed.BatchNumber = "QA-OTHER";
            Throws<InvalidOperationException>(() => BatchTransferRepository.ValidateEdit(renamed, old, origin), "A partly received batch changed its number.");
            var recosted = edit(); recosted.UnitCost = 9m;
            Throws<InvalidOperationException>(() => BatchTransferRepository.ValidateEdit(recosted, old, origin), "A transferred batch changed its cost.");
            var inflated = edit(); inflated.Quantity = 6m;
            Throws<InvalidOperationException>(() => BatchTransferRepository.ValidateEdit(inflated, old, origin), "A transferred batch exceeded what arrived (5 + 3 sold > 8).");
            origin.ReceivedQuantity = 10m;
            BatchTransferRepository.ValidateEdit(renamed, old, origin);
        }
    }

    /// <summary>
    /// A product that has an active batch with stock can only be written off with the batches
    /// named explicitly; a write-off without them is refused and leaves stock unchanged.
    /// </summary>
    internal static class BatchWriteOffSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Batch write-off");
            long productId = CatalogStockFixtures.Product("97101", "QA партійне списання");
            CatalogStockFixtures.Stock(productId, 4m, "2026-01-01T00:00:00Z");
            Execute("INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,created_by,created_at,updated_at) VALUES(" +
                    productId + ",1,'QA-W','2099-01-01','4',10,1,'2026-01-01T00:00:00Z','2026-01-01T00:00:00Z');" +
                    "INSERT INTO inventory_batch_control(batch_id,legacy) VALUES(last_insert_rowid(),0);");
            string before = Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId + ";");
            var document = new WriteOffDocument { WarehouseId = 1, Reason = "Псування", Comment = "QA" };
            document.Items.Add(new WriteOffItem { ProductId = productId, Quantity = 1m, UnitCost = 10m });
            Throws<InvalidOperationException>(() => new InventoryRepository().PostWriteOff(document, 1), "A batch-held product was written off without naming its batches.");
            Check(Scalar("SELECT COALESCE(SUM(CAST(quantity AS REAL)),0) FROM stock_movements WHERE product_id=" + productId + ";") == before, "The refused write-off changed stock.");
        }
    }

    /// <summary>Catalog search ignores letter case for Ukrainian text, including Ґ, Є, І and Ї.</summary>
    internal static class CaseInsensitiveSearchSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Case-insensitive search");
            long productId = CatalogStockFixtures.Product("97102", "Ґрунтовий ЙОГУРТ «Їжачок» Єдиний");
            var repository = new ProductRepository();
            Check(repository.Search("ґрунтовий йогурт", 50).Any(x => x.Id == productId), "Lower-case Ukrainian search missed an upper-case name.");
            Check(repository.Search("ЇЖАЧОК", 50).Any(x => x.Id == productId), "Upper-case search missed a mixed-case name.");
            Check(SearchTextMatcher.NormalizedContains("Єдиний ІНДИК", "єдиний індик") && !SearchTextMatcher.NormalizedContains("Єдиний", "ідиний"), "Unicode case folding is wrong.");
        }
    }

    /// <summary>An inventory document filters its lines by the searched name and keeps the others.</summary>
    internal static class InventoryFilteringSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Inventory filtering");
            long milk = CatalogStockFixtures.Product("97103", "QA Молоко фільтр");
            long bread = CatalogStockFixtures.Product("97104", "QA Хліб фільтр");
            var repository = new InventoryRepository();
            long inventoryId = repository.CreateInventory(1, "QA фільтри", 1);
            repository.EnsureInventoryProduct(inventoryId, milk);
            repository.EnsureInventoryProduct(inventoryId, bread);
            var filtered = repository.GetInventory(inventoryId, "молоко");
            Check(filtered.Items.Count == 1 && filtered.Items[0].ProductId == milk, "The name filter did not keep exactly the matching line.");
            var all = repository.GetInventory(inventoryId).Items;
            Check(all.Any(x => x.ProductId == milk) && all.Any(x => x.ProductId == bread) && all.Count > filtered.Items.Count, "Filtering removed lines from the document.");
        }
    }

    /// <summary>
    /// The expected quantity of a counted line is the stock at the document's snapshot plus the
    /// movements up to the count time, so a late count is corrected for sales in between instead
    /// of being taken as a recount.
    /// </summary>
    internal static class InventoryReopeningSelfTest
    {
        internal static void Run()
        {
            RequireIsolatedDatabase("Inventory reopening");
            long productId = CatalogStockFixtures.Product("97105", "QA Історична корекція");
            CatalogStockFixtures.Stock(productId, 5m, "2026-01-01T00:00:00Z");
            var repository = new InventoryRepository();
            long inventoryId = repository.CreateInventory(1, "QA повторний підрахунок", 1);
            repository.EnsureInventoryProduct(inventoryId, productId);
            DateTime sold = DateTime.UtcNow.AddMinutes(5);
            CatalogStockFixtures.Stock(productId, -2m, sold.ToString("o"));
            Check(repository.GetExpectedAt(inventoryId, productId, sold.AddMinutes(-1).ToLocalTime()) == 5m, "A count before the sale did not expect the snapshot quantity.");
            Check(repository.GetExpectedAt(inventoryId, productId, sold.AddMinutes(1).ToLocalTime()) == 3m, "A count after the sale was not corrected for it.");
        }
    }

    /// <summary>
    /// Labels encode exactly the product's own five-digit internal code or one of its own
    /// barcodes; nothing else is substituted.
    /// </summary>
    internal static class LabelPrintingSelfTest
    {
        internal static void Run()
        {
            var item = new LabelPrintItem { Name = "QA", InternalCode = "12345", Barcodes = new List<string> { "4820000000017" } };
            var internalCode = new LabelTemplate { BarcodeSource = LabelBarcodeSource.InternalCode };
            var manufacturer = new LabelTemplate { BarcodeSource = LabelBarcodeSource.Manufacturer };
            Check(LabelPrintService.BarcodeValue(item, internalCode) == "12345", "The internal code was not encoded.");
            item.ManufacturerBarcode = "4820000000017";
            Check(LabelPrintService.BarcodeValue(item, manufacturer) == "4820000000017", "The manufacturer barcode was not encoded.");
            item.InternalCode = "1234";
            Throws<InvalidOperationException>(() => LabelPrintService.BarcodeValue(item, internalCode), "A malformed internal code was printed.");
            item.ManufacturerBarcode = "4820000000024";
            Throws<InvalidOperationException>(() => LabelPrintService.BarcodeValue(item, manufacturer), "A barcode the product does not have was printed.");
        }
    }

    /// <summary>
    /// Replenishment: demand from net sales over the window, lead time and safety stock, the need
    /// rounded up to whole packs, and no order for a disabled rule.
    /// </summary>
    internal static class ReplenishmentSelfTest
    {
        internal static void Run()
        {
            var now = new DateTime(2026, 10, 31, 12, 0, 0);
            var options = new ReplenishmentOptions { SalesDays = 30, SafetyDays = 3 };
            var row = new ReplenishmentPlanRow
            {
                ProductId = 1, CreatedLocal = now.AddDays(-100), Sold = 66m, Returned = 6m, Stock = 4m, UnitCost = 10m, SupplierActive = true,
                Rule = new ReplenishmentRule { ProductId = 1, SupplierId = 1, Method = "DaysCover", TargetDays = 10, LeadDays = 2, PackSize = 6m }
            };
            ReplenishmentCalculator.Calculate(row, options, now);
            // 60 net over 30 days = 2/day; target 2 × (10 + 2) + safety 2 × 3 = 30; need 26 → 5 packs of 6.
            Check(row.DailySales == 2m && row.SuggestedQuantity == 30m && row.CanOrder, "Days-cover need was not 26 rounded up to 30.");
            Check(ReplenishmentCalculator.RoundToPacks(0.4m, 0.25m) == 0.5m && ReplenishmentCalculator.RoundToPacks(0m, 6m) == 0m, "Pack rounding is wrong.");
            row.Rule.IsEnabled = false;
            ReplenishmentCalculator.Calculate(row, options, now);
            Check(row.SuggestedQuantity == 0m && !row.CanOrder, "A disabled rule still ordered.");
        }
    }

    /// <summary>
    /// Promotions: a promo code is compared without case, the best active promotion never takes a
    /// line below its minimum price, and bonuses are spread to the exact kopeck without exceeding
    /// any line.
    /// </summary>
    internal static class PromotionsLoyaltySelfTest
    {
        internal static void Run()
        {
            var item = new SaleItem { ProductId = 7, Quantity = 2m, UnitPrice = 50m, MinimumPrice = 40m };
            var rules = new List<Promotion>
            {
                new Promotion { Id = 1, Name = "QA −50%", DiscountType = "Percent", DiscountValue = 50m, PromoCode = "Осінь", StartsAt = DateTime.Today.AddDays(-1) },
                new Promotion { Id = 2, Name = "QA inactive", IsActive = false, DiscountType = "Amount", DiscountValue = 30m }
            };
            PromotionCalculator.Apply(item, rules, null, "ОСІНЬ", DateTime.Today);
            Check(item.PromotionId == 1 && item.DiscountAmount == 20m && item.LineTotal == 80m, "The promotion went below the minimum price or ignored the promo code.");
            PromotionCalculator.Apply(item, rules, null, "інший", DateTime.Today);
            Check(item.PromotionId == null && item.DiscountAmount == 0m, "A promotion applied without its code.");
            var spread = PromotionCalculator.Allocate(0.10m, new[] { 1m, 1m, 1m });
            Check(spread.Sum() == 0.10m && spread.Max() == 0.04m, "Bonuses were not spread to the exact kopeck.");
            Throws<InvalidOperationException>(() => PromotionCalculator.Allocate(5m, new[] { 1m, 1m }), "Bonuses exceeded the allowed discount.");
        }
    }
}
