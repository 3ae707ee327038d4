using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OutPOSt.Data
{
    /// <summary>
    /// Limits a batch read to one warehouse and a set of products. Repeated product ids count once.
    /// An empty product list selects nothing (it never widens to the whole catalog); a null scope
    /// at the call sites means a full read.
    /// </summary>
    public sealed class BatchReadScope
    {
        public BatchReadScope(long warehouseId, IEnumerable<long> productIds)
        {
            WarehouseId = warehouseId;
            ProductIds = new SortedSet<long>(productIds ?? Enumerable.Empty<long>()).ToList().AsReadOnly();
        }

        public long WarehouseId { get; }
        public IReadOnlyList<long> ProductIds { get; }

        public bool Contains(long productId, long warehouseId)
        {
            return warehouseId == WarehouseId && ProductIds.Contains(productId);
        }

        /// <summary>
        /// A WHERE clause on the warehouse_id and product_id columns of the table behind the given
        /// prefix, e.g. Where("b.") gives " WHERE b.warehouse_id=1 AND b.product_id IN (3,17)".
        /// Only numbers are written into the SQL.
        /// </summary>
        public string Where(string prefix)
        {
            prefix = prefix ?? string.Empty;
            if (ProductIds.Count == 0) return " WHERE 0";
            return " WHERE " + prefix + "warehouse_id=" + WarehouseId.ToString(CultureInfo.InvariantCulture) +
                   " AND " + prefix + "product_id IN (" +
                   string.Join(",", ProductIds.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ")";
        }
    }
}
