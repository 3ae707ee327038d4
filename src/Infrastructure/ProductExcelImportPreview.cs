/*
 * Plain data holder for an import preview: the row, error, created, updated, unchanged and
 * new-category counts, plus the error messages.
 */
using System.Collections.Generic;

namespace OutPOSt.Infrastructure
{
    public sealed class ProductExcelImportPreview
    {
        public int DataRowCount { get; set; }
        public int ErrorCount { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public int NewCategories { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add messages without a null check.
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();
    }
}
