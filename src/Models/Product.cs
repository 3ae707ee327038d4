using System.Collections.Generic;

namespace OutPOSt.Models
{
    /// <summary>
    /// Catalogue item (table products): goods or a service (ItemKind, see CatalogItemKinds).
    /// </summary>
    public sealed class Product
    {
        public long Id { get; set; }
        public string InternalCode { get; set; }
        public string Sku { get; set; }
        public string Name { get; set; }
        public long? CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string UnitName { get; set; } = "шт";
        public decimal PurchasePrice { get; set; }
        public decimal RetailPrice { get; set; }
        public decimal MinimumPrice { get; set; }
        public decimal MinimumStock { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsWeighted { get; set; }
        /// <summary>
        /// MINI T400 tax group 1..5; 2 is the database default.
        /// </summary>
        public int MiniT400TaxNumber { get; set; } = MiniT400TaxGroups.DefaultTaxNumber;
        public decimal StockQuantity { get; set; }
        public List<string> Barcodes { get; set; } = new List<string>();

        public string ItemKind { get; set; } = "Goods";
        public bool ServicePriceOnSale { get; set; }
        public decimal? ServiceEstimatedCost { get; set; }
        public string ServiceDescription { get; set; }

        public bool IsService => CatalogItemKinds.IsService(ItemKind);
        public string KindDisplay => CatalogItemKinds.Caption(ItemKind);

        /// <summary>
        /// The first barcode of the list, or null when the product has none.
        /// </summary>
        public string PrimaryBarcode => Barcodes != null && Barcodes.Count > 0 ? Barcodes[0] : null;
        public string Barcode => PrimaryBarcode;
        public string BarcodeDisplay => Barcodes == null ? string.Empty : string.Join(", ", Barcodes);
        public string PriceDisplay => RetailPrice.ToString("N2");
        /// <summary>
        /// Services carry no stock, so they show a dash.
        /// </summary>
        public string StockDisplay => IsService ? "—" : StockQuantity.ToString("0.###");


        // Short names the product grids and the picker bind to.
        public string Category => CategoryName;
        public decimal Price => RetailPrice;
        public decimal SalePrice => RetailPrice;
        public decimal Stock => StockQuantity;

        public override string ToString() => Name;
    }
}
