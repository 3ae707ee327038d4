/*
 * Reads and checks the per-store data that the Native PRRO receipt XML needs for payment forms and
 * for product lines. Each of the two areas pairs a repository with a static policy. The
 * repository's Get reads raw rows through a PrroSchema connection and returns null when nothing
 * usable is found. The policy's NormalizeAndValidate takes that result, including a null, and
 * either returns a trimmed copy or throws InvalidOperationException. The repositories throw on
 * their own only for a non-positive id and, for products, when no single store can be resolved.
 */
using System;
using System.Linq;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.Prro;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Payment-form mapping of one fiscal profile for one OutPOSt payment type: the PAYFORMCD and
    /// PAYFORMNM that go into the receipt XML.
    /// </summary>
    public sealed class PrroNativePaymentMapping
    {
        public long FiscalProfileId { get; set; }
        public string PaymentType { get; set; }
        /// <summary>
        /// Zero when the stored protocol_code is null or not an integer string; the policy rejects
        /// any value of zero or below, so such a row never reaches a receipt.
        /// </summary>
        public int PayFormCode { get; set; }
        public string PayFormName { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Copied from the row's protocol_mapping_verified column; the policy refuses the mapping
        /// while this is false, even when it is enabled.
        /// </summary>
        public bool ProtocolMappingVerified { get; set; }
    }

    /// <summary>
    /// Reads the payment mapping in the fiscal scope of a profile: the mapping of the profile's
    /// store for that payment type. There is no fallback to another store or a default.
    /// </summary>
    public sealed class PrroNativePaymentMappingRepository
    {
        /// <summary>
        /// Goes from the profile to its store through fiscal_profiles, then reads the one mapping
        /// row for that store and the trimmed payment type. The table's primary key (store_id,
        /// payment_type) allows at most one such row. Returns null when the profile has no store or
        /// when the store has no row for the type.
        /// </summary>
        public PrroNativePaymentMapping Get(long fiscalProfileId, string paymentType)
        {
            // Rejected before any connection is opened.
            if (fiscalProfileId <= 0) throw new ArgumentOutOfRangeException(nameof(fiscalProfileId));
            // Only surrounding spaces are removed. The SQL equality is case-sensitive, so " Cash "
            // finds a 'Cash' row but "cash" does not. A null type becomes an empty string.
            var type = (paymentType ?? string.Empty).Trim();
            // Opening through PrroSchema makes sure prro_fiscal_payment_mappings exists before the
            // query. The connection is disposed when Get returns.
            using var db = PrroSchema.Open();
            var storeId = PrroDb.Scalar(db, null, "SELECT store_id FROM fiscal_profiles WHERE id=@id;", ("@id", fiscalProfileId));
            // A missing profile ends the lookup with null rather than an exception; the policy
            // then reports the mapping as missing.
            if (storeId == null) return null;
            using var cmd = PrroDb.Command(db, null, @"
SELECT is_enabled, protocol_code, protocol_name, protocol_mapping_verified FROM prro_fiscal_payment_mappings
WHERE store_id=@store AND payment_type=@type;", ("@store", Convert.ToInt64(storeId)), ("@type", type));
            // The column order of the SELECT fixes the reader indexes below: 0 is is_enabled, 1 is
            // protocol_code, 2 is protocol_name and 3 is protocol_mapping_verified.
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // protocol_code is a TEXT column, so it is read as a string and parsed into
            // PayFormCode.
            var code = PrroDb.Str(r, 1);
            // PaymentType carries the trimmed type that matched, not the caller's raw argument.
            return new PrroNativePaymentMapping
            {
                FiscalProfileId = fiscalProfileId,
                PaymentType = type,
                IsEnabled = PrroDb.Bool(r, 0),
                PayFormCode = int.TryParse(code, out var parsed) ? parsed : 0,
                PayFormName = PrroDb.Str(r, 2),
                ProtocolMappingVerified = PrroDb.Bool(r, 3)
            };
        }
    }

    public static class PrroNativePaymentMappingPolicy
    {
        /// <summary>
        /// Returns a trimmed copy, or throws when the mapping cannot go into a receipt: no
        /// profile, Debt, disabled, unverified, or without a positive code and a name.
        /// </summary>
        public static PrroNativePaymentMapping NormalizeAndValidate(PrroNativePaymentMapping mapping)
        {
            // A null here covers every case where Get found nothing: no profile, no store, or no
            // row.
            if (mapping == null) throw new InvalidOperationException("Native PRRO payment mapping is missing.");
            var type = (mapping.PaymentType ?? string.Empty).Trim();
            var name = (mapping.PayFormName ?? string.Empty).Trim();
            if (mapping.FiscalProfileId <= 0) throw new InvalidOperationException("Payment mapping has no FiscalProfileId.");
            if (type.Length == 0) throw new InvalidOperationException("Payment mapping has no payment type.");
            // Compared case-insensitively. The schema's CHECK only forces is_enabled = 0 for the
            // exact spelling 'Debt', so an enabled row stored as 'debt' is stopped here.
            if (string.Equals(type, "Debt", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("OutPOSt Debt remains blocked for Native PRRO.");
            // The checks run in a fixed order and the first failure wins. A mapping that is both
            // disabled and unverified reports only that it is disabled.
            if (!mapping.IsEnabled) throw new InvalidOperationException("Payment mapping for '" + type + "' is disabled.");
            if (!mapping.ProtocolMappingVerified) throw new InvalidOperationException("Payment mapping for '" + type + "' is not verified against the protocol.");
            if (mapping.PayFormCode <= 0) throw new InvalidOperationException("PAYFORMCD for '" + type + "' must be a positive number.");
            // The length is measured after trimming. A 130-character name with two surrounding
            // spaces trims to 128 and passes; 129 non-space characters fail.
            if (name.Length == 0 || name.Length > 128) throw new InvalidOperationException("PAYFORMNM for '" + type + "' is required (up to 128 characters).");
            // Builds a new object and leaves the input unchanged. Both flags are set to true
            // because the checks above have just proven them.
            return new PrroNativePaymentMapping
            {
                FiscalProfileId = mapping.FiscalProfileId,
                PaymentType = type,
                PayFormCode = mapping.PayFormCode,
                PayFormName = name,
                IsEnabled = true,
                ProtocolMappingVerified = true
            };
        }
    }

    /// <summary>
    /// Canonical fiscal metadata of a product in the single store's fiscal scope, built from its
    /// effective fiscal settings; null when the product has no tax group at all.
    /// </summary>
    public sealed class PrroNativeProductFiscalMetadataRepository
    {
        /// <summary>
        /// Needs exactly one store, reads the product's code, name, unit and first barcode, then
        /// asks PrroFiscalDataRepository.Resolve for the effective fiscal settings in that store.
        /// It returns null for an unknown product and for a product with no tax group. Otherwise it
        /// returns metadata whose ProtocolTaxLetter may still be null, which the policy rejects.
        /// </summary>
        public PrroNativeProductFiscalMetadata Get(long productId)
        {
            if (productId <= 0) throw new ArgumentOutOfRangeException(nameof(productId));
            // Thrown before any connection is opened. A null from TryResolveSingleStoreId, meaning
            // no store or more than one, is an error here rather than a null result.
            var storeId = new FiscalRoutingRepository().TryResolveSingleStoreId()
                ?? throw new InvalidOperationException("Fiscal metadata needs exactly one store.");
            using var db = PrroSchema.Open();
            string code, name, barcode, unit;
            // The subquery picks, among the product's barcodes that are not blank after trimming,
            // the one with the smallest id. Barcode comes back null when there is none.
            using (var cmd = PrroDb.Command(db, null, @"
SELECT internal_code, name, unit_name, (SELECT barcode FROM product_barcodes b WHERE b.product_id=p.id AND trim(b.barcode)<>'' ORDER BY b.id LIMIT 1)
FROM products p WHERE p.id=@id;", ("@id", productId)))
            using (var r = cmd.ExecuteReader())
            {
                // An unknown product id gives null, the same outcome as a product without a tax
                // group.
                if (!r.Read()) return null;
                code = PrroDb.Str(r, 0);
                name = PrroDb.Str(r, 1);
                unit = PrroDb.Str(r, 2);
                barcode = PrroDb.Str(r, 3);
            }
            // The using block has already disposed the reader and its command, so Resolve runs on
            // the same connection with nothing left open. No transaction is passed.
            var resolved = PrroFiscalDataRepository.Resolve(db, null, storeId, productId);
            // When no tax group resolves, the product gets no metadata at all; a resolved group
            // that is merely inactive or unverified goes on below.
            if (resolved.TaxGroup == null) return null;
            // ProtocolTaxLetter is filled only when the resolved mapping is verified and the tax
            // group is active. For example, an active group with an unverified mapping yields null
            // here, and the policy then throws "has no verified protocol tax group".
            return new PrroNativeProductFiscalMetadata
            {
                ProductId = productId,
                ProductCode = code,
                ProductName = name,
                Barcode = barcode,
                Uktzed = resolved.Uktzed,
                UnitName = unit,
                TaxGroupCode = resolved.TaxGroupCode,
                ProtocolTaxLetter = resolved.ProtocolMappingVerified && resolved.TaxGroupActive ? resolved.TaxGroup.ProtocolGroupCode : null,
                RequiresExciseMark = resolved.RequiresExciseMark
            };
        }
    }

    /// <summary>
    /// Stateless gate applied to the repository result before product data goes into the XML; like
    /// the payment policy, it throws rather than returning null.
    /// </summary>
    public static class PrroNativeProductFiscalMetadataPolicy
    {
        /// <summary>
        /// Returns a trimmed copy, or throws when the metadata cannot go into the XML: no name, no
        /// verified protocol tax letter, a malformed УКТ ЗЕД or a non-numeric barcode.
        /// </summary>
        public static PrroNativeProductFiscalMetadata NormalizeAndValidate(PrroNativeProductFiscalMetadata metadata)
        {
            // A null here covers both an unknown product and one without a tax group.
            if (metadata == null) throw new InvalidOperationException("Native PRRO product fiscal metadata is missing.");
            if (metadata.ProductId <= 0) throw new InvalidOperationException("Product fiscal metadata has no ProductId.");
            var name = (metadata.ProductName ?? string.Empty).Trim();
            if (name.Length == 0) throw new InvalidOperationException("Product #" + metadata.ProductId + " has no name.");
            // An empty letter means Get withheld it because the mapping was unverified or the
            // group inactive, or that no protocol code was set.
            var letter = (metadata.ProtocolTaxLetter ?? string.Empty).Trim();
            if (letter.Length == 0) throw new InvalidOperationException("Product #" + metadata.ProductId + " has no verified protocol tax group.");
            // A blank or whitespace-only value becomes null and is allowed. Any other value is
            // passed to PrroFiscalDataRepository.NormalizeUktzed, whose result is stored.
            var uktzed = string.IsNullOrWhiteSpace(metadata.Uktzed) ? null : PrroFiscalDataRepository.NormalizeUktzed(metadata.Uktzed);
            var barcode = (metadata.Barcode ?? string.Empty).Trim();
            // An empty barcode is allowed and later stored as null. Otherwise it must be at most
            // 20 characters, each passing char.IsDigit: "4820000000001" passes, while "482-0001"
            // or 21 digits throw. char.IsDigit also accepts decimal digits of non-Latin scripts.
            if (barcode.Length > 0 && (!barcode.All(char.IsDigit) || barcode.Length > 20))
                throw new InvalidOperationException("Product #" + metadata.ProductId + " has a barcode that is not a numeric GTIN.");
            // Returns a fresh trimmed object. ProductCode and TaxGroupCode become empty strings
            // rather than null, a blank unit defaults to "шт", and RequiresExciseMark is copied
            // unchecked.
            return new PrroNativeProductFiscalMetadata
            {
                ProductId = metadata.ProductId,
                ProductCode = (metadata.ProductCode ?? string.Empty).Trim(),
                ProductName = name,
                Barcode = barcode.Length == 0 ? null : barcode,
                Uktzed = uktzed,
                UnitName = string.IsNullOrWhiteSpace(metadata.UnitName) ? "шт" : metadata.UnitName.Trim(),
                TaxGroupCode = (metadata.TaxGroupCode ?? string.Empty).Trim(),
                ProtocolTaxLetter = letter,
                RequiresExciseMark = metadata.RequiresExciseMark
            };
        }
    }
}
