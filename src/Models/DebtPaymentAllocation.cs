/*
 * Pairs a credit operation's original and remaining amounts with a separate amount to apply, along
 * with its source sale, document, dates, kind and a HasUnmappedReduction flag.
 */
using System;
namespace OutPOSt.Models
{
    /// <summary>Одна залишкова кредитна операція для погашення боргу.</summary>
    public sealed class DebtPaymentAllocation
    {
        public long CreditTransactionId { get; set; }
        public long? SourceSaleId { get; set; }
        public string Document { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? DueDate { get; set; }
        public decimal OriginalAmount { get; set; }
        public decimal Remaining { get; set; }
        /// <summary>
        /// Amount is stored independently of Remaining; nothing here keeps it within the remaining
        /// balance.
        /// </summary>
        public decimal Amount { get; set; }
        public string Kind { get; set; }
        public bool HasUnmappedReduction { get; set; }
    }
}
