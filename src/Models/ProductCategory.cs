namespace OutPOSt.Models
{
    /// <summary>
    /// Product category (table product_categories).
    /// </summary>
    public sealed class ProductCategory
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long? ParentId { get; set; }
        /// <summary>
        /// MINI T400 tax group 1..5 given to the category's goods; null leaves the product's own.
        /// </summary>
        public int? MiniT400TaxNumber { get; set; }

        public override string ToString() => Name;
    }
}
