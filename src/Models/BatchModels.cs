/*
 * Models stock batches per product and warehouse. A BatchGroup holds its batch entries and the
 * warehouse stock, decides whether they are reconciled, and from that derives the unassigned
 * remainder and an expiry-order hint. BatchSnapshot flattens all groups into rows and adds a
 * synthetic remainder row wherever stock is not covered by confirmed batches; BatchFilter then
 * selects and orders those rows. BatchEntry reads product and warehouse details through Group, so
 * Group must be set before those properties are read. Save requests and history rows carry edits
 * and their audit records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models;

public sealed class BatchChoice
{
    public long Id { get; set; }
    public string Name { get; set; }
}

public class BatchSourceBase
{
    public long Id { get; set; }
    public string Number { get; set; }
    public DateTime Date { get; set; }
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public string Status { get; set; }
}

public sealed class BatchSource : BatchSourceBase
{
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public bool PriceAmbiguous { get; set; }
    /// <summary>
    /// Id 0 shows a fixed label for a record without a source session. Otherwise number, date and
    /// supplier are joined, with an extra suffix when PriceAmbiguous is set.
    /// </summary>
    public string Display => Id == 0
        ? LocalizationService.T("Ручний запис (без сесії)")
        : Number + " · " + Date.ToString("dd.MM.yyyy") + " · " + SupplierName + (PriceAmbiguous ? LocalizationService.T(" · кілька цін") : "");
}

public sealed class BatchGroup
{
    public long ProductId { get; set; }
    public long WarehouseId { get; set; }
    public string ProductName { get; set; }
    public string InternalCode { get; set; }
    public string Sku { get; set; }
    public string Barcodes { get; set; }
    public string UnitName { get; set; }
    public long? CategoryId { get; set; }
    public string CategoryName { get; set; }
    public int TaxGroup { get; set; }
    public bool ProductActive { get; set; }
    public bool WarehouseActive { get; set; }
    public string WarehouseName { get; set; }
    public decimal Stock { get; set; }
    public string StockRevision { get; set; }
    public string Revision { get; set; }
    public List<BatchEntry> Entries { get; set; } = new();
    public bool FlowControlled { get; set; }
    public bool AllowUnknown { get; set; }

    /// <summary>
    /// Archived entries are left out of every total and of reconciliation.
    /// </summary>
    public IEnumerable<BatchEntry> Active => Entries.Where(x => !x.IsArchived);
    /// <summary>
    /// Sum of active quantities, compared against Stock in IsReconciled.
    /// </summary>
    public decimal Registered => Active.Sum(x => x.Quantity);
    // Readiness is all-or-nothing for the group. One stale or uncertain source belongs
    // to the unassigned remainder instead of making an unrelated verified batch selectable.
    public bool IsReconciled => Active.All(x => x.VerifiedRevision == StockRevision && (x.Quantity == 0 || x.SourceValid)) && Stock >= 0 && Registered <= Stock;
    /// <summary>
    /// Null when not reconciled. For example, Stock 10 with active batches of 4 and 3 gives 3,
    /// while any unverified batch makes it null.
    /// </summary>
    public decimal? Unassigned => IsReconciled ? Stock - Registered : null;
    /// <summary>
    /// Returns fixed text not passed through LocalizationService.T, and refuses to rank batches
    /// until the group is reconciled.
    /// </summary>
    public string FefoHint(DateTime today)
    {
        if (!IsReconciled) return "Спочатку звірте партії зі складом. Черговість за непідтвердженими кількостями не визначається.";
        // Earliest batch with stock whose expiry is today or later. Equal dates fall back to the
        // lowest Id, so the pick is stable.
        var first = Active.Where(x => x.Quantity > 0 && x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date >= today.Date)
            .OrderBy(x => x.ExpiryDate).ThenBy(x => x.Id).FirstOrDefault();
        // Comparing a null Unassigned with zero is false, but the reconciled check above
        // guarantees a value here.
        var unassigned = Unassigned > 0;
        // Quantity counts as unknown when stock is left unassigned or a batch with stock has no
        // expiry date.
        var unknown = unassigned || Active.Any(x => x.Quantity > 0 && !x.ExpiryDate.HasValue);
        // An expiry carrying a time later today is not counted as expired, since it is compared
        // against today's midnight.
        var expired = Active.Any(x => x.Quantity > 0 && x.ExpiryDate.HasValue && x.ExpiryDate.Value < today.Date);
        return (first == null ? "Немає підтвердженої придатної партії з відомим терміном." : "Найближчий відомий термін: " + first.BatchNumber + " · " + first.ExpiryDisplay + ".") +
               (unknown ? " Є кількість без відомого терміну — перевірте її окремо." : "") + (expired ? " Є прострочені партії — перевірте їх окремо." : "");
    }
}

/// <summary>Single physical batch row or a synthetic unassigned remainder.</summary>
public sealed class BatchEntry
{
    public long Id { get; set; }
    public BatchGroup Group { get; set; }
    public string BatchNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public long? SupplierId { get; set; }
    public string SupplierName { get; set; }
    public long? PurchaseSessionId { get; set; }
    public long? PurchaseItemId { get; set; }
    public decimal ConsumedQuantity { get; set; }
    public string SessionNumber { get; set; }
    public string TransferSource { get; set; }
    public string SourceRevision { get; set; }
    public string Comment { get; set; }
    public long Revision { get; set; }
    public string VerifiedRevision { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public bool IsArchived { get; set; }
    public bool SourceValid { get; set; } = true;
    public bool IsLegacy { get; set; }
    /// <summary>
    /// Id 0 marks the synthetic remainder rows built by BatchSnapshot.Rows, which never get an Id.
    /// </summary>
    public bool IsVirtual => Id == 0;
    /// <summary>
    /// A real, non-archived entry is current only when its whole group is reconciled, so one stale
    /// sibling makes every entry in the group not current.
    /// </summary>
    public bool IsCurrent => !IsVirtual && !IsArchived && Group.IsReconciled;

    public string InternalCode => Group.InternalCode;
    public string ProductName => Group.ProductName;
    public string WarehouseName => Group.WarehouseName;
    public string CategoryName => Group.CategoryName;
    public string UnitName => Group.UnitName;
    public decimal Stock => Group.Stock;
    public string ExpiryDisplay => ExpiryDate?.ToString("dd.MM.yyyy") ?? LocalizationService.T("Невідомий");
    /// <summary>
    /// Checked in order: archive, missing expiry, past, today, then days remaining. For example, an
    /// expiry three days ahead yields 3 followed by the days suffix.
    /// </summary>
    public string StateDisplay => IsArchived ? LocalizationService.T("Архів") :
        (!ExpiryDate.HasValue ? LocalizationService.T("Термін невідомий") :
        (ExpiryDate.Value.Date < DateTime.Today ? LocalizationService.T("Прострочено") :
        (ExpiryDate.Value.Date == DateTime.Today ? LocalizationService.T("Сьогодні") : (ExpiryDate.Value.Date - DateTime.Today).Days + LocalizationService.T(" дн."))));
    /// <summary>
    /// Order matters: archived wins over virtual, and a changed source is reported before the
    /// reconciliation state.
    /// </summary>
    public string ControlDisplay => IsArchived ? LocalizationService.T("Архів") :
        (IsVirtual ? LocalizationService.T("Без підтвердженої партії") : (!SourceValid ? LocalizationService.T("Джерело змінено") : (IsCurrent ? LocalizationService.T("Звірено") : LocalizationService.T("Потрібна звірка"))));
    /// <summary>
    /// A transfer source takes precedence, then the purchase session number with an optional item
    /// id, then the legacy or manual label.
    /// </summary>
    public string SourceDisplay => !string.IsNullOrEmpty(TransferSource) ? TransferSource :
        (PurchaseSessionId.HasValue ? SessionNumber + (PurchaseItemId.HasValue ? LocalizationService.T(" / рядок ") + PurchaseItemId : "") : (IsLegacy ? LocalizationService.T("Попередній запис") : LocalizationService.T("Ручний запис")));
    /// <summary>
    /// Three decimals with grouping. An asterisk marks real, non-archived entries whose group is
    /// not reconciled.
    /// </summary>
    public string QuantityDisplay => Quantity.ToString("N3") + (IsVirtual || IsCurrent || IsArchived ? "" : " *");
    /// <summary>
    /// Null parts concatenate as empty text, so missing fields only leave extra spaces.
    /// </summary>
    public string SearchText => InternalCode + " " + ProductName + " " + Group.Sku + " " + Group.Barcodes + " " + BatchNumber + " " + SessionNumber + " " + SupplierName;
}

public sealed class BatchSnapshot
{
    public bool AutomationEnabled { get; set; }
    public DateTime LoadedLocal { get; set; }
    public List<BatchGroup> Groups { get; set; } = new();
    /// <summary>
    /// Built fresh on each read from all entries, archived ones included, plus at most one
    /// synthetic row per group with positive stock.
    /// </summary>
    public List<BatchEntry> Rows
    {
        get
        {
            var rows = Groups.SelectMany(x => x.Entries).ToList();
            foreach (var group in Groups.Where(x => x.Stock > 0))
            {
                // A reconciled group with nothing unassigned needs no remainder row; every other
                // group with stock gets one.
                if (group.IsReconciled && !(group.Unassigned > 0)) continue;
                // The synthetic row has Id 0, so it is virtual. Its quantity is the unassigned
                // part when the group is reconciled, or the whole stock when it is not. Its texts
                // are fixed and not passed through LocalizationService.T.
                rows.Add(new BatchEntry
                {
                    Group = group,
                    Quantity = group.IsReconciled ? group.Unassigned.Value : group.Stock,
                    BatchNumber = group.IsReconciled ? "Нерозподілений залишок" : "Залишок без підтвердженого розподілу",
                    Comment = "Це складський залишок, а не додаткова партія. Не підсумовуйте його з непідтвердженими записами."
                });
            }
            return rows;
        }
    }
}

public sealed class BatchFilter
{
    public string Search { get; set; }
    public long? WarehouseId { get; set; }
    public long? CategoryId { get; set; }
    public long? SupplierId { get; set; }
    public int? TaxGroup { get; set; }
    // 0 = all, 1 = active product only, 2 = archived product only.
    public int ActiveState { get; set; }
    public bool IncludeArchive { get; set; }
    public string State { get; set; } = "All";
    public int SoonDays { get; set; } = 14;

    /// <summary>
    /// Every condition must hold, and a null filter value means no restriction; 0 for CategoryId or
    /// SupplierId selects rows where that id is null. Soon covers expiry from today through today
    /// plus SoonDays, 14 by default. Results sort by expiry with unknown dates last, then by
    /// product name and Id.
    /// </summary>
    public List<BatchEntry> Apply(BatchSnapshot snapshot, DateTime today) => snapshot.Rows.Where(x =>
        (IncludeArchive || !x.IsArchived) &&
        (!WarehouseId.HasValue || x.Group.WarehouseId == WarehouseId) &&
        (!CategoryId.HasValue || (CategoryId == 0 ? x.Group.CategoryId == null : x.Group.CategoryId == CategoryId)) &&
        (!SupplierId.HasValue || (SupplierId == 0 ? x.SupplierId == null : x.SupplierId == SupplierId)) &&
        (!TaxGroup.HasValue || x.Group.TaxGroup == TaxGroup) &&
        (ActiveState == 0 || (ActiveState == 1 == x.Group.ProductActive)) &&
        SearchTextMatcher.NormalizedContains(x.SearchText, Search) &&
        (State == "All" ||
         (State == "Expired" && x.Quantity > 0 && x.ExpiryDate.HasValue && x.ExpiryDate.Value < today.Date) ||
         (State == "Soon" && x.Quantity > 0 && x.ExpiryDate.HasValue && x.ExpiryDate.Value >= today.Date && x.ExpiryDate.Value <= today.Date.AddDays(SoonDays)) ||
         (State == "Unknown" && x.Quantity > 0 && !x.ExpiryDate.HasValue) ||
         (State == "Reconcile" && !x.Group.IsReconciled && !x.IsArchived)))
        .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ThenBy(x => x.ProductName).ThenBy(x => x.Id).ToList();
}

public sealed class BatchSaveRequest
{
    /// <summary>
    /// A new Guid is generated per request instance, so each request object carries its own
    /// operation identity.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public long Id { get; set; }
    public long ProductId { get; set; }
    public long WarehouseId { get; set; }
    public string GroupRevision { get; set; }
    public string BatchNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public long? SupplierId { get; set; }
    public long? PurchaseSessionId { get; set; }
    public string Comment { get; set; }
    public string Reason { get; set; }
}

public sealed class BatchHistoryRow
{
    public long Id { get; set; }
    public DateTime At { get; set; }
    public string Action { get; set; }
    public string Author { get; set; }
    public string Reason { get; set; }
    public string Snapshot { get; set; }
    /// <summary>
    /// ToLocalTime treats an Unspecified At as UTC and leaves a Local one unchanged before
    /// formatting.
    /// </summary>
    public string AtDisplay => At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss");
}
