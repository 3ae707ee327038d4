/*
 * Carries the path of a written product export file and how many products it holds.
 */
namespace OutPOSt.Infrastructure
{
    public sealed class ProductExcelExportResult
    {
        public string FilePath { get; set; }
        public int ProductCount { get; set; }
    }
}
