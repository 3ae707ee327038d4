/*
 * Applies remote supplier commands to the local SQLite store and replays stored results, so a
 * command id that was already applied returns its earlier outcome. Supplier opens a write
 * transaction, ensures the schema, and asks Existing whether the command is already recorded; if
 * it is, it commits and returns that result. Otherwise Demand checks the live connection settings,
 * the store identity, the command's integrity and the user's rights. The supplier is then linked
 * or created, Record and an audit row are written, and after commit FindResult rebuilds the reply
 * from the stored operation row. Existing also rebuilds preparePurchase and postPurchase results
 * from purchase_sessions.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure.RemotePurchases;
using OutPOSt.Models;
using OutPOSt.Security;
using OutPOSt.Infrastructure;
namespace OutPOSt.Data {
 public static class RemotePurchaseRepository {
  /// <summary>
  /// Runs on every write because each statement uses IF NOT EXISTS. The primary key makes a resent
  /// operation id land on one row. The partial indexes allow one postPurchase and one
  /// preparePurchase row per entity and store, whatever the revision.
  /// </summary>
  internal static void Schema(SqliteConnection c,SqliteTransaction tx){RemoteReceiptRepository.Schema(c,tx);using (var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="CREATE TABLE IF NOT EXISTS remote_purchase_operations(\r\nstore_id TEXT NOT NULL,operation_id TEXT NOT NULL,payload_hash TEXT NOT NULL,kind TEXT NOT NULL,\r\nentity_id TEXT NOT NULL,entity_revision INTEGER NOT NULL,local_id INTEGER NOT NULL,\r\nactor_id TEXT NOT NULL,local_user_id INTEGER NOT NULL,created_at TEXT NOT NULL,\r\nPRIMARY KEY(store_id,operation_id));\r\nCREATE UNIQUE INDEX IF NOT EXISTS ix_remote_purchase_entity ON remote_purchase_operations(store_id,kind,entity_id,entity_revision);\r\nCREATE UNIQUE INDEX IF NOT EXISTS ix_remote_purchase_posted_document ON remote_purchase_operations(store_id,entity_id) WHERE kind='postPurchase';\r\nCREATE UNIQUE INDEX IF NOT EXISTS ix_remote_purchase_import_document ON remote_purchase_operations(store_id,entity_id) WHERE kind='preparePurchase';";cmd.ExecuteNonQuery();}}
  internal static object Scalar(SqliteConnection c,SqliteTransaction tx,string sql,params object[] values){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText=sql;for(int i=0;i<values.Length;i++)cmd.Parameters.AddWithValue("@p"+i,values[i]??DBNull.Value);return cmd.ExecuteScalar();}}
  /// <summary>
  /// Shares Scalar's binding and ignores its result, so it also serves statements that return
  /// nothing.
  /// </summary>
  internal static void Execute(SqliteConnection c,SqliteTransaction tx,string sql,params object[] values){Scalar(c,tx,sql,values);}
  /// <summary>
  /// Uses its own connection outside any transaction. Before any write has created the table, the
  /// sqlite_master check returns null instead of a missing-table error.
  /// </summary>
  public static RemotePurchaseResult FindResult(RemotePurchaseCommand command,string storeId){using(var c=Database.OpenConnection()){if(Scalar(c,null,"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='remote_purchase_operations';").ToString()=="0")return null;return Existing(c,null,command,storeId);}}
  /// <summary>
  /// Finds either the same operation id or, for postPurchase and preparePurchase only, an earlier
  /// operation of that kind on the same entity, which catches a resend under a new id; the ORDER BY
  /// prefers the exact id match. Any difference in hash, kind, entity or revision is rejected. For
  /// example, a postPurchase at revision 2 for an entity posted at revision 1 finds the revision-1
  /// row, the revisions differ, and a conflict carrying that session id is thrown.
  /// </summary>
  internal static RemotePurchaseResult Existing(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand command,string storeId){using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT payload_hash,kind,local_id,entity_id,entity_revision FROM remote_purchase_operations WHERE store_id=@store AND (operation_id=@id OR (kind IN ('postPurchase','preparePurchase') AND kind=@kind AND entity_id=@entity)) ORDER BY CASE WHEN operation_id=@id THEN 0 ELSE 1 END LIMIT 1";cmd.Parameters.AddWithValue("@store",storeId);cmd.Parameters.AddWithValue("@id",command.id);cmd.Parameters.AddWithValue("@kind",command.kind);cmd.Parameters.AddWithValue("@entity",command.entityId);long local;using(var r=cmd.ExecuteReader()){if(!r.Read())return null;local=r.GetInt64(2);if(r.GetString(0)!=command.payloadHash||r.GetString(1)!=command.kind||r.GetString(3)!=command.entityId||r.GetInt32(4)!=command.entityRevision){if(r.GetString(1)=="postPurchase"||r.GetString(1)=="preparePurchase")throw new RemotePurchaseConflictException(local,"Попередню версію цієї сесії вже проведено. Повторне оприбуткування заблоковано; перевірте документ у магазині.");throw new InvalidDataException("Команда вже має інші зафіксовані дані.");}}
// preparePurchase needs the session to still exist, and its total cost comes from the incoming
// payload JSON. postPurchase needs the session status to still be "Posted", and total_cost is read
// through an invariant-culture string, so stored integer, real or text all parse. Supplier kinds
// return the stored local id as supplierId.
if(command.kind=="preparePurchase"){cmd.Parameters.Clear();cmd.CommandText="SELECT number FROM purchase_sessions WHERE id=@id";cmd.Parameters.AddWithValue("@id",local);string number=cmd.ExecuteScalar() as string;if(number==null)throw new RemotePurchaseConflictException(local,"Отриману сесію видалено або змінено. Потрібна звірка.");return new RemotePurchaseResult{message="Сесію отримано. Очікує перевірки та приймання продавцем.",sessionId=local.ToString(System.Globalization.CultureInfo.InvariantCulture),sessionNumber=number,totalCost=RemotePurchaseFiles.Json().Deserialize<RemotePurchaseDraft>(command.payloadJson).totalCost};}if(command.kind=="postPurchase"){cmd.Parameters.Clear();cmd.CommandText="SELECT number,total_cost,status FROM purchase_sessions WHERE id=@id";cmd.Parameters.AddWithValue("@id",local);using(var r=cmd.ExecuteReader()){if(!r.Read()||r.GetString(2)!="Posted")throw new RemotePurchaseConflictException(local,"Попередня віддалена сесія була змінена або розпроведена. Перевірте її історію в магазині.");return new RemotePurchaseResult{message="Сесію проведено",sessionId=local.ToString(System.Globalization.CultureInfo.InvariantCulture),sessionNumber=r.GetString(0),totalCost=RemotePurchaseFiles.Number(decimal.Parse(Convert.ToString(r.GetValue(1),System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture)),settlementPolicy=RemotePurchaseFiles.Json().Deserialize<RemotePurchaseDraft>(command.payloadJson).settlementPolicy};}}return new RemotePurchaseResult{message=command.kind=="linkSupplier"?"Обрано наявного постачальника":"Постачальника створено",supplierId=local.ToString(System.Globalization.CultureInfo.InvariantCulture)};}}
  /// <summary>
  /// Settings are reread live and must still match the expected store and source and the command's
  /// epoch. The command must carry GUID ids, a revision of at least 1, a non-empty actor and a
  /// payload hash that matches its JSON. An "owner:" actor must be the configured owner and a super
  /// admin. Any other actor must be exactly "staff:" plus the user id, such as "staff:7" for user
  /// 7, and must be in AllowedUserIds. For postPurchase, createdAt (read as UTC when it has no
  /// offset) must fall between two minutes in the past and thirty seconds in the future. The
  /// returned row supplies the audit user.
  /// </summary>
  internal static User Demand(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand command,RemotePurchaseSettings expected){var live=RemotePurchaseFiles.Settings();if(!RemotePurchaseFiles.Enabled(live)||live.PendingConfiguration||live.StoreId!=expected.StoreId||live.SourceId!=expected.SourceId||live.Epoch!=command.epoch)throw new InvalidOperationException("Дистанційний доступ вимкнений або підключення змінилося. Перевірте сесію й надішліть її знову.");if(Scalar(c,tx,"SELECT value FROM app_meta WHERE key='accounting_store_global_id'") as string!=live.StoreId)throw new InvalidDataException("Команда належить іншій базі магазину.");Guid guid;if(!Guid.TryParse(command.id,out guid)||!Guid.TryParse(command.entityId,out guid)||command.entityRevision<1||string.IsNullOrEmpty(command.actorId)||RemotePurchaseFiles.Sha(command.payloadJson)!=command.payloadHash)throw new InvalidDataException("Пошкоджена команда віддалених закупівель.");long user=RemotePurchaseFiles.Id(command.localUserId);var row=new UserRepository().GetById(c,user);if(row==null||!row.IsActive)throw new UnauthorizedAccessException("Користувач магазину вимкнений.");if(command.actorId.StartsWith("owner:",StringComparison.Ordinal)){if(user!=live.OwnerUserId||!row.IsSuperAdmin)throw new UnauthorizedAccessException("Директорське підключення змінилося.");}else if(command.actorId!="staff:"+user.ToString(System.Globalization.CultureInfo.InvariantCulture)||!live.AllowedUserIds.Contains(user))throw new UnauthorizedAccessException("Віддалений доступ працівника відкликано.");if(command.kind=="postPurchase"){PermissionService.Demand(row,"purchases.edit","редагування віддаленої сесії");PermissionService.Demand(row,"purchases.post","проведення віддаленої сесії");DateTimeOffset requested;if(!DateTimeOffset.TryParse(command.createdAt,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out requested)||DateTimeOffset.UtcNow-requested>TimeSpan.FromMinutes(2)||requested-DateTimeOffset.UtcNow>TimeSpan.FromSeconds(30))throw new InvalidOperationException("Запит проведення застарів. Перевірте актуальну сесію й підтвердьте проведення знову.");}else if(command.kind=="preparePurchase")PermissionService.Demand(row,"purchases.edit","підготовка віддаленої сесії");else PermissionService.Demand(row,"suppliers.manage","створення або зіставлення постачальника");return row;}
  /// <summary>
  /// local_id holds the supplier or session id that Existing later returns. The unique indexes make
  /// a second row for the same key fail inside the caller's transaction.
  /// </summary>
  internal static void Record(SqliteConnection c,SqliteTransaction tx,RemotePurchaseCommand cmd,string storeId,long id){Execute(c,tx,"INSERT INTO remote_purchase_operations(store_id,operation_id,payload_hash,kind,entity_id,entity_revision,local_id,actor_id,local_user_id,created_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",storeId,cmd.id,cmd.payloadHash,cmd.kind,cmd.entityId,cmd.entityRevision,id,cmd.actorId,RemotePurchaseFiles.Id(cmd.localUserId),DateTime.UtcNow.ToString("o"));}
  /// <summary>
  /// A replay returns before Demand runs, so settings and permissions are checked only on the first
  /// application. A linked supplier must exist and be active. For a new supplier, each text field
  /// is trimmed, with null treated as empty, and rejected if it is too long or has control
  /// characters. The duplicate scan matches a tax id ignoring spaces, so "12 34" equals stored
  /// "1234", or the same name ignoring case with the same trimmed phone.
  /// </summary>
  public static RemotePurchaseResult Supplier(RemotePurchaseCommand command,RemotePurchaseSettings settings){if(command.kind!="createSupplier"&&command.kind!="linkSupplier")throw new InvalidDataException("Невідома дія з постачальником.");using(var c=Database.OpenConnection())using(var tx=Database.BeginWriteTransaction(c)){Schema(c,tx);var done=Existing(c,tx,command,settings.StoreId);if(done!=null){tx.Commit();return done;}var user=Demand(c,tx,command,settings);var d=RemotePurchaseFiles.Json().Deserialize<RemoteSupplierDraft>(command.payloadJson);long id;if(command.kind=="linkSupplier"){id=RemotePurchaseFiles.Id(d.supplierId);var row=RemotePurchaseDirectory.Supplier(c,tx,id);if(row==null||!(bool)row["active"])throw new InvalidOperationException("Обраний постачальник неактивний або відсутній.");}else{Func<string,int,string> text=(v,max)=>{v=(v??"").Trim();if(v.Length>max||v.Any(Char.IsControl))throw new InvalidDataException("Перевірте реквізити постачальника.");return v;};string name=text(d.name,200);if(name.Length==0)throw new InvalidDataException("Вкажіть назву постачальника.");string phone=text(d.phone,80),taxRaw=text(d.taxId,40);long? duplicate=null;using(var q=c.CreateCommand()){q.Transaction=tx;q.CommandText="SELECT id,name,COALESCE(phone,''),COALESCE(tax_id,'') FROM suppliers";using(var r=q.ExecuteReader())while(r.Read())if((taxRaw.Length>0&&r.GetString(3).Replace(" ","")==taxRaw.Replace(" ",""))||(string.Equals(r.GetString(1).Trim(),name,StringComparison.InvariantCultureIgnoreCase)&&r.GetString(2).Trim()==phone)){duplicate=r.GetInt64(0);break;}}if(duplicate!=null)throw new InvalidOperationException("Можливий дублікат постачальника №"+duplicate+". Виберіть наявного у кабінеті або уточніть реквізити.");id=Convert.ToInt64(Scalar(c,tx,"INSERT INTO suppliers(name,phone,email,address,tax_id,comment,is_active,created_at,updated_at) VALUES(@p0,@p1,@p2,@p3,@p4,@p5,1,@p6,@p6);SELECT last_insert_rowid();",name,phone,text(d.email,200),text(d.address,500),taxRaw,text(d.comment,1000),DateTime.UtcNow.ToString("o")));}
 // Only a created supplier gets a currency, after its insert. The operation and audit rows commit
 // together with the supplier. FindResult then reads the committed row, so a first call and a
 // replay return results built the same way.
 if(command.kind=="createSupplier")Execute(c,tx,"UPDATE suppliers SET currency_code=@p0 WHERE id=@p1",PurchaseCurrency.Normalize(d.currencyCode),id);Record(c,tx,command,settings.StoreId,id);Execute(c,tx,"INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@p0,@p1,'Supplier',@p2,@p3,@p4)",user.Id,command.kind=="linkSupplier"?"REMOTE_SUPPLIER_LINKED":"REMOTE_SUPPLIER_CREATED",id,"actor="+command.actorId+"; operation="+command.id,DateTime.UtcNow.ToString("o"));tx.Commit();}return FindResult(command,settings.StoreId);}}
 /// <summary>
 /// Holds a session, user and snapshot hash together. The constructor is internal, so only this
 /// assembly can create instances.
 /// </summary>
 public sealed class RemotePurchaseAcceptance { internal long SessionId{get;} internal long UserId{get;} internal string SnapshotHash{get;} internal RemotePurchaseAcceptance(long session,long user,string hash){SessionId=session;UserId=user;SnapshotHash=hash;}}
 /// <summary>
 /// Settable holder for a session number, fingerprint and line rows, each row keyed by column name.
 /// </summary>
 public sealed class RemotePurchaseReviewData { public string Number{get;set;} public string Fingerprint{get;set;} public List<Dictionary<string,object>> Lines{get;set;} }
}
