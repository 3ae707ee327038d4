using System;
using OutPOSt.Data;

namespace OutPOSt.Infrastructure.Prro;

/// <summary>
/// Infrastructure adapter only: resolves the canonical one-row-per-product
/// fiscal metadata required by the Native PRRO XML shape. It has
/// no catalog, SaleItem, fixture, temp-file, or UI-state side effects and never
/// synthesizes a value. All invariants belong to PrroNativeProductFiscalMetadataPolicy.
/// </summary>
public sealed class DatabasePrroNativeProductFiscalMetadataResolver : IPrroNativeProductFiscalMetadataResolver
{
    private readonly PrroNativeProductFiscalMetadataRepository _repository;

    public DatabasePrroNativeProductFiscalMetadataResolver()
        : this(new PrroNativeProductFiscalMetadataRepository()) { }

    public DatabasePrroNativeProductFiscalMetadataResolver(
        PrroNativeProductFiscalMetadataRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public PrroNativeProductFiscalMetadata Resolve(long productId)
    {
        // Ids of zero or below are rejected before any database access.
        if (productId <= 0) throw new ArgumentOutOfRangeException(nameof(productId));
        var metadata = _repository.Get(productId)
            ?? throw new InvalidOperationException(
                "Native PRRO fiscal metadata is missing for product #" + productId +
                ". Configure it explicitly before fiscal XML preparation.");

        // A DTO may have been loaded before an editor or task replaced this row.
        // Revalidate the loaded value immediately before XML creation instead of
        // blindly trusting either a DTO or a snapshot persisted earlier.
        return PrroNativeProductFiscalMetadataPolicy.NormalizeAndValidate(metadata);
    }
}
