/*
 * Finds the latest posted purchase line for one product and returns its unit cost, local timestamp
 * and the product's unit name, or null when none exists.
 */
using System;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;

namespace OutPOSt.Data;

public sealed class PurchaseProductHistoryRepository
{
    public ProductLastPurchase? LastPosted(long productId)
    {
        if (productId <= 0) return null;
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // Posting time falls back to creation time; ties go to the newest session, then the newest
        // item, so exactly one row is chosen.
        cmd.CommandText = @"SELECT i.unit_cost,COALESCE(ps.posted_at,ps.created_at),COALESCE(p.unit_name,'')
FROM purchase_items i JOIN purchase_sessions ps ON ps.id=i.session_id JOIN products p ON p.id=i.product_id
WHERE i.product_id=@product AND ps.status='Posted'
ORDER BY julianday(COALESCE(ps.posted_at,ps.created_at)) DESC,ps.id DESC,i.id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@product", productId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // RoundtripKind keeps any UTC or offset marker in the stored text, and ToLocalTime then
        // uses it.
        var when = DateTime.Parse(r.GetString(1), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
        return new ProductLastPurchase
        {
            UnitCost = Convert.ToDecimal(r.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
            AtLocal = when.ToLocalTime(), Unit = r.GetString(2),
        };
    }
}
