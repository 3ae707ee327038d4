/*
 * Twelve saga status strings, each equal to its name. Most pair a waiting state with an Attention
 * state for the same step, such as AwaitAcquiring with AcquiringAttention, AwaitRefund with
 * RefundAttention and CompensationPending with CompensationAttention, while Completed, Compensated
 * and Cancelled close the list.
 */
namespace OutPOSt.Models
{
    public static class PrroPaymentFiscalSagaStatuses
    {
        public const string AwaitAcquiring = "AwaitAcquiring";
        public const string AcquiringAttention = "AcquiringAttention";
        public const string AwaitFiscal = "AwaitFiscal";
        public const string FiscalAttention = "FiscalAttention";
        public const string NeedsReview = "NeedsReview";
        public const string AwaitRefund = "AwaitRefund";
        public const string RefundAttention = "RefundAttention";
        public const string CompensationPending = "CompensationPending";
        public const string CompensationAttention = "CompensationAttention";
        public const string Completed = "Completed";
        public const string Compensated = "Compensated";
        public const string Cancelled = "Cancelled";
    }
}
