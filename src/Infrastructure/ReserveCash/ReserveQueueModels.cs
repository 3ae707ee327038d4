/*
 * Data holders for the reserve queue and its screens, plus display helpers. ReserveImportResult
 * carries an import's counts, which ImportEnvelope adds to. ReserveQueueItem wraps a received
 * record with its review, acknowledgement and conflict flags and derives localized status, receipt
 * and total text from them. The conflict classes describe one page of competing versions of a
 * record and their inspection marks. ReserveConflictDifference.Compare lists, field by field, how
 * a version differs from the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>Counts of one import: new records, exact repeats, conflicting versions and refused records.</summary>
    public sealed class ReserveImportResult
    {
        public int Added { get; set; }
        public int Duplicates { get; set; }
        public int Conflicts { get; set; }
        /// <summary>
        /// Covers both records refused by the store and records ImportEnvelope could not parse.
        /// </summary>
        public int Rejected { get; set; }
    }

    public sealed class ReserveQueueTotals
    {
        public int Total { get; set; }
        public int Pending { get; set; }
        public int AwaitingAck { get; set; }
        public int Conflicts { get; set; }
    }

    /// <summary>One received record with its local review and server acknowledgement state.</summary>
    public sealed class ReserveQueueItem
    {
        /// <summary>
        /// May be null; Id, FiscalState and TotalDisplay all tolerate that through null-conditional
        /// access.
        /// </summary>
        public ReserveRecord Record { get; set; }
        public bool Reviewed { get; set; }
        /// <summary>
        /// These default to "" rather than null; SendReviewed sends ReviewedAt as is and turns a
        /// null note into "".
        /// </summary>
        public string ReviewedAt { get; set; } = "";
        public string Reviewer { get; set; } = "";
        public string ReviewNote { get; set; } = "";
        public bool Acked { get; set; }
        public bool Conflict { get; set; }
        public bool ConflictInspected { get; set; }
        public string Id => Record?.id;
        /// <summary>
        /// The first matching flag wins: Conflict outranks review state, so a reviewed and
        /// acknowledged item with Conflict set still shows a conflict text. Then come not reviewed,
        /// reviewed but not acknowledged, and done.
        /// </summary>
        public string State => Conflict
            ? LocalizationService.T(ConflictInspected ? "Розбіжність переглянуто, звірку заблоковано" : "Розбіжність: потрібен перегляд")
            : !Reviewed ? LocalizationService.T("Очікує звірки")
            : !Acked ? LocalizationService.T("Звірено, очікує передачі на сервер")
            : LocalizationService.T("Звірено");
        /// <summary>
        /// Null and empty fiscal numbers both read as having no fiscal receipt.
        /// </summary>
        public string FiscalState => string.IsNullOrEmpty(Record?.fiscalNumber)
            ? LocalizationService.T("Без фіскального чека")
            : LocalizationService.T("Фіскальний чек") + " " + Record.fiscalNumber;
        /// <summary>
        /// Parse already formats total as "0.00", so this only appends the currency word; a missing
        /// record shows 0.00.
        /// </summary>
        public string TotalDisplay => (Record?.total ?? "0.00") + LocalizationService.T(" грн");
    }

    /// <summary>One page of the stored versions of a conflicting record, with the inspection marks.</summary>
    public sealed class ReserveConflictCase
    {
        public ReserveRecord Original { get; set; }
        public string OriginalDigest { get; set; }
        public string SetDigest { get; set; }
        /// <summary>
        /// TotalVariants and InspectedVariants count across all versions, while Variants holds only
        /// the page that Offset and PageSize select.
        /// </summary>
        public int TotalVariants { get; set; }
        public int InspectedVariants { get; set; }
        public int Offset { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Both lists start empty, so code reading them need not check for null.
        /// </summary>
        public List<ReserveConflictVariant> Variants { get; set; } = new List<ReserveConflictVariant>();
        public List<ReserveConflictHistory> History { get; set; } = new List<ReserveConflictHistory>();
    }

    public sealed class ReserveConflictVariant
    {
        public ReserveRecord Record { get; set; }
        public string Digest { get; set; }
        public string ReceivedAt { get; set; }
        public bool Inspected { get; set; }
        public string Inspector { get; set; }
        public string InspectionNote { get; set; }
        public string InspectedAt { get; set; }
        public string TotalDisplay => (Record?.total ?? "0.00") + LocalizationService.T(" грн");
        /// <summary>
        /// ReceivedAt is parsed with the invariant culture and shown in local time; text that does
        /// not parse is shown unchanged.
        /// </summary>
        public string ReceivedDisplay => DateTimeOffset.TryParse(ReceivedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") : ReceivedAt;
    }

    public sealed class ReserveConflictHistory
    {
        public string At { get; set; }
        public string Actor { get; set; }
        public string Note { get; set; }
        public string Variant { get; set; }
    }

    /// <summary>One field that differs between the original record and a conflicting version.</summary>
    public sealed class ReserveConflictDifference
    {
        public string Field { get; set; }
        public string Original { get; set; }
        public string Variant { get; set; }

        /// <summary>
        /// Only the two stored values Cash and Card are translated; anything else passes through
        /// and null becomes "".
        /// </summary>
        public static string Payment(string method)
        {
            switch (method)
            {
                case "Cash": return LocalizationService.T("Готівка");
                case "Card": return LocalizationService.T("Картка");
                default: return method ?? "";
            }
        }

        /// <summary>
        /// Fields are checked in a fixed order, and only those that differ are returned, with null
        /// and "" counted as equal.
        /// </summary>
        public static List<ReserveConflictDifference> Compare(ReserveRecord original, ReserveRecord variant)
        {
            var result = new List<ReserveConflictDifference>();
            // Ordinal comparison, and null stored as "", so a difference entry never holds null.
            void Add(string field, string a, string b) { if (!string.Equals(a ?? "", b ?? "", StringComparison.Ordinal)) result.Add(new ReserveConflictDifference { Field = field, Original = a ?? "", Variant = b ?? "" }); }
            Add(LocalizationService.T("Сума"), original.total, variant.total);
            Add(LocalizationService.T("Оплата"), Payment(original.paymentMethod), Payment(variant.paymentMethod));
            Add(LocalizationService.T("Час"), original.createdAt, variant.createdAt);
            // A missing currency counts as UAH on both sides, so an absent code and "UAH" are no
            // difference.
            Add(LocalizationService.T("Валюта"), original.currencyCode ?? "UAH", variant.currencyCode ?? "UAH");
            Add(LocalizationService.T("Телефон"), original.deviceId, variant.deviceId);
            Add(LocalizationService.T("Фіскальний чек"), original.fiscalNumber, variant.fiscalNumber);
            var count = Math.Max(original.lines.Count, variant.lines.Count);
            for (var i = 0; i < count; i++)
            {
                var a = i < original.lines.Count ? original.lines[i] : null;
                var b = i < variant.lines.Count ? variant.lines[i] : null;
                Add(LocalizationService.T("Рядок") + " " + (i + 1), Line(a), Line(b));
            }
            return result;
        }

        private static string Line(ReserveLine line)
        {
            // Shown as name · quantity × price, with " · code" only when a code exists; a missing
            // line is "".
            return line == null ? "" : line.name + " · " + line.quantity + " × " + line.price + (string.IsNullOrEmpty(line.code) ? "" : " · " + line.code);
        }
    }

    /// <summary>A phone connected to the shop's reserve cash.</summary>
    public sealed class ReservePhone
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public bool Enabled { get; set; }
        public string CreatedAt { get; set; }
        public string LastSeenAt { get; set; }
    }

    /// <summary>A one-time code that links a new phone; valid until ExpiresAt.</summary>
    public sealed class ReservePairing
    {
        public string Code { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
    }
}
