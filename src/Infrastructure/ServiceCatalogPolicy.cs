using Microsoft.Data.Sqlite; using OutPOSt.Models; using System; using System.Collections.Generic; using System.Data; using System.Globalization;
namespace OutPOSt.Infrastructure
{
    public static class ServiceCatalogPolicy
    {
        internal static void EnsureSchema(SqliteConnection connection)
        { Add(connection,"products","item_kind","TEXT NOT NULL DEFAULT 'Goods' CHECK(item_kind IN ('Goods','Service'))"); Add(connection,"products","service_price_on_sale","INTEGER NOT NULL DEFAULT 0 CHECK(service_price_on_sale IN (0,1))"); Add(connection,"products","service_estimated_cost","TEXT NULL"); Add(connection,"products","service_description","TEXT NOT NULL DEFAULT ''"); foreach(string t in new[]{"sale_items","sale_return_items"}){Add(connection,t,"item_kind","TEXT NOT NULL DEFAULT 'Goods' CHECK(item_kind IN ('Goods','Service'))"); Add(connection,t,"service_cost_known","INTEGER NOT NULL DEFAULT 1 CHECK(service_cost_known IN (0,1))");}
            // This runs after the columns are added because the index and triggers read item_kind.
            // IF NOT EXISTS makes a repeated call a no-op.
            using(SqliteCommand c=connection.CreateCommand())
            {
                // The update trigger fires only when product_id or quantity changes.
                // catalogue_kind_immutable still allows updates that keep the same kind.
                c.CommandText=@"CREATE INDEX IF NOT EXISTS ix_products_kind_active_name ON products(item_kind,is_active,name);
CREATE TRIGGER IF NOT EXISTS service_no_stock_insert BEFORE INSERT ON stock_movements
WHEN EXISTS(SELECT 1 FROM products WHERE id=NEW.product_id AND item_kind='Service')
BEGIN SELECT RAISE(ABORT,'Послуги не мають складських рухів.'); END;
CREATE TRIGGER IF NOT EXISTS service_no_stock_update BEFORE UPDATE OF product_id,quantity ON stock_movements
WHEN EXISTS(SELECT 1 FROM products WHERE id=NEW.product_id AND item_kind='Service')
BEGIN SELECT RAISE(ABORT,'Послуги не мають складських рухів.'); END;
CREATE TRIGGER IF NOT EXISTS catalogue_kind_immutable BEFORE UPDATE OF item_kind ON products
WHEN OLD.item_kind<>NEW.item_kind
BEGIN SELECT RAISE(ABORT,'Тип наявної позиції змінювати не можна. Створіть окрему послугу або товар.'); END;";
                c.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Column 1 of table_info is the column name. Existing rows take the DEFAULT, so older
        /// products become 'Goods' and older sale lines are marked cost-known.
        /// </summary>
        private static void Add(SqliteConnection db,string table,string column,string definition)
        { using(SqliteCommand i=db.CreateCommand()){i.CommandText="PRAGMA table_info("+table+")"; bool found=false; using(SqliteDataReader r=i.ExecuteReader()) while(r.Read()) if(r.GetString(1)==column) found=true; if(found) return; i.CommandText="ALTER TABLE "+table+" ADD COLUMN "+column+" "+definition; i.ExecuteNonQuery();}}
        internal static void EnsureDocumentGuards(SqliteConnection db)
        {
            // A table that lacks product_id, or does not exist, returns no matching row and is
            // skipped, since the trigger body reads NEW.product_id. Putting the table name in the
            // trigger name keeps each trigger distinct.
            foreach(string t in new[]{"purchase_session_draft_items","purchase_items","inventory_items","write_off_items","stock_transfer_items","inventory_batches","supplier_order_items","supplier_return_items"})
            { bool has=false; using(SqliteCommand c=db.CreateCommand()){c.CommandText="PRAGMA table_info("+t+")"; using(var r=c.ExecuteReader()) while(r.Read()) if(r.GetString(1)=="product_id") has=true;}
              if(has) using(SqliteCommand c=db.CreateCommand()){c.CommandText="CREATE TRIGGER IF NOT EXISTS service_goods_only_"+t+"_insert BEFORE INSERT ON "+t+" WHEN EXISTS(SELECT 1 FROM products WHERE id=NEW.product_id AND item_kind='Service') BEGIN SELECT RAISE(ABORT,'Послугу не можна додавати до складського документа.'); END;"+
              "CREATE TRIGGER IF NOT EXISTS service_goods_only_"+t+"_update BEFORE UPDATE OF product_id ON "+t+" WHEN EXISTS(SELECT 1 FROM products WHERE id=NEW.product_id AND item_kind='Service') BEGIN SELECT RAISE(ABORT,'Послугу не можна додавати до складського документа.'); END;"; c.ExecuteNonQuery();}}
        }
        /// <summary>
        /// An unknown id gives a null scalar, which Convert.ToString turns into an empty string, so
        /// only an existing service row throws.
        /// </summary>
        public static void DemandGoods(SqliteConnection db,SqliteTransaction tx,long id)
        { using(SqliteCommand c=db.CreateCommand()){c.Transaction=tx;c.CommandText="SELECT item_kind FROM products WHERE id=@id";c.Parameters.AddWithValue("@id",id); if(Convert.ToString(c.ExecuteScalar(),CultureInfo.InvariantCulture)=="Service") throw new InvalidOperationException("Послугу не можна додавати до складського документа.");}}
        internal static void FreezeSaleKinds(SqliteConnection db,SqliteTransaction tx,IEnumerable<SaleItem> items)
        {
            foreach(SaleItem i in items)
            {
                using(SqliteCommand c=db.CreateCommand())
                {
                    // Only active products match, so a hidden or missing product makes the Read
                    // below fail and throw.
                    c.Transaction=tx;c.CommandText="SELECT item_kind,service_estimated_cost,unit_name FROM products WHERE id=@id AND is_active=1";c.Parameters.AddWithValue("@id",i.ProductId);
                    using(SqliteDataReader r=c.ExecuteReader())
                    {
                        if(!r.Read()) throw new InvalidOperationException("Позицію не знайдено або її приховано.");
                        // ItemKind is assigned before IsService is read. Goods are always
                        // cost-known; a service is cost-known only when service_estimated_cost is
                        // not NULL.
                        i.ItemKind=r.GetString(0);i.ServiceCostKnown=!i.IsService||!r.IsDBNull(1);
                        // Only a price of zero or less is rejected here. Goods lines keep whatever
                        // UnitCost and UnitName they already carry.
                        if(i.IsService){if(i.UnitPrice<=0m) throw new InvalidOperationException("Ціна послуги повинна бути додатною та не нижчою за мінімальну.");
                            // The stored cost is parsed with the invariant culture, so "12.50"
                            // gives 12.50m. A NULL cost gives 0 with ServiceCostKnown false.
                            i.UnitCost=r.IsDBNull(1)?0m:decimal.Parse(r.GetString(1),NumberStyles.Number,CultureInfo.InvariantCulture);i.UnitName=r.GetString(2);i.AvailableStock=0m;}
                    }
                }
            }
        }
    }
}
