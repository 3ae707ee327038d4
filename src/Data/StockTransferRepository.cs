/*
 * Manages stock transfers between warehouses in SQLite. It covers listing transfers, reading one
 * document, searching products that have stock at a source warehouse, and moving documents from
 * Draft to InTransit, then PartiallyReceived or Received, or to Cancelled. SaveDraft and Operate
 * share one write pattern: open a write transaction, check the user's permission, and replay-check
 * the operation id and payload hash against stock_transfer_history. For existing documents they
 * also compare the caller's revision hash with the stored document. Then they apply the change and
 * record a before/after snapshot and an audit entry before committing. Batch-level stock is
 * delegated to BatchTransferRepository and BatchFlowRepository, while plain stock_movements rows
 * are written here when no batch handling applies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Data
{
    public sealed class StockTransferRepository
    {
        /// <summary>
        /// Called by SaveDraft and Operate just before Commit; if it throws, the transaction is
        /// disposed uncommitted and every write of that call rolls back.
        /// </summary>
        internal static Action TestBeforeCommit;

        /// <summary>
        /// Lists only active warehouses, sorted case-insensitively by name, without a transaction
        /// or permission check.
        /// </summary>
        public List<Warehouse> GetWarehouses()
        {
            var warehouses = new List<Warehouse>();
            using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand())
            {
                cmd.CommandText="SELECT id,name FROM warehouses WHERE is_active=1 ORDER BY name COLLATE NOCASE;";
                using(var r=cmd.ExecuteReader())while(r.Read())warehouses.Add(new Warehouse{Id=r.GetInt64(0),Name=r.GetString(1)});
            }
            return warehouses;
        }

        public long CreateWarehouse(string name,long userId)
        {
            return CreateWarehouseSafe(name,userId);
        }

        /// <summary>
        /// Runs three reads inside one deferred transaction so they see the same data. A limit of
        /// zero or less is clamped to 1.
        /// </summary>
        public List<StockTransfer> GetTransfers(int limit=int.MaxValue)
        {
            var transfers=new List<StockTransfer>();
            using(var c=Database.OpenConnection())using(var tx=c.BeginTransaction(true))
            {
                using(var cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    cmd.CommandText=@"
SELECT st.id,st.number,st.source_warehouse_id,sw.name,st.destination_warehouse_id,dw.name,st.status,COALESCE(st.comment,''),st.created_at,u.display_name,
       COUNT(sti.id),COALESCE(SUM(CAST(sti.sent_quantity AS REAL)),0),COALESCE(SUM(CAST(sti.received_quantity AS REAL)),0),st.dispatched_at,st.received_at,COALESCE(SUM(ROUND(CAST(sti.sent_quantity AS REAL)*CAST(sti.unit_cost AS REAL),2)),0),COALESCE(group_concat(p.name || ' ' || COALESCE(p.internal_code,'') || ' ' || COALESCE(p.sku,''),' '),'')
FROM stock_transfers st JOIN warehouses sw ON sw.id=st.source_warehouse_id JOIN warehouses dw ON dw.id=st.destination_warehouse_id JOIN users u ON u.id=st.created_by
LEFT JOIN stock_transfer_items sti ON sti.stock_transfer_id=st.id LEFT JOIN products p ON p.id=sti.product_id GROUP BY st.id ORDER BY st.id DESC LIMIT @limit;";
                    // Math.Max keeps the LIMIT at 1 or more, so a non-positive limit still returns
                    // the newest transfer.
                    cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit));
                    using(var r=cmd.ExecuteReader())while(r.Read())
                    transfers.Add(new StockTransfer{Id=r.GetInt64(0),Number=r.GetString(1),SourceWarehouseId=r.GetInt64(2),SourceWarehouseName=r.GetString(3),DestinationWarehouseId=r.GetInt64(4),DestinationWarehouseName=r.GetString(5),Status=r.GetString(6),Comment=r.GetString(7),
                        CreatedAt=DateTime.Parse(r.GetString(8)).ToLocalTime(),CreatedByName=r.GetString(9),ItemCount=r.GetInt32(10),SentQuantity=Dec(r.GetValue(11)),ReceivedQuantity=Math.Round(Dec(r.GetValue(12)),3),
                        DispatchedAt=r.IsDBNull(13)?(DateTime?)null:DateTime.Parse(r.GetString(13)).ToLocalTime(),ReceivedAt=r.IsDBNull(14)?(DateTime?)null:DateTime.Parse(r.GetString(14)).ToLocalTime(),TotalCost=Math.Round(Dec(r.GetValue(15)),2,MidpointRounding.AwayFromZero),SearchText=r.GetString(16)});
                }
                // GROUP BY st.id makes ids unique, so ToDictionary cannot hit a duplicate key
                // here.
                var byId=transfers.ToDictionary(x=>x.Id);
                // The REAL-based sums from SQL are discarded; quantities and cost are rebuilt
                // below in decimal, while ItemCount and SearchText keep their SQL values.
                foreach(var t in transfers){t.SentQuantity=0;t.ReceivedQuantity=0;t.TotalCost=0;}
                using(var cmd=c.CreateCommand())
                {
                    cmd.Transaction=tx;
                    // The subquery selects the newest ids with the same LIMIT. An item whose
                    // transfer did not come back from the joined first query is skipped by the
                    // TryGetValue lookup.
                    cmd.CommandText="SELECT stock_transfer_id,sent_quantity,received_quantity,unit_cost FROM stock_transfer_items WHERE stock_transfer_id IN (SELECT id FROM stock_transfers ORDER BY id DESC LIMIT @limit);";
                    cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit));
                    using(var r=cmd.ExecuteReader())while(r.Read())
                    {
                        StockTransfer t;
                        if(byId.TryGetValue(r.GetInt64(0),out t))
                        {
                            var sent=Dec(r.GetValue(1));t.SentQuantity+=sent;t.ReceivedQuantity+=Dec(r.GetValue(2));
                            // Each line is rounded before it is added. For example, sent 2.5 at
                            // unit cost 10.123 gives 25.3075, which becomes 25.31, and that is
                            // added to the transfer total.
                            t.TotalCost+=Math.Round(sent*Dec(r.GetValue(3)),2,MidpointRounding.AwayFromZero);
                        }
                    }
                }
                // Batch cost adjustments are added on top of the per-line totals; a transfer with
                // no entry keeps its plain sum.
                var adjustments=BatchTransferRepository.CostAdjustments(c,tx,limit);
                foreach(var t in transfers)
                {
                    decimal adjustment; if(adjustments.TryGetValue(t.Id,out adjustment)) t.TotalCost += adjustment;
                }
                tx.Commit();
            }
            return transfers;
        }

        /// <summary>
        /// Returns null when no transfer has this id, because ReadTransfer returns null without a
        /// header row.
        /// </summary>
        public StockTransfer GetTransfer(long id)
        {
            using(var c=Database.OpenConnection())using(var tx=c.BeginTransaction(true))
            {
                var result=ReadTransfer(c,tx,id);
                tx.Commit();
                return result;
            }
        }
        /// <summary>
        /// Returns active Goods whose net stock at the warehouse is positive, meaning the sum of
        /// their movement quantities is above zero. A trimmed empty query matches all of them.
        /// Otherwise it matches the name, internal code, SKU or any barcode through
        /// normalized_contains_ci.
        /// </summary>
        public List<Product> SearchSourceProducts(long warehouseId,string query,int limit=int.MaxValue)
        {
            var products=new List<Product>();using(var c=Database.OpenConnection())using(var cmd=c.CreateCommand())
            {
                cmd.CommandText=@"
SELECT p.id,COALESCE(p.internal_code,''),COALESCE(p.sku,''),p.name,p.category_id,COALESCE(pc.name,''),p.unit_name,p.purchase_price,p.retail_price,p.minimum_price,p.minimum_stock,p.is_active,p.is_weighted,
       COALESCE(SUM(CAST(sm.quantity AS REAL)),0)
FROM products p LEFT JOIN product_categories pc ON pc.id=p.category_id LEFT JOIN stock_movements sm ON sm.product_id=p.id AND sm.warehouse_id=@warehouse
WHERE p.item_kind='Goods' AND p.is_active=1 AND (@query='' OR normalized_contains_ci(p.name,@query)=1 OR normalized_contains_ci(COALESCE(p.internal_code,''),@query)=1 OR normalized_contains_ci(COALESCE(p.sku,''),@query)=1 OR EXISTS(SELECT 1 FROM product_barcodes pb WHERE pb.product_id=p.id AND normalized_contains_ci(pb.barcode,@query)=1))
GROUP BY p.id HAVING COALESCE(SUM(CAST(sm.quantity AS REAL)),0)>0 ORDER BY p.name COLLATE NOCASE LIMIT @limit;";
                cmd.Parameters.AddWithValue("@warehouse",warehouseId);cmd.Parameters.AddWithValue("@query",(query??string.Empty).Trim());cmd.Parameters.AddWithValue("@limit",Math.Max(1,limit));
                using(var r=cmd.ExecuteReader())while(r.Read())products.Add(new Product{Id=r.GetInt64(0),InternalCode=r.GetString(1),Sku=r.GetString(2),Name=r.GetString(3),CategoryId=r.IsDBNull(4)?null:(long?)r.GetInt64(4),CategoryName=r.GetString(5),UnitName=r.GetString(6),PurchasePrice=Dec(r.GetValue(7)),RetailPrice=Dec(r.GetValue(8)),MinimumPrice=Dec(r.GetValue(9)),MinimumStock=Dec(r.GetValue(10)),IsActive=r.GetInt32(11)!=0,IsWeighted=r.GetInt32(12)!=0,StockQuantity=Dec(r.GetValue(13))});
            }
            return products;
        }

        /// <summary>
        /// Each call passes a fresh Guid, so calling this wrapper twice creates two drafts instead
        /// of being treated as a replay. Null items become an empty list, which SaveDraft rejects.
        /// </summary>
        public long CreateDraft(long source,long destination,IEnumerable<StockTransferItem> items,string comment,long user)
        {
            return SaveDraft(new StockTransfer{SourceWarehouseId=source,DestinationWarehouseId=destination,Items=(items??Enumerable.Empty<StockTransferItem>()).ToList(),Comment=comment},user,Guid.NewGuid());
        }

        public void Dispatch(long id,long user)
        {
            var transfer=GetTransfer(id);
            // The revision comes from a separate read. If the document changes before Operate
            // runs, Expected rejects the stale revision; an unknown id leaves the revision null.
            Dispatch(new TransferOperation{TransferId=id,Revision=transfer==null?null:transfer.Revision,Reason="Відправлення переміщення"},user);
        }

        public void ReceiveRemaining(long id,long user)
        {
            var transfer=GetTransfer(id) ?? throw new InvalidOperationException("Переміщення не знайдено.");
            // Builds one line per item for its whole remaining quantity, and one batch line per
            // allocation for its remaining amount. This satisfies Receive's rule that every item
            // appears exactly once.
            Receive(new TransferOperation{TransferId=id,Revision=transfer.Revision,Reason="Приймання всього залишку",Lines=transfer.Items.Select(x=>new TransferReceiveLine{ItemId=x.Id,ProductId=x.ProductId,ReceiveNow=x.RemainingQuantity,Batches=x.Batches.Select(b=>new TransferBatchReceiveLine{AllocationId=b.Id,ReceiveNow=b.Remaining}).ToList()}).ToList()},user);
        }

        public void CancelDraft(long id,long user)
        {
            var transfer=GetTransfer(id);
            CancelDraft(new TransferOperation{TransferId=id,Revision=transfer==null?null:transfer.Revision,Reason="Скасовано чернетку переміщення"},user);
        }

        /// <summary>
        /// The sign of qty carries the direction: dispatch passes a negative quantity at the source
        /// warehouse and receive passes a positive one at the destination. Quantity and cost are
        /// stored as invariant-culture text.
        /// </summary>
        static void InsertMovement(SqliteConnection c,SqliteTransaction tx,long product,long warehouse,string type,decimal qty,decimal cost,long transfer,long user,string now)
        {
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;cmd.CommandText="INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@product,@warehouse,@type,@qty,@cost,'StockTransfer',@transfer,@user,@now);";
                cmd.Parameters.AddWithValue("@product",product);cmd.Parameters.AddWithValue("@warehouse",warehouse);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@qty",D(qty));cmd.Parameters.AddWithValue("@cost",D(cost));cmd.Parameters.AddWithValue("@transfer",transfer);cmd.Parameters.AddWithValue("@user",user);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Converts with invariant culture so values stored as text or as REAL both convert the
        /// same way on any machine culture.
        /// </summary>
        static decimal Dec(object value) { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Formats with invariant culture so stored values and hash inputs do not depend on the
        /// current culture.
        /// </summary>
        static string D(decimal value) { return value.ToString(CultureInfo.InvariantCulture); }
        static string Json(object value)
        {
            // MaxJsonLength is 16 MiB (16 × 1024 × 1024), which bounds the size of history
            // snapshots.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 };
            return serializer.Serialize(value);
        }
        /// <summary>
        /// Gives the Base64 SHA-256 of the JSON text. It serves as the document revision and as the
        /// payload hash for replays; callers sort their collections first so input order does not
        /// change the hash.
        /// </summary>
        static string Hash(object value)
        {
            using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Json(value))));
        }

        /// <summary>
        /// Safe to run repeatedly because of IF NOT EXISTS. The UNIQUE operation_id backs the
        /// replay lookup in Retry, and the (transfer_id,id) index serves History's query for one
        /// transfer ordered by id.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection c)
        {
            using(var cmd=c.CreateCommand())
            {
                cmd.CommandText=@"CREATE TABLE IF NOT EXISTS stock_transfer_history (
id INTEGER PRIMARY KEY AUTOINCREMENT,transfer_id INTEGER NOT NULL REFERENCES stock_transfers(id),
action TEXT NOT NULL,reason TEXT NOT NULL,snapshot_json TEXT NOT NULL,user_id INTEGER NOT NULL REFERENCES users(id),
created_at TEXT NOT NULL,operation_id TEXT NOT NULL UNIQUE,payload_hash TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_transfer_history_document ON stock_transfer_history(transfer_id,id);";
                cmd.ExecuteNonQuery();
            }
        }
        static SqliteCommand Command(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args)
        {var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;for(var i=0;i<args.Length;i+=2)cmd.Parameters.AddWithValue((string)args[i],args[i+1]??DBNull.Value);return cmd;}
        /// <summary>
        /// Allows an active user who is a super admin, has the Admin role, or holds an allowed
        /// inventory.count permission. A user whose role_id matches no role row is refused because
        /// of the inner join.
        /// </summary>
        static void Demand(SqliteConnection c,SqliteTransaction tx,long user)
        {using(var cmd=Command(c,tx,"SELECT COUNT(*) FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@u AND u.is_active=1\r\nAND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@p AND p.is_allowed=1))","@u",user,"@p","inventory.count"))if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new UnauthorizedAccessException("Недостатньо прав для зміни складських переміщень.");}
        private long CreateWarehouseSafe(string name,long user){
            // The name is trimmed, required, and limited to 150 characters.
            name=Text(name,150,true);
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){
                Demand(c,tx,user);
                // Containment is checked in both directions, so only names equal under the
                // function's normalization count as duplicates, not one name that merely contains
                // another.
                using(var cmd=Command(c,tx,"SELECT COUNT(*) FROM warehouses WHERE normalized_contains_ci(name,@n)=1 AND normalized_contains_ci(@n,name)=1","@n",name))if(Convert.ToInt32(cmd.ExecuteScalar())>0)throw new InvalidOperationException("Склад з такою назвою вже існує.");
                var now=DateTime.UtcNow.ToString("o");long id;
                // The store_id is fixed at 1. The insert and last_insert_rowid run in one command
                // so the id belongs to this row.
                using(var cmd=Command(c,tx,"INSERT INTO warehouses(store_id,name,is_active,created_at) VALUES(1,@n,1,@now);SELECT last_insert_rowid();","@n",name,"@now",now))id=Convert.ToInt64(cmd.ExecuteScalar());
                ReplenishmentRepository.Audit(c,tx,user,"WAREHOUSE_CREATED","Warehouse",id,name,now);
                tx.Commit();return id;
            }
        }
        /// <summary>
        /// Returns null when the header row is missing. Otherwise it loads items in id order,
        /// attaches their batches and derives the totals. It then hashes header and item fields
        /// into Revision, so any change to status, comment, warehouses, quantities, costs, item ids
        /// or batches gives a new revision.
        /// </summary>
        static StockTransfer ReadTransfer(SqliteConnection c,SqliteTransaction tx,long id)
        {
            StockTransfer t;
            using (var cmd=Command(c,tx,@"SELECT t.number,t.source_warehouse_id,s.name,t.destination_warehouse_id,d.name,t.status,COALESCE(t.comment,''),t.created_at,u.display_name,t.dispatched_at,t.received_at
FROM stock_transfers t JOIN warehouses s ON s.id=t.source_warehouse_id JOIN warehouses d ON d.id=t.destination_warehouse_id JOIN users u ON u.id=t.created_by WHERE t.id=@id","@id",id))
            using(var r=cmd.ExecuteReader()){if(!r.Read())return null;t=new StockTransfer{Id=id,Number=r.GetString(0),SourceWarehouseId=r.GetInt64(1),SourceWarehouseName=r.GetString(2),DestinationWarehouseId=r.GetInt64(3),DestinationWarehouseName=r.GetString(4),Status=r.GetString(5),Comment=r.GetString(6),CreatedAt=DateTime.Parse(r.GetString(7)).ToLocalTime(),CreatedByName=r.GetString(8),DispatchedAt=r.IsDBNull(9)?(DateTime?)null:DateTime.Parse(r.GetString(9)).ToLocalTime(),ReceivedAt=r.IsDBNull(10)?(DateTime?)null:DateTime.Parse(r.GetString(10)).ToLocalTime()};}
            using(var cmd=Command(c,tx,@"SELECT i.id,i.product_id,COALESCE(p.internal_code,''),p.name,p.unit_name,i.sent_quantity,i.received_quantity,i.unit_cost,COALESCE(p.sku,''),p.category_id,COALESCE(cat.name,'Без категорії')
FROM stock_transfer_items i JOIN products p ON p.id=i.product_id LEFT JOIN product_categories cat ON cat.id=p.category_id WHERE i.stock_transfer_id=@id ORDER BY i.id","@id",id))
            using(var r=cmd.ExecuteReader())while(r.Read())t.Items.Add(new StockTransferItem{Id=r.GetInt64(0),ProductId=r.GetInt64(1),InternalCode=r.GetString(2),ProductName=r.GetString(3),UnitName=r.GetString(4),SentQuantity=Dec(r.GetValue(5)),ReceivedQuantity=Dec(r.GetValue(6)),UnitCost=Dec(r.GetValue(7)),Sku=r.GetString(8),CategoryId=r.IsDBNull(9)?null:(long?)r.GetInt64(9),CategoryName=r.GetString(10)});
            // Items with no batch rows keep the Batches value that the model starts with.
            var batches=BatchTransferRepository.Read(c,tx,id);foreach(var item in t.Items){List<TransferBatchAllocation> rows;if(batches.TryGetValue(item.Id,out rows))item.Batches=rows;}
            t.ItemCount=t.Items.Count;t.SentQuantity=t.Items.Sum(x=>x.SentQuantity);t.ReceivedQuantity=t.Items.Sum(x=>x.ReceivedQuantity);t.TotalCost=t.Items.Sum(x=>x.LineTotal);
            // Quantities and cost go through D so the hash compares invariant text rather than
            // culture-formatted numbers.
            t.Revision=Hash(new{t.Id,t.Number,t.SourceWarehouseId,t.DestinationWarehouseId,t.Status,t.Comment,Items=t.Items.Select(x=>new{x.Id,x.ProductId,Sent=D(x.SentQuantity),Received=D(x.ReceivedQuantity),Cost=D(x.UnitCost),x.Batches}).ToArray()});
            return t;
        }
        public long SaveDraft(StockTransfer draft,long user,Guid operation){return SaveDraft(draft,user,operation,null,null);}
        /// <summary>
        /// The guard runs after the permission check and before the replay check. The saved hook
        /// runs with the new or updated id before the commit, and both run inside the same
        /// transaction.
        /// </summary>
        internal long SaveDraft(StockTransfer draft,long user,Guid operation,Action<SqliteConnection,SqliteTransaction> guard,Action<SqliteConnection,SqliteTransaction,long> saved){
            if(draft==null||draft.SourceWarehouseId<=0||draft.DestinationWarehouseId<=0||draft.SourceWarehouseId==draft.DestinationWarehouseId)throw new InvalidOperationException("Оберіть два різні склади.");
            // Requires 1 to 10000 items, each with a positive product id, and no product listed
            // twice. For example, two rows for product 7 are rejected.
            if(draft.Items==null||draft.Items.Count==0||draft.Items.Count>10000||draft.Items.Any(x=>x==null||x.ProductId<=0)||draft.Items.Select(x=>x.ProductId).Distinct().Count()!=draft.Items.Count)throw new InvalidOperationException("Додайте унікальні товари до переміщення.");
            // Sent quantities must be above zero here, because the zero flag is false.
            foreach(var row in draft.Items)Quantity(row.SentQuantity,false);
            if(draft.Items.Any(x=>x.Batches==null||x.Batches.Any(b=>b==null)))throw new InvalidOperationException("Некоректний вибір партій.");
            // The action label depends on whether the draft already has an id; the comment is
            // optional and up to 1000 characters.
            var comment=Text(draft.Comment,1000,false);var action=draft.Id==0?"Створено":"Змінено чернетку";
            // Items are sorted by ProductId and batches by SourceBatchId, so reordering the input
            // gives the same hash. Reusing an operation Guid with different content then fails in
            // Retry.
            var hash=Hash(new{Action=action,User=user,DocumentId=draft.Id,draft.Revision,draft.SourceWarehouseId,draft.DestinationWarehouseId,Comment=comment,Items=draft.Items.OrderBy(x=>x.ProductId).Select(x=>new{ProductId=x.ProductId,Sent=D(x.SentQuantity),B=x.Batches==null?null:x.Batches.OrderBy(b=>b.SourceBatchId).Select(b=>new{b.SourceBatchId,b.GroupRevision,Q=D(b.Quantity)}).ToArray()}).ToArray()});
            // A replay of an already committed operation returns the earlier transfer id before
            // any validation or write.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user);if(guard!=null)guard(c,tx);var previous=Retry(c,tx,operation,hash);if(previous!=null)return previous.Value;
            // When editing, the stored document must still match the caller's revision and still
            // be a Draft.
            Warehouse(c,tx,draft.SourceWarehouseId);Warehouse(c,tx,draft.DestinationWarehouseId);var before=draft.Id==0?null:ReadTransfer(c,tx,draft.Id);if(draft.Id>0)Expected(before,draft.Revision,"Draft");
            BatchTransferRepository.PrepareDraft(c,tx,draft);
            // The purchase price is read for every product even when batches supply the cost, so
            // an inactive product or an out-of-range price rejects the whole draft.
            var costs=draft.Items.ToDictionary(x=>x.ProductId,x=>ProductCost(c,tx,x.ProductId));var now=DateTime.UtcNow.ToString("o");var id=draft.Id;
            // The row is inserted with a placeholder number, then renumbered from its rowid. For
            // example, id 42 becomes TR-000042; D6 pads to at least six digits.
            if(id==0){using(var cmd=Command(c,tx,"INSERT INTO stock_transfers(number,source_warehouse_id,destination_warehouse_id,status,comment,created_by,created_at) VALUES('PENDING',@s,@d,'Draft',@c,@u,@now);SELECT last_insert_rowid();","@s",draft.SourceWarehouseId,"@d",draft.DestinationWarehouseId,"@c",comment,"@u",user,"@now",now))id=Convert.ToInt64(cmd.ExecuteScalar());using(var cmd=Command(c,tx,"UPDATE stock_transfers SET number=@n WHERE id=@id","@n","TR-"+id.ToString("D6"),"@id",id))cmd.ExecuteNonQuery();}
            else{using(var cmd=Command(c,tx,"UPDATE stock_transfers SET source_warehouse_id=@s,destination_warehouse_id=@d,comment=@c WHERE id=@id","@s",draft.SourceWarehouseId,"@d",draft.DestinationWarehouseId,"@c",comment,"@id",id))cmd.ExecuteNonQuery();
                // Existing item rows are deleted and re-inserted, so item ids change on every
                // edit, and so does the revision.
                using(var cmd=Command(c,tx,"DELETE FROM stock_transfer_items WHERE stock_transfer_id=@id","@id",id))cmd.ExecuteNonQuery();}
            // Without batches the cost is the product's purchase price; with batches it is the
            // quantity-weighted batch cost per sent unit, rounded to 4 places. For example, 2 at
            // 10 plus 3 at 15 over sent 5 gives 65 / 5 = 13. SentQuantity is above zero, so the
            // division is defined.
            foreach(var row in draft.Items){var cost=row.Batches.Count==0?costs[row.ProductId]:Math.Round(row.Batches.Sum(b=>b.Quantity*b.UnitCost)/row.SentQuantity,4);long itemId;
                using(var cmd=Command(c,tx,"INSERT INTO stock_transfer_items(stock_transfer_id,product_id,sent_quantity,received_quantity,unit_cost) VALUES(@id,@p,@q,'0',@c);SELECT last_insert_rowid();","@id",id,"@p",row.ProductId,"@q",D(row.SentQuantity),"@c",D(cost)))itemId=Convert.ToInt64(cmd.ExecuteScalar());
                BatchTransferRepository.SaveSelections(c,tx,itemId,row.Batches);
            }
            // For a new draft, before is null and only the after state is captured.
            Record(c,tx,id,user,action,comment.Length>0?comment:"Збережено чернетку; склад не змінюється.",operation,hash,now,before);
            if(saved!=null)saved(c,tx,id);
            if(TestBeforeCommit!=null)TestBeforeCommit();
            tx.Commit();return id;}
        }
        public void Dispatch(TransferOperation request,long user){Operate(request,user,"Відправлено",delegate(SqliteConnection c,SqliteTransaction tx,StockTransfer t,string now){
            // A dispatch needs a Draft at the caller's revision, two active warehouses, and at
            // least one item. The batch snapshot is captured before any stock is moved.
            Expected(t,request.Revision,"Draft");Warehouse(c,tx,t.SourceWarehouseId);Warehouse(c,tx,t.DestinationWarehouseId);if(t.Items.Count==0)throw new InvalidOperationException("Документ не містить товарів.");var snapshot=BatchTransferRepository.Capture(c,tx,t,true);var touched=new HashSet<long>();
            // Products are unique within a transfer, so one item's outgoing movement never lowers
            // the stock checked for a later item.
            foreach(var row in t.Items){Quantity(row.SentQuantity,false);ProductCost(c,tx,row.ProductId);var stock=Stock(c,tx,row.ProductId,t.SourceWarehouseId);if(stock<row.SentQuantity)throw new InvalidOperationException(row.ProductName+": доступно "+stock.ToString("N3")+", потрібно "+row.SentQuantity.ToString("N3")+".");
                // A negative TransferDispatch movement at the item's unit cost is written only
                // when DispatchItem reports that it did not handle the item.
                if(!BatchTransferRepository.DispatchItem(c,tx,t,row,snapshot,user,now,touched))InsertMovement(c,tx,row.ProductId,t.SourceWarehouseId,"TransferDispatch",-row.SentQuantity,row.UnitCost,t.Id,user,now);}
            using(var cmd=Command(c,tx,"UPDATE stock_transfers SET status='InTransit',dispatched_at=@now WHERE id=@id","@now",now,"@id",t.Id))cmd.ExecuteNonQuery();
            // Batch processing is finished for the source warehouse and this transfer's products,
            // using the batches touched above.
            BatchFlowRepository.Finish(c,tx,snapshot,touched,"Партію відправлено",t.Number+"; "+request.Reason,user,now,new BatchReadScope(t.SourceWarehouseId,t.Items.Select(x=>x.ProductId)));});}
        public void Receive(TransferOperation request,long user){Operate(request,user,"Прийнято",delegate(SqliteConnection c,SqliteTransaction tx,StockTransfer t,string now){
            // Equal counts plus distinct item ids mean the request has exactly one line per
            // document item.
            Expected(t,request.Revision,"InTransit","PartiallyReceived");Warehouse(c,tx,t.DestinationWarehouseId);if(request.Lines==null||request.Lines.Count!=t.Items.Count||request.Lines.Select(o=>o.ItemId).Distinct().Count()!=t.Items.Count)throw new InvalidOperationException("Перевірте всі рядки документа, включно з прихованими.");var snapshot=BatchTransferRepository.Capture(c,tx,t,false);var touched=new HashSet<long>();var changed=false;
            // Each line must match both the item id and the product id. ReceiveNow may be zero but
            // cannot exceed the remaining quantity.
            foreach(var row in t.Items){var o=request.Lines.SingleOrDefault(x=>x.ItemId==row.Id&&x.ProductId==row.ProductId)??throw new InvalidOperationException("Склад документа змінився.");Quantity(o.ReceiveNow,true);if(o.ReceiveNow>row.RemainingQuantity)throw new InvalidOperationException(row.ProductName+": прийняти можна не більше "+row.RemainingQuantity.ToString("N3")+".");
                // ReceiveItem runs even for zero lines; only non-zero lines write a movement,
                // change the stored quantity and mark the request as changed.
                var batched=BatchTransferRepository.ReceiveItem(c,tx,t,row,o,user,now,touched);if(o.ReceiveNow==0)continue;changed=true;if(!batched)InsertMovement(c,tx,row.ProductId,t.DestinationWarehouseId,"TransferReceive",o.ReceiveNow,row.UnitCost,t.Id,user,now);row.ReceivedQuantity+=o.ReceiveNow;
                // The in-memory ReceivedQuantity has already been increased, which feeds the
                // completeness check below. For example, sent 10 with 4 already received plus 6
                // now leaves 0 remaining.
                using(var cmd=Command(c,tx,"UPDATE stock_transfer_items SET received_quantity=@q WHERE id=@id","@q",D(row.ReceivedQuantity),"@id",row.Id))cmd.ExecuteNonQuery();}
            if(!changed)throw new InvalidOperationException("Укажіть хоча б одну отриману кількість.");
            // A full receipt sets Received with a timestamp. Otherwise the status is
            // PartiallyReceived and received_at is set to NULL.
            var complete=t.Items.All(p=>p.RemainingQuantity==0);using(var cmd=Command(c,tx,"UPDATE stock_transfers SET status=@s,received_at=@now WHERE id=@id","@s",complete?"Received":"PartiallyReceived","@now",complete?(object)now:DBNull.Value,"@id",t.Id))cmd.ExecuteNonQuery();
            BatchFlowRepository.Finish(c,tx,snapshot,touched,"Партію прийнято",t.Number+"; "+request.Reason,user,now,new BatchReadScope(t.DestinationWarehouseId,t.Items.Select(q=>q.ProductId)));});}
        /// <summary>
        /// Only a Draft can be cancelled; the status changes and no stock movement is written.
        /// </summary>
        public void CancelDraft(TransferOperation request,long user){Operate(request,user,"Скасовано",delegate(SqliteConnection c,SqliteTransaction tx,StockTransfer t,string now){Expected(t,request.Revision,"Draft");using(var cmd=Command(c,tx,"UPDATE stock_transfers SET status='Cancelled' WHERE id=@id","@id",t.Id))cmd.ExecuteNonQuery();});}
        static void Operate(TransferOperation request,long user,string action,Action<SqliteConnection,SqliteTransaction,StockTransfer,string> apply){
            // The reason is required, up to 1000 characters. Lines are sorted by ItemId and
            // batches by AllocationId before hashing, so line order does not affect the replay
            // check.
            if(request==null||request.TransferId<=0)throw new InvalidOperationException("Оберіть переміщення.");var reason=Text(request.Reason,1000,true);if(request.Lines!=null&&request.Lines.Any(x=>x==null))throw new InvalidOperationException("Некоректний рядок приймання.");if(request.Lines!=null&&request.Lines.Any(x=>x.Batches==null||x.Batches.Any(b=>b==null)))throw new InvalidOperationException("Некоректний рядок партій приймання.");var operation=Hash(new{Action=action,User=user,TransferId=request.TransferId,request.Revision,Reason=reason,Lines=request.Lines==null?null:request.Lines.OrderBy(x=>x.ItemId).Select(x=>new{x.ItemId,x.ProductId,ReceiveNow=D(x.ReceiveNow),Batches=x.Batches==null?null:x.Batches.OrderBy(b=>b.AllocationId).Select(b=>new{b.AllocationId,ReceiveNow=D(b.ReceiveNow)}).ToArray()}).ToArray()});
            // A replay returns silently. The document is read twice so that before stays unchanged
            // while apply edits t's items in memory. Stored items are checked first: quantities in
            // range, received not above sent, and cost from 0 to 1e9.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user);if(Retry(c,tx,request.OperationId,operation)!=null)return;var t=ReadTransfer(c,tx,request.TransferId)??throw new InvalidOperationException("Переміщення не знайдено.");var before=ReadTransfer(c,tx,t.Id);var now=DateTime.UtcNow.ToString("o");foreach(var i in t.Items){Quantity(i.SentQuantity,false);Quantity(i.ReceivedQuantity,true);if(i.ReceivedQuantity>i.SentQuantity||i.UnitCost<0||i.UnitCost>1000000000)throw new InvalidOperationException("Некоректні попередні дані переміщення. Потрібна перевірка документа.");}
            // Record runs after apply, so its after snapshot reflects the change.
            apply(c,tx,t,now);Record(c,tx,t.Id,user,action,reason,request.OperationId,operation,now,before);if(TestBeforeCommit!=null)TestBeforeCommit();tx.Commit();}}
        /// <summary>
        /// A missing or empty revision counts as stale, and so does a mismatch. After that, the
        /// status must be one of the allowed states.
        /// </summary>
        static void Expected(StockTransfer t,string revision,params string[] states){if(t==null||string.IsNullOrEmpty(revision)||t.Revision!=revision)throw new InvalidOperationException("Документ вже змінився. Оновіть екран і перевірте дані.");if(!states.Contains(t.Status))throw new InvalidOperationException("Операція недоступна для стану «"+t.StatusDisplay+"».");}
        /// <summary>
        /// Guid.Empty is refused. No history row means proceed. A row with the same hash returns
        /// its transfer id, and a different hash throws; the UNIQUE column allows at most one row.
        /// </summary>
        static long? Retry(SqliteConnection c,SqliteTransaction tx,Guid operation,string hash){if(operation==Guid.Empty)throw new InvalidOperationException("Некоректний ідентифікатор операції.");using(var cmd=Command(c,tx,"SELECT transfer_id,payload_hash FROM stock_transfer_history WHERE operation_id=@op","@op",operation.ToString("D")))using(var r=cmd.ExecuteReader()){if(!r.Read())return null;if(r.GetString(1)!=hash)throw new InvalidOperationException("Повторна операція має інші дані.");return r.GetInt64(0);}}
        static void Record(SqliteConnection c,SqliteTransaction tx,long id,long user,string action,string reason,Guid op,string hash,string now,StockTransfer before)
        {using(var cmd=Command(c,tx,"INSERT INTO stock_transfer_history(transfer_id,action,reason,snapshot_json,user_id,created_at,operation_id,payload_hash) VALUES(@id,@a,@r,@s,@u,@now,@op,@h)","@id",id,"@a",action,"@r",reason,"@s",Json(new{B=before,A=ReadTransfer(c,tx,id)}),"@u",user,"@now",now,"@op",op.ToString("D"),"@h",hash))cmd.ExecuteNonQuery();ReplenishmentRepository.Audit(c,tx,user,"STOCK_TRANSFER_"+(action=="Створено"?"CREATED":action=="Змінено чернетку"?"UPDATED":action=="Відправлено"?"DISPATCHED":action=="Прийнято"?"RECEIVED":"CANCELLED"),"StockTransfer",id,reason,now);}
        /// <summary>
        /// Reloads the user by id, requires an active account and inventory.view, then lists that
        /// transfer's history newest first without a transaction. Timestamps are parsed without
        /// local conversion.
        /// </summary>
        public List<TransferHistoryRow> History(long id,User user)
        {var actor=user==null?null:new UserRepository().GetById(user.Id);if(actor==null||!actor.IsActive)throw new UnauthorizedAccessException("Користувач недоступний.");PermissionService.Demand(actor,"inventory.view","переглядати історію переміщення");var rows=new List<TransferHistoryRow>();using(var c=Database.OpenConnection())using(var cmd=Command(c,null,"SELECT h.id,h.action,h.reason,h.snapshot_json,h.created_at,u.display_name FROM stock_transfer_history h JOIN users u ON u.id=h.user_id WHERE h.transfer_id=@id ORDER BY h.id DESC","@id",id))using(var r=cmd.ExecuteReader())while(r.Read())rows.Add(new TransferHistoryRow{Id=r.GetInt64(0),Action=r.GetString(1),Reason=r.GetString(2),Snapshot=r.GetString(3),At=DateTime.Parse(r.GetString(4)),Author=r.GetString(5)});return rows;}
        /// <summary>
        /// Throws unless exactly one active warehouse has this id.
        /// </summary>
        static void Warehouse(SqliteConnection c,SqliteTransaction tx,long id){using(var cmd=Command(c,tx,"SELECT COUNT(*) FROM warehouses WHERE id=@id AND is_active=1","@id",id))if(Convert.ToInt32(cmd.ExecuteScalar())!=1)throw new InvalidOperationException("Склад недоступний.");}
        /// <summary>
        /// ExecuteScalar returns null when the product is missing or inactive. The price must be
        /// from 0 to 1e9.
        /// </summary>
        static decimal ProductCost(SqliteConnection c,SqliteTransaction tx,long id){using(var cmd=Command(c,tx,"SELECT purchase_price FROM products WHERE id=@id AND is_active=1","@id",id)){var o=cmd.ExecuteScalar();if(o==null)throw new InvalidOperationException("Товар недоступний.");var value=Dec(o);if(value<0||value>1000000000)throw new InvalidOperationException("Некоректна собівартість товару.");return value;}}
        /// <summary>
        /// Net stock is the decimal sum of the signed movement quantities for this product and
        /// warehouse.
        /// </summary>
        static decimal Stock(SqliteConnection c,SqliteTransaction tx,long product,long warehouse){decimal result=0;using(var cmd=Command(c,tx,"SELECT quantity FROM stock_movements WHERE product_id=@p AND warehouse_id=@w","@p",product,"@w",warehouse))using(var r=cmd.ExecuteReader())while(r.Read())result+=Dec(r.GetValue(0));return result;}
        /// <summary>
        /// Accepts values up to 1e9, allows zero only when the flag is set, and allows at most
        /// three decimals. For example, 1.2345 rounds to 1.235, which differs, so it is rejected.
        /// </summary>
        static void Quantity(decimal value,bool zero){if(value<0||(!zero&&value==0)||value>1000000000||Math.Round(value,3)!=value)throw new InvalidOperationException("Кількість: "+(zero?"0":"понад 0")+"–1 000 000 000, максимум три знаки після коми.");}
        /// <summary>
        /// Null becomes empty and the value is trimmed before the length and required checks, so
        /// whitespace alone counts as empty.
        /// </summary>
        static string Text(string value,int max,bool required){value=(value??"").Trim();if(value.Length>max||(required&&value.Length==0))throw new InvalidOperationException("Укажіть примітку до "+max+" символів.");return value;}
    }
}
