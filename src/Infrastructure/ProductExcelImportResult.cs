/*
 * Plain data holder for an import's row count, its created, updated and unchanged counts, and the
 * path of a backup file.
 */
namespace OutPOSt.Infrastructure
{
    public sealed class ProductExcelImportResult
    {
        public int ImportedRows { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Unchanged { get; set; }
        public string BackupFilePath { get; set; }
    }
}
