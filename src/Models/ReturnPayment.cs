using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// One refund payment of a sale return (table sale_return_payments).
    /// </summary>
    public sealed class ReturnPayment
    {
        public long Id { get; set; }
        public long ReturnId { get; set; }
        public string PaymentType { get; set; } = "Cash";
        public decimal Amount { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
