/*
 * Holds one category's sales and returns, and derives net quantity, net revenue, gross profit and
 * margin from the stored totals.
 */
namespace OutPOSt.Models
{
    public sealed class CategorySalesReportRow
    {
        public string CategoryName { get; set; }
        public decimal SoldQuantity { get; set; }
        public decimal ReturnedQuantity { get; set; }
        public decimal NetQuantity => SoldQuantity - ReturnedQuantity;
        public decimal SalesAmount { get; set; }
        public decimal ReturnAmount { get; set; }
        public decimal NetRevenue => SalesAmount - ReturnAmount;
        public decimal NetCost { get; set; }
        public decimal GrossProfit => NetRevenue - NetCost;
        /// <summary>
        /// Zero net revenue gives a 0 margin instead of dividing by zero; for example, revenue 200
        /// and cost 150 give 50 / 200 * 100 = 25.
        /// </summary>
        public decimal MarginPercent => NetRevenue == 0 ? 0 : GrossProfit / NetRevenue * 100M;
    }
}
