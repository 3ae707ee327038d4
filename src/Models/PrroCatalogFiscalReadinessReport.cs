/*
 * Holds one store's catalog readiness tally: active and ready product counts, store-level issue
 * texts and per-product rows. From these it derives how many products need attention, an overall
 * ready flag and a one-line summary. The store is ready only when no product needs attention and
 * StoreIssues is empty.
 */
using System;
using System.Collections.Generic;

namespace OutPOSt.Models
{
    public sealed class PrroCatalogFiscalReadinessReport
    {
        public long StoreId { get; set; }
        public int ActiveProducts { get; set; }
        public int ReadyProducts { get; set; }
        public int ProductsNeedingAttention
        {
            // Clamped at zero: with 5 active and 7 ready products the result is 0, not -2.
            get { return Math.Max(0, ActiveProducts - ReadyProducts); }
        }
        public bool IsReady
        {
            get { return ProductsNeedingAttention == 0 && StoreIssues.Count == 0; }
        }
        public string Summary
        {
            get
            {
                return
                    Infrastructure.LocalizationService.T("Активних товарів: ") + ActiveProducts.ToString() +
                    Infrastructure.LocalizationService.T(" · готово: ") + ReadyProducts.ToString() +
                    Infrastructure.LocalizationService.T(" · потребують уваги: ") +
                    ProductsNeedingAttention.ToString() + " · store issues: " + StoreIssues.Count.ToString();
            }
        }
        public List<string> StoreIssues { get; set; } = new List<string>();
        public List<PrroCatalogFiscalReadinessRow> Rows { get; set; } = new List<PrroCatalogFiscalReadinessRow>();
    }
}
