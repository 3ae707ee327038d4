/*
 * Tracks director requests to push one product's price through MiniT400Service and reports their
 * progress back through the remote purchase client. It also serves a paged detail of one posted
 * purchase session. Queue records a request and supersedes older open ones for the same store and
 * product. Update rechecks the user and product, pushes the price, and ends in synced or
 * attention. Each state change raises the row's revision, and SendPending sends rows whose
 * revision is ahead of delivered_revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Security;
namespace OutPOSt.Data {
public static class DirectorPriceRroRepository {
 static object Sql(SqliteConnection c,SqliteTransaction tx,string query,params object[] values)=>RemotePurchaseRepository.Scalar(c,tx,query,values);
 /// <summary>
 /// The trigger aborts any update to id, store, payload hash, product or product revision. Only
 /// state, timestamps, revisions and last_error can change after insert.
 /// </summary>
 static void Schema(SqliteConnection c,SqliteTransaction tx){Sql(c,tx,@"CREATE TABLE IF NOT EXISTS director_price_rro(id TEXT PRIMARY KEY,store_id TEXT NOT NULL,payload_hash TEXT NOT NULL,product_id INTEGER NOT NULL REFERENCES products(id),product_revision TEXT NOT NULL,state TEXT NOT NULL,updated_at TEXT NOT NULL,revision INTEGER NOT NULL,delivered_revision INTEGER NOT NULL DEFAULT 0,last_error TEXT NOT NULL DEFAULT '');
CREATE TRIGGER IF NOT EXISTS director_price_rro_identity BEFORE UPDATE OF id,store_id,payload_hash,product_id,product_revision ON director_price_rro BEGIN SELECT RAISE(ABORT,'Price identity is immutable'); END;");}
 /// <summary>
 /// Read paths check for the table instead of creating it, so they work before any request has been
 /// queued.
 /// </summary>
 static bool Exists(SqliteConnection c)=>Convert.ToInt64(Sql(c,null,"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='director_price_rro'"))>0;
 /// <summary>
 /// Superseded rows get a bumped revision, so that change is still sent. The new row starts at
 /// revision 1 against a delivered_revision of 0, so SendPending picks it up. A repeated command id
 /// fails on the primary key.
 /// </summary>
 internal static void Queue(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand command,string store,long product,string revision){Schema(c,tx);Sql(c,tx,"UPDATE director_price_rro SET state='superseded',last_error='Є новіший запит директора',updated_at=@p0,revision=revision+1 WHERE store_id=@p1 AND product_id=@p2 AND state NOT IN ('synced','superseded')",DateTime.UtcNow.ToString("o"),store,product);Sql(c,tx,"INSERT INTO director_price_rro(id,store_id,payload_hash,product_id,product_revision,state,updated_at,revision) VALUES(@p0,@p1,@p2,@p3,@p4,'awaitingLocalUpdate',@p5,1)",command.id,store,command.payloadHash,product,revision,DateTime.UtcNow.ToString("o"));}
 /// <summary>
 /// Returns an empty list if the table doesn't exist yet.
 /// </summary>
 public static List<Dictionary<string,object>> Pending(){using var c=Database.OpenConnection();return Exists(c)?RemotePurchaseDirectory.Query(c,null,"SELECT r.id,r.product_id,p.internal_code code,p.name,p.retail_price price,r.state,r.last_error FROM director_price_rro r JOIN products p ON p.id=r.product_id WHERE r.state NOT IN ('synced','superseded') ORDER BY r.updated_at LIMIT 200"):new List<Dictionary<string,object>>();}
 /// <summary>
 /// Runs in its own write transaction. Superseded rows are never changed again. Errors are cut to
 /// 1000 characters, and a null error is stored as empty text.
 /// </summary>
 static void State(string id,string state,string error=""){using var c=Database.OpenConnection();using var tx=Database.BeginWriteTransaction(c);Schema(c,tx);Sql(c,tx,"UPDATE director_price_rro SET state=@p0,last_error=@p1,updated_at=@p2,revision=revision+1 WHERE id=@p3 AND state<>'superseded'",state,(error??"").Substring(0,Math.Min(1000,(error??"").Length)),DateTime.UtcNow.ToString("o"),id);tx.Commit();}
 public static async Task Update(string id,OutPOSt.Models.User actor)
 {
  // The actor is reloaded by id, so a deactivated or deleted account is refused even when an older
  // User object is passed in.
  var live=new UserRepository().GetById(actor?.Id??0);if(live?.IsActive!=true)throw new UnauthorizedAccessException("Увійдіть своїм обліковим записом.");PermissionService.Demand(live,"rro.minit400.sync","оновлення цін РРО");
  if(!Guid.TryParse(id,out _))throw new InvalidOperationException("Некоректний запит.");
  // The row is matched by the Guid's lowercase hyphenated form. If the product is gone or its
  // revision differs from the one stored at queue time, the request is superseded before anything
  // is pushed.
  Dictionary<string,object>row;using(var c=Database.OpenConnection()){row=RemotePurchaseDirectory.Query(c,null,"SELECT * FROM director_price_rro WHERE id='"+Guid.Parse(id).ToString()+"'").SingleOrDefault()??throw new InvalidOperationException("Запит оновлення не знайдено.");var product=RemotePurchaseDirectory.Product(c,null,Convert.ToInt64(row["product_id"]),false);if(product==null||Convert.ToString(product["revision"])!=Convert.ToString(row["product_revision"])){State(id,"superseded","Товар уже змінився після запиту директора.");throw new InvalidOperationException("Товар уже змінився. Оновіть його в РРО через звичайний список товарів або надішліть актуальний запит із кабінету.");}}
  if(!new MiniT400SettingsService().Load().Enabled){State(id,"notConfigured");throw new InvalidOperationException("MINI‑T400 вимкнено в налаштуваннях.");}
  State(id,"approved");
  // The revision is checked again after the push. A change during the transfer, like any other
  // failure, ends in the catch, which sets attention with the message and rethrows.
  try{await Task.Run(()=> new MiniT400Service().PushSingleProduct(Convert.ToInt64(row["product_id"]),live.Id));using(var c=Database.OpenConnection()){var product=RemotePurchaseDirectory.Product(c,null,Convert.ToInt64(row["product_id"]),false);if(product==null||Convert.ToString(product["revision"])!=Convert.ToString(row["product_revision"]))throw new InvalidOperationException("Товар змінився під час передавання. Перевірте актуальну ціну в РРО.");}State(id,"synced");}
  catch(Exception exception){State(id,"attention",exception.Message);throw;}
 }
 public static async Task SendPending(RemotePurchaseClient client,RemotePurchaseSettings settings,CancellationToken ct)
 {
  // Takes at most five rows per call, oldest update first. Rows of other stores are skipped but
  // still count toward the five.
  List<Dictionary<string,object>>rows;using(var c=Database.OpenConnection()){if(!Exists(c))return;rows=RemotePurchaseDirectory.Query(c,null,"SELECT * FROM director_price_rro WHERE revision>delivered_revision ORDER BY updated_at LIMIT 5");}
  // delivered_revision is set only if the revision is still the one sent, so a state change during
  // sending keeps the row due. If Send throws, the remaining rows stay pending.
  foreach(var row in rows){if(Convert.ToString(row["store_id"])!=settings.StoreId)continue;string id=Convert.ToString(row["id"]);long revision=Convert.ToInt64(row["revision"]);await client.Send<Dictionary<string,object>>("rro",new{sourceId=settings.SourceId,correlationId=id,payloadHash=Convert.ToString(row["payload_hash"]),catalogRevision=revision,state=Convert.ToString(row["state"]),stateTimestamp=Convert.ToString(row["updated_at"])},ct).ConfigureAwait(false);using var c=Database.OpenConnection();Sql(c,null,"UPDATE director_price_rro SET delivered_revision=@p0 WHERE id=@p1 AND revision=@p0",revision,id);}
 }
}
// Read-only director detail contract. It contains only finalized rows.
internal static class DirectorPurchaseSessionReport {
 /// <summary>
 /// Supplier and document number fall back from the session to the purchase, and the base currency
 /// defaults to UAH.
 /// </summary>
 internal const string HeaderSql=@"
SELECT ps.id,ps.number,COALESCE(s.name,p.supplier_name,'') supplier,
       COALESCE(w.name,'') warehouse,ps.session_date sessionDate,
       ps.created_at createdAt,ps.posted_at postedAt,
       COALESCE(ps.document_number,p.document_number,'') documentNumber,
       COALESCE(u.display_name,'') actor,COALESCE(ps.comment,'') comment,
       ps.currency_code currencyCode,ps.exchange_rate exchangeRate,COALESCE(ps.base_currency_code,'UAH') baseCurrencyCode,
       ps.total_cost total,ps.total_retail totalRetail
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id
LEFT JOIN suppliers s ON s.id=p.supplier_id
LEFT JOIN warehouses w ON w.id=p.warehouse_id
LEFT JOIN users u ON u.id=ps.created_by
WHERE ps.id=@p0 AND ps.status='Posted' AND ps.is_hidden=0";
 /// <summary>
 /// Uses keyset paging by item id, fetching one row more than a page to detect whether another page
 /// exists.
 /// </summary>
 internal const string ItemsSql=@"
SELECT pi.id,pi.product_id productId,COALESCE(pr.internal_code,'') code,
       COALESCE(pr.sku,'') sku,COALESCE(pr.name,'Товар #'||pi.product_id) name,
       COALESCE(pr.unit_name,'шт') unit,pi.quantity,pi.unit_cost unitCost,
       pi.foreign_unit_cost foreignUnitCost,COALESCE(pi.markup_percent,30) markupPercent,
       pi.retail_price retailPrice,pi.line_total lineTotal
FROM purchase_items pi LEFT JOIN products pr ON pr.id=pi.product_id
WHERE pi.session_id=@p0 AND pi.id>@p1 ORDER BY pi.id LIMIT 101";
 internal static object Read(SqliteConnection connection,SqliteTransaction transaction,Dictionary<string,object> args,long after){
  // The session id must be plain digits above zero, with no sign, spaces or decimals.
  if(!args.TryGetValue("sessionId",out var raw)||!long.TryParse(Convert.ToString(raw,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out long sessionId)||sessionId<=0||after<0)throw new InvalidDataException("Оберіть проведену закупівельну сесію.");
  var rows=DirectorOperationalReports.Rows(connection,transaction,HeaderSql,sessionId);
  if(rows.Count!=1)throw new InvalidOperationException("Проведену закупівельну сесію не знайдено або її приховано.");
  var header=rows[0];foreach(string key in new[]{"exchangeRate","total","totalRetail"}) if(header[key]!=null)header[key]=RemotePurchaseFiles.Number(DirectorOperationalReports.Number(header[key]));
  var items=DirectorOperationalReports.Rows(connection,transaction,ItemsSql,sessionId,after);
  // Example: 150 items with after 0 return 100 items and the 100th id as nextAfter. The next call
  // returns the other 50 and a null nextAfter.
  bool next=items.Count>100;if(next)items.RemoveAt(100);
  foreach(var item in items) foreach(string key in new[]{"quantity","unitCost","foreignUnitCost","markupPercent","retailPrice","lineTotal"}) if(item[key]!=null)item[key]=RemotePurchaseFiles.Number(DirectorOperationalReports.Number(item[key]));
  return new{generatedAt=DateTime.UtcNow.ToString("o"),header,items,nextAfter=next?(long?)Convert.ToInt64(items[items.Count-1]["id"]):null,warning="Фактично проведена закупівля з бази магазину. Кількості та ціни — з проведеної сесії; коди, назви й одиниці — з поточного довідника, як у настільному вікні."};
 }
}
}
