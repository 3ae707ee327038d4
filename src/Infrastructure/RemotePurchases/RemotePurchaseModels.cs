/*
 * Data shapes for remote purchases: the settings file with its queue of configuration transitions,
 * plus server commands, purchase and supplier drafts, and results, whose lowercase properties
 * match the JSON fields. RemotePurchaseFiles holds the shared file and parsing rules. It reads
 * JSON with a size limit and writes whole files through a temp file and replace. It loads settings
 * with validation and updates them under an in-process lock plus a lock file. It also holds the
 * enablement check, SHA-256 hex hashing, strict id and decimal parsers, and the admin permission
 * check.
 */
namespace OutPOSt.Infrastructure.RemotePurchases;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using OutPOSt.Models;
using OutPOSt.Security;

public sealed class RemotePurchaseSettings
{
    /// <summary>
    /// Settings() rejects any value other than 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public bool Enabled { get; set; }
    public string? StoreId { get; set; }
    public string? SourceId { get; set; }
    public string? Epoch { get; set; }
    public string? PreviousEpoch { get; set; }
    public long OwnerUserId { get; set; }
    /// <summary>
    /// FIFO of transitions. The coordinator removes the head after each server acknowledgement.
    /// More than 100 entries make Settings() throw.
    /// </summary>
    public List<RemotePurchaseTransition> Configurations { get; set; } = new();
    /// <summary>
    /// More than 500 entries make Settings() throw.
    /// </summary>
    public List<long> AllowedUserIds { get; set; } = new();
    /// <summary>
    /// Kept true while Configurations is non-empty. The coordinator clears it when it removes the
    /// last transition.
    /// </summary>
    public bool PendingConfiguration { get; set; }
}

public sealed class RemotePurchaseTransition
{
    public string? Epoch { get; set; }
    public string? PreviousEpoch { get; set; }
    public bool Enabled { get; set; }
    public long OwnerUserId { get; set; }
}
public sealed class RemotePurchaseCommand
{
    public string? id { get; set; }
    public string? epoch { get; set; }
    public string? kind { get; set; }
    public string? localUserId { get; set; }
    public string? actorId { get; set; }
    public string? entityId { get; set; }
    public int entityRevision { get; set; }
    public string? payloadJson { get; set; }
    /// <summary>
    /// Echoed unchanged in the authorize and result calls alongside id.
    /// </summary>
    public string? payloadHash { get; set; }
    public string? createdAt { get; set; }
}
public sealed class RemotePurchaseDraft
{
    public string? id { get; set; }
    public string? date { get; set; }
    public string? supplierId { get; set; }
    public string? supplierRevision { get; set; }
    public string? supplierRequestId { get; set; }
    public string? warehouseId { get; set; }
    public string? documentNumber { get; set; }
    public string? comment { get; set; }
    public string? settlementPolicy { get; set; }
    public string? totalCost { get; set; }
    public string? currencyCode { get; set; }
    public string? exchangeRate { get; set; }
    public string? baseCurrencyCode { get; set; }
    public List<RemotePurchaseLine> lines { get; set; } = new();
}
public sealed class RemotePurchaseLine
{
    public string? lineId { get; set; }
    public string? productId { get; set; }
    public string? productRevision { get; set; }
    public string? code { get; set; }
    public string? name { get; set; }
    public string? unit { get; set; }
    public List<string> barcodes { get; set; } = new();
    public string? categoryId { get; set; }
    public int taxNumber { get; set; }
    public string? quantity { get; set; }
    public string? cost { get; set; }
    public string? foreignCost { get; set; }
    public string? retailPrice { get; set; }
    public string? sku { get; set; }
    public RemotePurchaseProductEdits? productEdits { get; set; }
}
/// <summary>
/// Nullable members let null mean that the field was not supplied, as opposed to an empty value.
/// </summary>
public sealed class RemotePurchaseProductEdits
{
    public string? name { get; set; }
    public List<string>? barcodes { get; set; }
    public int? taxNumber { get; set; }
}
public sealed class RemoteSupplierDraft { public string? name { get; set; } public string? phone { get; set; } public string? email { get; set; } public string? address { get; set; } public string? taxId { get; set; } public string? comment { get; set; } public string? supplierId { get; set; } public RemoteSupplierDraft? proposed { get; set; } public string? currencyCode { get; set; } }
public sealed class RemotePurchaseResult
{
    public string? message { get; set; }
    public string? sessionId { get; set; }
    public string? sessionNumber { get; set; }
    public string? supplierId { get; set; }
    public string? totalCost { get; set; }
    public string? settlementPolicy { get; set; }
    /// <summary>
    /// Set when a conflict is reported as needsReview.
    /// </summary>
    public string? existingSessionId { get; set; }
}
/// <summary>
/// Derives from InvalidOperationException, but the coordinator catches it first, so it becomes
/// needsReview carrying the invariant-formatted session id.
/// </summary>
public sealed class RemotePurchaseConflictException : InvalidOperationException
{
    public string ExistingSessionId { get; }
    public RemotePurchaseConflictException(long id, string message) : base(message) => ExistingSessionId = id.ToString(CultureInfo.InvariantCulture);
}

