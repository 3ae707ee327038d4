/*
 * Reads active products and their barcodes from a store SQLite database inside one read-only
 * transaction. It normalizes each product into a fixed JSON form and packs the results into
 * snapshot chunks of at most 200 items and 58 KiB each; per-chunk SHA-256 hashes and a
 * currency-aware digest identify the catalog. Verify parses stored chunks, rebuilds them through
 * the same Create path and accepts them only if they come out byte-identical. CatalogDisk supplies
 * the JSON quoting, the hashing, a size-capped retrying file load and a temp-file-then-replace
 * save. A per-directory registry of backup coordinators merges change notifications into one
 * background worker that copies the queue database, reuses an identical same-day copy and prunes
 * older copies.
 */
namespace OutPOSt.Infrastructure.ReserveCash;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;

public sealed class ReserveCatalogSettings
{
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; }
    public bool UseDesktopDatabase { get; set; }
    public int IntervalSeconds { get; set; } = 60;
    public string SourcePath { get; set; }

    public void Validate()
    {
        // Version must be exactly 1, the path non-blank and the interval between 15 and 3600
        // seconds inclusive, so the default 60 passes and 10 throws. On success SourcePath is
        // overwritten with its absolute form, so this call changes the settings object.
        if (Version != 1 || string.IsNullOrWhiteSpace(SourcePath) || IntervalSeconds < 15 || IntervalSeconds > 3600) throw new InvalidDataException("Некоректні налаштування оновлення цін.");
        SourcePath = Path.GetFullPath(SourcePath);
    }
}

