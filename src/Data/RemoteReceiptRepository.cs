/*
 * Keeps one receipt row per remotely imported purchase session. The original payload is frozen by
 * triggers, and the status moves from pending to accepted or declined. Review and
 * ApproveAfterLocalReview hash a snapshot of the draft session. DemandAcceptance later compares
 * that hash with a fresh one before RecordAcceptance stores the posted lines as evidence. After
 * acceptance, rro_state follows the device queue through SetMiniState and RefreshMiniQueue, and
 * each of these updates increments revision. SendPending then pushes rows whose revision is ahead
 * of delivered_revision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;
using OutPOSt.Security;
namespace OutPOSt.Data
{
    public static class RemoteReceiptRepository
    {
        static object Scalar(SqliteConnection c,SqliteTransaction tx,string sql,params object[] args){return RemotePurchaseRepository.Scalar(c,tx,sql,args);}
        public static void Schema(SqliteConnection c,SqliteTransaction tx)
        {
            using(var cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                // session_id and command_id are UNIQUE and (store_id, entity_id) is the key, so
                // importing the same command, session or entity twice fails the INSERT. The first
                // trigger aborts any update that touches identity or original columns. The second
                // aborts changes to acceptance columns only once accepted_json is set, so the
                // first acceptance write is allowed and every later one is blocked.
                cmd.CommandText=
                    "CREATE TABLE IF NOT EXISTS remote_purchase_receipts(\n"+
                    "store_id TEXT NOT NULL,entity_id TEXT NOT NULL,command_id TEXT NOT NULL UNIQUE,payload_hash TEXT NOT NULL,\n"+
                    "original_json TEXT NOT NULL,session_id INTEGER NOT NULL UNIQUE REFERENCES purchase_sessions(id),\n"+
                    "sender TEXT NOT NULL,imported_at TEXT NOT NULL,status TEXT NOT NULL DEFAULT 'pending',\n"+
                    "accepted_by INTEGER,accepted_name TEXT,accepted_at TEXT,accepted_json TEXT,reason TEXT NOT NULL DEFAULT '',\n"+
                    "rro_state TEXT NOT NULL DEFAULT 'awaitingAcceptance',rro_at TEXT,revision INTEGER NOT NULL DEFAULT 0,\n"+
                    "delivered_revision INTEGER NOT NULL DEFAULT 0,PRIMARY KEY(store_id,entity_id));\n"+
                    "CREATE TRIGGER IF NOT EXISTS remote_receipt_original_immutable BEFORE UPDATE OF original_json,payload_hash,command_id,entity_id,store_id,session_id,sender ON remote_purchase_receipts BEGIN SELECT RAISE(ABORT,'Original remote receipt is immutable'); END;\n"+
                    "CREATE TRIGGER IF NOT EXISTS remote_receipt_acceptance_immutable BEFORE UPDATE OF accepted_by,accepted_name,accepted_at,accepted_json ON remote_purchase_receipts WHEN OLD.accepted_json IS NOT NULL BEGIN SELECT RAISE(ABORT,'Acceptance evidence is immutable'); END;";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// The table is only created on the first import, so readers check sqlite_master first and
        /// treat a missing table as "no remote receipts".
        /// </summary>
        static bool Exists(SqliteConnection c,SqliteTransaction tx)
        {
            return Convert.ToInt64(Scalar(c,tx,
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='remote_purchase_receipts'"))!=0;
        }
        /// <summary>
        /// True for a session with a receipt row in any status, not just pending ones.
        /// </summary>
        public static bool IsIncoming(long session)
        {
            using(var c=Database.OpenConnection())return Exists(c,null)&&
                Scalar(c,null,"SELECT entity_id FROM remote_purchase_receipts WHERE session_id=@p0",session)!=null;
        }
        /// <summary>
        /// Schema runs inside the caller's transaction so the very first import can insert. status
        /// and rro_state take their column defaults (pending, awaitingAcceptance), and the import
        /// time is stored as UTC round-trip text.
        /// </summary>
        public static void RecordIncoming(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand cmd,string store,long session)
        {
            Schema(c,tx);
            Scalar(c,tx,"INSERT INTO remote_purchase_receipts(store_id,entity_id,command_id,payload_hash,original_json,session_id,sender,imported_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                store,cmd.entityId,cmd.id,cmd.payloadHash,cmd.payloadJson,session,cmd.actorId,DateTime.UtcNow.ToString("o"));
        }
        /// <summary>
        /// Serialized whole to compute the fingerprint, so any change to what these properties hold
        /// changes every hash. barcodes and catalog stay null in posted snapshots.
        /// </summary>
        sealed class ReceiptSnapshot
        {
            public Dictionary<string,object> header{get;set;}
            public List<Dictionary<string,object>> lines{get;set;}
            public List<Dictionary<string,object>> barcodes{get;set;}
            public List<Dictionary<string,object>> catalog{get;set;}
        }
        /// <summary>
        /// With posted false it reads the draft items plus their barcodes and the catalog rows they
        /// reference, which is the data a reviewer sees and approves. With posted true it reads the
        /// committed purchase_items instead, for acceptance evidence. Single throws if the session
        /// or its purchase row is missing.
        /// </summary>
        static ReceiptSnapshot Snapshot(SqliteConnection c,SqliteTransaction tx,long session,bool posted)
        {
            var header=RemotePurchaseDirectory.Query(c,tx,
                "SELECT ps.id,ps.number,ps.session_date,ps.total_cost,ps.comment,p.supplier_id,p.supplier_name,p.warehouse_id,COALESCE(ps.document_number,p.document_number,'') document_number "+
                "FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.id="+session).Single();
            // Every query has an ORDER BY so identical data always serializes, and therefore
            // hashes, identically.
            var lines=RemotePurchaseDirectory.Query(c,tx,posted?
                "SELECT i.id,i.product_id,p.internal_code,p.name,p.unit_name,i.quantity,i.unit_cost,i.retail_price,i.line_total,i.mini_t400_tax_number "+
                "FROM purchase_items i JOIN products p ON p.id=i.product_id WHERE i.session_id="+session+" ORDER BY i.id":
                "SELECT * FROM purchase_session_draft_items WHERE session_id="+session+" ORDER BY id");
            var barcodes=posted?null:RemotePurchaseDirectory.Query(c,tx,
                "SELECT * FROM purchase_session_draft_barcodes WHERE draft_item_id IN "+
                "(SELECT id FROM purchase_session_draft_items WHERE session_id="+session+") ORDER BY draft_item_id,barcode");
            var catalog=posted?null:RemotePurchaseDirectory.Query(c,tx,
                "SELECT id,internal_code,name,unit_name,is_active,retail_price,minimum_price,mini_t400_tax_number "+
                "FROM products WHERE id IN (SELECT product_id FROM purchase_session_draft_items WHERE session_id="+session+") ORDER BY id");
            return new ReceiptSnapshot{header=header,lines=lines,barcodes=barcodes,catalog=catalog};
        }
        /// <summary>
        /// The fingerprint is computed before any row is touched. The lines are then copied so that
        /// adding catalog_retail_price for display cannot alter the hashed snapshot. The
        /// transaction only gives one consistent read; Commit writes nothing.
        /// </summary>
        public static RemotePurchaseReviewData Review(long session)
        {
            using(var c=Database.OpenConnection())
            using(var tx=c.BeginTransaction())
            {
                var snapshot=Snapshot(c,tx,session,false);
                string fingerprint=RemotePurchaseFiles.Sha(RemotePurchaseFiles.Json().Serialize(snapshot));
                var lines=snapshot.lines.Select(row=>new Dictionary<string,object>(row)).ToList();
                foreach(var row in lines)
                {
                    // Lines with no matching catalog product, such as those with no product, get a
                    // null catalog price rather than failing.
                    var current=snapshot.catalog.FirstOrDefault(p=>Convert.ToInt64(p["id"])==Convert.ToInt64(row["product_id"]??0));
                    row["catalog_retail_price"]=current==null?null:current["retail_price"];
                }
                tx.Commit();
                return new RemotePurchaseReviewData{Number=Convert.ToString(snapshot.header["number"]),Fingerprint=fingerprint,Lines=lines};
            }
        }
        /// <summary>
        /// Goes through invariant text so values stored as REAL, INTEGER or TEXT all become
        /// decimals: 12.5 becomes "12.5" and then 12.5m. Float also admits exponents like "1E-05".
        /// A null value converts to an empty string and Parse throws.
        /// </summary>
        static decimal Money(object value){return decimal.Parse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture);}
        /// <summary>
        /// Runs for each line with a positive product id. The product must still exist and be
        /// active, and the entered price may not fall below the minimum. If the store price moved
        /// away from the current_retail_price recorded on the line, the entered price must equal
        /// the new store price. Example: recorded 100, store now 110, entered 105 throws, while
        /// entered 110 passes. With the store still at 100, entered 105 passes.
        /// </summary>
        static void DemandCurrentPrices(ReceiptSnapshot snapshot)
        {
            foreach(var row in snapshot.lines)
            {
                long product=Convert.ToInt64(row["product_id"]??0);
                if(product<=0)continue;
                var current=snapshot.catalog.SingleOrDefault(p=>Convert.ToInt64(p["id"])==product);
                if(current==null||Convert.ToInt64(current["is_active"])!=1)
                    throw new InvalidOperationException("Товар «"+row["product_name"]+"» змінився або вимкнений. Перевірте позицію в сесії.");
                decimal enteredPrice=Money(row["retail_price"]),currentPrice=Money(current["retail_price"]);
                if(enteredPrice<Money(current["minimum_price"]))
                    throw new InvalidOperationException("Перевірте мінімальну ціну товару «"+row["product_name"]+"».");
                if(currentPrice!=Money(row["current_retail_price"])&&enteredPrice!=currentPrice)
                    throw new InvalidOperationException("Ціна товару «"+row["product_name"]+"» вже змінилася у магазині до "+currentPrice.ToString("0.00")+AccountingCurrency.Text(" грн. Поверніться в сесію й перевірте актуальну роздрібну ціну."));
            }
        }
        /// <summary>
        /// Writes nothing. It checks, in order, the physical-check flag, the actor reloaded from
        /// the database (not the passed object), that the actor is active and has permission, a
        /// pending status, an unchanged fingerprint and the price rules. Only then does it issue a
        /// token binding session, user and hash.
        /// </summary>
        public static RemotePurchaseAcceptance ApproveAfterLocalReview(long session,User actor,bool physicallyChecked,string expectedFingerprint)
        {
            if(!physicallyChecked)throw new InvalidOperationException("Підтвердіть фактичне приймання товару.");
            using(var c=Database.OpenConnection())
            using(var tx=c.BeginTransaction())
            {
                User current=new UserRepository().GetById(c,actor==null?0:actor.Id);
                if(current==null||!current.IsActive)throw new UnauthorizedAccessException("Увійдіть своїм обліковим записом.");
                PermissionService.Demand(current,"purchases.post","приймання поставки");
                if(!Exists(c,tx)||Convert.ToString(Scalar(c,tx,"SELECT status FROM remote_purchase_receipts WHERE session_id=@p0",session))!="pending")
                    throw new InvalidOperationException("Поставка вже прийнята або відхилена.");
                var snapshot=Snapshot(c,tx,session,false);
                string fingerprint=RemotePurchaseFiles.Sha(RemotePurchaseFiles.Json().Serialize(snapshot));
                // An empty expected fingerprint is refused, so approval cannot happen without a
                // prior Review.
                if(string.IsNullOrEmpty(expectedFingerprint)||fingerprint!=expectedFingerprint)
                    throw new InvalidOperationException("Дані поставки або каталогу змінилися під час перевірки. Поверніться до сесії та перевірте її знову.");
                DemandCurrentPrices(snapshot);
                tx.Commit();
                return new RemotePurchaseAcceptance(session,current.Id,fingerprint);
            }
        }
        /// <summary>
        /// Returns false when the session has no receipt, meaning an ordinary local purchase. It
        /// returns true when the token matches and throws otherwise. The snapshot is rebuilt in the
        /// caller's transaction, so any draft or catalog edit made after approval breaks the hash
        /// and demands a new review.
        /// </summary>
        internal static bool DemandAcceptance(SqliteConnection c,SqliteTransaction tx,long session,long user,RemotePurchaseAcceptance approval)
        {
            if(!Exists(c,tx)||Scalar(c,tx,"SELECT entity_id FROM remote_purchase_receipts WHERE session_id=@p0",session)==null)return false;
            if(Convert.ToString(Scalar(c,tx,"SELECT status FROM remote_purchase_receipts WHERE session_id=@p0",session))!="pending"||
               approval==null||approval.SessionId!=session||approval.UserId!=user||
               approval.SnapshotHash!=RemotePurchaseFiles.Sha(RemotePurchaseFiles.Json().Serialize(Snapshot(c,tx,session,false))))
                throw new UnauthorizedAccessException("Віддалену поставку має перевірити продавець у вікні сесії. Після зміни позицій потрібне нове підтвердження.");
            return true;
        }
        /// <summary>
        /// The evidence snapshot reads purchase_items, so it holds the posted lines only when
        /// called after they are written. The status guard in the UPDATE makes a second call leave
        /// the row unchanged.
        /// </summary>
        internal static void RecordAcceptance(SqliteConnection c,SqliteTransaction tx,long session,long user)
        {
            var actor=new UserRepository().GetById(c,user);PermissionService.Demand(actor,"purchases.post","приймання поставки");
            string now=DateTime.UtcNow.ToString("o");
            string json=RemotePurchaseFiles.Json().Serialize(Snapshot(c,tx,session,true));
            // accepted_name falls back to Login when DisplayName is null; rro_state becomes
            // awaitingConfirmation, which CanAutoSync treats as not yet allowed.
            Scalar(c,tx,"UPDATE remote_purchase_receipts SET status='accepted',accepted_by=@p0,accepted_name=@p1,accepted_at=@p2,accepted_json=@p3,rro_state='awaitingConfirmation',revision=revision+1 WHERE session_id=@p4 AND status='pending'",user,actor.DisplayName??actor.Login,now,json,session);
            // The audit detail stores the hash of exactly the JSON written above, so the stored
            // evidence can later be matched to this entry.
            Scalar(c,tx,"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,'REMOTE_PURCHASE_PHYSICALLY_ACCEPTED','PurchaseSession',@p1,@p2,@p3)",user,session,"review="+RemotePurchaseFiles.Sha(json),now);
        }
        /// <summary>
        /// Non-remote sessions (no table or no row) may always sync. Remote ones may sync only once
        /// their state is approved or attention, so awaitingConfirmation, synced, deferred and the
        /// other states return false.
        /// </summary>
        public static bool CanAutoSync(SqliteConnection c,SqliteTransaction tx,long session)
        {
            if(!Exists(c,tx))return true;
            var state=Scalar(c,tx,"SELECT rro_state FROM remote_purchase_receipts WHERE session_id=@p0",session) as string;
            return state==null||state=="approved"||state=="attention";
        }
        public static void SetMiniState(long session,string state)
        {
            // The whitelist excludes awaitingAcceptance, awaitingConfirmation and notApplicable,
            // so those states are set only by the code in this class.
            if(!new[]{"approved","synced","deferred","attention","notConfigured","noPermission"}.Contains(state))throw new ArgumentException("state");
            using(var c=Database.OpenConnection())
            using(var tx=Database.BeginWriteTransaction(c))
            {
                if(!Exists(c,tx))return;
                // Only accepted rows change, and only when the state actually differs, so
                // repeating the same state does not bump revision and trigger another send.
                Scalar(c,tx,"UPDATE remote_purchase_receipts SET rro_state=@p0,rro_at=@p1,revision=revision+1 WHERE session_id=@p2 AND status='accepted' AND rro_state<>@p0",state,DateTime.UtcNow.ToString("o"),session);
                tx.Commit();
            }
        }
        /// <summary>
        /// Accepted remote receipts cannot be unposted; pending, declined or local sessions pass
        /// silently.
        /// </summary>
        public static void DemandUnpostAllowed(SqliteConnection c,SqliteTransaction tx,long session)
        {
            if(Exists(c,tx)&&Scalar(c,tx,"SELECT entity_id FROM remote_purchase_receipts WHERE session_id=@p0 AND status='accepted'",session)!=null)
                throw new InvalidOperationException("Підтверджене приймання віддаленої поставки зберігається як незмінний доказ. Виправлення оформіть окремим документом.");
        }
        /// <summary>
        /// This applies only to accepted rows in approved or attention that have at least one job.
        /// If any job is in Attention the row becomes attention. If all jobs are Confirmed it
        /// becomes synced. Otherwise it is left alone. Examples: Confirmed plus Pending changes
        /// nothing, Confirmed plus Attention gives attention, and two Confirmed give synced.
        /// </summary>
        internal static void RefreshMiniQueue(SqliteConnection c,SqliteTransaction tx,long session)
        {
            if(!Exists(c,tx))return;
            Scalar(c,tx,
                "UPDATE remote_purchase_receipts SET rro_state=CASE "+
                "WHEN EXISTS(SELECT 1 FROM mini_t400_product_jobs WHERE session_id=@p0 AND status='Attention') THEN 'attention' "+
                "ELSE 'synced' END,rro_at=@p1,revision=revision+1 "+
                "WHERE session_id=@p0 AND status='accepted' AND rro_state IN ('approved','attention') "+
                "AND EXISTS(SELECT 1 FROM mini_t400_product_jobs WHERE session_id=@p0) "+
                "AND (EXISTS(SELECT 1 FROM mini_t400_product_jobs WHERE session_id=@p0 AND status='Attention') "+
                "OR NOT EXISTS(SELECT 1 FROM mini_t400_product_jobs WHERE session_id=@p0 AND status<>'Confirmed'))",
                session,DateTime.UtcNow.ToString("o"));
        }
        /// <summary>
        /// Returns false for sessions that are not remote receipts and true only for declined ones.
        /// It throws for accepted and pending rows, with a different message for each.
        /// </summary>
        internal static bool DemandDeleteAllowed(SqliteConnection c,SqliteTransaction tx,long session)
        {
            if(!Exists(c,tx))return false;
            var state=Scalar(c,tx,"SELECT status FROM remote_purchase_receipts WHERE session_id=@p0",session);
            if(state==null)return false;
            if(Convert.ToString(state)=="declined")return true;
            throw new InvalidOperationException(Convert.ToString(state)=="accepted"?
                "Підтверджене приймання поставки та його історію не можна видалити.":
                "Спочатку відхиліть поставку з причиною у вікні «Віддалені поставки», після цього чернетку можна видалити зі списку.");
        }
        public static void Reject(long session,User actor,string reason)
        {
            // A null reason becomes empty, and after trimming it must be 3 to 1000 characters
            // long.
            reason=(reason??"").Trim();
            if(reason.Length<3||reason.Length>1000)throw new InvalidOperationException("Вкажіть причину відхилення.");
            using(var c=Database.OpenConnection())
            using(var tx=Database.BeginWriteTransaction(c))
            {
                User current=new UserRepository().GetById(c,actor==null?0:actor.Id);
                if(current==null||!current.IsActive)throw new UnauthorizedAccessException();
                PermissionService.Demand(current,"purchases.post","відхилення поставки");
                if(Convert.ToString(Scalar(c,tx,"SELECT status FROM remote_purchase_receipts WHERE session_id=@p0",session))!="pending")
                    throw new InvalidOperationException("Поставка вже прийнята або відхилена.");
                string now=DateTime.UtcNow.ToString("o");
                // The accepted_* columns record who declined, while accepted_json stays null.
                // rro_state becomes notApplicable, so the device-sync updates above no longer
                // match this row.
                Scalar(c,tx,"UPDATE remote_purchase_receipts SET status='declined',accepted_by=@p0,accepted_name=@p1,accepted_at=@p2,reason=@p3,rro_state='notApplicable',revision=revision+1 WHERE session_id=@p4 AND status='pending'",current.Id,current.DisplayName??current.Login,now,reason,session);
                Scalar(c,tx,"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,'REMOTE_PURCHASE_DECLINED','PurchaseSession',@p1,@p2,@p3)",current.Id,session,reason,now);
                tx.Commit();
            }
        }
        public static RemotePurchaseDraft Original(long session)
        {
            // Returns the payload exactly as first imported; the immutability trigger keeps
            // original_json unchanged after insert.
            using(var c=Database.OpenConnection())return RemotePurchaseFiles.Json().Deserialize<RemotePurchaseDraft>((string)Scalar(c,null,"SELECT original_json FROM remote_purchase_receipts WHERE session_id=@p0",session));
        }
        /// <summary>
        /// Only pending receipts, newest import first; the id column is the session id, which the
        /// other methods take.
        /// </summary>
        public static List<Dictionary<string,object>> Incoming()
        {
            using(var c=Database.OpenConnection())
            {
                if(!Exists(c,null))return new List<Dictionary<string,object>>();
                return RemotePurchaseDirectory.Query(c,null,
                    "SELECT r.session_id id,ps.number,r.sender,r.imported_at,r.status,p.supplier_name,ps.total_cost "+
                    "FROM remote_purchase_receipts r JOIN purchase_sessions ps ON ps.id=r.session_id JOIN purchases p ON p.id=ps.purchase_id "+
                    "WHERE r.status='pending' ORDER BY r.imported_at DESC");
            }
        }
        /// <summary>
        /// Reads at most five undelivered rows, oldest first, and closes that connection before any
        /// network call. Each row is sent and then marked separately, so if Send throws, rows
        /// already marked stay delivered and the rest are retried on a later call.
        /// </summary>
        public static async System.Threading.Tasks.Task SendPending(RemotePurchaseClient client,RemotePurchaseSettings settings,System.Threading.CancellationToken ct)
        {
            List<Dictionary<string,object>> pending;
            using(var c=Database.OpenConnection())
            {
                if(!Exists(c,null))return;
                pending=RemotePurchaseDirectory.Query(c,null,"SELECT * FROM remote_purchase_receipts WHERE revision>delivered_revision ORDER BY imported_at LIMIT 5");
            }
            foreach(var row in pending)
            {
                // Rows that belong to a different store are left undelivered.
                if(Convert.ToString(row["store_id"])!=settings.StoreId)continue;
                // Convert.ToString turns null columns into empty strings, while acceptedJson and
                // rroAt use as string and stay null when unset.
                var receipt=new{id=Convert.ToString(row["entity_id"]),command=Convert.ToString(row["command_id"]),
                    hash=Convert.ToString(row["payload_hash"]),revision=Convert.ToInt32(row["revision"]),status=Convert.ToString(row["status"]),
                    acceptedBy=Convert.ToString(row["accepted_by"]),acceptedName=Convert.ToString(row["accepted_name"]),
                    acceptedAt=Convert.ToString(row["accepted_at"]),acceptedJson=row["accepted_json"] as string,
                    reason=Convert.ToString(row["reason"]),rroState=Convert.ToString(row["rro_state"]),rroAt=row["rro_at"] as string};
                await client.Send<Dictionary<string,object>>("receipts",new{sourceId=settings.SourceId,epoch=settings.Epoch,receipt=receipt},ct).ConfigureAwait(false);
                using(var c=Database.OpenConnection())
                using(var tx=Database.BeginWriteTransaction(c))
                {
                    // The update matches only while revision still equals the value just sent, so
                    // a change made during the send leaves the row pending for the next call.
                    Scalar(c,tx,"UPDATE remote_purchase_receipts SET delivered_revision=@p0 WHERE entity_id=@p1 AND store_id=@p2 AND revision=@p0",
                        receipt.revision,receipt.id,settings.StoreId);
                    tx.Commit();
                }
            }
        }
    }
}