public static class RemotePurchaseFiles
{
    public static string DirectoryPath => System.IO.Path.Combine(AppPaths.DataDirectory, "RemotePurchases");
    public static string SettingsPath => System.IO.Path.Combine(DirectoryPath, "settings.json");
    public static string StatusPath => System.IO.Path.Combine(DirectoryPath, "status.json");
    /// <summary>
    /// A fresh serializer per call, allowing JSON strings up to 8 MiB and nesting depth 32.
    /// </summary>
    public static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 32 };
    /// <summary>
    /// A missing file returns null. A file over max bytes (64 KiB by default) throws before
    /// reading. The strict UTF-8 decoder throws on invalid bytes instead of substituting them.
    /// </summary>
    public static T? Read<T>(string path, int max = 64 * 1024) where T : class
    {
        if (!System.IO.File.Exists(path)) return null;
        if (new System.IO.FileInfo(path).Length > max) throw new System.IO.InvalidDataException("Пошкоджені налаштування віддалених закупівель.");
        return Json().Deserialize<T>(System.IO.File.ReadAllText(path, new UTF8Encoding(false, true)));
    }
    /// <summary>
    /// The data is written and flushed to disk in a uniquely named temp file beside the target,
    /// then swapped in with Replace or Move, so readers see either the old or the new whole file.
    /// The finally removes a temp file left behind by a failure.
    /// </summary>
    public static void Write(string path, object value)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new System.IO.FileStream(tmp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                var data = Encoding.UTF8.GetBytes(Json().Serialize(value)); stream.Write(data, 0, data.Length); stream.Flush(true);
            }
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null); else System.IO.File.Move(tmp, path);
        }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }
    public static RemotePurchaseSettings Settings()
    {
        // A missing file yields defaults: Version 1, disabled, empty lists.
        var value = Read<RemotePurchaseSettings>(SettingsPath) ?? new RemotePurchaseSettings();
        if (value.Version != 1 || value.AllowedUserIds == null || value.AllowedUserIds.Count > 500 || value.Configurations == null || value.Configurations.Count > 100) throw new System.IO.InvalidDataException("Невідома конфігурація віддалених закупівель.");
        // SourceId may be null, but when present it must parse as a GUID.
        if (value.SourceId != null && !Guid.TryParse(value.SourceId, out _)) throw new System.IO.InvalidDataException("Пошкоджене підключення закупівель.");
        return value;
    }
    static readonly object ConfigurationGate = new();
    /// <summary>
    /// Serialized in-process by the lock and across processes by settings.lock opened with
    /// FileShare.None. If change throws, nothing is written and the exception propagates, which the
    /// coordinator relies on to stop on a changed queue.
    /// </summary>
    public static RemotePurchaseSettings UpdateSettings(Action<RemotePurchaseSettings> change)
    {
        lock (ConfigurationGate)
        {
            System.IO.Directory.CreateDirectory(DirectoryPath);
            using (new System.IO.FileStream(System.IO.Path.Combine(DirectoryPath, "settings.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
            {
                var value = Settings();
                change(value);
                Write(SettingsPath, value);
                return value;
            }
        }
    }
    /// <summary>
    /// Both the stored flag and the PurchaseOrders module setting must be on. Module settings are
    /// loaded on every call.
    /// </summary>
    public static bool Enabled(RemotePurchaseSettings settings) => settings.Enabled && new ModuleSettingsService().Load().PurchaseOrders;
    /// <summary>
    /// 64 lowercase hex characters over the UTF-8 bytes, used as the chunk hash in the directory
    /// manifest.
    /// </summary>
    public static string Sha(string value) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(x => x.ToString("x2", CultureInfo.InvariantCulture))); }
    /// <summary>
    /// At most four decimals with trailing zeros dropped, for example 12.5000 gives "12.5" and 3
    /// gives "3".
    /// </summary>
    public static string Number(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);
    public static long Id(string? value)
    {
        // NumberStyles.None rejects signs, spaces and separators, and zero is refused: "42" gives
        // 42, while "-1" or " 42" throw.
        if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0) throw new System.IO.InvalidDataException("Некоректний ідентифікатор довідника.");
        return id;
    }
    public static decimal Decimal(string? value, int places, bool zero = false)
    {
        // The integer part is 0 or up to nine digits with no leading zero, followed by an optional
        // fraction of 1 to places digits. With places 2: "12.50" gives 12.50, while "012" and
        // "1.234" are rejected. "0" passes only when zero is true.
        if (value == null || !System.Text.RegularExpressions.Regex.IsMatch(value, "^(0|[1-9][0-9]{0,8})(\\.[0-9]{1," + places + "})?$") || !decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result) || (zero ? result < 0m : result <= 0m)) throw new System.IO.InvalidDataException("Перевірте кількості та ціни сесії.");
        return result;
    }
    /// <summary>
    /// Requires an active super administrator and then also the purchases.post permission.
    /// </summary>
    public static void DemandSettings(User? user) { if (user == null || !user.IsActive || !user.IsSuperAdmin) throw new System.UnauthorizedAccessException("Налаштування віддалених закупівель доступні головному адміністратору."); PermissionService.Demand(user, "purchases.post", "налаштування віддалених закупівель"); }
}
