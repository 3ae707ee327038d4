/*
 * Builds a read-only snapshot of suppliers, goods, warehouses, permitted users and purchase
 * settings from the local SQLite database, as dictionaries and anonymous objects. Snapshot opens
 * one connection and one transaction and passes both to every helper, so all reads in a snapshot
 * share one consistent view. Supplier and Product can also run under a caller's own connection and
 * transaction. Each supplier and product row gets a "revision" hash, so any change to an emitted
 * field or to its sync identity yields a different revision.
 */
using System; using System.Collections.Generic; using System.Data; using System.Globalization; using System.Linq; using Microsoft.Data.Sqlite; using OutPOSt.Infrastructure; using OutPOSt.Infrastructure.RemotePurchases; using OutPOSt.Models; using OutPOSt.Security;
namespace OutPOSt.Data {
 public static class RemotePurchaseDirectory {
  /// <summary>
  /// Both Product and Snapshot use this query. The LEFT JOINs keep products that have no category
  /// or sync identity, and COALESCE turns those gaps into empty strings. A missing unit becomes
  /// "шт" and a missing tax number becomes 1.
  /// </summary>
  const string ProductSelect="SELECT p.id,p.internal_code,COALESCE(p.sku,'') sku,p.name,COALESCE(cat.name,'') category_name,COALESCE(p.unit_name,'шт') unit_name,p.purchase_price,p.retail_price,p.minimum_price,p.category_id,COALESCE(p.mini_t400_tax_number,1) mini_t400_tax_number,p.is_active,p.item_kind,p.service_price_on_sale,p.service_description,COALESCE(i.global_id,'') identity FROM products p LEFT JOIN product_categories cat ON cat.id=p.category_id LEFT JOIN sync_entity_identity i ON i.entity_type='Product' AND i.local_id=p.id";
  static string S(object value)=>Convert.ToString(value,CultureInfo.InvariantCulture)??"";
  static Dictionary<string,object?> Row(SqliteDataReader reader){var row=new Dictionary<string,object?>();for(int i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);return row;}
  public static List<Dictionary<string,object?>> Query(SqliteConnection db,SqliteTransaction tx,string sql){using var cmd=db.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sql;using var reader=cmd.ExecuteReader();var rows=new List<Dictionary<string,object?>>();while(reader.Read())rows.Add(Row(reader));return rows;}
  /// <summary>
  /// The hash covers the serialized row, then "|", then the identity. Callers stamp before adding
  /// the "revision" key, so the hash never includes itself.
  /// </summary>
  static string Stamp(Dictionary<string,object?> row,string identity)=>RemotePurchaseFiles.Sha(RemotePurchaseFiles.Json().Serialize(row)+"|"+identity);
  /// <summary>
  /// Returns null when no supplier has this id. Inactive suppliers are still returned, with
  /// active=false. The id is a long formatted with the invariant culture, so only digits and a sign
  /// reach the SQL text.
  /// </summary>
  public static Dictionary<string,object?>? Supplier(SqliteConnection db,SqliteTransaction tx,long id){var source=Query(db,tx,"SELECT s.id,s.name,COALESCE(s.phone,'') phone,COALESCE(s.email,'') email,COALESCE(s.address,'') address,COALESCE(s.tax_id,'') taxId,COALESCE(s.comment,'') comment,s.is_active,s.currency_code,COALESCE(i.global_id,'') identity FROM suppliers s LEFT JOIN sync_entity_identity i ON i.entity_type='Supplier' AND i.local_id=s.id WHERE s.id="+id.ToString(CultureInfo.InvariantCulture)).SingleOrDefault();if(source==null)return null;var row=new Dictionary<string,object?>{{"id",S(source["id"])},{"name",S(source["name"])},{"phone",S(source["phone"])},{"email",S(source["email"])},{"address",S(source["address"])},{"taxId",S(source["taxId"])},{"comment",S(source["comment"])},{"active",Convert.ToInt64(source["is_active"])!=0},{"currencyCode",PurchaseCurrency.Normalize(S(source["currency_code"]))},{"settlementPolicy",PurchasePostingSettingsRepository.ShouldAutomaticallySettle(db,tx,id)?"autoOther":"unpaid"}};
   row["revision"]=Stamp(row,S(source["identity"]));return row;}
  /// <summary>
  /// Returns null for a missing or inactive product, and for a service unless includeServices is
  /// true. The service fields are added after ProductRow has stamped the row, so they are not part
  /// of the revision.
  /// </summary>
  public static Dictionary<string,object?>? Product(SqliteConnection db,SqliteTransaction tx,long id,bool includeServices=false){var source=Query(db,tx,ProductSelect+" WHERE p.id="+id.ToString(CultureInfo.InvariantCulture)).SingleOrDefault();if(source==null||Convert.ToInt64(source["is_active"])==0||(!includeServices&&S(source["item_kind"])=="Service"))return null;var barcodes=Query(db,tx,"SELECT barcode FROM product_barcodes WHERE product_id="+id.ToString(CultureInfo.InvariantCulture)+" ORDER BY barcode").Select(x=>S(x["barcode"])).ToList();var row=ProductRow(source,barcodes);if(S(source["item_kind"])=="Service"){row["itemKind"]="Service";row["priceOnSale"]=Convert.ToInt64(source["service_price_on_sale"])!=0;row["description"]=S(source["service_description"]);}return row;}
  /// <summary>
  /// Stored prices are parsed with the invariant culture and reformatted by Number. A stored 12.5
  /// becomes the string "12.5" and then the decimal 12.5, while a non-numeric value throws
  /// FormatException. categoryId stays null rather than "". sku and categoryName are added before
  /// Stamp, so they count toward the revision.
  /// </summary>
  static Dictionary<string,object?> ProductRow(Dictionary<string,object?> row,List<string> barcodes){Func<string,string> number=key=>RemotePurchaseFiles.Number(decimal.Parse(S(row[key]),NumberStyles.Float,CultureInfo.InvariantCulture)); var output=new Dictionary<string,object?>{{"id",S(row["id"])},{"code",S(row["internal_code"])},{"name",S(row["name"])},{"barcodes",barcodes},{"unit",S(row["unit_name"])},{"cost",number("purchase_price")},{"retailPrice",number("retail_price")},{"minimumPrice",number("minimum_price")},{"categoryId",row["category_id"]==null?null:S(row["category_id"])},{"taxNumber",Convert.ToInt32(row["mini_t400_tax_number"])}};output["sku"]=S(row["sku"]);output["categoryName"]=S(row["category_name"]);output["revision"]=Stamp(output,S(row["identity"]));return output;}
  /// <summary>
  /// A rate of zero or less yields null. Otherwise it keeps at most six decimals and no trailing
  /// zeros, so 41.2500 becomes "41.25".
  /// </summary>
  static string? CurrencyRate(SqliteConnection db,SqliteTransaction tx,string code){var rate=PurchaseCurrencySettingsRepository.GetRate(db,tx,code);return rate>0m?rate.ToString("0.######",CultureInfo.InvariantCulture):null;}

