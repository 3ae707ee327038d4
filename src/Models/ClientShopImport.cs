/*
 * Carries the data for a Client-Shop import: the switches that choose what to import, a preview of
 * counts read from the source, the tallies from a run, and a stored record of past runs. The
 * preview builds its summary from localized fragments. The result builds its text from fixed
 * Ukrainian strings.
 */
using System;
using System.Collections.Generic;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public sealed class ClientShopImportOptions
    {
        public bool ImportCatalogs { get; set; } = true;
        public bool ImportCounterparties { get; set; } = true;
        public bool ImportCurrentStock { get; set; } = true;
        public bool ImportCurrentCustomerDebt { get; set; } = true;
        public bool ImportPurchaseHistory { get; set; } = true;
        public bool ImportPriceHistory { get; set; } = true;
        /// <summary>
        /// Sales history is the only part left off by default, so it must be turned on explicitly.
        /// </summary>
        public bool ImportSalesHistory { get; set; } = false;
    }

    public sealed class ClientShopImportPreview
    {
        public string SourcePath { get; set; }
        public string SourceType { get; set; }
        public string DatabasePath { get; set; }
        public DateTime? LatestSaleAt { get; set; }
        public DateTime? LatestPurchaseAt { get; set; }
        public int ProductCount { get; set; }
        public int CategoryCount { get; set; }
        public int BarcodeCount { get; set; }
        public int SupplierCount { get; set; }
        public int CustomerCount { get; set; }
        public int PurchaseSessionCount { get; set; }
        public int SaleCount { get; set; }
        public int SaleItemCount { get; set; }
        public int ProductWithStockCount { get; set; }
        public decimal TotalPositiveCustomerDebt { get; set; }
        public string GbakPath { get; set; }
        public string FirebirdClientLibraryPath { get; set; }

        /// <summary>
        /// Joins localized labels with counts in N0 format, so thousands are grouped by the current
        /// culture, and a missing latest-sale date shows as a dash. Barcodes, sale items, stocked
        /// products, debt total and latest purchase are left out of this text.
        /// </summary>
        public string Summary =>
            LocalizationService.T("Товарів: ") + ProductCount.ToString("N0") +
            LocalizationService.T(" · груп: ") + CategoryCount.ToString("N0") +
            LocalizationService.T(" · постачальників: ") + SupplierCount.ToString("N0") +
            LocalizationService.T(" · клієнтів: ") + CustomerCount.ToString("N0") +
            LocalizationService.T(" · сесій приходу: ") + PurchaseSessionCount.ToString("N0") +
            LocalizationService.T(" · чеків: ") + SaleCount.ToString("N0") +
            LocalizationService.T(" · останній продаж: ") + (LatestSaleAt.HasValue ? LatestSaleAt.Value.ToString("dd.MM.yyyy HH:mm") : "—");
    }

    public sealed class ClientShopImportResult
    {
        public long RunId { get; set; }
        public int CategoriesCreated { get; set; }
        public int CategoriesUpdated { get; set; }
        public int ProductsCreated { get; set; }
        public int ProductsUpdated { get; set; }
        public int BarcodesAdded { get; set; }
        public int SuppliersCreated { get; set; }
        public int SuppliersUpdated { get; set; }
        public int CustomersCreated { get; set; }
        public int CustomersUpdated { get; set; }
        public int StockAdjusted { get; set; }
        public int DebtsSynchronized { get; set; }
        public int PurchasesImported { get; set; }
        public int PurchaseSessionsImported { get; set; }
        public int PurchaseItemsImported { get; set; }
        public int PriceHistoryImported { get; set; }
        public int SalesImported { get; set; }
        public int SalesUpdated { get; set; }
        public int SaleItemsImported { get; set; }
        public int SkippedRows { get; set; }
        public string BackupPath { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Warnings is get-only and starts as an empty list, so callers add to it rather than
        /// replace it; the display text shows only how many there are.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Categories, purchases, price history and skipped rows do not appear here. Duration uses
        /// the custom hh:mm:ss format, which drops the day part, so a run of 26 hours prints as
        /// 02:00:00.
        /// </summary>
        public string ToDisplayText() =>
            "Синхронізацію Client-Shop завершено.\n\n" +
            "Товари: +" + ProductsCreated + " / оновлено " + ProductsUpdated + "\n" +
            "Штрихкоди додано: " + BarcodesAdded + "\n" +
            "Постачальники: +" + SuppliersCreated + " / оновлено " + SuppliersUpdated + "\n" +
            "Клієнти: +" + CustomersCreated + " / оновлено " + CustomersUpdated + "\n" +
            "Залишки скориговано: " + StockAdjusted + "\n" +
            "Борги синхронізовано: " + DebtsSynchronized + "\n" +
            "Сесії приходу: " + PurchaseSessionsImported + " · позицій " + PurchaseItemsImported + "\n" +
            "Чеки продажів: " + SalesImported + " нових / " + SalesUpdated + " оновлено · позицій " + SaleItemsImported + "\n" +
            "Час: " + Duration.ToString(@"hh\:mm\:ss") +
            (Warnings.Count == 0 ? string.Empty : "\n\nПопереджень: " + Warnings.Count);
    }

    /// <summary>
    /// CompletedAt is nullable, so a run can be recorded without an end time.
    /// </summary>
    public sealed class ClientShopImportRunRow
    {
        public long Id { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string SourceFile { get; set; }
        public string Status { get; set; }
        public string Summary { get; set; }
        public string BackupPath { get; set; }
    }
}
