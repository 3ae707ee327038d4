using System;

namespace OutPOSt.Models
{
    /// <summary>
    /// A sole proprietor (FOP) or legal entity of a store, the taxpayer behind Native PRRO
    /// profiles and merchant profiles.
    /// </summary>
    public sealed class LegalEntityRecord
    {
        public long Id { get; set; }
        public long StoreId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// "FOP" or "LegalEntity" (see LegalEntityTypes).
        /// </summary>
        public string EntityType { get; set; } = "FOP";
        public string TaxId { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        public string EntityTypeDisplay => string.Equals(EntityType, "LegalEntity", StringComparison.Ordinal)
            ? Infrastructure.LocalizationService.T("Юридична особа")
            : Infrastructure.LocalizationService.T("ФОП");

        public override string ToString()
        {
            return (Name ?? "—") + " · " + EntityTypeDisplay + (string.IsNullOrWhiteSpace(TaxId) ? string.Empty : " · " + TaxId) +
                (IsActive ? string.Empty : " · " + Infrastructure.LocalizationService.T("неактивний"));
        }
    }
}
