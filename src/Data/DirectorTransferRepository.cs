/*
 * Turns a remote director command into a local stock-transfer draft, and builds JSON-ready report
 * objects from the shop database. PrepareLocal first checks whether a result is already stored for
 * the job. If not, it parses the payload into a transfer and saves it as a draft through
 * StockTransferRepository. SaveDraft gets two callbacks: one re-validates the job, the module and
 * product revisions, and the other builds the reply and records it against the job. The workspace
 * reports read rows from a caller-supplied connection and transaction, then page them by ascending
 * id in blocks of 100.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure.RemotePurchases;

namespace OutPOSt.Data;

public static class DirectorTransferRepository
{
    /// <summary>
    /// Gives "" when the key is missing or the value converts to null, so callers can test with
    /// string.IsNullOrEmpty. Invariant culture keeps numeric values in a culture-independent form
    /// before RemotePurchaseFiles parses them.
    /// </summary>
    private static string Text(Dictionary<string, object?> values, string key)
        => values.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";

    /// <summary>
    /// Throws when the multi-location transfers module is off. PrepareLocal calls it at entry and
    /// again inside the draft-validation callback, so a module switched off before the save still
    /// stops it.
    /// </summary>
    internal static void DemandModule()
    {
        if (!OutPOSt.Infrastructure.ModuleRuntime.IsEnabled("multi-location-transfers"))
            throw new InvalidOperationException("Увімкніть модуль «Кілька складів і переміщення» у магазині.");
    }

    public static object PrepareLocal(RemotePurchaseCommand job, RemotePurchaseSettings settings)
    {
        DemandModule();
        // A stored result for this job and store means the command was already handled. That
        // result is returned as it was recorded, so a repeated delivery does not create a second
        // draft.
        var existing = DirectorManagementRepository.Existing(job, settings.StoreId);
        if (existing is not null)
            return RemotePurchaseFiles.Json().DeserializeObject(existing.Json)!;

        // Payload keys are read as text and then converted. An empty comment gets the fixed
        // default comment.
        var values = RemotePurchaseFiles.Json().Deserialize<Dictionary<string, object?>>(job.payloadJson)!;
        var transfer = new OutPOSt.Models.StockTransfer
        {
            SourceWarehouseId = RemotePurchaseFiles.Id(Text(values, "sourceWarehouseId")),
            DestinationWarehouseId = RemotePurchaseFiles.Id(Text(values, "targetWarehouseId")),
            Comment = string.IsNullOrEmpty(Text(values, "comment")) ? "З кабінету директора" : Text(values, "comment")
        };
        // The nested "lines" value is serialized again and read back to turn it into a list of
        // dictionaries. If the key is absent, the indexer throws KeyNotFoundException.
        var lines = RemotePurchaseFiles.Json()
            .Deserialize<List<Dictionary<string, object?>>>(RemotePurchaseFiles.Json().Serialize(values["lines"]));
        // Between 1 and 1000 lines are accepted, so 0 or 1001 lines raise InvalidDataException
        // before anything is saved.
        if (lines is null || lines.Count is < 1 or > 1000) throw new InvalidDataException("Перевірте рядки переміщення.");
        foreach (var line in lines)
            transfer.Items.Add(new OutPOSt.Models.StockTransferItem
            {
                ProductId = RemotePurchaseFiles.Id(Text(line, "productId")),
                SentQuantity = RemotePurchaseFiles.Decimal(Text(line, "quantity"), 3, false)
            });

        object? prepared = null;
        // The job id must parse as a Guid, otherwise Guid.Parse throws FormatException. The first
        // callback validates; the second receives the new transfer id.
        new StockTransferRepository().SaveDraft(transfer, settings.OwnerUserId, Guid.Parse(job.id), (c, tx) =>
        {
            // Each product must still exist, and its revision text must equal the productRevision
            // sent with the line. A missing product or any mismatch throws and aborts the draft.
            DirectorManagementRepository.Demand(c, tx, job, settings);
            DemandModule();
            foreach (var line in lines)
            {
                var product = RemotePurchaseDirectory.Product(c, tx, RemotePurchaseFiles.Id(Text(line, "productId")), false);
                if (product is null || Convert.ToString(product["revision"]) != Text(line, "productRevision"))
                    throw new InvalidOperationException("Товар змінився. Оновіть каталог і перевірте переміщення.");
            }
        }, (c, tx, id) =>
        {
            // The reply lists the new transfer's id, number and status; transferId stays null.
            prepared = new
            {
                generatedAt = DateTime.UtcNow.ToString("o"),
                items = DirectorOperationalReports.Rows(c, tx,
                "SELECT id,number,status FROM stock_transfers WHERE id=@p0", id),
                transferId = (long?)null,
                message = "Чернетку створено у магазині. Працівник перевіряє товар, за потреби обирає партії, відправляє та окремо підтверджує приймання. Залишки ще не змінено."
            };
            // The reply is recorded as "completed" for this job, and that record is what Existing
            // finds on later calls.
            DirectorManagementRepository.Record(c, tx, job, settings.StoreId, "completed", prepared);
        });
        // When the completion callback did not set prepared, the stored record is read instead.
        // The null-forgiving access throws if no record exists either.
        return prepared ?? RemotePurchaseFiles.Json().DeserializeObject(DirectorManagementRepository.Existing(job, settings.StoreId)!.Json)!;
    }

    public static object Report(SqliteConnection c, SqliteTransaction tx, string kind, Dictionary<string, object?> args,
        string from, string to)
    {
        DemandModule();
        // An id of 0 means "no specific transfer". With @p0=0 the query filters created_at to
        // [from, to). With @p0>0 it ignores the dates, so transferId 7 returns only transfer 7
        // whatever the period. Results are newest first, at most 500.
        var id = args.TryGetValue("transferId", out var raw) ? RemotePurchaseFiles.Id(Convert.ToString(raw)) : 0;
        var rows = DirectorOperationalReports.Rows(c, tx,
            """
SELECT t.id,t.number,s.name sourceWarehouse,d.name targetWarehouse,t.status,t.comment,t.created_at createdAt,t.dispatched_at dispatchedAt,t.received_at receivedAt,
COALESCE(u.display_name,'') actor,(SELECT COUNT(*) FROM stock_transfer_items i WHERE i.stock_transfer_id=t.id) itemCount
FROM stock_transfers t JOIN warehouses s ON s.id=t.source_warehouse_id JOIN warehouses d ON d.id=t.destination_warehouse_id LEFT JOIN users u ON u.id=t.created_by
WHERE (@p0=0 OR t.id=@p0) AND (@p0>0 OR (t.created_at>=@p1 AND t.created_at<@p2)) ORDER BY t.id DESC LIMIT 500
""", id, from, to);
        // Item lines are loaded only when kind is "transfer"; every other kind returns an empty
        // list.
        var lines = kind == "transfer"
            ? DirectorOperationalReports.Rows(c, tx, "SELECT i.id,p.internal_code code,p.name,p.unit_name unit,i.sent_quantity sentQuantity,i.received_quantity receivedQuantity,i.unit_cost cost\r\nFROM stock_transfer_items i JOIN products p ON p.id=i.product_id WHERE i.stock_transfer_id=@p0 ORDER BY i.id", id)
            : new List<Dictionary<string, object?>>();
        return new
        {
            generatedAt = DateTime.UtcNow.ToString("o"),
            items = rows,
            lines,
            transferId = (long?)null,
            message = "Переміщення між складами цієї бази. Проведення відправлення та приймання виконує працівник у модулі переміщень на ПК."
        };
    }
}

public static class DirectorWorkspaceReports
{
    private static List<Dictionary<string, object?>> Read(SqliteConnection c, SqliteTransaction tx, string sql, params object[] args)
        => DirectorOperationalReports.Rows(c, tx, sql, args);

    private static void Scan(SqliteConnection c, SqliteTransaction tx, string sql, Action<SqliteDataReader> visit, params object[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx; cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        using var r = cmd.ExecuteReader(); while (r.Read()) visit(r);
    }
    private static decimal N(object? value) => DirectorOperationalReports.Number(value);
    private static string T(Dictionary<string, object?> a, string key, string fallback = "")
        => a.TryGetValue(key, out var value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : fallback;
    /// <summary>
    /// Keyset paging keeps rows with id greater than after, sorts them ascending and takes 101 so a
    /// 101st row signals that more exist. transferId carries the last id on the page as the next
    /// cursor. Example: ids 1..250 with after=0 give ids 1..100 and cursor 100; after=200 gives
    /// 201..250 and a null cursor.
    /// </summary>
    private static object Page(List<Dictionary<string, object?>> rows, long after, string message)
    {
        var page = rows.Where(r => Convert.ToInt64(r["id"]) > after).OrderBy(r => Convert.ToInt64(r["id"])).Take(101).ToList();
        var hasMore = page.Count > 100; if (hasMore) page.RemoveAt(100);
        return new
        {
            generatedAt = DateTime.UtcNow.ToString("o"),
            items = page,
            transferId = hasMore ? Convert.ToInt64(page.Last()["id"]) : (long?)null,
            message
        };
    }

    public static object Sales(SqliteConnection c, SqliteTransaction tx, DateTime from, DateTime to,
        Dictionary<string, object?> args, long after)
    {
        // The event query covers the local range [from, to) with no comparison period.
        var b = new OutPOSt.Models.DirectorQuery { Comparison = "None", Range = new OutPOSt.Models.AnalyticsQuery { FromLocal = from, ToLocalExclusive = to } };
        var payment = T(args, "paymentType");
        var eventType = T(args, "eventType", "all");
        // Gross profit is summed per document under keys such as "0:15" for sale 15 and "1:4" for
        // return 4. Each line adds line_total minus quantity×unit_cost, negated for returns.
        // Example: total 120, quantity 2, cost 40 gives 40 for a sale and −40 for a return.
        var profits = new Dictionary<string, decimal>();
        Scan(c, tx, """
SELECT 0 isReturn,i.sale_id id,i.line_total,i.quantity,i.unit_cost FROM sale_items i JOIN sales s ON s.id=i.sale_id WHERE s.status='Posted' AND julianday(s.created_at)>=julianday(@p0) AND julianday(s.created_at)<julianday(@p1)
UNION ALL SELECT 1,i.return_id,i.line_total,i.quantity,i.unit_cost FROM sale_return_items i JOIN sale_returns r ON r.id=i.return_id WHERE r.status='Posted' AND julianday(r.created_at)>=julianday(@p0) AND julianday(r.created_at)<julianday(@p1)
""", line => { var key = Convert.ToString(line[0])! + ":" + Convert.ToString(line[1])!; profits[key] = (profits.TryGetValue(key, out var p) ? p : 0) + (Convert.ToInt32(line[0]) == 1 ? -1 : 1) * (N(line[2]) - N(line[3]) * N(line[4])); },
            from.ToUniversalTime().ToString("o"), to.ToUniversalTime().ToString("o"));
        // Only "", Cash, Card and Debt are accepted as payment filters, and all, sales and returns
        // as event filters.
        if (!new[] { "", "Cash", "Card", "Debt" }.Contains(payment) || !new[] { "all", "sales", "returns" }.Contains(eventType))
            throw new InvalidDataException("Некоректний фільтр продажів.");
        // "sales" keeps events that are not returns, "returns" keeps only returns, and "all" keeps
        // both.
        var rows = DirectorRepository.ReadEvents(c, tx, b).Where(e => eventType == "all" || (eventType == "returns") == e.IsReturn)
            .Select(e =>
            {
                var key = (e.IsReturn ? "1:" : "0:") + e.Id;
                return new Dictionary<string, object?>
                {
                    { "id", checked(e.Id * 2L + (e.IsReturn ? 1 : 0)) }, { "saleId", e.OriginalSaleId }, { "number", e.Number },
                    { "type", e.Kind }, { "createdAt", e.At.ToUniversalTime().ToString("o") }, { "seller", e.Seller },
                    { "warehouse", e.Warehouse }, { "cashRegister", e.Register }, { "total", e.Revenue }, { "grossProfit", profits.TryGetValue(key, out var p) ? p : 0 },
                    { "cash", e.Cash }, { "card", e.Card }, { "debt", e.Debt },
                    { "selectedPayment", payment == "Cash" ? e.Cash : payment == "Card" ? e.Card : payment == "Debt" ? e.Debt : e.Revenue }
                };
            }).Where(r => payment == "" || N(r["selectedPayment"]) != 0).ToList();
        return Page(rows, after, "Проведені продажі та повернення з ПК. У комбінованій оплаті колонка «Вибрана оплата» містить лише вибраний спосіб; повернення мають від’ємний знак. Поточний звіт може бути новішим за передану статистику.");
    }

    public static object Debts(SqliteConnection c, SqliteTransaction tx, Dictionary<string, object?> args, long after)
    {
        var party = T(args, "partyType", "customer");
        if (!new[] { "customer", "supplier" }.Contains(party)) throw new InvalidDataException("Оберіть вид боргу.");
        // The party type is mapped to the kind label that the debt rows are matched against; any
        // other value was already rejected.
        var kind = party == "supplier" ? "Постачальник" : "Клієнт";
        var rows = DirectorRepository.ReadDebts(c, tx).Where(d => d.Kind == kind).Select(d => new Dictionary<string, object?>
        { { "id", d.Id }, { "name", d.Name }, { "partyType", party }, { "amount", d.Amount } }).ToList();
        return Page(rows, after, "Поточний борг за всіма проведеними операціями; календар не обмежує залишок боргу. Натисніть «Документи», щоб побачити його історію.");
    }

    public static object DebtHistory(SqliteConnection c, SqliteTransaction tx, Dictionary<string, object?> args, long after)
    {
        // A missing or non-numeric partyId becomes 0, which the next check rejects together with
        // an unknown party type.
        var party = T(args, "partyType"); var id = long.TryParse(T(args, "partyId"), out var value) ? value : 0;
        if (id < 1 || !new[] { "customer", "supplier" }.Contains(party)) throw new InvalidDataException("Оберіть контрагента.");
        var rows = party == "customer"
            ? Read(c, tx, "SELECT d.id,d.transaction_type type,d.amount,d.sale_id saleId,COALESCE(s.number,'') number,d.created_at createdAt,COALESCE(d.comment,'') comment FROM customer_debt_transactions d LEFT JOIN sales s ON s.id=d.sale_id WHERE d.customer_id=@p0 ORDER BY d.id", id)
            : Read(c, tx, "SELECT * FROM (SELECT ps.id*2 id,'Закупівля' type,ps.total_cost amount,ps.number number,COALESCE(ps.posted_at,ps.created_at) createdAt,COALESCE(ps.comment,'') comment FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id WHERE ps.status='Posted' AND p.supplier_id=@p0 UNION ALL SELECT sp.id*2+1 id,'Оплата постачальнику' type,-CAST(sp.amount AS NUMERIC) amount,'' number,sp.created_at createdAt,COALESCE(sp.comment,'') comment FROM supplier_payments sp WHERE sp.supplier_id=@p0) ORDER BY id", id);
        return Page(rows, after, "Уся історія формування поточного боргу. Додатна сума збільшує борг, від’ємна зменшує.");
    }

    /// <summary>
    /// Only posted sessions are listed, dated by posted_at or, when that is null, created_at,
    /// within [from, to).
    /// </summary>
    public static object Purchases(SqliteConnection c, SqliteTransaction tx, string from, string to, long after)
        => Page(Read(c, tx, """
SELECT ps.id,ps.number,COALESCE(s.name,'') supplier,ps.total_cost total,ps.status,ps.created_at createdAt,ps.posted_at postedAt
FROM purchase_sessions ps JOIN purchases p ON p.id=ps.purchase_id LEFT JOIN suppliers s ON s.id=p.supplier_id
WHERE ps.status='Posted' AND julianday(COALESCE(ps.posted_at,ps.created_at))>=julianday(@p0) AND julianday(COALESCE(ps.posted_at,ps.created_at))<julianday(@p1) ORDER BY ps.id
""", from, to), after, "Проведені закупівельні сесії магазину за датою проведення у вибраному періоді.");

    public static object DebtTransactions(SqliteConnection c, SqliteTransaction tx, string from, string to,
        Dictionary<string, object?> args, long after)
    {
        // "created" selects CreditSale rows with positive amounts; "paid" selects DebtPayment rows
        // with negative amounts. @p2 switches between the two branches.
        var mode = T(args, "debtMode", "created");
        if (!new[] { "created", "paid" }.Contains(mode)) throw new InvalidDataException("Некоректний вид операцій боргу.");
        return Page(Read(c, tx, """
SELECT d.id,c.name,d.transaction_type type,d.amount,d.sale_id saleId,COALESCE(s.number,'') number,COALESCE(d.payment_type,'') paymentType,d.created_at createdAt,COALESCE(d.comment,'') comment
FROM customer_debt_transactions d JOIN customers c ON c.id=d.customer_id LEFT JOIN sales s ON s.id=d.sale_id
WHERE julianday(d.created_at)>=julianday(@p0) AND julianday(d.created_at)<julianday(@p1)
AND ((@p2='created' AND d.transaction_type='CreditSale' AND CAST(d.amount AS NUMERIC)>0) OR (@p2='paid' AND d.transaction_type='DebtPayment' AND CAST(d.amount AS NUMERIC)<0)) ORDER BY d.id
""", from, to, mode), after, "Операції боргів покупців. Погашення записані з від’ємним знаком, бо зменшують борг.");
    }

    public static object Stock(SqliteConnection c, SqliteTransaction tx, Dictionary<string, object?> args, long after)
    {
        // negative means stock < 0, zero means stock = 0, and low means 0 < stock < minimumStock.
        // all keeps every active goods row.
        var mode = T(args, "risk", "negative");
        if (!new[] { "negative", "zero", "low", "all" }.Contains(mode)) throw new InvalidDataException("Некоректний вид залишку.");
        // Stock is the sum of all movements per product across warehouses, rounded to 3 places.
        // Products with no movements show 0 through the LEFT JOIN.
        var rows = Read(c, tx, """
SELECT p.id,p.internal_code code,p.name,p.unit_name unit,p.minimum_stock minimumStock,ROUND(COALESCE(m.quantity,0),3) stock
FROM products p LEFT JOIN (SELECT product_id,SUM(CAST(quantity AS REAL)) quantity FROM stock_movements GROUP BY product_id) m ON m.product_id=p.id
WHERE p.item_kind='Goods' AND p.is_active=1 ORDER BY p.id
""").Where(r => mode == "all" || (mode == "negative" ? N(r["stock"]) < 0 : mode == "zero" ? N(r["stock"]) == 0 : N(r["stock"]) > 0 && N(r["stock"]) < N(r["minimumStock"]))).ToList();
        return Page(rows, after, "Поточний залишок активних товарів за всіма складами; календар його не обмежує.");
    }

    /// <summary>
    /// Builds a map from product id text to hints for each active goods product: total stock,
    /// quantity sold over the last 30 days, and the latest posted purchase cost and time.
    /// </summary>
    public static Dictionary<string, object?> PurchaseHints(SqliteConnection c, SqliteTransaction tx)
    {
        var result = new Dictionary<string, object?>(); var stock = new Dictionary<string, decimal>(); var sold = new Dictionary<string, decimal>();
        // Every movement row is added to its product's running total.
        Scan(c, tx, "SELECT product_id,quantity FROM stock_movements", r => { var id = Convert.ToString(r[0], CultureInfo.InvariantCulture)!; stock[id] = (stock.TryGetValue(id, out var p) ? p : 0) + N(r[1]); });
        // The sales window starts 30 days before today and ends at today's start, exclusive, so
        // the reported "to" date is yesterday.
        var today = DateTime.Today; var from = today.AddDays(-30);
        Scan(c, tx, """
SELECT i.product_id,i.quantity FROM sale_items i JOIN sales s ON s.id=i.sale_id WHERE s.status='Posted' AND julianday(s.created_at)>=julianday(@p0) AND julianday(s.created_at)<julianday(@p1)
UNION ALL SELECT i.product_id,-CAST(i.quantity AS NUMERIC) quantity FROM sale_return_items i JOIN sale_returns r ON r.id=i.return_id WHERE r.status='Posted' AND julianday(r.created_at)>=julianday(@p0) AND julianday(r.created_at)<julianday(@p1)
""", r => { var id = Convert.ToString(r[0], CultureInfo.InvariantCulture)!; sold[id] = (sold.TryGetValue(id, out var p) ? p : 0) + N(r[1]); }, from.ToUniversalTime().ToString("o"), today.ToUniversalTime().ToString("o"));
        // ROW_NUMBER ranks each product's posted purchase lines by posting time, falling back to
        // creation time, then by session id and item id, all descending. rn=1 keeps exactly one
        // latest row per product, so ToDictionary sees no duplicate keys.
        var lastRows = Read(c, tx, """
SELECT product_id,unit_cost,at FROM (SELECT i.product_id,i.unit_cost,COALESCE(ps.posted_at,ps.created_at) at,ROW_NUMBER() OVER(PARTITION BY i.product_id ORDER BY julianday(COALESCE(ps.posted_at,ps.created_at)) DESC,ps.id DESC,i.id DESC) rn
FROM purchase_items i JOIN purchase_sessions ps ON ps.id=i.session_id WHERE ps.status='Posted') WHERE rn=1
""").ToDictionary(r => Convert.ToString(r["product_id"], CultureInfo.InvariantCulture)!);
        foreach (var product in Read(c, tx, "SELECT id FROM products WHERE item_kind='Goods' AND is_active=1"))
        {
            // A product never bought through a posted session has no last row, so lastCost and
            // lastPurchaseAt come out null.
            var id = Convert.ToString(product["id"], CultureInfo.InvariantCulture)!; lastRows.TryGetValue(id, out var last);
            result[id] = new Dictionary<string, object?> { { "stock", RemotePurchaseFiles.Number(stock.TryGetValue(id, out var s) ? s : 0m) }, { "soldQuantity", RemotePurchaseFiles.Number(sold.TryGetValue(id, out var q) ? q : 0m) }, { "days", 30 }, { "from", from.ToString("yyyy-MM-dd") }, { "to", today.AddDays(-1).ToString("yyyy-MM-dd") }, { "lastCost", last == null ? null : RemotePurchaseFiles.Number(N(last["unit_cost"])) }, { "lastPurchaseAt", last == null ? null : Convert.ToString(last["at"], CultureInfo.InvariantCulture) } };
        }
        return result;
    }
}
