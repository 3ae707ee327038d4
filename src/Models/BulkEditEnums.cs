/*
 * Enumerates the choices for bulk product edits on names, numeric values, rounding, stock and
 * presets, plus a negative stock policy.
 */
namespace OutPOSt.Models
{
    public enum BulkNameOperation
    {
        None = 0,
        Prefix = 1,
        Suffix = 2,
        Replace = 3
    }

    public enum BulkNumericOperation
    {
        None = 0,
        Set = 1,
        IncreasePercent = 2,
        DecreasePercent = 3,
        Add = 4,
        Subtract = 5,
        MarkupFromPurchase = 6,
        PercentOfRetail = 7
    }

    /// <summary>
    /// Unlike the operation enums, this one has no None member, so ShopTenth, at 0, is the default.
    /// </summary>
    public enum BulkRoundingMode
    {
        ShopTenth = 0,
        NearestTenth = 1,
        UpTenth = 2,
        NearestHalf = 3,
        UpHalf = 4,
        UpWhole = 5,
        NextEnding90 = 6
    }

    public enum BulkStockOperation
    {
        None = 0,
        SetZero = 1,
        SetExact = 2,
        Add = 3,
        Subtract = 4
    }

    public enum ProductBulkEditPreset
    {
        None = 0,
        Activate = 1,
        Deactivate = 2,
        ZeroStock = 3
    }

    /// <summary>
    /// Monitor is 0 and so is the default policy.
    /// </summary>
    public enum NegativeStockPolicy
    {
        Monitor = 0,
        Warn = 1,
        Block = 2,
        AdminOverride = 3
    }
}
