using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// One payment of a sale (table payments). PaymentType is "Cash", "Card" or "Debt".
    /// </summary>
    public sealed class Payment
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public string PaymentType { get; set; } = "Cash";
        public decimal Amount { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
