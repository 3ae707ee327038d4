/*
 * Runs director commands that arrive from outside against the local SQLite store, and journals
 * each one so that a repeated command returns its saved result instead of running again. Execute
 * opens a write transaction and checks the journal through Existing. It then authorizes through
 * Demand and either applies a retail price change, hands network transfers to their repository, or
 * builds a read-only report through Report. The result is written with Record in that same
 * transaction. Most list reports share one paging scheme: rows come in ascending id after a
 * cursor, one extra row reveals whether another page exists, and the last kept id becomes the next
 * cursor.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
namespace OutPOSt.Data {
 /// <summary>
 /// Status and serialized result JSON read back from a journaled operation.
 /// </summary>
 public sealed class DirectorSavedResult { public string Status{get;set;} public string Json{get;set;} }
 public static class DirectorManagementRepository {
  static object Scalar(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args)=>RemotePurchaseRepository.Scalar(c,tx,sql,args);
  /// <summary>
  /// Creates the journal table and trigger if they are absent. It runs on every Existing call, so
  /// the journal exists before any read or insert. The trigger aborts any UPDATE, so journal rows
  /// are write-once: they can only be inserted.
  /// </summary>
  static void Schema(SqliteConnection c,SqliteTransaction tx){Scalar(c,tx,"CREATE TABLE IF NOT EXISTS director_management_operations(store_id TEXT NOT NULL,id TEXT NOT NULL,kind TEXT NOT NULL,payload_hash TEXT NOT NULL,status TEXT NOT NULL,result_json TEXT NOT NULL,created_at TEXT NOT NULL,PRIMARY KEY(store_id,id));\nCREATE TRIGGER IF NOT EXISTS director_management_operation_immutable BEFORE UPDATE ON director_management_operations BEGIN SELECT RAISE(ABORT,'Director operation is immutable'); END;");}
  /// <summary>
  /// Looks up the command by store and id. A hit with the same kind and payload hash returns the
  /// stored outcome for replay. A hit with a different kind or hash means the id was reused for
  /// other data, and it throws instead of replaying. A miss returns null.
  /// </summary>
  static DirectorSavedResult Existing(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand job,string store){Schema(c,tx);var row=Read(c,tx,"SELECT kind,payload_hash,status,result_json FROM director_management_operations WHERE store_id=@p0 AND id=@p1",store,job.id).SingleOrDefault(); if(row==null)return null; if(Convert.ToString(row["kind"])!=job.kind||Convert.ToString(row["payload_hash"])!=job.payloadHash)throw new InvalidDataException("Номер запиту вже містить інші дані."); return new DirectorSavedResult{Status=Convert.ToString(row["status"]),Json=Convert.ToString(row["result_json"])};}
  /// <summary>
  /// Standalone lookup in its own write transaction; the commit also keeps a schema created by the
  /// inner call.
  /// </summary>
  public static DirectorSavedResult Existing(RemotePurchaseCommand job,string store){using(var c=Database.OpenConnection()){using(var tx=Database.BeginWriteTransaction(c)){var r=Existing(c,tx,job,store);tx.Commit();return r;}}}
  /// <summary>
  /// The result is serialized first and capped at 3,145,728 UTF-8 bytes. An oversized result throws
  /// before the insert, and the caller's uncommitted transaction is then discarded. The primary key
  /// rejects a second insert for the same store and id, so callers check Existing first within the
  /// same transaction.
  /// </summary>
  internal static void Record(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand job,string store,string status,object result){var j=RemotePurchaseFiles.Json().Serialize(result); if(System.Text.Encoding.UTF8.GetByteCount(j)>3145728)throw new InvalidDataException("Результат завеликий. Звузьте запит."); Scalar(c,tx,"INSERT INTO director_management_operations(store_id,id,kind,payload_hash,status,result_json,created_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",store,job.id,job.kind,job.payloadHash,status,j,DateTime.UtcNow.ToString("o"));}
  /// <summary>
  /// Journals a refusal only when nothing is stored yet, so an earlier completed or rejected
  /// outcome for this id is kept.
  /// </summary>
  public static void RecordRejection(RemotePurchaseCommand job,string store,object result){using(var c=Database.OpenConnection()){using(var tx=Database.BeginWriteTransaction(c)){if(Existing(c,tx,job,store)==null)Record(c,tx,job,store,"rejected",result);tx.Commit();}}}
  /// <summary>
  /// Authorization runs in a fixed order. First the module must be on, the director settings
  /// enabled and not pending, store and source must match the caller's settings, and the epoch must
  /// match the job. Next, the database's own store id in app_meta must equal the configured one.
  /// Then the job id must parse as a GUID and the payload's hash must equal the claimed hash.
  /// Finally the job's user must be the configured owner, and that user must be active and a super
  /// admin. The first failed check throws, and the owner user is returned as the actor.
  /// </summary>
  internal static OutPOSt.Models.User Demand(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand job,RemotePurchaseSettings expected){var s=DirectorManagementSettings.Load();if(!ModuleRuntime.IsEnabled("director-network")||!s.Enabled||s.PendingConfiguration||s.StoreId!=expected.StoreId||s.SourceId!=expected.SourceId||s.Epoch!=job.epoch)throw new UnauthorizedAccessException("Керування через кабінет вимкнено або підключення змінилося."); if(Convert.ToString(Scalar(c,tx,"SELECT value FROM app_meta WHERE key='accounting_store_global_id'"))!=s.StoreId)throw new InvalidDataException("Чужий магазин."); Guid u;if(!Guid.TryParse(job.id,out u)||RemotePurchaseFiles.Sha(job.payloadJson)!=job.payloadHash)throw new InvalidDataException("Пошкоджений запит."); if(RemotePurchaseFiles.Id(job.localUserId)!=s.OwnerUserId)throw new UnauthorizedAccessException("Користувач директора змінився."); var user=new UserRepository().GetById(c,s.OwnerUserId); if(user?.IsActive!=true||!user.IsSuperAdmin)throw new UnauthorizedAccessException("Директорське підключення відкликано."); return user;}
  static List<Dictionary<string,object>> Read(SqliteConnection c,SqliteTransaction tx,string sql,params object[] values){using(var k=c.CreateCommand()){k.Transaction=tx;k.CommandText=sql;for(int i=0;i<values.Length;i++)k.Parameters.AddWithValue("@p"+i,values[i]??DBNull.Value);using(var r=k.ExecuteReader()){var a=new List<Dictionary<string,object>>();while(r.Read()){var d=new Dictionary<string,object>();for(int i=0;i<r.FieldCount;i++)d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);a.Add(d);}return a;}}}
  /// <summary>
  /// A missing key or null value yields the fallback. Other values are converted with the invariant
  /// culture so numbers do not depend on the machine locale.
  /// </summary>
  static string Text(Dictionary<string,object> args,string key,string fallback="")=>args.TryGetValue(key,out var v)&&v!=null?Convert.ToString(v,CultureInfo.InvariantCulture):fallback;
  /// <summary>
  /// Only a missing key yields the fallback; a present key is always passed through
  /// RemotePurchaseFiles.Id.
  /// </summary>
  static long Id(Dictionary<string,object> args,string key,long fallback=0)=>!args.ContainsKey(key)?fallback:RemotePurchaseFiles.Id(Text(args,key));
  /// <summary>
  /// prepareTransfer is delegated before any connection is opened, so it skips this method's
  /// journal. For other kinds, a journaled result is replayed without running Demand again.
  /// setPrice accepts a job created at most 2 minutes ago or up to 30 seconds ahead of now; a
  /// timestamp without an offset is read as UTC. The product's revision must equal the one the
  /// client sent, and the entered price must already equal its rounded form under the store rule.
  /// For example, if rounding turns 10.03 into 10.00, 10.03 is refused with the expected price. The
  /// catalog change is announced only after commit.
  /// </summary>
  public static object Execute(RemotePurchaseCommand job,RemotePurchaseSettings settings){if(job.kind=="prepareTransfer")return DirectorTransferRepository.PrepareLocal(job,settings);using(var c=Database.OpenConnection()){using(var tx=Database.BeginWriteTransaction(c)){var existing=Existing(c,tx,job,settings.StoreId);if(existing!=null){tx.Commit();return RemotePurchaseFiles.Json().DeserializeObject(existing.Json);}var actor=Demand(c,tx,job,settings);var a=RemotePurchaseFiles.Json().Deserialize<Dictionary<string,object>>(job.payloadJson);object result;if(job.kind=="setPrice"){DesktopEntitlement.DemandBusinessWrite();if(!DateTimeOffset.TryParse(job.createdAt,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out var created)||DateTimeOffset.UtcNow-created>TimeSpan.FromMinutes(2)||created-DateTimeOffset.UtcNow>TimeSpan.FromSeconds(30))throw new InvalidOperationException("Запит зміни ціни застарів. Перевірте товар і підтвердьте знову.");OutPOSt.Security.PermissionService.Demand(actor,"products.edit","зміна роздрібної ціни");long productId=Id(a,"productId");var before=RemotePurchaseDirectory.Product(c,tx,productId,false);if(before==null||Convert.ToString(before["revision"])!=Text(a,"revision"))throw new InvalidOperationException("Товар змінився. Завантажте його актуальні дані.");decimal entered=RemotePurchaseFiles.Decimal(Text(a,"retailPrice"),4,true);decimal configured=Models.PricingRules.ToConfiguredRetailPrice(entered);if(configured!=entered)throw new InvalidOperationException("За правилом магазину ціна має бути "+RemotePurchaseFiles.Number(configured)+Infrastructure.AccountingCurrency.Text(" грн. Перевірте та підтвердьте цю ціну."));if(entered<RemotePurchaseFiles.Decimal(Convert.ToString(before["minimumPrice"]),4,true))throw new InvalidOperationException("Ціна нижча за мінімальну ціну магазину.");ProductRepository.SetDirectorRetailPrice(c,tx,productId,entered,actor.Id,job.id);var after=RemotePurchaseDirectory.Product(c,tx,productId,false);DirectorPriceRroRepository.Queue(c,tx,job,settings.StoreId,productId,Convert.ToString(after["revision"]));result=new{completedAt=DateTime.UtcNow.ToString("o"),productId=productId.ToString(CultureInfo.InvariantCulture),retailPrice=RemotePurchaseFiles.Number(configured),revision=Convert.ToString(after["revision"]),status="awaitingLocalUpdate",message="Ціну застосовано в OutPOSt."};}else if(job.kind=="prepareNetworkTransfer"||job.kind=="networkTransferIncoming")result=NetworkTransferRepository.Prepare(c,tx,job,settings);else result=Report(c,tx,job.kind,a);Record(c,tx,job,settings.StoreId,"completed",result);tx.Commit();if(job.kind=="setPrice")RemotePurchaseCoordinator.Shared.CatalogChanged();return result;}}}
  /// <summary>
  /// Lists the command kinds advertised to the remote side. The transfer kinds are added only while
  /// the multi-location module is enabled.
  /// </summary>
  public static string[] Capabilities(){var list=new List<string>{"products","movements","sales","receipt","alerts","finance","users","audit","batches","setPrice","cashFlow","workTime","warehouses","salesDetails","debts","debtHistory","purchasesDetails","purchaseSession","stockRisks","fiscalIssues","debtTransactions"}; if(ModuleRuntime.IsEnabled("multi-location-transfers")){list.AddRange(new[]{"transfers","transfer","prepareTransfer","prepareNetworkTransfer","networkTransferIncoming"});}return list.ToArray();}
  /// <summary>
  /// Every report kind goes through the same cursor and date validation before dispatch, even kinds
  /// that ignore those values.
  /// </summary>
  static object Report(SqliteConnection c,SqliteTransaction tx,string kind,Dictionary<string,object> args){
   // SQLite's instr is case-sensitive, so this function gives an ordinal case-insensitive
   // substring match. It is used for product name and SKU search, while code and barcode search
   // stay case-sensitive through instr.
   c.CreateFunction("director_contains",(string value,string term)=>(value??"").IndexOf(term??"",StringComparison.OrdinalIgnoreCase)>=0?1:0);
   // The cursor is the last id the client received; 0, the default, starts from the beginning.
   if(!long.TryParse(Text(args,"after","0"),out var after)||after<0)throw new InvalidDataException("Некоректна сторінка.");
   // When dates are omitted, the window is the last 30 days including today.
   string fromText=Text(args,"from",DateTime.Today.AddDays(-29).ToString("yyyy-MM-dd"));string toText=Text(args,"to",DateTime.Today.ToString("yyyy-MM-dd"));
   // The span may be at most 366 days. For example, a from date one day after the to date is
   // refused, while a span of exactly 366 days, covering 367 calendar days, passes.
   if(!DateTime.TryParseExact(fromText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var fromDate)||!DateTime.TryParseExact(toText,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var toDate)||toDate<fromDate||toDate-fromDate>TimeSpan.FromDays(366))throw new InvalidDataException("Оберіть період до року.");
   // Dates are taken as local midnights and converted to UTC ISO strings. The upper bound is the
   // day after the to date, used as an exclusive limit, so the whole to day is included. The
   // search term is limited to 200 characters.
   string from=fromDate.ToUniversalTime().ToString("o"),to=toDate.AddDays(1).ToUniversalTime().ToString("o"),search=Text(args,"search");if(search.Length>200)throw new InvalidDataException("Запит завеликий.");
   if(kind=="transfers"||kind=="transfer")return DirectorTransferRepository.Report(c,tx,kind,args,from,to);
   if(kind=="cashFlow")return DirectorOperationalReports.CashFlow(c,tx,from,to,Id(args,"cashRegisterId"));
   // Work time takes UTC DateTime bounds rather than the ISO strings.
   if(kind=="workTime")return WorkTimeRepository.Report(c,tx,fromDate.ToUniversalTime(),toDate.AddDays(1).ToUniversalTime(),Id(args,"employeeId"));
   // Lists active warehouses in full, so it never returns a cursor.
   if(kind=="warehouses")return new{generatedAt=DateTime.UtcNow.ToString("o"),rows=Read(c,tx,"SELECT id,name FROM warehouses WHERE is_active=1 ORDER BY name,id"),nextCursor=(long?)null};
   // Sales details receives local dates, with the exclusive end a day after the to date, rather
   // than the UTC strings.
   if(kind=="salesDetails")return DirectorWorkspaceReports.Sales(c,tx,fromDate,toDate.AddDays(1),args,after);
   if(kind=="debts")return DirectorWorkspaceReports.Debts(c,tx,args,after);
   if(kind=="debtHistory")return DirectorWorkspaceReports.DebtHistory(c,tx,args,after);
   if(kind=="purchasesDetails")return DirectorWorkspaceReports.Purchases(c,tx,from,to,after);
   if(kind=="purchaseSession")return DirectorPurchaseSessionReport.Read(c,tx,args,after);
   if(kind=="debtTransactions")return DirectorWorkspaceReports.DebtTransactions(c,tx,from,to,args,after);
   if(kind=="stockRisks")return DirectorWorkspaceReports.Stock(c,tx,args,after);
   // The remaining kinds fill rows with at most 101 entries with id greater than the cursor. The
   // receipt kind returns its own shape instead. Alerts number their rows as twice the receipt id
   // for the mini_t400_receipts table and twice plus one for fiscal receipts, so both sources
   // share one cursor without id collisions. fiscalIssues ignores the date window, and batches
   // require their module. Any other kind throws.
   List<Dictionary<string,object>> rows;
   // Stock is the sum of movement quantities, limited to one warehouse unless warehouseId is 0.
   // Each row then gets revision and barcodes from a separate product lookup, so the client can
   // send that revision back with setPrice.
   if(kind=="products"){rows=Read(c,tx,"SELECT p.id,p.internal_code code,p.sku,p.name,p.item_kind itemKind,p.unit_name unit,p.purchase_price cost,p.retail_price retailPrice,p.minimum_price minimumPrice,p.minimum_stock minimumStock,\nCOALESCE((SELECT SUM(CAST(sm.quantity AS REAL)) FROM stock_movements sm WHERE sm.product_id=p.id AND (@p2=0 OR sm.warehouse_id=@p2)),0) stock,\nCOALESCE(cat.name,'') category FROM products p LEFT JOIN product_categories cat ON cat.id=p.category_id WHERE p.is_active=1 AND p.id>@p0\nAND (@p1='' OR director_contains(p.name,@p1)>0 OR instr(p.internal_code,@p1)>0 OR director_contains(p.sku,@p1)>0 OR EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND instr(b.barcode,@p1)>0)) ORDER BY p.id LIMIT 101",after,search,Id(args,"warehouseId"));foreach(var row in rows){var product=RemotePurchaseDirectory.Product(c,tx,Convert.ToInt64(row["id"]),true);row["revision"]=product["revision"];row["barcodes"]=product["barcodes"];}}
   else if(kind=="movements")rows=Read(c,tx,"SELECT sm.id,p.internal_code code,p.name,w.name warehouse,sm.movement_type type,sm.quantity,sm.unit_cost cost,sm.reference_type documentType,sm.reference_id documentId,COALESCE(u.display_name,'') actor,sm.created_at createdAt FROM stock_movements sm JOIN products p ON p.id=sm.product_id JOIN warehouses w ON w.id=sm.warehouse_id LEFT JOIN users u ON u.id=sm.user_id WHERE sm.product_id=@p0 AND sm.id>@p1 AND sm.created_at>=@p2 AND sm.created_at<@p3 AND (@p4=0 OR sm.warehouse_id=@p4) ORDER BY sm.id LIMIT 101",Id(args,"productId"),after,from,to,Id(args,"warehouseId"));
   else if(kind=="sales")rows=Read(c,tx,"SELECT s.id,s.number,s.status,s.total_amount total,s.discount_amount discount,COALESCE(u.display_name,'') seller,s.created_at createdAt,\nCOALESCE((SELECT group_concat(payment_type||': '||amount,'; ') FROM payments WHERE sale_id=s.id),'') payments,\nCOALESCE((SELECT SUM(CAST(r.total_amount AS REAL)) FROM sale_returns r WHERE r.sale_id=s.id AND r.status='Posted'),0) returned,\nCOALESCE((SELECT status FROM mini_t400_receipts WHERE sale_id=s.id LIMIT 1),'') miniStatus,\nCOALESCE((SELECT receipt_after FROM mini_t400_receipts WHERE sale_id=s.id LIMIT 1),'') miniReceipt,\nCOALESCE((SELECT last_error FROM mini_t400_receipts WHERE sale_id=s.id LIMIT 1),'') miniError\nFROM sales s LEFT JOIN users u ON u.id=s.created_by WHERE s.id>@p0 AND s.created_at>=@p1 AND s.created_at<@p2 ORDER BY s.id LIMIT 101",after,from,to);
   else if(kind=="receipt"){var sale=new SaleRepository().GetById(Id(args,"saleId"));if(sale==null)throw new InvalidOperationException("Чек не знайдено.");return new{generatedAt=DateTime.UtcNow.ToString("o"),rows=new[]{new{id=sale.Id,number=sale.Number,createdAt=sale.CreatedAt.ToUniversalTime().ToString("o"),actor=sale.CreatedByName,status=sale.Status,total=sale.TotalAmount,discount=sale.DiscountAmount,items=sale.Items,payments=sale.Payments,returned=sale.ReturnedAmount,miniT400=sale.MiniT400Status,miniT400Receipt=sale.MiniT400ReceiptNumber,miniT400Error=sale.MiniT400LastError,fiscal=sale.FiscalStatus,fiscalCode=sale.FiscalCode,fiscalError=sale.FiscalLastError,returns=Read(c,tx,"SELECT id FROM sale_returns WHERE sale_id=@p0 ORDER BY id LIMIT 100",sale.Id).Select(row=>{var r=new ReturnRepository().GetById(Convert.ToInt64(row["id"]));return new{id=r.Id,number=r.Number,createdAt=r.CreatedAt.ToUniversalTime().ToString("o"),actor=r.CreatedByName,status=r.Status,total=r.TotalAmount,items=r.Items,payments=r.Payments,miniT400=r.MiniT400Status,miniT400Receipt=r.MiniT400ReceiptNumber,miniT400Error=r.MiniT400LastError,fiscal=r.FiscalStatus,fiscalCode=r.FiscalCode,fiscalError=r.FiscalLastError};}).ToList()}},nextCursor=(long?)null};}
   else if(kind=="alerts"||kind=="fiscalIssues")rows=Read(c,tx,"SELECT * FROM (\nSELECT m.id*2 id,'MINI-T400' provider,s.number,m.sale_id saleId,m.status,m.last_error message,s.created_at createdAt FROM mini_t400_receipts m JOIN sales s ON s.id=m.sale_id WHERE m.status NOT IN ('Done','Dismissed')\nUNION ALL SELECT f.id*2+1 id,f.provider provider,s.number,s.id saleId,f.status,f.last_error message,s.created_at createdAt FROM fiscal_receipts f LEFT JOIN sale_returns r ON r.id=f.return_id JOIN sales s ON s.id=COALESCE(f.sale_id,r.sale_id) WHERE f.status NOT IN ('Done','Dismissed','Cancelled')\n) WHERE id>@p0 AND (@p3=1 OR (createdAt>=@p1 AND createdAt<@p2)) ORDER BY id LIMIT 101",after,from,to,kind=="fiscalIssues"?1:0);
   else if(kind=="finance")rows=Read(c,tx,"SELECT cm.id,cr.name cashRegister,cm.movement_type type,cm.amount,cm.reference_type documentType,cm.reference_id documentId,cm.comment,COALESCE(u.display_name,'') actor,cm.created_at createdAt FROM cash_movements cm JOIN cash_registers cr ON cr.id=cm.cash_register_id LEFT JOIN users u ON u.id=cm.user_id WHERE cm.id>@p0 AND cm.created_at>=@p1 AND cm.created_at<@p2 ORDER BY cm.id LIMIT 101",after,from,to);
   else if(kind=="users")rows=Read(c,tx,"SELECT u.id,u.login,u.display_name name,u.is_active active,u.is_super_admin administrator,r.name role,u.last_login_at lastLoginAt FROM users u LEFT JOIN roles r ON r.id=u.role_id WHERE u.id>@p0 ORDER BY u.id LIMIT 101",after);
   else if(kind=="audit")rows=Read(c,tx,"SELECT a.id,COALESCE(u.display_name,'') actor,a.action,a.entity_type entityType,a.entity_id entityId,a.details,a.created_at createdAt FROM audit_log a LEFT JOIN users u ON u.id=a.user_id WHERE a.id>@p0 AND a.created_at>=@p1 AND a.created_at<@p2 ORDER BY a.id LIMIT 101",after,from,to);
   else if(kind=="batches"){if(!ModuleRuntime.IsEnabled("batch-expiry"))throw new InvalidOperationException("Модуль партій вимкнено.");rows=Read(c,tx,"SELECT b.id,p.internal_code code,p.name,w.name warehouse,b.batch_number number,b.expiry_date expiry,b.quantity,b.unit_cost cost FROM inventory_batches b JOIN products p ON p.id=b.product_id JOIN warehouses w ON w.id=b.warehouse_id WHERE b.id>@p0 AND (@p1=0 OR b.warehouse_id=@p1) ORDER BY b.id LIMIT 101",after,Id(args,"warehouseId"));}
   else throw new InvalidDataException("Невідомий запит директора.");
   // A 101st row proves another page exists and is dropped. For example, ids 1 to 101 keep 1 to
   // 100 and set the next cursor to 100.
   bool more=rows.Count>100;if(more)rows.RemoveAt(100);
   // Reports also carry the current price rounding mode, and nextCursor stays null on the last
   // page.
   return new{generatedAt=DateTime.UtcNow.ToString("o"),rows=rows,priceRoundingMode=Models.PricingRules.CurrentRetailPriceRoundingMode.ToString(),nextCursor=more?(long?)Convert.ToInt64(rows.Last()["id"]):null};
  }
 }
}
