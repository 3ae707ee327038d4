/*
 * Four setting source strings, Product, Category, StoreDefault and Missing, each equal to its own
 * name.
 */
namespace OutPOSt.Models
{
    public static class PrroFiscalSettingSources
    {
        public const string Product = "Product";
        public const string Category = "Category";
        public const string StoreDefault = "StoreDefault";
        public const string Missing = "Missing";
    }
}
