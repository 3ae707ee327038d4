/*
 * Splits stock transfer lines across inventory batches. A draft's chosen source batches are
 * checked against a reconciled batch snapshot and re-stamped with that batch's attributes, then
 * saved as allocation rows whose JSON snapshot keeps them. On dispatch the allocations are
 * deducted from the source batches, and on receipt they are added to an existing or new
 * destination batch. Every method runs on the caller's connection and transaction, so batch
 * quantities, allocation rows and stock movements share that transaction's outcome. DispatchItem
 * and ReceiveItem update allocations by id, which rows from Read carry and rows built by
 * PrepareDraft do not.
 */
using Microsoft.Data.Sqlite; using OutPOSt.Data; using OutPOSt.Models; using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Threading; using System.Web.Script.Serialization;
namespace OutPOSt.Data {
 internal static class BatchTransferRepository {
  /// <summary>
  /// Each allocation links one transfer item to one source batch: UNIQUE(item_id,source_batch_id)
  /// rejects a batch chosen twice for the same line. The UNIQUE destination_batch_id lets Incoming
  /// key its results by destination batch. Quantities are stored as invariant-culture text and read
  /// back through N.
  /// </summary>
  internal static void EnsureSchema(SqliteConnection c) { using (var q=c.CreateCommand()) { q.CommandText=@"CREATE TABLE IF NOT EXISTS batch_transfer_allocations(
id INTEGER PRIMARY KEY AUTOINCREMENT,item_id INTEGER NOT NULL REFERENCES stock_transfer_items(id) ON DELETE CASCADE,
source_batch_id INTEGER NOT NULL REFERENCES inventory_batches(id),destination_batch_id INTEGER NULL UNIQUE REFERENCES inventory_batches(id),
quantity TEXT NOT NULL,received_quantity TEXT NOT NULL DEFAULT '0',group_revision TEXT NOT NULL,
snapshot_json TEXT NOT NULL,dispatched INTEGER NOT NULL DEFAULT 0,root_session_id INTEGER NULL REFERENCES purchase_sessions(id),
UNIQUE(item_id,source_batch_id));
CREATE INDEX IF NOT EXISTS ix_batch_transfer_source ON batch_transfer_allocations(source_batch_id,dispatched);
CREATE INDEX IF NOT EXISTS ix_batch_transfer_root ON batch_transfer_allocations(root_session_id);"; q.ExecuteNonQuery(); } }
  /// <summary>
  /// D and N round-trip decimals through invariant text, so stored quantities do not depend on the
  /// machine's culture; N also accepts numeric column values and exponent notation.
  /// </summary>
  static string D(decimal x)=>x.ToString(CultureInfo.InvariantCulture); static decimal N(object x)=>decimal.Parse(Convert.ToString(x,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture);
  /// <summary>
  /// The raised MaxJsonLength lets large allocation snapshots be serialized and read back without
  /// hitting the serializer's default size limit.
  /// </summary>
  static JavaScriptSerializer Serializer()=>new JavaScriptSerializer { MaxJsonLength=16777216 };
  static SqliteCommand Q(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args) { var q=c.CreateCommand();q.Transaction=tx;q.CommandText=sql;for(int i=0;i<args.Length;i+=2)q.Parameters.AddWithValue((string)args[i],args[i+1]??DBNull.Value);return q; }
  /// <summary>
  /// A quantity must be at most 1,000,000 with no more than three decimals, and it must be positive
  /// unless zero is allowed. For example, 1.2345 rounds to 1.235, which differs from the input, so
  /// it throws; 0 passes only with zero=true.
  /// </summary>
  static void Quantity(decimal x,bool zero=false){if(x<0||(!zero&&x==0)||x>1000000||decimal.Round(x,3)!=x)throw new InvalidOperationException("Кількість партії: до 1 млн, максимум три знаки після коми.");}
  /// <summary>
  /// Groups a transfer's allocations by item id in allocation-id order. The JSON snapshot supplies
  /// batch attributes, while the columns override ids, quantities and revision, so the columns are
  /// authoritative for those fields.
  /// </summary>
  internal static Dictionary<long,List<TransferBatchAllocation>> Read(SqliteConnection c,SqliteTransaction tx,long transfer) {
   var result=new Dictionary<long,List<TransferBatchAllocation>>();
   using(var q=Q(c,tx,@"SELECT a.id,a.item_id,a.source_batch_id,a.destination_batch_id,a.quantity,a.received_quantity,a.group_revision,a.snapshot_json
FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id WHERE i.stock_transfer_id=@t ORDER BY a.id","@t",transfer))
   using(var r=q.ExecuteReader()) while(r.Read()){var row=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(7));row.Id=r.GetInt64(0);row.SourceBatchId=r.GetInt64(2);row.DestinationBatchId=r.IsDBNull(3)?(long?)null:r.GetInt64(3);row.Quantity=N(r[4]);row.ReceivedQuantity=N(r[5]);row.GroupRevision=r.GetString(6);
    List<TransferBatchAllocation> list;if(!result.TryGetValue(r.GetInt64(1),out list))result.Add(r.GetInt64(1),list=new List<TransferBatchAllocation>());list.Add(row);}
   return result;}
  /// <summary>
  /// The inner join on destination_batch_id leaves out allocations not yet received. A null scope
  /// appends nothing, so every received allocation is read, keyed by the batch it created or
  /// filled. NetworkTransferRepository then adds its own entries to the same map.
  /// </summary>
  internal static Dictionary<long,TransferBatchAllocation> Incoming(SqliteConnection c,SqliteTransaction tx,BatchReadScope scope) {
   var result=new Dictionary<long,TransferBatchAllocation>();
   using(var q=Q(c,tx,@"SELECT a.id,a.destination_batch_id,a.quantity,a.received_quantity,a.snapshot_json,t.number FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id JOIN stock_transfers t ON t.id=i.stock_transfer_id JOIN inventory_batches b ON b.id=a.destination_batch_id"+scope?.Where("b.")))
   using(var r=q.ExecuteReader()) while(r.Read()){var row=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(4));row.Id=r.GetInt64(0);row.DestinationBatchId=r.GetInt64(1);row.Quantity=N(r[2]);row.ReceivedQuantity=N(r[3]);row.SourceDisplay="Переміщення "+r.GetString(5)+" · "+row.SourceDisplay;result.Add(row.DestinationBatchId.Value,row);}
   NetworkTransferRepository.AddIncoming(c,tx,result,scope);
   return result;}
  /// <summary>
  /// For the newest limit transfers (at least one), returns how far batch-level cost differs from
  /// line-level cost. Each item subtracts sent×unit_cost once, tracked by done, and each allocation
  /// adds quantity×snapshot cost, both rounded to cents. Example: a line of 3 at 10.00 gives
  /// −30.00; allocations of 2 at 9.00 and 1 at 10.00 add 28.00, so the result is −2.00.
  /// </summary>
  internal static Dictionary<long,decimal> CostAdjustments(SqliteConnection c,SqliteTransaction tx,int limit) {
   var result=new Dictionary<long,decimal>();var done=new HashSet<long>();
   using(var q=Q(c,tx,@"SELECT i.stock_transfer_id,i.id,i.sent_quantity,i.unit_cost,a.quantity,a.snapshot_json FROM batch_transfer_allocations a JOIN stock_transfer_items i ON i.id=a.item_id
WHERE i.stock_transfer_id IN(SELECT id FROM stock_transfers ORDER BY id DESC LIMIT @limit)","@limit",Math.Max(1,limit)))
   using(var r=q.ExecuteReader())while(r.Read()){long id=r.GetInt64(0);decimal adjustment;
    adjustment=result.TryGetValue(id,out adjustment)?adjustment:0m;
    if(done.Add(r.GetInt64(1)))adjustment-=decimal.Round(N(r[2])*N(r[3]),2,MidpointRounding.AwayFromZero);
    var row=Serializer().Deserialize<TransferBatchAllocation>(r.GetString(5));adjustment+=decimal.Round(N(r[4])*row.UnitCost,2,MidpointRounding.AwayFromZero);result[id]=adjustment;}
   return result;}
  /// <summary>
  /// Adds quantities already dispatched from each source batch into the caller's consumed map. With
  /// no scope, " WHERE 1=1" is used so that the appended AND clause still forms valid SQL.
  /// </summary>
  internal static void AddDispatched(SqliteConnection c,SqliteTransaction tx,Dictionary<long,decimal> consumed,BatchReadScope scope){
   using(var q=Q(c,tx,"SELECT a.source_batch_id,a.quantity FROM batch_transfer_allocations a JOIN inventory_batches b ON b.id=a.source_batch_id"+(scope?.Where("b.")??" WHERE 1=1")+@" AND a.dispatched=1"))
   using(var r=q.ExecuteReader())while(r.Read()){long id=r.GetInt64(0);decimal v;consumed[id]=(consumed.TryGetValue(id,out v)?v:0m)+N(r[1]);}}
  /// <summary>
  /// Replaces each item's user selections with allocations rebuilt from the current
  /// source-warehouse snapshot. An item with an empty batch list is skipped, so it carries no batch
  /// split.
  /// </summary>
  internal static void PrepareDraft(SqliteConnection c,SqliteTransaction tx,StockTransfer t) {
   var source=BatchExpiryRepository.Read(c,tx,CancellationToken.None,new BatchReadScope(t.SourceWarehouseId,t.Items.Select(x=>x.ProductId)));
   var incoming=Incoming(c,tx,null);
   foreach(var item in t.Items){
    if(item.Batches==null||item.Batches.Any(x=>x==null)||item.Batches.Select(x=>x.SourceBatchId).Distinct().Count()!=item.Batches.Count)throw new InvalidOperationException("Перевірте унікальні партії товару.");
    if(item.Batches.Count==0)continue;
    var g=source.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==t.SourceWarehouseId);
    // Batch splitting requires the product's group to be reconciled and its registered batch total
    // to equal stock. Otherwise the batches would not account for the whole quantity being moved.
    if(g==null||!g.IsReconciled||g.Registered!=g.Stock)throw new InvalidOperationException("Для переміщення партій звірте та розподіліть весь залишок товару.");
    if(item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity)throw new InvalidOperationException(item.ProductName+": сума вибраних партій має дорівнювати кількості товару.");
    // Each selection must name an active, valid batch in the same group revision it was chosen
    // from, and it must not exceed that batch's current quantity; a stale revision forces the user
    // to reselect.
    item.Batches=item.Batches.Select(selection=>{Quantity(selection.Quantity);var a=g.Active.SingleOrDefault(x=>x.Id==selection.SourceBatchId);
     if(selection.GroupRevision!=g.Revision||a==null||!a.SourceValid||selection.Quantity>a.Quantity)throw new InvalidOperationException("Партії змінилися або кількості недостатньо. Відкрийте вибір партій знову.");
     // If the source batch was itself created by an earlier transfer, the root purchase session
     // and item are inherited from that allocation. This keeps the original purchase as the root
     // across chained transfers; otherwise the batch's own purchase is used.
     TransferBatchAllocation parent;incoming.TryGetValue(a.Id,out parent);
     return new TransferBatchAllocation{SourceBatchId=a.Id,GroupRevision=g.Revision,Quantity=selection.Quantity,BatchNumber=a.BatchNumber,ExpiryDate=a.ExpiryDate,UnitCost=a.UnitCost,SupplierId=a.SupplierId,SupplierName=a.SupplierName,RootSessionId=parent?.RootSessionId??a.PurchaseSessionId,RootItemId=parent?.RootItemId??a.PurchaseItemId,SourceDisplay=a.SourceDisplay,Comment=a.Comment};
    }).ToList();
   }
  }
  /// <summary>
  /// The whole allocation, including its batch attributes, is stored as snapshot_json, which Read,
  /// Incoming and ReceiveItem later deserialize.
  /// </summary>
  internal static void SaveSelections(SqliteConnection c,SqliteTransaction tx,long item,IEnumerable<TransferBatchAllocation> rows){foreach(var r in rows)using(var q=Q(c,tx,"INSERT INTO batch_transfer_allocations(item_id,source_batch_id,quantity,group_revision,snapshot_json,root_session_id)VALUES(@i,@b,@q,@r,@s,@root)","@i",item,"@b",r.SourceBatchId,"@q",D(r.Quantity),"@r",r.GroupRevision,"@s",Serializer().Serialize(r),"@root",r.RootSessionId))q.ExecuteNonQuery();}
  /// <summary>
  /// Takes a batch snapshot of either the source or the destination warehouse, limited to the
  /// transfer's products.
  /// </summary>
  internal static BatchSnapshot Capture(SqliteConnection c,SqliteTransaction tx,StockTransfer t,bool source){return BatchExpiryRepository.Read(c,tx,CancellationToken.None,new BatchReadScope(source?t.SourceWarehouseId:t.DestinationWarehouseId,t.Items.Select(x=>x.ProductId)));}
  /// <summary>
  /// The checks run against the before snapshot, not live rows, and any failure throws inside the
  /// caller's transaction. Returns false for an item with no allocations, so the caller handles it
  /// without batches.
  /// </summary>
  internal static bool DispatchItem(SqliteConnection c,SqliteTransaction tx,StockTransfer t,StockTransferItem item,BatchSnapshot before,long user,string now,HashSet<long> changed){
   var g=before.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==t.SourceWarehouseId);
   // An unsplit line may ship only if the product has no flow-controlled group and no active batch
   // holds stock; otherwise batch stock would fall out of step with the warehouse total.
   if(item.Batches.Count==0){if(g!=null&&(g.FlowControlled||g.Active.Any(x=>x.Quantity>0)))throw new InvalidOperationException(item.ProductName+": відкрийте чернетку та явно оберіть партії. Партійний залишок не списується без розподілу.");return false;}
   if(g==null||!g.IsReconciled||g.Registered!=g.Stock||item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity)throw new InvalidOperationException("Потрібна актуальна повна звірка партій.");
   foreach(var a in item.Batches){Quantity(a.Quantity);var b=g.Active.SingleOrDefault(x=>x.Id==a.SourceBatchId);if(b==null||!b.SourceValid||a.GroupRevision!=g.Revision||b.Quantity<a.Quantity)throw new InvalidOperationException("Вибрані партії вже змінилися. Оновіть їх у чернетці; документ не відправлено.");
    // Each allocation lowers its source batch, is flagged dispatched so AddDispatched counts it,
    // and writes a negative TransferDispatch movement at the allocation's own unit cost.
    BatchFlowRepository.Change(c,tx,b.Id,-a.Quantity,now);BatchFlowRepository.Exec(c,tx,"UPDATE batch_transfer_allocations SET dispatched=1 WHERE id=@id","@id",a.Id);
    Movement(c,tx,item.ProductId,t.SourceWarehouseId,-a.Quantity,a.UnitCost,t.Id,user,now,true);changed.Add(b.Id);}
   return true;
  }
  /// <summary>
  /// Applies one receipt line batch by batch. ReceiveNow per allocation must sum to the line's
  /// ReceiveNow, and each allocation must appear exactly once, so partial receipts stay consistent
  /// with the stored received quantities.
  /// </summary>
  internal static bool ReceiveItem(SqliteConnection c,SqliteTransaction tx,StockTransfer t,StockTransferItem item,TransferReceiveLine line,long user,string now,HashSet<long> changed){
   if(line.Batches==null||line.Batches.Any(x=>x==null))throw new InvalidOperationException("Некоректні партії приймання.");
   if(item.Batches.Count==0){if(line.Batches.Count!=0)throw new InvalidOperationException("У рядка немає партійного розподілу.");return false;}
   if(item.Batches.Sum(x=>x.Quantity)!=item.SentQuantity||item.Batches.Sum(x=>x.ReceivedQuantity)!=item.ReceivedQuantity)throw new InvalidOperationException("Історичні кількості партій не збігаються з рядком переміщення. Потрібна перевірка документа.");
   if(line.Batches.Count!=item.Batches.Count||line.Batches.Select(x=>x.AllocationId).Distinct().Count()!=item.Batches.Count||line.Batches.Sum(x=>x.ReceiveNow)!=line.ReceiveNow)throw new InvalidOperationException("Перевірте всі партії: їхня сума має дорівнювати кількості приймання товару.");
   foreach(var a in item.Batches){Quantity(a.Quantity);Quantity(a.ReceivedQuantity,true);if(a.Remaining<0)throw new InvalidOperationException("Некоректна історична кількість партії.");
    var batchLine=line.Batches.SingleOrDefault(x=>x.AllocationId==a.Id)??throw new InvalidOperationException("Склад партій документа змінився.");
    // A zero amount is allowed and skipped, so a partial receipt may leave some allocations
    // untouched.
    Quantity(batchLine.ReceiveNow,true);if(batchLine.ReceiveNow>a.Remaining)throw new InvalidOperationException("Приймання перевищує кількість цієї партії в дорозі.");if(batchLine.ReceiveNow==0)continue;
    long destination;
    // On a repeat receipt the existing destination batch must still match the snapshot's product,
    // warehouse, number, expiry, cost and supplier before more stock is added. Its control row is
    // then unarchived, since it holds stock again.
    if(a.DestinationBatchId!=null){destination=a.DestinationBatchId.Value;using(var q=Q(c,tx,"SELECT batch_number,expiry_date,unit_cost,supplier_id,product_id,warehouse_id FROM inventory_batches WHERE id=@b","@b",destination))using(var r=q.ExecuteReader())if(!r.Read()||r.GetInt64(4)!=item.ProductId||r.GetInt64(5)!=t.DestinationWarehouseId||(r.IsDBNull(0)?"":r.GetString(0))!=(a.BatchNumber??"")||r.GetString(1)!=(a.ExpiryDate?.ToString("yyyy-MM-dd")??"")||N(r[2])!=a.UnitCost||(r.IsDBNull(3)?(long?)null:r.GetInt64(3))!=a.SupplierId)throw new InvalidOperationException("Реквізити партії одержувача змінилися. Перевірте її перед рештою приймання; нові кількості не додано.");BatchFlowRepository.Change(c,tx,destination,batchLine.ReceiveNow,now);BatchFlowRepository.Exec(c,tx,"UPDATE inventory_batch_control SET archived=0 WHERE batch_id=@b","@b",destination);}
    else {using(var n=Q(c,tx,@"INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at)
VALUES(@p,@w,@n,@e,@q,@cost,@s,NULL,@comment,@u,@at,@at);SELECT last_insert_rowid();","@p",item.ProductId,"@w",t.DestinationWarehouseId,"@n",a.BatchNumber,"@e",a.ExpiryDate?.ToString("yyyy-MM-dd")??"","@q",D(batchLine.ReceiveNow),"@cost",D(a.UnitCost),"@s",a.SupplierId,"@comment",a.Comment??"","@u",user,"@at",now))destination=Convert.ToInt64(n.ExecuteScalar());BatchFlowRepository.Exec(c,tx,"INSERT INTO inventory_batch_control(batch_id,legacy)VALUES(@b,0)","@b",destination);}
    // received_quantity is cumulative: with 2 of 5 already received and 3 received now, it becomes
    // 5, leaving nothing remaining.
    BatchFlowRepository.Exec(c,tx,"UPDATE batch_transfer_allocations SET destination_batch_id=@b,received_quantity=@q WHERE id=@id","@b",destination,"@q",D(a.ReceivedQuantity+batchLine.ReceiveNow),"@id",a.Id);
    Movement(c,tx,item.ProductId,t.DestinationWarehouseId,batchLine.ReceiveNow,a.UnitCost,t.Id,user,now,false);changed.Add(destination);}
   return true;
  }
  /// <summary>
  /// The sign of qty is set by the caller, negative for dispatch and positive for receipt; send
  /// only selects the movement type.
  /// </summary>
  static void Movement(SqliteConnection c,SqliteTransaction tx,long p,long w,decimal qty,decimal cost,long t,long user,string now,bool send)=>BatchFlowRepository.Exec(c,tx,"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at)VALUES(@p,@w,@type,@q,@cost,'StockTransfer',@t,@u,@at)","@p",p,"@w",w,"@type",send?"TransferDispatch":"TransferReceive","@q",D(qty),"@cost",D(cost),"@t",t,"@u",user,"@at",now);
  /// <summary>
  /// Limits edits to a batch received through a transfer. Number and expiry stay fixed until the
  /// allocation is fully received, because later receipts compare the destination batch against the
  /// snapshot and would fail. Origin, supplier and cost must match the transfer, and the new
  /// quantity plus consumed amount cannot exceed what was received: with 10 received and 4
  /// consumed, at most 6 is allowed.
  /// </summary>
  internal static void ValidateEdit(BatchSaveRequest v,BatchEntry old,TransferBatchAllocation origin){if(origin.ReceivedQuantity<origin.Quantity&&(v.BatchNumber!=old.BatchNumber||v.ExpiryDate!=old.ExpiryDate))throw new InvalidOperationException("Номер і термін частково отриманої партії можна виправити після завершення її приймання, щоб не змішати різні реквізити.");
   if(v.PurchaseSessionId!=null||v.SupplierId!=origin.SupplierId||v.UnitCost!=origin.UnitCost)throw new InvalidOperationException("Походження, постачальник і собівартість отриманої партії зберігаються з переміщення.");if(v.Quantity+old.ConsumedQuantity>origin.ReceivedQuantity)throw new InvalidOperationException("Кількість перевищує фактично прийняту партію з урахуванням продажів і подальших переміщень.");}
 }
}
