/*
 * Records inter-store stock transfers in SQLite and takes them through their life cycle. Prepare
 * stores an outgoing proposal as a Draft or an incoming envelope as InTransit, keyed by transfer
 * id and direction; it never changes stock. Review builds the lines a worker edits. Dispatch then
 * posts negative stock movements and queues an envelope, and Receive posts positive movements and
 * keeps a running receipt. Both queue an outbox message at the document's new revision and use
 * operation ids so a retried call is a no-op. SendPending pushes unsent outbox rows to the server,
 * ApplyRemoteReceipts applies the receiver's confirmations to outgoing documents, and the internal
 * Add helpers supply batch totals to the batch accounting code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;

namespace OutPOSt.Data
{
    /// <summary>
    /// Prepare and the internal helpers run inside the caller's connection and transaction. List,
    /// Review, Dispatch, Receive, the warehouse lookups, ApplyRemoteReceipts and SendPending each
    /// open their own connection and write transaction.
    /// </summary>
    public static class NetworkTransferRepository
    {
        /// <summary>
        /// Both helpers use the serializer from RemotePurchaseFiles.Json(). Request hashes and the
        /// receipt comparison in ApplyRemoteReceipts are taken over this serializer's output, so
        /// they depend on its formatting.
        /// </summary>
        static string Json(object value){return RemotePurchaseFiles.Json().Serialize(value);}
        static T Parse<T>(string value){return RemotePurchaseFiles.Json().Deserialize<T>(value);}
        /// <summary>
        /// Formats with the invariant culture, so a quantity such as 1.5 is stored as "1.5" even
        /// under a culture that uses a comma as the decimal separator. N turns these stored text
        /// values back into decimals.
        /// </summary>
        static string D(decimal value){return value.ToString(CultureInfo.InvariantCulture);}
        static decimal N(object value){return DirectorOperationalReports.Number(value);}
        static List<Dictionary<string,object>> Rows(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){return DirectorOperationalReports.Rows(c,tx,sql,args);}
        /// <summary>
        /// Returns a single scalar value. It is used for last_insert_rowid() and the app_meta
        /// lookup, and its result is ignored for plain statements.
        /// </summary>
        static object Sql(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){return WorkTimeRepository.Sql(c,tx,sql,args);}

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so this runs at the start of most entry points and
        /// can be repeated. Quantities are kept as TEXT and go through D and N to keep decimal
        /// precision.
        /// </summary>
        internal static void Schema(SqliteConnection c,SqliteTransaction tx)
        {
            // UNIQUE(transfer_id,direction) lets one transfer exist once as 'out' and once as 'in'
            // in the same database. revision is the local optimistic-concurrency counter, and
            // remote_revision is the last receiver confirmation applied. operations maps each
            // client operation id to its payload hash. The outbox holds one message per document
            // revision. Each batches row links a consumed source batch (dispatch) or a created
            // target batch (receive), and target_batch_id is UNIQUE. The partial index covers only
            // unsent outbox rows.
            Sql(c,tx,@"CREATE TABLE IF NOT EXISTS network_transfer_documents(
id INTEGER PRIMARY KEY AUTOINCREMENT,transfer_id TEXT NOT NULL,direction TEXT NOT NULL CHECK(direction IN('out','in')),
request_hash TEXT NOT NULL,request_json TEXT NOT NULL,envelope_json TEXT,envelope_hash TEXT,receipt_json TEXT,
state TEXT NOT NULL,revision INTEGER NOT NULL DEFAULT 0,remote_revision INTEGER NOT NULL DEFAULT 0,created_at TEXT NOT NULL,UNIQUE(transfer_id,direction));
CREATE TABLE IF NOT EXISTS network_transfer_operations(operation_id TEXT PRIMARY KEY,document_id INTEGER NOT NULL REFERENCES network_transfer_documents(id),payload_hash TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS network_transfer_outbox(document_id INTEGER NOT NULL REFERENCES network_transfer_documents(id),revision INTEGER NOT NULL,payload_json TEXT NOT NULL,sent INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(document_id,revision));
CREATE TABLE IF NOT EXISTS network_transfer_batches(document_id INTEGER NOT NULL REFERENCES network_transfer_documents(id),line_id TEXT NOT NULL,batch_key TEXT NOT NULL,
source_batch_id INTEGER REFERENCES inventory_batches(id),target_batch_id INTEGER UNIQUE REFERENCES inventory_batches(id),
quantity TEXT NOT NULL,received_quantity TEXT NOT NULL DEFAULT '0',snapshot_json TEXT NOT NULL,PRIMARY KEY(document_id,line_id,batch_key));
CREATE INDEX IF NOT EXISTS network_batches_source ON network_transfer_batches(source_batch_id);
CREATE INDEX IF NOT EXISTS network_transfer_pending ON network_transfer_outbox(document_id,revision) WHERE sent=0;");
        }
        /// <summary>
        /// Throws at once for a null user. Otherwise the user must be active and be a super admin,
        /// in the Admin role, or hold an allowed permission row. That permission is inventory.count
        /// for writes and inventory.view for reads. The business-write entitlement is checked only
        /// when write is true.
        /// </summary>
        static void Demand(SqliteConnection c,SqliteTransaction tx,User user,bool write=true)
        {
            DirectorTransferRepository.DemandModule();
            if(write)DesktopEntitlement.DemandBusinessWrite();
            string p=write?"inventory.count":"inventory.view";
            if(user==null||Rows(c,tx,@"SELECT u.id FROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@p0 AND u.is_active=1
AND (u.is_super_admin=1 OR r.code='Admin' OR EXISTS(SELECT 1 FROM user_permissions p WHERE p.user_id=u.id AND p.permission_key=@p1 AND p.is_allowed=1))",user?.Id??0,p).Count!=1)
                throw new UnauthorizedAccessException("Недостатньо прав для переміщень.");
        }
        static Dictionary<string,object> Document(SqliteConnection c,SqliteTransaction tx,long id)
        {
            // id is the primary key, so at most one row comes back. A missing row throws instead
            // of returning null.
            return Rows(c,tx,"SELECT * FROM network_transfer_documents WHERE id=@p0",id).SingleOrDefault()??throw new InvalidOperationException("Переміщення не знайдено.");
        }
        static void Warehouse(SqliteConnection c,SqliteTransaction tx,string id)
        {
            // The id text goes through RemotePurchaseFiles.Id first, and the warehouse must exist
            // and be active.
            if(Rows(c,tx,"SELECT id FROM warehouses WHERE id=@p0 AND is_active=1",RemotePurchaseFiles.Id(id)).Count!=1)
                throw new InvalidOperationException("Склад відсутній або вимкнений.");
        }
        /// <summary>
        /// A null value passes unless required. Otherwise the value is rejected if it is longer
        /// than max, blank when required, or contains a control character. Tab, line feed and
        /// carriage return are left out of the regex class, so "a\nb" passes but a string with \x07
        /// fails.
        /// </summary>
        static void TextValue(string value,int max,bool required=false)
        {
            if(value==null){if(required)throw new InvalidDataException("Заповніть обов’язкові реквізити переміщення.");return;}
            if(value.Length>max||(required&&string.IsNullOrWhiteSpace(value))||System.Text.RegularExpressions.Regex.IsMatch(value,@"[\x00-\x08\x0b\x0c\x0e-\x1f]"))
                throw new InvalidDataException("Реквізити товару, партії або працівника завеликі чи містять недопустимі символи. Відправлення не проведено.");
        }
        /// <summary>
        /// Checks a proposal that comes from a command for this store to send. The id and every
        /// line id must be GUIDs, and the two stores must be non-empty and different. There must be
        /// 1 to 1000 lines, with no repeated lineId or productId. Because each product appears
        /// once, Dispatch can safely use Single when it matches proposal lines by product.
        /// </summary>
        static void Validate(NetworkTransferProposal p)
        {
            Guid g;
            if(p==null||!Guid.TryParse(p.id,out g)||string.IsNullOrEmpty(p.sourceStoreId)||string.IsNullOrEmpty(p.targetStoreId)||p.sourceStoreId==p.targetStoreId||p.lines==null||p.lines.Count==0||p.lines.Count>1000||p.lines.Select(x=>x.lineId).Distinct().Count()!=p.lines.Count||p.lines.Select(x=>x.productId).Distinct().Count()!=p.lines.Count)throw new InvalidDataException("Некоректне переміщення магазинів.");
            RemotePurchaseFiles.Id(p.sourceWarehouseId);RemotePurchaseFiles.Id(p.targetWarehouseId);
            // Quantities go through RemotePurchaseFiles.Decimal with 3, the same number of
            // decimals Dispatch and Receive accept. productRevision must be exactly 64 characters
            // so it can be compared with the catalog revision text.
            foreach(NetworkTransferProposalLine l in p.lines){if(!Guid.TryParse(l.lineId,out g))throw new InvalidDataException("Некоректний рядок.");RemotePurchaseFiles.Id(l.productId);RemotePurchaseFiles.Decimal(l.quantity,3);if(l.productRevision==null||l.productRevision.Length!=64)throw new InvalidDataException("Відсутня версія товару.");}
        }
        /// <summary>
        /// Checks an envelope that arrives from another store, so text fields get length and
        /// control-character limits. Each line may have at most 64 barcodes and 1000 batches, with
        /// no repeated batchId. productId uniqueness is not required here. Dispatch also runs this
        /// on its own envelope, so a sender can never queue what a receiver would refuse.
        /// </summary>
        static void Validate(NetworkTransferEnvelope e)
        {
            Guid g;
            if(e==null||!Guid.TryParse(e.id,out g)||e.sourceStoreId==e.targetStoreId||string.IsNullOrEmpty(e.sourceStoreId)||string.IsNullOrEmpty(e.targetStoreId)||e.lines==null||e.lines.Count==0||e.lines.Count>1000||e.lines.Select(x=>x.lineId).Distinct().Count()!=e.lines.Count)throw new InvalidDataException("Некоректне відправлення.");
            RemotePurchaseFiles.Id(e.targetWarehouseId);RemotePurchaseFiles.Id(e.sourceWarehouseId);
            TextValue(e.dispatchedBy,250,true);TextValue(e.sourceName,250);TextValue(e.targetName,250);TextValue(e.comment,1000);
            foreach(NetworkTransferEnvelopeLine l in e.lines){
                if(!Guid.TryParse(l.lineId,out g)||string.IsNullOrWhiteSpace(l.code)||string.IsNullOrWhiteSpace(l.name)||string.IsNullOrWhiteSpace(l.unit)||l.batches==null||l.batches.Count>1000||l.barcodes==null||l.barcodes.Count>64||l.batches.Select(x=>x.batchId).Distinct().Count()!=l.batches.Count)throw new InvalidDataException("Перевірте товари й партії відправлення.");
                TextValue(l.code,80,true);TextValue(l.name,500,true);TextValue(l.unit,30,true);
                foreach(string barcode in l.barcodes)TextValue(barcode,64,true);
                RemotePurchaseFiles.Decimal(l.quantity,3);RemotePurchaseFiles.Decimal(l.cost,4,true);
                // expiry may be empty; otherwise it must parse as yyyy-MM-dd exactly, so
                // "2024-1-5" fails.
                foreach(NetworkTransferEnvelopeBatch b in l.batches){TextValue(b.number,250);TextValue(b.supplierName,250);RemotePurchaseFiles.Id(b.batchId);RemotePurchaseFiles.Decimal(b.quantity,3);RemotePurchaseFiles.Decimal(b.cost,4,true);DateTime d;if(!string.IsNullOrEmpty(b.expiry)&&!DateTime.TryParseExact(b.expiry,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out d))throw new InvalidDataException("Некоректний строк партії.");}
                // Lines with batches must add up exactly: batches of 2 and 1.5 fit a line quantity
                // of 3.5, but not 3.4. Lines without batches skip this check.
                if(l.batches.Count>0&&l.batches.Sum(x=>N(x.quantity))!=N(l.quantity))throw new InvalidDataException("Партії не відповідають кількості.");
            }
        }
        /// <summary>
        /// job.kind "networkTransferIncoming" means an envelope from another store, carried under
        /// the "document" key. Any other kind is read as a proposal for this store to send.
        /// Incoming envelopes must name this store as target. Outgoing proposals must name it as
        /// source, use an active warehouse and match each product's current catalog revision.
        /// </summary>
        public static object Prepare(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand job,RemotePurchaseSettings settings)
        {
            DirectorTransferRepository.DemandModule();Schema(c,tx);bool incoming=job.kind=="networkTransferIncoming";string id,payload,hash;
            // The "document" value comes out as a generic object, so it is serialized again and
            // parsed into the typed envelope. payload is re-serialized from the typed object, so
            // the hash covers normalized content rather than the raw command text.
            if(incoming){NetworkTransferEnvelope env=Parse<NetworkTransferEnvelope>(Json(Parse<Dictionary<string,object>>(job.payloadJson)["document"]));Validate(env);if(env.targetStoreId!=settings.StoreId)throw new UnauthorizedAccessException("Чужий магазин одержувача.");id=env.id;payload=Json(env);}
            else{NetworkTransferProposal p=Parse<NetworkTransferProposal>(job.payloadJson);Validate(p);if(p.sourceStoreId!=settings.StoreId)throw new UnauthorizedAccessException("Чужий магазин відправника.");Warehouse(c,tx,p.sourceWarehouseId);foreach(var l in p.lines){var prod=RemotePurchaseDirectory.Product(c,tx,RemotePurchaseFiles.Id(l.productId),false);if(prod==null||Convert.ToString(prod["revision"])!=l.productRevision)throw new InvalidOperationException("Товар змінився. Перевірте каталог перед переміщенням.");}id=p.id;payload=Json(p);}
            // Same transfer id and direction with the same hash is a redelivery: nothing is
            // inserted and the existing row is returned. A different hash under that id throws.
            hash=RemotePurchaseFiles.Sha(payload);var existing=Rows(c,tx,"SELECT id,request_hash FROM network_transfer_documents WHERE transfer_id=@p0 AND direction=@p1",id,incoming?"in":"out").SingleOrDefault();
            if(existing!=null&&Convert.ToString(existing["request_hash"])!=hash)throw new InvalidOperationException("Цей номер уже містить інше переміщення.");
            // An incoming document stores the envelope as both request and envelope and starts
            // InTransit. An outgoing one starts as a Draft with no envelope. revision defaults to
            // 0.
            if(existing==null)Sql(c,tx,"INSERT INTO network_transfer_documents(transfer_id,direction,request_hash,request_json,envelope_json,envelope_hash,state,created_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",id,incoming?"in":"out",hash,payload,incoming?payload:null,incoming?hash:null,incoming?"InTransit":"Draft",DateTime.UtcNow.ToString("o"));
            // The subquery renames state to status for the caller. sessionId is always null
            // because no stock is posted here.
            return new{at=DateTime.UtcNow.ToString("o"),transfer=Rows(c,tx,"SELECT id,transfer_id number,direction,status FROM (SELECT id,transfer_id,direction,state status FROM network_transfer_documents) WHERE transfer_id=@p0 AND direction=@p1",id,incoming?"in":"out"),sessionId=(long?)null,message=incoming?"Відправлення очікує фактичного приймання працівником. Склад не змінено.":"Чернетка очікує перевірки та відправлення працівником. Склад не змінено."};
        }
        public static List<NetworkTransferLocalRow> List(User user)
        {
            // Needs read permission only and returns the newest 1000 documents. Direction decides
            // how request_json is parsed: incoming rows show the sender's name, outgoing rows the
            // target's name.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user,false);Schema(c,tx);var result=Rows(c,tx,"SELECT * FROM network_transfer_documents ORDER BY id DESC LIMIT 1000").Select(row=>{bool incoming=Convert.ToString(row["direction"])=="in";var env=incoming?Parse<NetworkTransferEnvelope>(Convert.ToString(row["request_json"])):null;var p=incoming?null:Parse<NetworkTransferProposal>(Convert.ToString(row["request_json"]));return new NetworkTransferLocalRow{Id=Convert.ToInt64(row["id"]),TransferId=Convert.ToString(row["transfer_id"]),Direction=incoming?"Надходження":"Відправлення",OtherStore=incoming?env.sourceName:p.targetName,State=Convert.ToString(row["state"]),CreatedAt=Convert.ToString(row["created_at"]),Revision=Convert.ToInt32(row["revision"])};}).ToList();tx.Commit();return result;}
        }
        /// <summary>
        /// Builds the lines the worker edits, in three cases. A dispatched outgoing document shows
        /// envelope lines with the amounts received so far. An outgoing draft shows proposal lines
        /// with current catalog data. An incoming document shows envelope lines, a local product
        /// match and per-batch receive rows.
        /// </summary>
        public static List<NetworkTransferReviewLine> Review(User user,long id)
        {
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user,false);Schema(c,tx);var row=Document(c,tx,id);var lines=new List<NetworkTransferReviewLine>();
            // Once envelope_json is set, the dispatched envelope is shown instead of the proposal,
            // and the method commits and returns early. A line missing from the receipt shows
            // Received 0.
            if(Convert.ToString(row["direction"])=="out"){var p=Parse<NetworkTransferProposal>(Convert.ToString(row["request_json"]));if(row["envelope_json"]!=null){var env=Parse<NetworkTransferEnvelope>(Convert.ToString(row["envelope_json"]));var rec=row["receipt_json"]==null?new NetworkTransferReceipt():Parse<NetworkTransferReceipt>(Convert.ToString(row["receipt_json"]));foreach(var l in env.lines){var received=rec.lines.SingleOrDefault(x=>x.lineId==l.lineId);var line=new NetworkTransferReviewLine{LineId=l.lineId,ProductId=RemotePurchaseFiles.Id(l.sourceProductId),Code=l.code,Name=l.name,Unit=l.unit,Requested=N(l.quantity),Received=received!=null?N(received.received):0};lines.Add(line);}tx.Commit();return lines;}
                foreach(var l in p.lines)
                {
                    var source=RemotePurchaseDirectory.Product(c,tx,RemotePurchaseFiles.Id(l.productId),false);
                    // A product gone from the catalog shows its id as the code and a placeholder
                    // name. QuantityNow starts at the full requested amount, so the worker lowers
                    // it for partial dispatch.
                    lines.Add(new NetworkTransferReviewLine{LineId=l.lineId,ProductId=RemotePurchaseFiles.Id(l.productId),ProductRevision=l.productRevision,Code=source==null?l.productId:Convert.ToString(source["code"]),Name=source==null?"Товар відсутній":Convert.ToString(source["name"]),Unit=source==null?"":Convert.ToString(source["unit"]),Requested=N(l.quantity),QuantityNow=N(l.quantity)});
                }
            }
            else
            {
                var env=Parse<NetworkTransferEnvelope>(Convert.ToString(row["envelope_json"]));var rec=row["receipt_json"]==null?new NetworkTransferReceipt():Parse<NetworkTransferReceipt>(Convert.ToString(row["receipt_json"]));
                foreach(var l in env.lines)
                {
                    var prior=rec.lines.SingleOrDefault(x=>x.lineId==l.lineId);Dictionary<string,object> product=null;
                    // A line that was already partly received keeps the product it was mapped to,
                    // and Receive refuses to change that mapping. Only unmapped lines are searched
                    // again.
                    if(!string.IsNullOrEmpty(prior?.productId))product=RemotePurchaseDirectory.Product(c,tx,RemotePurchaseFiles.Id(prior.productId),false);
                    else
                    {
                        var args=new List<object>{l.code};
                        // @p0 is the sent code, and the barcodes take @p1 onward: two barcodes
                        // give "IN (@p1,@p2)". With no barcodes, only the internal code is
                        // compared.
                        string barcodes=l.barcodes.Count>0?" OR EXISTS(SELECT 1 FROM product_barcodes b WHERE b.product_id=p.id AND b.barcode IN ("+string.Join(",",l.barcodes.Select((x,i)=>"@p"+(i+1)))+"))":"";
                        args.AddRange(l.barcodes);
                        // Candidates must be active and have the same unit, compared trimmed and
                        // case-insensitively. If the sent line carries barcodes, a candidate must
                        // share at least one of them; otherwise its name must equal the sent name.
                        var matches=Rows(c,tx,"SELECT p.id FROM products p WHERE p.is_active=1 AND (p.internal_code=@p0"+barcodes+")",args.ToArray()).Select(match=>RemotePurchaseDirectory.Product(c,tx,Convert.ToInt64(match["id"]),false)).Where(item=>item!=null&&Convert.ToString(item["unit"]).Trim().Equals(l.unit.Trim(),StringComparison.OrdinalIgnoreCase)&&(l.barcodes.Count>0?((List<string>)item["barcodes"]).Intersect(l.barcodes).Any():Convert.ToString(item["name"]).Trim().Equals(l.name.Trim(),StringComparison.OrdinalIgnoreCase))).ToList();
                        // Only a single candidate is accepted. With none or several, ProductId
                        // stays 0 and Match asks the worker to map the line by hand.
                        if(matches.Count == 1)product = matches[0];
                    }
                    // Received is the running total from the prior receipt. QuantityNow starts at
                    // 0 so the worker enters what actually arrived.
                    var line=new NetworkTransferReviewLine{LineId=l.lineId,ProductId=product==null?0:RemotePurchaseFiles.Id(Convert.ToString(product["id"])),ProductRevision=product==null?null:Convert.ToString(product["revision"]),Code=l.code,Name=l.name,Unit=l.unit,Match=product==null?"Потрібно зіставити":Convert.ToString(product["code"])+" · "+Convert.ToString(product["name"]),Requested=N(l.quantity),Received=prior==null?0:N(prior.received),QuantityNow=0};
                    foreach(var b in l.batches)
                    {
                        var existing=prior==null?null:prior.batches.SingleOrDefault(x=>x.batchId==b.batchId);
                        // AllocationId carries the sender's batch id. Receive matches each receive
                        // row to its envelope batch by comparing this id's string form.
                        line.ReceiveBatches.Add(new TransferBatchReceiveLine{AllocationId=long.Parse(b.batchId),BatchNumber=b.number,ExpiryDisplay=b.expiry,UnitCost=N(b.cost),Sent=N(b.quantity),Received=existing==null?0:N(existing.received)});
                    }
                    lines.Add(line);
                }
            }
            tx.Commit();return lines;}
        }
        public static long SourceWarehouse(User user,long id)
        {
            // Read permission only; returns the source warehouse written in the stored proposal.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user,false);var row=Document(c,tx,id);var p=Parse<NetworkTransferProposal>(Convert.ToString(row["request_json"]));tx.Commit();return RemotePurchaseFiles.Id(p.sourceWarehouseId);}
        }
        public static long ReceivingWarehouse(User user,long id)
        {
            // Returns 0 for non-incoming documents. A prior receipt's warehouse comes before the
            // envelope target, so later partial receipts default to the warehouse Receive insists
            // on.
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user,false);var row=Document(c,tx,id);if(Convert.ToString(row["direction"])!="in")return 0;var env=Parse<NetworkTransferEnvelope>(Convert.ToString(row["envelope_json"]));var rec=row["receipt_json"]==null?null:Parse<NetworkTransferReceipt>(Convert.ToString(row["receipt_json"]));tx.Commit();return RemotePurchaseFiles.Id((rec==null?null:rec.warehouseId)??env.targetWarehouseId);}
        }
        /// <summary>
        /// Returns true when the operation id was already used for this document with the same
        /// payload hash; the caller then commits and returns without posting anything. The same id
        /// with a different document or payload throws. false means this is the first attempt.
        /// </summary>
        static bool Retry(SqliteConnection c,SqliteTransaction tx,long id,Guid operation,string hash)
        {
            var old=Rows(c,tx,"SELECT document_id,payload_hash FROM network_transfer_operations WHERE operation_id=@p0",operation.ToString()).SingleOrDefault();
            if(old==null)return false;if(Convert.ToInt64(old["document_id"])!=id||Convert.ToString(old["payload_hash"])!=hash)throw new InvalidDataException("Номер операції містить інші дані.");return true;
        }
        /// <summary>
        /// All three inserts join the caller's transaction, so the stock postings, the queued
        /// message and the audit entry commit or roll back together. The operation_id primary key
        /// blocks a second use of the id, and the outbox key allows one message per document
        /// revision.
        /// </summary>
        static void Outbox(SqliteConnection c,SqliteTransaction tx,long id,int revision,object payload,Guid operation,string sha,long user,string action)
        {
            Sql(c,tx,"INSERT INTO network_transfer_operations(operation_id,document_id,payload_hash) VALUES(@p0,@p1,@p2)",operation.ToString(),id,sha);
            Sql(c,tx,"INSERT INTO network_transfer_outbox(document_id,revision,payload_json) VALUES(@p0,@p1,@p2)",id,revision,Json(payload));
            Sql(c,tx,"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,@p1,'NetworkTransfer',@p2,@p3,@p4)",user,action,id.ToString(),"Фактичне підтвердження працівника",DateTime.UtcNow.ToString("o"));
        }
        static void Movement(SqliteConnection c,SqliteTransaction tx,long product,long warehouse,decimal quantity,decimal cost,long doc,long user,string now)
        {
            // The sign picks the type: a negative quantity is TransferDispatch and zero or
            // positive is TransferReceive. The quantity keeps its sign in the row.
            Sql(c,tx,"INSERT INTO stock_movements(product_id,warehouse_id,movement_type,quantity,unit_cost,reference_type,reference_id,user_id,created_at) VALUES(@p0,@p1,@p2,@p3,@p4,'NetworkTransfer',@p5,@p6,@p7)",product,warehouse,quantity<0?"TransferDispatch":"TransferReceive",D(quantity),D(cost),doc,user,now);
        }
        /// <summary>
        /// Posts an outgoing Draft, or cancels it when cancel is true. The document must be 'out',
        /// in Draft and at the caller's revision, and its source store must match this database's
        /// app_meta store id.
        /// </summary>
        public static void Dispatch(User user,long id,int revision,List<NetworkTransferReviewLine> lines,Guid operation,bool cancel=false)
        {
            if(operation==Guid.Empty||lines==null||lines.Any(x=>x==null))throw new InvalidDataException("Перевірте операцію та рядки відправлення.");
            // The hash covers every argument, so replaying the same operation id with other lines
            // or a different cancel flag throws in Retry instead of being silently ignored.
            string sha=RemotePurchaseFiles.Sha(Json(new{id,revision,userId=user?.Id,cancel,lines}));
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user);Schema(c,tx);if(Retry(c,tx,id,operation,sha)){tx.Commit();return;}
            // A Draft is at revision 0, and dispatch or cancel sets it to 1. A second attempt
            // carrying the old revision therefore fails here, unless it is the same operation
            // replayed and caught by Retry.
            var row=Document(c,tx,id);if(Convert.ToString(row["direction"])!="out"||Convert.ToString(row["state"])!="Draft"||Convert.ToInt32(row["revision"])!=revision)throw new InvalidOperationException("Стан відправлення змінився.");
            var p=Parse<NetworkTransferProposal>(Convert.ToString(row["request_json"]));Warehouse(c,tx,p.sourceWarehouseId);
            if(Convert.ToString(Sql(c,tx,"SELECT value FROM app_meta WHERE key='accounting_store_global_id'"))!=p.sourceStoreId)throw new InvalidOperationException("Переміщення належить іншій базі.");
            string now=DateTime.UtcNow.ToString("o");
            // Cancelling changes no stock. It only marks the document, queues a "cancelled"
            // message at revision 1 and audits. The submitted lines are ignored apart from the
            // hash.
            if(cancel){Sql(c,tx,"UPDATE network_transfer_documents SET state='Cancelled',revision=1 WHERE id=@p0",id);Outbox(c,tx,id,1,new{id=p.id,revision=1,action="cancelled"},operation,sha,user.Id,"NETWORK_TRANSFER_CANCELLED");tx.Commit();return;}
            // Each proposal line must appear exactly once in the submitted lines.
            if(lines==null||lines.Count!=p.lines.Count||lines.Select(x=>x.LineId).Distinct().Count()!=p.lines.Count)throw new InvalidOperationException("Перевірте всі рядки.");
            var draft=new StockTransfer{SourceWarehouseId=RemotePurchaseFiles.Id(p.sourceWarehouseId)};
            // QuantityNow must lie between 0 and the requested amount with at most three decimals:
            // 1.2345 rounds to a different value and is rejected. Lines at 0 are skipped, which
            // allows partial dispatch. The catalog revision must still match the director's
            // proposal.
            foreach(var original in p.lines){var line=lines.SingleOrDefault(x=>x.LineId==original.lineId);if(line==null||line.ProductId!=RemotePurchaseFiles.Id(original.productId)||line.QuantityNow<0||line.QuantityNow>N(original.quantity)||Decimal.Round(line.QuantityNow,3)!=line.QuantityNow)throw new InvalidOperationException("Перевірте кількість до відправлення.");if(line.QuantityNow==0)continue;var current=RemotePurchaseDirectory.Product(c,tx,line.ProductId,false);if(current==null||Convert.ToString(current["revision"])!=original.productRevision)throw new InvalidOperationException("Товар змінився. Оновіть заявку директора.");draft.Items.Add(new StockTransferItem{ProductId=line.ProductId,ProductName=Convert.ToString(current["name"]),SentQuantity=line.QuantityNow,Batches=line.SendBatches});}
            if(draft.Items.Count==0)throw new InvalidOperationException("Немає товару до відправлення.");
            // The draft goes to BatchTransferRepository.PrepareDraft before anything is posted.
            // before is a batch snapshot of the source warehouse for these products, taken ahead
            // of the changes. parts collects every batch touched, and both go to Finish at the
            // end.
            BatchTransferRepository.PrepareDraft(c,tx,draft);var scope=new OutPOSt.Data.BatchReadScope(draft.SourceWarehouseId,draft.Items.Select(x=>x.ProductId));var before=BatchExpiryRepository.Read(c,tx,CancellationToken.None,scope);var parts=new HashSet<long>();
            var env=new NetworkTransferEnvelope{id=p.id,sourceStoreId=p.sourceStoreId,targetStoreId=p.targetStoreId,sourceName=p.sourceName,targetName=p.targetName,sourceWarehouseId=p.sourceWarehouseId,targetWarehouseId=p.targetWarehouseId,comment=p.comment,dispatchedAt=now,dispatchedBy=user.DisplayName};
            foreach(StockTransferItem item in draft.Items)
            {
                var proposal=p.lines.Single(x=>RemotePurchaseFiles.Id(x.productId)==item.ProductId);var prod=RemotePurchaseDirectory.Product(c,tx,item.ProductId,false);
                // Stock is the sum of all movements for the product in the source warehouse. With
                // +10 and -7 recorded, the balance is 3, so sending 3.5 throws.
                if(StockQuantityMath.WithoutFloatingPointNoise(Rows(c,tx,"SELECT quantity FROM stock_movements WHERE product_id=@p0 AND warehouse_id=@p1",item.ProductId,draft.SourceWarehouseId).Sum(x=>N(x["quantity"])))<item.SentQuantity)throw new InvalidOperationException(item.ProductName+": недостатньо залишку.");
                var batchGroup=before.Groups.SingleOrDefault(x=>x.ProductId==item.ProductId&&x.WarehouseId==draft.SourceWarehouseId);
                // A product that has flow-controlled batches or any active batch with stock must
                // be sent with explicit batches.
                if(item.Batches.Count==0&&batchGroup!=null&&(batchGroup.FlowControlled||batchGroup.Active.Any(x=>x.Quantity>0)))throw new InvalidOperationException(item.ProductName+": оберіть партії відправлення.");
                // With batches, the cost is their quantity-weighted average rounded to four
                // places: 1 at 10 and 2 at 11 gives 32/3 = 10.6667. Without batches, the catalog
                // cost is used.
                decimal unit=item.Batches.Count>0?Decimal.Round(item.Batches.Sum(x=>x.Quantity*x.UnitCost)/item.SentQuantity,4):N(prod["cost"]);
                var envLine=new NetworkTransferEnvelopeLine{lineId=proposal.lineId,sourceProductId=proposal.productId,code=Convert.ToString(prod["code"]),name=Convert.ToString(prod["name"]),unit=Convert.ToString(prod["unit"]),barcodes=(List<string>)prod["barcodes"],quantity=D(item.SentQuantity),cost=D(unit)};
                // A line without batches posts one negative movement. A line with batches posts
                // one movement per batch at that batch's cost.
                if(item.Batches.Count==0)Movement(c,tx,item.ProductId,draft.SourceWarehouseId,-item.SentQuantity,unit,id,user.Id,now);
                foreach(var a in item.Batches)
                {
                    // batch_key is the source batch id as text, so the primary key allows each
                    // source batch only once per line. These rows are later counted by
                    // AddConsumed.
                    Sql(c,tx,"INSERT INTO network_transfer_batches(document_id,line_id,batch_key,source_batch_id,quantity,snapshot_json) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",id,proposal.lineId,a.SourceBatchId.ToString(),a.SourceBatchId,D(a.Quantity),Json(a));
                    BatchFlowRepository.Change(c,tx,a.SourceBatchId,-a.Quantity,now);parts.Add(a.SourceBatchId);Movement(c,tx,item.ProductId,draft.SourceWarehouseId,-a.Quantity,a.UnitCost,id,user.Id,now);
                    envLine.batches.Add(new NetworkTransferEnvelopeBatch{batchId=a.SourceBatchId.ToString(),number=a.BatchNumber,expiry=a.ExpiryKey,quantity=D(a.Quantity),cost=D(a.UnitCost),supplierName=a.SupplierName??""});
                }
                env.lines.Add(envLine);
            }
            string envJson=Json(env);
            // The serialized envelope must stay within 262144 UTF-8 bytes (256 KiB). Many batches
            // can push it over, and the whole dispatch then rolls back.
            if(System.Text.Encoding.UTF8.GetByteCount(envJson)>262144)throw new InvalidOperationException("Забагато партій для одного переміщення. Розділіть його на декілька документів.");
            // The envelope is validated before the state change. The document then becomes
            // InTransit at revision 1 with the envelope and its hash stored, and the full envelope
            // is queued as the "dispatched" message.
            Validate(env);Sql(c,tx,"UPDATE network_transfer_documents SET state='InTransit',revision=1,envelope_json=@p0,envelope_hash=@p1 WHERE id=@p2",envJson,RemotePurchaseFiles.Sha(envJson),id);Outbox(c,tx,id,1,new{id=p.id,revision=1,action="dispatched",document=env},operation,sha,user.Id,"NETWORK_TRANSFER_DISPATCHED");BatchFlowRepository.Finish(c,tx,before,parts,"Відправлено до іншого магазину",p.id,user.Id,now,scope);tx.Commit();}
        }
        /// <summary>
        /// Posts one receipt for an incoming document that is InTransit or PartiallyReceived at the
        /// caller's revision. Quantities entered here add to the running totals kept in
        /// receipt_json, so the transfer can be received in several rounds.
        /// </summary>
        public static void Receive(User user,long id,int revision,List<NetworkTransferReviewLine> lines,Guid operation,long receivingWarehouse=0)
        {
            if(operation==Guid.Empty||lines==null||lines.Any(x=>x==null))throw new InvalidDataException("Перевірте операцію та рядки приймання.");
            // The hash includes the receiving warehouse, so replaying an operation id with another
            // warehouse throws.
            string sha=RemotePurchaseFiles.Sha(Json(new{id,revision,userId=user?.Id,receivingWarehouseId=receivingWarehouse,lines}));
            using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Demand(c,tx,user);Schema(c,tx);if(Retry(c,tx,id,operation,sha)){tx.Commit();return;}
            var row=Document(c,tx,id);var direction=Convert.ToString(row["direction"]);if(direction != "in" || !new[]{"InTransit","PartiallyReceived"}.Contains(Convert.ToString(row["state"])) || Convert.ToInt32(row["revision"])!=revision) throw new InvalidOperationException("Стан приймання змінився.");
            // The target store in the envelope must be this database's store.
            var env=Parse<NetworkTransferEnvelope>(Convert.ToString(row["envelope_json"]));if(Convert.ToString(Sql(c,tx,"SELECT value FROM app_meta WHERE key='accounting_store_global_id'"))!=env.targetStoreId)throw new InvalidOperationException("Переміщення належить іншій базі.");
            if(lines==null||lines.Count!=env.lines.Count||lines.Select(x=>x.LineId).Distinct().Count()!=env.lines.Count)throw new InvalidOperationException("Перевірте кожен відправлений рядок.");
            var prior=row["receipt_json"]==null?new NetworkTransferReceipt():Parse<NetworkTransferReceipt>(Convert.ToString(row["receipt_json"]));
            TextValue(user.DisplayName,250,true);
            var receipt=new NetworkTransferReceipt{at=DateTime.UtcNow.ToString("o"),acceptedBy=user.DisplayName};bool changed=false,complete=true;
            // The warehouse is chosen in this order: an explicit argument, then the warehouse of
            // the earlier receipt, then the envelope target.
            long warehouse=receivingWarehouse>0?receivingWarehouse:RemotePurchaseFiles.Id(prior.warehouseId??env.targetWarehouseId);
            Warehouse(c,tx,warehouse.ToString());
            // Once anything has been received, later rounds must use the same warehouse, because
            // stock already received is not moved automatically.
            if(prior.lines.Any(x=>N(x.received)>0)&&prior.warehouseId!=null&&prior.warehouseId!=warehouse.ToString())throw new InvalidOperationException("Продовжуйте приймання на той самий склад; уже прийнятий товар не переміщується автоматично.");
            receipt.warehouseId=warehouse.ToString();receipt.warehouseName=Convert.ToString(Rows(c,tx,"SELECT name FROM warehouses WHERE id=@p0",warehouse).Single()["name"]);
            // Only mapped lines (ProductId > 0) go into the batch snapshot scope for the receiving
            // warehouse.
            var ids=lines.Where(x=>x.ProductId>0).Select(x=>x.ProductId);var scope=new OutPOSt.Data.BatchReadScope(warehouse,ids);var before=BatchExpiryRepository.Read(c,tx,CancellationToken.None,scope);var parts=new HashSet<long>();
            foreach(var sent in env.lines)
            {
                // Single throws if a sent line has no matching submitted line. The amount now may
                // not exceed what remains: with 10 sent and 6 already received, at most 4 can be
                // entered.
                var line=lines.Single(x=>x.LineId==sent.lineId);var old=prior.lines.SingleOrDefault(x=>x.lineId==sent.lineId);decimal done=old==null?0:N(old.received);if(line.QuantityNow<0||Decimal.Round(line.QuantityNow,3)!=line.QuantityNow||line.QuantityNow>N(sent.quantity)-done)throw new InvalidOperationException(sent.name+": перевірте фактично отриману кількість.");
                // received is cumulative, and the mapping from the earlier receipt is carried over
                // until this round sets it.
                var receiptLine=new NetworkTransferReceiptLine{lineId=sent.lineId,productId=old==null?null:old.productId,productCode=old==null?null:old.productCode,received=D(done+line.QuantityNow)};
                if(line.QuantityNow>0)
                {
                    var product=RemotePurchaseDirectory.Product(c,tx,line.ProductId,false);
                    // The product must exist, still have the revision Review showed, and use the
                    // sent unit.
                    if(product==null||Convert.ToString(product["revision"])!=line.ProductRevision||!Convert.ToString(product["unit"]).Trim().Equals(sent.unit.Trim(),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(sent.name+": зіставте актуальний товар з такою ж одиницею виміру.");
                    // A line's mapping is fixed after its first receipt. changed records that this
                    // round receives at least one line.
                    if(done>0&&old.productId!=line.ProductId.ToString())throw new InvalidOperationException("Не можна змінювати зіставлення вже прийнятого товару.");
                    receiptLine.productId=line.ProductId.ToString();receiptLine.productCode=Convert.ToString(product["code"]);changed=true;
                }
                // Every sent batch needs exactly one receive row, even on lines with nothing
                // received now.
                if(line.ReceiveBatches == null || line.ReceiveBatches.Count != sent.batches.Count || line.ReceiveBatches.Select(x=>x.AllocationId).Distinct().Count()!=sent.batches.Count)throw new InvalidOperationException("Перевірте кожну партію приймання.");
                if(sent.batches.Count>0)
                {
                    // The batch amounts must add up to the line amount entered now.
                    if(line.ReceiveBatches.Sum(x=>x.ReceiveNow)!=line.QuantityNow)throw new InvalidOperationException("Кількість партій не збігається з рядком.");
                    foreach(NetworkTransferEnvelopeBatch b in sent.batches)
                    {
                        var allocation=line.ReceiveBatches.SingleOrDefault(x=>x.AllocationId.ToString()==b.batchId)??throw new InvalidOperationException("Невідома партія.");
                        // The per-batch limit works like the line limit: a batch sent at 5 with 2
                        // already received accepts at most 3.
                        var oldBatch=old==null?null:old.batches.SingleOrDefault(x=>x.batchId==b.batchId);decimal doneBatch=oldBatch==null?0:N(oldBatch.received);if(allocation.ReceiveNow<0||Decimal.Round(allocation.ReceiveNow,3)!=allocation.ReceiveNow||allocation.ReceiveNow>N(b.quantity)-doneBatch)throw new InvalidOperationException("Перевірте кількість партії.");
                        receiptLine.batches.Add(new NetworkTransferReceiptBatch{batchId=b.batchId,received=D(doneBatch+allocation.ReceiveNow)});
                        if(allocation.ReceiveNow==0)continue;
                        // The first receipt of a sent batch creates a new batch in the receiving
                        // warehouse, holding only the amount received now, plus a link row. Later
                        // rounds add to that same target batch and update the link's
                        // received_quantity.
                        var link=Rows(c,tx,"SELECT target_batch_id FROM network_transfer_batches WHERE document_id=@p0 AND line_id=@p1 AND batch_key=@p2",id,sent.lineId,b.batchId).SingleOrDefault();long target;
                        // The snapshot keeps the sender's batch details and the cumulative
                        // received amount. AddIncoming later returns it keyed by the target batch.
                        var batchSnapshot=new TransferBatchAllocation{SourceBatchId=long.Parse(b.batchId),BatchNumber=b.number,ExpiryKey=b.expiry,Quantity=N(b.quantity),ReceivedQuantity=doneBatch+allocation.ReceiveNow,UnitCost=N(b.cost),SupplierId=null,SupplierName=b.supplierName,SourceDisplay="Магазин "+env.sourceName+" · "+env.id,Comment=env.comment};
                        if(link==null)
                        {
                            target=Convert.ToInt64(Sql(c,tx,"INSERT INTO inventory_batches(product_id,warehouse_id,batch_number,expiry_date,quantity,unit_cost,supplier_id,purchase_session_id,comment,created_by,created_at,updated_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,NULL,NULL,@p6,@p7,@p8,@p8);SELECT last_insert_rowid();",line.ProductId,warehouse,b.number,b.expiry??"",D(allocation.ReceiveNow),b.cost,"З магазину "+env.sourceName+" · "+env.id,user.Id,receipt.at));
                            Sql(c,tx,"INSERT INTO inventory_batch_control(batch_id,legacy) VALUES(@p0,0)",target);
                            Sql(c,tx,"INSERT INTO network_transfer_batches(document_id,line_id,batch_key,target_batch_id,quantity,received_quantity,snapshot_json) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6)",id,sent.lineId,b.batchId,target,b.quantity,D(doneBatch+allocation.ReceiveNow),Json(batchSnapshot));
                        }else{target=Convert.ToInt64(link["target_batch_id"]);BatchFlowRepository.Change(c,tx,target,allocation.ReceiveNow,receipt.at);Sql(c,tx,"UPDATE network_transfer_batches SET received_quantity=@p0,snapshot_json=@p1 WHERE document_id=@p2 AND line_id=@p3 AND batch_key=@p4",D(doneBatch+allocation.ReceiveNow),Json(batchSnapshot),id,sent.lineId,b.batchId);}
                        // The movement uses the sender's batch cost, and the target batch joins
                        // parts for Finish.
                        parts.Add(target);Movement(c,tx,line.ProductId,warehouse,allocation.ReceiveNow,N(b.cost),id,user.Id,receipt.at);
                    }
                }
                else if(line.QuantityNow>0)
                {
                    var existing=before.Groups.SingleOrDefault(x=>x.ProductId==line.ProductId&&x.WarehouseId==warehouse);
                    // An unbatched line is refused if the receiving warehouse tracks batches for
                    // that product. Otherwise it posts one movement at the envelope line cost.
                    if(existing!=null&&(existing.FlowControlled||existing.Active.Any(x=>x.Quantity>0)))throw new InvalidOperationException(sent.name+": одержувач веде партії, а відправник їх не передав. Уточніть партії перед прийманням.");
                    Movement(c,tx,line.ProductId,warehouse,line.QuantityNow,N(sent.cost),id,user.Id,receipt.at);
                }
                // complete stays true only if every line's running total equals its sent quantity.
                complete&=N(receiptLine.received)==N(sent.quantity);receipt.lines.Add(receiptLine);
            }
            // A round with nothing received throws. The exception rolls back everything posted in
            // it.
            if(!changed)throw new InvalidOperationException("Укажіть фактично прийняті кількості.");
            if(System.Text.Encoding.UTF8.GetByteCount(Json(receipt))>262144)throw new InvalidDataException("Результат приймання завеликий; зверніться до підтримки до проведення.");
            // Each receipt raises the revision by one (0→1→2…), so each partial receipt queues its
            // own outbox message. The state becomes Received or PartiallyReceived.
            int next=revision+1;Sql(c,tx,"UPDATE network_transfer_documents SET state=@p0,revision=@p1,receipt_json=@p2 WHERE id=@p3",complete?"Received":"PartiallyReceived",next,Json(receipt),id);Outbox(c,tx,id,next,new{id=env.id,revision=next,action="received",receipt},operation,sha,user.Id,"NETWORK_TRANSFER_RECEIVED");BatchFlowRepository.Finish(c,tx,before,parts,"Прийнято з іншого магазину",env.id,user.Id,receipt.at,scope);tx.Commit();}
        }
        /// <summary>
        /// Lets the batch helpers below run on databases where Schema has never been called.
        /// </summary>
        static bool HasTables(SqliteConnection c,SqliteTransaction tx)
        {
            return Rows(c,tx,"SELECT name FROM sqlite_master WHERE type='table' AND name='network_transfer_batches'").Count>0;
        }
        /// <summary>
        /// Adds the amount each source batch sent in network transfers to the totals already in
        /// values. Sending 2 and then 1.5 from batch 7 adds 3.5. Receive rows have no source batch
        /// and drop out of the join. A null scope appends nothing, so no filter is added.
        /// </summary>
        internal static void AddConsumed(SqliteConnection c,SqliteTransaction tx,Dictionary<long,decimal> values,BatchReadScope scope)
        {
            if(!HasTables(c,tx))return;
            foreach(var row in Rows(c,tx,"SELECT n.source_batch_id,n.quantity FROM network_transfer_batches n JOIN inventory_batches b ON b.id=n.source_batch_id"+scope?.Where("b.")))
            {
                long id=Convert.ToInt64(row["source_batch_id"]);decimal old;values[id]=(values.TryGetValue(id,out old)?old:0)+N(row["quantity"]);
            }
        }
        /// <summary>
        /// Receive rows only. Dictionary.Add throws on a repeated key, and target_batch_id is
        /// UNIQUE in the schema, so each target batch appears once.
        /// </summary>
        internal static void AddIncoming(SqliteConnection c,SqliteTransaction tx,Dictionary<long,TransferBatchAllocation> values,BatchReadScope scope)
        {
            if(!HasTables(c,tx))return;
            foreach(var row in Rows(c,tx,"SELECT n.target_batch_id,n.snapshot_json FROM network_transfer_batches n JOIN inventory_batches b ON b.id=n.target_batch_id"+scope?.Where("b.")))
            {
                var a=Parse<TransferBatchAllocation>(Convert.ToString(row["snapshot_json"]));a.DestinationBatchId=Convert.ToInt64(row["target_batch_id"]);values.Add(a.DestinationBatchId.Value,a);
            }
        }
        internal static void DemandPurchaseUnpostSafe(SqliteConnection c,SqliteTransaction tx,long session)
        {
            // Blocks unposting a purchase session once any of its batches has been sent to another
            // store.
            if(HasTables(c,tx)&&Rows(c,tx,"SELECT n.document_id FROM network_transfer_batches n JOIN inventory_batches b ON b.id=n.source_batch_id WHERE b.purchase_session_id=@p0 LIMIT 1",session).Count>0)throw new InvalidOperationException("Товар із сесії вже передано іншому магазину. Розпроведення пошкодить партійний облік.");
        }
        /// <summary>
        /// Applies at most two receiver confirmations per call, each in its own transaction.
        /// Transfers unknown here are skipped without an acknowledgement. The store must be the
        /// source, and the receipt must cover every envelope line.
        /// </summary>
        public static async Task ApplyRemoteReceipts(RemotePurchaseClient client,RemotePurchaseSettings settings,List<NetworkTransferRemoteReceipt> states,CancellationToken ct)
        {
            if(states==null)return;
            if(states.Count>2)throw new InvalidDataException("Завеликий пакет підтверджень.");
            foreach(var state in states)
            {
                using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Schema(c,tx);
                var row=Rows(c,tx,"SELECT * FROM network_transfer_documents WHERE transfer_id=@p0 AND direction='out'",state.id).SingleOrDefault();if(row==null)continue;
                var env=Parse<NetworkTransferEnvelope>(Convert.ToString(row["envelope_json"]));
                if(env.sourceStoreId!=settings.StoreId||state.receipt==null||state.receipt.lines==null||state.receipt.lines.Count!=env.lines.Count||!new[]{"partiallyReceived","received"}.Contains(state.state))throw new InvalidDataException("Некоректне підтвердження одержувача.");
                NetworkTransferReceipt old=row["receipt_json"]==null?new NetworkTransferReceipt():Parse<NetworkTransferReceipt>(Convert.ToString(row["receipt_json"]));
                foreach(var l in env.lines)
                {
                    var nl=state.receipt.lines.SingleOrDefault(x=>x.lineId==l.lineId)??throw new InvalidDataException("Підтверджено інший товар.");
                    // Received amounts may only grow and may not pass the sent quantity: an
                    // earlier 4 followed by 3 is rejected.
                    var ol=old.lines.SingleOrDefault(x=>x.lineId==l.lineId);if(N(nl.received)<(ol==null?0:N(ol.received))||N(nl.received)>N(l.quantity))throw new InvalidDataException("Некоректна кількість підтвердження.");
                }
                string js=Json(state.receipt);int revision=Convert.ToInt32(row["remote_revision"]);
                if(state.revision<revision)throw new InvalidDataException("Застаріле підтвердження.");
                // A repeated revision is accepted only with identical JSON, so a redelivered
                // confirmation just rewrites the same values.
                if(state.revision==revision&&Convert.ToString(row["receipt_json"])!=js)throw new InvalidDataException("Версія підтвердження вже має інші дані.");
                Sql(c,tx,"UPDATE network_transfer_documents SET state=@p0,remote_revision=@p1,receipt_json=@p2 WHERE id=@p3",state.state=="received"?"Received":"PartiallyReceived",state.revision,js,row["id"]);
                tx.Commit();
                }
                // The acknowledgement is sent after the commit. If it fails, the local update
                // stays, and a later redelivery passes the identical-JSON check.
                await client.Send<Dictionary<string,object>>("network-state",new{sourceId=settings.SourceId,transferId=state.id,revision=state.revision,kind="receiptSeen"},ct).ConfigureAwait(false);
            }
        }
        public static async Task SendPending(RemotePurchaseClient client,RemotePurchaseSettings settings,CancellationToken ct)
        {
            // Takes up to 20 unsent messages in document and revision order within a short
            // transaction. The network calls then run outside any transaction.
            List<Dictionary<string,object>> rows;using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Schema(c,tx);rows=Rows(c,tx,"SELECT document_id,revision,payload_json FROM network_transfer_outbox WHERE sent=0 ORDER BY document_id,revision LIMIT 20");tx.Commit();}
            foreach(var row in rows)
            {
                var envelope=Parse<Dictionary<string,object>>(Convert.ToString(row["payload_json"]));
                // sourceId is added at send time; it is not part of the stored payload.
                envelope["sourceId"]=settings.SourceId;
                var result=await client.Send<Dictionary<string,object>>("network-state",envelope,ct).ConfigureAwait(false);
                // Both "ok" and "accepted" must be the boolean true. Otherwise the method throws
                // and the remaining rows wait for the next call.
                object ok,accepted;if(!(result.TryGetValue("ok",out ok)&&ok is bool&&(bool)ok&&result.TryGetValue("accepted",out accepted)&&accepted is bool&&(bool)accepted))throw new InvalidDataException("Сервер не підтвердив приймання стану переміщення.");
                // Only the exact row sent is marked, matched on its payload too. A failure between
                // the send and this update makes the next call send the row again.
                using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Sql(c,tx,"UPDATE network_transfer_outbox SET sent=1 WHERE document_id=@p0 AND revision=@p1 AND payload_json=@p2",row["document_id"],row["revision"],row["payload_json"]);tx.Commit();}
            }
        }
    }
}
