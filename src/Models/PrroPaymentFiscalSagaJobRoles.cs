/*
 * Five saga job role strings, each equal to its name: two sale roles, ReturnFiscal, RefundPayment
 * and Compensation.
 */
namespace OutPOSt.Models
{
    public static class PrroPaymentFiscalSagaJobRoles
    {
        public const string SalePayment = "SalePayment";
        public const string SaleFiscal = "SaleFiscal";
        public const string ReturnFiscal = "ReturnFiscal";
        public const string RefundPayment = "RefundPayment";
        public const string Compensation = "Compensation";
    }
}