  public static object Snapshot(RemotePurchaseSettings settings) {
   DatabaseStatisticsMaintenance.NotifyActivity();
   // The connection opens in read-only mode with pooling off and a two-second busy timeout.
   using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=Database.EffectiveDatabasePath,Mode=SqliteOpenMode.ReadOnly,Cache=SqliteCacheMode.Shared,Pooling=false,DefaultTimeout=2}.ToString());
   // query_only also rejects writes issued on this connection.
   db.Open(); using(var lockDb=db.CreateCommand()){lockDb.CommandText="PRAGMA query_only=ON";lockDb.ExecuteNonQuery();}
   // Every query below runs inside this one transaction, so suppliers, products and users come
   // from the same database state.
   using var tx=db.BeginTransaction(true);
   // Every supplier is included, active or not, and each one costs two further queries.
   var suppliers=Query(db,tx,"SELECT id FROM suppliers ORDER BY id").Select(x=>Supplier(db,tx,Convert.ToInt64(x["id"]))).ToList();
   // A lookup returns an empty sequence for an unknown key, so a product with no barcodes gets an
   // empty list.
   var barcodeMap=Query(db,tx,"SELECT product_id,barcode FROM product_barcodes ORDER BY product_id,barcode").ToLookup(x=>S(x["product_id"]),x=>S(x["barcode"]));
   // Only active goods appear here; services are left out.
   var products=Query(db,tx,ProductSelect+" WHERE p.item_kind='Goods' AND p.is_active=1 ORDER BY p.id").Select(x=>ProductRow(x,barcodeMap[S(x["id"])].ToList())).ToList();
   var hints=DirectorWorkspaceReports.PurchaseHints(db,tx);
   // Only products that have a matching hint get a purchaseHints key.
   foreach(var product in products) if(hints.TryGetValue(S(product["id"]),out object? hint))product["purchaseHints"]=hint;
   var warehouses=Query(db,tx,"SELECT id,name FROM warehouses ORDER BY id").Select(x=>new{id=S(x["id"]),name=S(x["name"]),active=true}).ToList();
   var users=new List<object>();
   // Distinct stops a user id listed twice from appearing twice. A user is skipped if not found,
   // inactive or lacking purchases.view. Each permission adds fixed capability names, and name
   // falls back to Login when DisplayName is null.
   foreach(long userId in settings.AllowedUserIds.Distinct()){var user=new UserRepository().GetById(db,userId);if(user==null||!user.IsActive||!PermissionService.Has(user,"purchases.view"))continue;var capabilities=new List<string>();if(PermissionService.Has(user,"purchases.edit")){capabilities.Add("edit");capabilities.Add("suppliersPropose");}if(PermissionService.Has(user,"purchases.post"))capabilities.Add("post");if(PermissionService.Has(user,"suppliers.manage")){capabilities.Add("suppliersCreate");capabilities.Add("suppliersApprove");}if(PermissionService.Has(user,"products.edit"))capabilities.Add("productsEdit");users.Add(new{id=userId.ToString(CultureInfo.InvariantCulture),name=user.DisplayName??user.Login,active=true,capabilities});}
   // Every known currency code appears, mapped to its rate string or to null.
   var result=new {sourceId=settings.SourceId,epoch=settings.Epoch,createdAt=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture),suppliers,warehouses,products,users,settings=new {retailPriceRoundingMode=PricingRules.CurrentRetailPriceRoundingMode.ToString(),decimals=2,defaultTaxNumber=2,accountingCurrency=AccountingCurrency.ReadCode(db,tx),currencies=PurchaseCurrency.Codes.ToDictionary(code=>code,code=>CurrencyRate(db,tx,code))}};
   // Each ToList above has already run its query, so nothing reads from the database after commit
   // or after the connection is disposed.
   tx.Commit();
   return result;
  }
 }
}