public sealed class ReserveCatalogProduct
{
    public string Id { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Price { get; set; }
    public List<string> Barcodes { get; set; } = new List<string>();
    // A null or omitted Kind is the v1 goods representation.
    public string Kind { get; set; }
    public string Unit { get; set; }
    public bool PriceOnSale { get; set; }
    public string MinimumPrice { get; set; } = "0";

    /// <summary>
    /// Keys are written in a fixed order and service fields are appended only when Kind is
    /// "Service", so goods always produce exactly the five keys that Verify expects. Create and
    /// Verify compare these strings ordinally, so any change to the order or format here changes
    /// every chunk and hash.
    /// </summary>
    public string Json() { return "{\"id\":" + CatalogDisk.Quote(Id) + ",\"code\":" + CatalogDisk.Quote(Code) + ",\"name\":" + CatalogDisk.Quote(Name) + ",\"price\":" + CatalogDisk.Quote(Price) + ",\"barcodes\":[" + string.Join(",", Barcodes.Select(CatalogDisk.Quote)) + "]" + (Kind == "Service" ? ",\"kind\":\"Service\",\"unit\":" + CatalogDisk.Quote(Unit) + ",\"priceOnSale\":" + (PriceOnSale ? "true" : "false") + ",\"minimumPrice\":" + CatalogDisk.Quote(MinimumPrice) : "") + "}"; }

    public void Validate()
    {
        if (Kind != null && Kind != "Service") throw new FormatException("Невідомий тип позиції каталогу.");
        // Service fields are normalized first. The minimum price is re-rendered with at most two
        // decimals in invariant culture, so a value of 12.50 is stored as "12.5".
        if (Kind == "Service") { Unit = ReserveRecord.Text(Unit, 30, true); MinimumPrice = ReserveRecord.Number(MinimumPrice, 2, 100000000m, false).ToString("0.##", CultureInfo.InvariantCulture); }
        // Price keeps up to four decimals and always uses a dot separator whatever the machine
        // locale, which keeps the JSON and its hashes stable across machines.
        Id = ReserveRecord.Text(Id, 128, true); Code = ReserveRecord.Text(Code, 120, false); Name = ReserveRecord.Text(Name, 500, true); Price = ReserveRecord.Number(Price, 4, 100000000m, false).ToString("0.####", CultureInfo.InvariantCulture);
        // The 64 limit applies to the raw list before duplicates are removed, so 65 entries throw
        // even if some of them repeat.
        if (Barcodes == null || Barcodes.Count > 64) throw new FormatException("У товарі забагато штрихкодів.");
        // Duplicates are removed by exact ordinal comparison, keeping the first occurrence in its
        // original position.
        Barcodes = Barcodes.Select(x => ReserveRecord.Text(x, 120, true)).Distinct(StringComparer.Ordinal).ToList();
    }
}

public static class CatalogDisk
{
    /// <summary>
    /// A new serializer is built on every call, allowing up to 64 MiB of JSON and nesting up to 24
    /// levels.
    /// </summary>
    public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 64*1024*1024, RecursionLimit = 24 }; }

    public static string Sha(string text)
    {
        // The encoder is strict, so an unpaired surrogate throws instead of being replaced. The
        // result is 64 lowercase hex characters with no dashes.
        using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    public static string Quote(string text)
    {
        var result = new StringBuilder("\"");
        for (int i=0;i<text.Length;i++) { char c=text[i]; if (c=='"') result.Append("\\\""); else if (c=='\\') result.Append("\\\\"); else if (c=='\b') result.Append("\\b"); else if (c=='\f') result.Append("\\f"); else if (c=='\n') result.Append("\\n"); else if (c=='\r') result.Append("\\r"); else if (c=='\t') result.Append("\\t"); else if (c<' ') result.Append("\\u" + ((int)c).ToString("x4")); else if (char.IsHighSurrogate(c)) { if (i+1>=text.Length || !char.IsLowSurrogate(text[i+1])) throw new FormatException("Некоректний Unicode у товарі."); result.Append(c).Append(text[++i]); } else if (char.IsLowSurrogate(c)) throw new FormatException("Некоректний Unicode у товарі."); else result.Append(c); }
        return result.Append('"').ToString();
    }

    public static T Load<T>(string path, int max=64*1024*1024) where T : class
    {
        // The file is opened with ReadWrite and Delete sharing so concurrent writers or replacers
        // do not block the read, and files larger than the cap are refused. FileNotFound is
        // retried for five attempts with 5 ms pauses and then yields null. A missing directory
        // yields null at once. Windows sharing-violation (32) and lock-violation (33) errors are
        // retried for the first four attempts and then propagate.
        for (int attempt=0;;attempt++) try { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) { if (stream.Length>max) throw new InvalidDataException("Файл стану каталогу завеликий."); using (var reader=new StreamReader(stream, Encoding.UTF8, true)) return Serializer().Deserialize<T>(reader.ReadToEnd()) ?? throw new InvalidDataException("Пошкоджений стан каталогу."); } } catch (FileNotFoundException) { if (attempt>=4) return null; System.Threading.Thread.Sleep(5); } catch (DirectoryNotFoundException) { return null; } catch (IOException ex) when (attempt<4 && ((ex.HResult & 0xffff)==32 || (ex.HResult & 0xffff)==33)) { System.Threading.Thread.Sleep(5); }
    }

    public static void Save(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The size is checked after encoding and before anything touches the disk, so an oversized
        // state leaves the existing file untouched.
        var bytes=new UTF8Encoding(false, true).GetBytes(Serializer().Serialize(value)); if (bytes.Length>64*1024*1024) throw new InvalidDataException("Стан каталогу перевищує допустимий розмір.");
        // The temporary file sits next to the target under a unique name, so the replace or move
        // happens within the same folder.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Flush(true) forces the bytes to disk before the temporary file takes the target's place.
        // The finally block removes the temporary file if the write, replace or move failed
        // part-way.
        try { using (var target=new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { target.Write(bytes,0,bytes.Length); target.Flush(true); } if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public static class ReserveCatalogSource
{
    public static string StoreId(string path)
    {
        if (!File.Exists(path)) throw new InvalidDataException("Базу магазину не знайдено.");
        var full=Path.GetFullPath(path); var source=new SqliteConnectionStringBuilder { DataSource=full, Mode=SqliteOpenMode.ReadOnly, Pooling=false, DefaultTimeout=2 };
        // The stored identifier is reparsed and returned in the hyphenated "D" form, so braces or
        // uppercase in the database do not change the result. A missing or non-GUID value throws.
        using (var db=new SqliteConnection(source.ToString())) { db.Open(); using(var command=db.CreateCommand()) { command.CommandText="SELECT value FROM app_meta WHERE key='accounting_store_global_id'"; var value=command.ExecuteScalar() as string; Guid id; if(!Guid.TryParse(value,out id)) throw new InvalidDataException("У базі немає сталого ідентифікатора магазину."); return id.ToString("D"); } }
    }

    public static ReserveCatalogSnapshot Read(string path, bool demoOnly, System.Threading.CancellationToken cancellation)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Базу товарів не знайдено.");
        var source=new SqliteConnectionStringBuilder { DataSource=Path.GetFullPath(path), Mode=SqliteOpenMode.ReadOnly, Pooling=false, DefaultTimeout=2 };
        using (var db=new SqliteConnection(source.ToString()))
        {
            // query_only additionally makes the connection refuse writes on top of the read-only
            // open mode.
            db.Open(); using(var pragma=db.CreateCommand()) { pragma.CommandText="PRAGMA query_only=ON"; pragma.ExecuteNonQuery(); }
            // Every read below runs in this one transaction, so products, barcodes and meta values
            // come from one consistent database state. It is rolled back at the end because
            // nothing is written.
            using (var tx=db.BeginTransaction(true))
            {
                Func<string,string> meta=key=>{ using(var c=db.CreateCommand()){ c.Transaction=tx; c.CommandText="SELECT value FROM app_meta WHERE key=@key"; c.Parameters.AddWithValue("@key",key); return c.ExecuteScalar() as string; }};
                if (demoOnly && meta("reserve_cash_demo") != "1") throw new InvalidDataException("Для тестової синхронізації потрібна окрема демобаза.");
                var installation=meta("accounting_source_installation_id"); var store=meta("accounting_store_global_id");
                Guid id; if(!Guid.TryParse(installation,out id) || !Guid.TryParse(store,out id)) throw new InvalidDataException("У базі немає сталого ідентифікатора магазину.");
                bool hasServices=false; using(var c=db.CreateCommand()) { c.Transaction=tx; c.CommandText="PRAGMA table_info(products)"; using(var r=c.ExecuteReader()) while(r.Read()) if(r.GetString(1)=="service_price_on_sale") hasServices=true; }
                var products=new List<ReserveCatalogProduct>(); var index=new Dictionary<string,ReserveCatalogProduct>(StringComparer.Ordinal);
                // Any item_kind other than "Service" maps to a null Kind, meaning goods. The limit
                // is checked before adding, so the 50001st row throws. index.Add throws if an id
                // repeats.
                using (var c=db.CreateCommand()) { c.Transaction=tx; c.CommandText="SELECT id,COALESCE(internal_code,''),name,CAST(retail_price AS TEXT)"+(hasServices?",item_kind,unit_name,service_price_on_sale,CAST(minimum_price AS TEXT)":",'Goods','шт',0,'0'")+" FROM products WHERE is_active=1 ORDER BY id"; using(var r=c.ExecuteReader()) while(r.Read()) { cancellation.ThrowIfCancellationRequested(); var p=new ReserveCatalogProduct { Id=r.GetInt64(0).ToString(CultureInfo.InvariantCulture), Code=r.GetString(1), Name=r.GetString(2), Price=r.GetString(3), Kind=r.GetString(4)=="Service"?"Service":null, Unit=r.GetString(5), PriceOnSale=r.GetInt32(6)!=0, MinimumPrice=r.GetString(7) }; if (products.Count>=50000) throw new FormatException("Каталог перевищує 50000 товарів."); products.Add(p); index.Add(p.Id,p); } }
                // Barcodes are taken per product in row-id order so their sequence is stable
                // between runs. Nulls, blanks, exact duplicates and ids missing from the index are
                // skipped, and more than 64 distinct barcodes for one product throws, matching
                // Validate's cap.
                using (var c=db.CreateCommand()) { c.Transaction=tx; c.CommandText="SELECT pb.product_id,pb.barcode FROM product_barcodes pb JOIN products p ON p.id=pb.product_id WHERE p.is_active=1 ORDER BY pb.product_id,pb.id"; using(var r=c.ExecuteReader()) while(r.Read()) { cancellation.ThrowIfCancellationRequested(); var productId=r.GetInt64(0).ToString(CultureInfo.InvariantCulture); ReserveCatalogProduct p; if(index.TryGetValue(productId,out p) && !r.IsDBNull(1)) { var value=r.GetString(1); if(!string.IsNullOrWhiteSpace(value) && !p.Barcodes.Contains(value)) { if(p.Barcodes.Count>=64) throw new FormatException("Забагато штрихкодів товару."); p.Barcodes.Add(value); } } } }
                var result=ReserveCatalogSnapshot.Create(installation+":"+store,products,cancellation);
                result.CurrencyCode=OutPOSt.Models.PurchaseCurrency.Normalize(meta("accounting_currency_code"));
                tx.Rollback(); return result;
            }
        }
    }
}

public sealed class ReserveCatalogSnapshot
{
    public string SourceId { get; set; }
    public int Products { get; set; }
    public List<string> Chunks { get; set; } = new List<string>();
    // v1 snapshots default to UAH. Only non-UAH values change the digest identity.
    public string CurrencyCode { get; set; } = "UAH";
    /// <summary>
    /// This is a plain text search over the chunk JSON. Quote escapes quotes inside names, so a
    /// name containing this text appears escaped and cannot match.
    /// </summary>
    public bool HasServices { get { return Chunks.Any(x => x.Contains("\"kind\":\"Service\"")); } }

    public ReserveCatalogSnapshot GoodsOnly(System.Threading.CancellationToken cancellation)
    {
        // The same instance is returned when there are no services; otherwise a new, repacked
        // snapshot is built.
        if (!HasServices) return this;
        var goods=new List<ReserveCatalogProduct>();
        foreach (var chunk in Chunks)
        {
            // Items that carry a kind key are services and are dropped. The goods are rebuilt
            // through Create, so chunk boundaries, hashes and the digest can all differ from the
            // original.
            foreach (var item in (object[])ReserveRecord.Object(CatalogDisk.Serializer().DeserializeObject(chunk))["items"])
            {
                cancellation.ThrowIfCancellationRequested(); var o=ReserveRecord.Object(item); if (o.ContainsKey("kind")) continue;
                goods.Add(new ReserveCatalogProduct { Id=(string)o["id"], Code=(string)o["code"], Name=(string)o["name"], Price=(string)o["price"], Barcodes=((object[])o["barcodes"]).Select(x=>(string)x).ToList() });
            }
        }
        var result=Create(SourceId,goods,cancellation); result.CurrencyCode=CurrencyCode; return result;
    }
    public List<string> Hashes { get { return Chunks.Select(CatalogDisk.Sha).ToList(); } }
    /// <summary>
    /// The currency prefix is added only for non-UAH codes, so a UAH snapshot hashes exactly like a
    /// v1 one. For EUR the digest is Sha("EUR|"+h1+h2). An empty UAH snapshot hashes the empty
    /// string.
    /// </summary>
    public string Digest { get { return CatalogDisk.Sha((CurrencyCode=="UAH"?"":CurrencyCode+"|")+string.Join("",Hashes)); } }

    public static ReserveCatalogSnapshot Create(string sourceId, IEnumerable<ReserveCatalogProduct> products, System.Threading.CancellationToken cancellation)
    {
        var result=new ReserveCatalogSnapshot { SourceId=sourceId };
        // The starting size of 12 is the byte length of the {"items":[ and ]} wrapper that
        // surrounds every chunk.
        var current=new List<string>(); int size=12; var seen=new HashSet<string>(StringComparer.Ordinal);
        foreach (var source in products)
        {
            // Validate normalizes the caller's product objects in place before they are
            // serialized. A repeated id throws.
            cancellation.ThrowIfCancellationRequested(); source.Validate(); if(!seen.Add(source.Id)) throw new FormatException("Повторний ID товару.");
            var json=source.Json(); int jsonSize=Encoding.UTF8.GetByteCount(json); if(jsonSize+12>58*1024) throw new FormatException("Окремий товар завеликий.");
            // A chunk is closed before adding when it already holds 200 items or when the item
            // plus its comma would pass 59392 bytes. For example, at 59000 bytes a 400-byte item
            // gives 59401, so the chunk is closed and the new one starts at 412.
            if(current.Count>0 && (current.Count==200 || size+jsonSize+1>58*1024)) { result.Chunks.Add("{\"items\":["+string.Join(",",current)+"]}"); current.Clear(); size=12; }
            current.Add(json); size+=jsonSize+(current.Count>1?1:0); result.Products++;
            if(result.Products>50000) throw new FormatException("Каталог перевищує 50000 товарів.");
        }
        if(current.Count>0) result.Chunks.Add("{\"items\":["+string.Join(",",current)+"]}");
        // An empty product list produces no chunks at all.
        if(result.Chunks.Count>250) throw new FormatException("Каталог потребує понад 250 частин.");
        return result;
    }

    public void Verify()
    {
        // The return value is discarded; the call is made only for whatever checking Normalize
        // performs.
        OutPOSt.Models.PurchaseCurrency.Normalize(CurrencyCode);
        if(string.IsNullOrWhiteSpace(SourceId) || Chunks==null || Chunks.Count>250 || Products<0 || Products>50000) throw new InvalidDataException("Пошкоджений знімок каталогу.");
        var rebuilt=new List<ReserveCatalogProduct>();
        foreach(var chunk in Chunks)
        {
            if(chunk==null || Encoding.UTF8.GetByteCount(chunk)>58*1024) throw new InvalidDataException("Пошкоджена частина каталогу.");
            var root=ReserveRecord.Object(Serializer().DeserializeObject(chunk)); ReserveRecord.Keys(root,new[]{"items"});
            // Each stored chunk must hold between 1 and 200 items, the same range that Create
            // produces.
            var items=root["items"] as object[]; if(items==null || items.Length<1 || items.Length>200) throw new InvalidDataException("Пошкоджені рядки каталогу.");
            foreach(var item in items)
            {
                var o=ReserveRecord.Object(item);
                ReserveRecord.Keys(o,o.ContainsKey("kind") ? new[]{"id","code","name","price","barcodes","kind","unit","priceOnSale","minimumPrice"} : new[]{"id","code","name","price","barcodes"});
                // A kind key is accepted only with the exact string "Service" and a JSON boolean
                // priceOnSale.
                if(o.ContainsKey("kind")) { if(!(o["kind"] is string) || (string)o["kind"]!="Service" || !(o["priceOnSale"] is bool)) throw new InvalidDataException("Невідомий тип позиції каталогу."); }
                var barcodes=o["barcodes"] as object[]; if(barcodes==null) throw new InvalidDataException("Пошкоджені штрихкоди.");
                // Fields are read with as-casts, so values of the wrong JSON type become null and
                // are left for Validate inside Create to handle. A missing minimumPrice defaults
                // to "0".
                rebuilt.Add(new ReserveCatalogProduct { Id=o["id"] as string, Code=o["code"] as string, Name=o["name"] as string, Price=o["price"] as string, Barcodes=barcodes.Select(x=>x as string).ToList(), Kind=o.ContainsKey("kind")?o["kind"] as string:null, Unit=o.ContainsKey("unit")?o["unit"] as string:null, PriceOnSale=o.ContainsKey("priceOnSale") && (bool)o["priceOnSale"], MinimumPrice=o.ContainsKey("minimumPrice")?o["minimumPrice"] as string:"0" });
            }
        }
        var expected=Create(SourceId,rebuilt,System.Threading.CancellationToken.None);
        // Acceptance requires the rebuilt chunks to be ordinally identical, not just equivalent.
        // Extra whitespace, reordered keys, a non-canonical number such as a price stored as
        // "1.50" that re-renders as "1.5", or a different chunk split all throw.
        if(expected.Products!=Products || !expected.Chunks.SequenceEqual(Chunks)) throw new InvalidDataException("Знімок каталогу змінено або пошкоджено.");
    }
    private static JavaScriptSerializer Serializer() { return CatalogDisk.Serializer(); }
}

public sealed class ReserveBackupCoordinator
{
    public const int RetainedCopies = 14;
    private static readonly object RegistryGate=new object();
    /// <summary>
    /// One coordinator per full directory path for the whole process, matched case-insensitively.
    /// </summary>
    private static readonly Dictionary<string,ReserveBackupCoordinator> Instances=new Dictionary<string,ReserveBackupCoordinator>(StringComparer.OrdinalIgnoreCase);
    private readonly string _directory;
    private readonly object _gate=new object();
    private string _origin;
    private string _shop;
    /// <summary>
    /// The request counter works as a generation number: the worker compares it before and after a
    /// copy to spot requests that arrived meanwhile.
    /// </summary>
    private int _requested;
    private bool _running;
    private Task _task=Task.CompletedTask;
    public string Fault { get; private set; }
    public string FailureCode { get; private set; }
    public DateTimeOffset RetryAfter { get; private set; }
    public string BackupDirectory { get { return Path.Combine(_directory,"backups"); } }
    public OutPOSt.Infrastructure.ReserveCash.ReserveBackupManifest LastCopy { get; private set; }
    public string LastPath { get; private set; }

    private ReserveBackupCoordinator(string directory) { _directory=directory; }
    /// <summary>
    /// Each call overwrites origin and shop, so the next copy uses the values from the most recent
    /// caller.
    /// </summary>
    public static ReserveBackupCoordinator ForDirectory(string directory, string origin, string shop)
    { directory=Path.GetFullPath(directory); lock(RegistryGate) { ReserveBackupCoordinator v; if(!Instances.TryGetValue(directory,out v)) { v=new ReserveBackupCoordinator(directory); Instances.Add(directory,v); } lock(v._gate) { v._origin=origin; v._shop=shop; } return v; } }

    public static void Changed(string queuePath)
    {
        // Only directories that already have a registered coordinator get a backup request. Every
        // exception is swallowed and the returned task is ignored, so notifying never fails the
        // caller.
        try { lock(RegistryGate) { ReserveBackupCoordinator v; if(Instances.TryGetValue(Path.GetDirectoryName(Path.GetFullPath(queuePath)),out v)) v.Request(); } }
        catch { }
    }

    public Task Request()
    {
        // Concurrent callers share one running worker task; a new worker starts only when none is
        // running.
        lock(_gate) { _requested++; if(!_running) { _running=true; _task=Task.Run(Worker); } return _task; }
    }

    private async Task Worker()
    {
        // The initial 250 ms pause lets a burst of changes fold into a single copy.
        await Task.Delay(250).ConfigureAwait(false);
        for(;;)
        {
            int v; string o,s; lock(_gate) { v=_requested; o=_origin; s=_shop; }
            // On failure the worker records the exception type name, a user message and a retry
            // time one minute ahead. The loop then ends normally, so this worker does not retry on
            // its own.
            try { EnsureCopy(o,s); Fault=null; FailureCode=null; RetryAfter=DateTimeOffset.MinValue; }
            catch(Exception ex) { FailureCode=ex.GetType().Name; Fault="Не вдалося створити резервну копію. Перевірте вільне місце й доступ до папки копій."; RetryAfter=DateTimeOffset.UtcNow.AddMinutes(1); }
            // If a request arrived during the copy, the counter no longer matches and the loop
            // runs again to cover those changes.
            lock(_gate) { if(v==_requested) { _running=false; break; } }
        }
    }

    private void EnsureCopy(string origin, string shop)
    {
        // Opening the lock file with FileShare.None makes it exclusive, so a second writer on the
        // same folder gets an IOException and the worker records it as a failure.
        Directory.CreateDirectory(BackupDirectory); using(var singleWriter=new FileStream(Path.Combine(BackupDirectory,".backup.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
        {
        // The UTC timestamp has 8 date digits and 13 time digits, matching the pattern in
        // ValidCopies, so sorting names ordinally also sorts copies by creation time.
        var temporary=Path.Combine(BackupDirectory,"queue-"+DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ",System.Globalization.CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N")+".reservebackup");
        var created=ReserveQueueBackup.Create(Path.Combine(_directory,"reserve-cash.sqlite"),temporary,origin,shop,false);
        var valid=ValidCopies(BackupDirectory);
        // A copy is reused only if it has the same database hash, origin and store and was created
        // on today's UTC date. Unchanged data therefore produces at most one copy per day.
        var existing=valid.Where(x=>x.Key!=temporary && x.Value.DatabaseSha256==created.DatabaseSha256 && x.Value.Origin==origin && x.Value.StoreId==shop && DateTimeOffset.Parse(x.Value.CreatedAt,System.Globalization.CultureInfo.InvariantCulture).UtcDateTime.Date==DateTime.UtcNow.Date).FirstOrDefault();
        if(existing.Key!=null) { File.Delete(temporary); LastPath=existing.Key; LastCopy=existing.Value; return; }
        LastPath=temporary; LastCopy=created;
        // Skipping 13 of the other valid copies keeps 13 older copies plus the new one, 14 in all.
        // With 20 older copies, the 7 oldest are deleted. Files outside the valid list are never
        // deleted.
        foreach(var old in valid.Where(x=>x.Key!=temporary).Skip(RetainedCopies-1)) File.Delete(old.Key);
        }
    }

    public static List<KeyValuePair<string,ReserveBackupManifest>> ValidCopies(string directory)
    {
        var result=new List<KeyValuePair<string,ReserveBackupManifest>>();
        if (!Directory.Exists(directory)) return result;
        // Results come newest first because of the descending name order.
        foreach(var path in Directory.EnumerateFiles(directory,"queue-*.reservebackup").OrderByDescending(Path.GetFileName,StringComparer.Ordinal))
        {
            if(!Regex.IsMatch(Path.GetFileName(path),@"^queue-\d{8}T\d{13}Z-[a-f0-9]{32}\.reservebackup$")) continue;
            // Copies whose names fail the strict pattern or that Inspect rejects are left out
            // silently, so they are neither reused nor pruned.
            try { result.Add(new KeyValuePair<string,ReserveBackupManifest>(path, ReserveQueueBackup.Inspect(path))); } catch { }
        }
        return result;
    }
}
