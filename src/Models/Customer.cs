/*
 * Holds a customer's profile, credit terms and status, together with debt and purchase figures,
 * and builds localized captions for the credit limit and status. New customers default to active
 * with credit allowed.
 */
using System;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models
{
    public sealed class Customer
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Comment { get; set; }
        public decimal DiscountPercent { get; set; }
        public decimal? CreditLimit { get; set; }
        public bool CreditAllowed { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }

        public decimal CurrentDebt { get; set; }
        public decimal OverdueDebt { get; set; }
        public decimal TotalPurchases { get; set; }
        public DateTime? LastPurchaseAt { get; set; }

        /// <summary>
        /// A null limit means no cap. A set limit is formatted N2 with a localized currency suffix,
        /// and the whole string is then passed through translation again.
        /// </summary>
        public string CreditLimitDisplay =>
            LocalizationService.T(CreditLimit.HasValue
                ? CreditLimit.Value.ToString("N2") + LocalizationService.T(" грн")
                : "Без обмежень");

        public string StatusDisplay =>
            LocalizationService.T(IsActive ? "Активний" : "Неактивний");
    }
}
