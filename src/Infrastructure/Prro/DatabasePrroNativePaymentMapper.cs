using System;
using OutPOSt.Data;

namespace OutPOSt.Infrastructure.Prro;

/// <summary>
/// The explicit FiscalProfileId is mandatory and PAYFORMCD leaves are profile-scoped.
/// A receipt row is built only from an enabled DB mapping in the sale's own fiscal
/// scope; no product, invoice, payment mode, customer type, dates, or config fallback
/// may derive this XML code.
/// </summary>
public sealed class DatabasePrroNativePaymentMapper : IPrroNativePaymentMapper
{
    /// <summary>
    /// Debt is refused before any lookup, so a stored Debt row can never be used.
    /// </summary>
    private readonly PrroNativePaymentMappingRepository _repo;
    public DatabasePrroNativePaymentMapper(PrroNativePaymentMappingRepository repo) => _repo = repo ?? throw new ArgumentNullException(nameof(repo));
    public PrroFiscalReceiptPayment Map(long fiscalProfileId, int rowNumber, string outpostPaymentType, decimal amount)
    {
        if (fiscalProfileId <= 0) throw new InvalidOperationException("FiscalProfileId is required for payment mapping.");
        if (rowNumber <= 0) throw new InvalidOperationException("CHECKPAY row number is invalid.");
        // Amounts must already have at most 2 decimals; 10.005 is rejected rather than rounded.
        if (amount < 0m || decimal.Round(amount, 2) != amount) throw new InvalidOperationException("Payment amount is invalid.");
        var paymentType = (outpostPaymentType ?? string.Empty).Trim();
        // Debt stays blocked until a reviewed deferred-payment fiscal workflow
        // exists; no DB/default Debt mapping can be enabled.
        if (string.Equals(paymentType, "Debt", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("OutPOSt Debt remains blocked: no reviewed Native PRRO PAYFORMCD/fiscal workflow in v0.50.");
        // The lookup is keyed by profile and trimmed type; there is no fallback to another profile
        // or a default.
        var m = _repo.Get(fiscalProfileId, paymentType);
        if (m == null || !m.IsEnabled) throw new InvalidOperationException("Native PRRO payment mapping is missing/disabled for '" + paymentType + "'.");
        // A row loaded before a concurrent UpdateMany must never be trusted merely
        // because its flag was enabled when fetched. Revalidate the loaded DTO in
        // the same strict domain used by the repository boundary at point of use.
        m = PrroNativePaymentMappingPolicy.NormalizeAndValidate(m);
        return new PrroFiscalReceiptPayment { RowNumber = rowNumber, PaymentFormCode = m.PayFormCode, PaymentFormName = m.PayFormName, Sum = amount };
    }
}
