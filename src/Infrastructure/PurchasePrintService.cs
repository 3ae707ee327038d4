/*
 * Turns a purchase session snapshot into a paged WPF print document and holds the rules and
 * records used to reconcile book stock against counted stock. For printing, CreateDocument
 * measures the header and every row with throwaway TextBlocks and splits the rows into pages. It
 * then hands the page count and a page-building callback to LocalPrintPaginator, and the callback
 * reuses the captured widths, heights and groups. For reconciliation,
 * PurchaseReconciliationSafetyPolicy.Evaluate fills an assessment from book and actual quantities.
 * PurchaseReconciliationApproval keeps a sorted copy of approved rows so a later call to Matches
 * can tell whether the rows changed since approval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class PurchasePrintService
    {
        /// <summary>
        /// This is a property, so the culture is read again on each access and number formats
        /// follow whatever LocalizationService.CurrentCulture is at that moment.
        /// </summary>
        private static CultureInfo Ua => LocalizationService.CurrentCulture;
        /// <summary>
        /// Builds a new list on every call, so callers can toggle Included without affecting other
        /// callers. Weight is a relative share of the printable width. Category, Markup and
        /// RetailAmount start unselected.
        /// </summary>
        public static List<PurchasePrintColumn> Columns() => new List<PurchasePrintColumn>
        {
            C("Code", LocalizationService.T("Код"), 15, x => x.InternalCode),
            C("Sku", LocalizationService.T("Артикул"), 20, x => x.Sku),
            C("Name", LocalizationService.T("Назва товару"), 60, x => x.Name),
            C("Category", LocalizationService.T("Категорія"), 28, x => x.CategoryName, false),
            C("Quantity", LocalizationService.T("Кількість"), 18, x => x.Quantity.ToString("0.###", Ua)),
            C("Unit", LocalizationService.T("Од."), 10, x => x.UnitName),
            C("Cost", LocalizationService.T("Закупка / од."), 23, x => x.UnitCost.ToString("N2", Ua)),
            C("Markup", LocalizationService.T("Націнка %"), 20, x => x.MarkupPercent.ToString("0.##", Ua), false),
            C("Retail", LocalizationService.T("Роздріб / од."), 23, x => x.RetailPrice.ToString("N2", Ua)),
            C("Amount", LocalizationService.T("Сума закупки"), 25, x => x.LineTotal.ToString("N2", Ua)),
            C("RetailAmount", LocalizationService.T("Сума роздріб"), 25, x => x.RetailTotal.ToString("N2", Ua), false)
        };

        /// <summary>
        /// The last parameter becomes Included and defaults to true.
        /// </summary>
        private static PurchasePrintColumn C(string key, string caption, double weight, Func<PurchasePrintRow, string> value, bool selected = true) => new PurchasePrintColumn
        { Key = key, Caption = caption, Weight = weight, Value = value, Included = selected };

        /// <summary>
        /// Only the Keys of the included entries in columns are used. Column order, captions and
        /// value functions always come from Columns(), so reordering or unknown keys in the
        /// argument have no effect.
        /// </summary>
        public System.Windows.Documents.DocumentPaginator CreateDocument(PurchasePrintSnapshot snapshot, IEnumerable<PurchasePrintColumn> columns)
        {
            if (snapshot?.Session == null || snapshot.Rows.Count == 0) throw new InvalidOperationException(LocalizationService.T("У закупівлі немає позицій."));
            // Duplicate keys collapse in the set.
            var keys = new HashSet<string>(columns.Where(x => x.Included).Select(x => x.Key));
            var selected = Columns().Where(x => keys.Contains(x.Key)).ToList();
            if (selected.Count == 0) throw new InvalidOperationException(LocalizationService.T("Оберіть колонки для друку закупівлі."));
            // More than eight columns switches to landscape by swapping the A4 sides given in
            // millimetres.
            bool landscape = selected.Count > 8;
            double pageWidth = LabelSheetLayout.Dip(landscape ? 297 : 210), pageHeight = LabelSheetLayout.Dip(landscape ? 210 : 297);
            // Leaves 10 mm on each side, matching the 10 mm left offset used for content and
            // footer. The footer starts 20 mm above the bottom edge.
            double contentWidth = pageWidth - LabelSheetLayout.Dip(20), footerTop = pageHeight - LabelSheetLayout.Dip(20);
            // Pages are built later from this list rather than from snapshot.Rows.
            var rows = snapshot.Rows.Select(x => x.Clone()).ToList();
            // Each column gets its weight's share of the width. With the eight default columns
            // (weights sum 194) in portrait, contentWidth is 190 mm and Name gets 60/194 of it,
            // about 58.8 mm.
            var widths = selected.Select(column => contentWidth * column.Weight / selected.Sum(c => c.Weight)).ToArray();
            string title = LocalizationService.T("Закупівля ") + snapshot.Session.Number + " · " + snapshot.Session.PurchaseNumber;
            string metadata = snapshot.Session.SessionDate.ToString("dd.MM.yyyy") + " · " + snapshot.Session.SupplierName + " · " + snapshot.Session.WarehouseName;
            // Uses the tallest wrapped caption plus 8, which matches the 4-unit margin above and
            // below each header cell on the page.
            double headerHeight = selected.Select((column, i) => MeasureHeight(Cell(column.Caption, widths[i] - 8, true, 10)) + 8).Max();
            // The 15 mm covers the 10 mm top offset plus a gap before the footer. The title,
            // metadata and header heights are repeated on every page, so they come off every
            // page's row budget.
            double availableForRows = footerTop - LabelSheetLayout.Dip(15) - MeasureHeight(Cell(title, contentWidth, true, 17)) - MeasureHeight(Cell(metadata, contentWidth, false, 10)) - headerHeight;
            // Fewer than 30 mm left for rows means the header alone nearly fills the page.
            if (availableForRows < LabelSheetLayout.Dip(30)) throw new InvalidOperationException(LocalizationService.T("Заголовок закупівлі надто довгий для сторінки."));
            // Each inner list is one page, and each entry pairs a row with its measured height.
            var groups = new List<List<Tuple<PurchasePrintRow, double>>>(); var current = new List<Tuple<PurchasePrintRow, double>>(); double used = 0;
            foreach (var row in rows)
            {
                // 23 is the minimum row height, even for short text.
                double height = 23;
                for (int i = 0; i < selected.Count; i++)
                {
                    var probe = Cell(selected[i].Value(row), widths[i] - 8, false, 10);
                    // Measures at the cell's inner width with unlimited height, so wrapped text
                    // reports its full height.
                    probe.Measure(new System.Windows.Size(widths[i] - 8, double.PositiveInfinity));
                    height = Math.Max(height, probe.DesiredSize.Height + 8);
                }
                // A row cannot be split across pages, so one taller than the row area stops the
                // whole print.
                if (height > availableForRows) throw new InvalidOperationException(LocalizationService.T("Одна позиція закупівлі довша за сторінку. Зменште кількість колонок або скоротіть назву товару."));
                // The extra .5 is the bottom border drawn under each row. Example: with 700
                // available, 690 used and a 23-high row, 713.5 exceeds 700, so a new page starts.
                // The Count check keeps a page from ever being left empty.
                if (used + height + .5 > availableForRows && current.Count > 0) { groups.Add(current); current = new List<Tuple<PurchasePrintRow, double>>(); used = 0; }
                current.Add(Tuple.Create(row, height)); used += height + .5;
            }
            if (current.Count > 0) groups.Add(current);
            string currency = PurchaseCurrency.Normalize(snapshot.Session.BaseCurrencyCode);
            // Reports the line count, the snapshot's row total and the session's own total side by
            // side, so differences between the two are visible on paper.
            string summary = LocalizationService.T("Позицій: ") + rows.Count + LocalizationService.T(" · Сума рядків: ") + snapshot.RowsTotal.ToString("N2", Ua) + " " + currency + LocalizationService.T(" · За сесією: ") + snapshot.Session.TotalCost.ToString("N2", Ua) + " " + currency;
            // The callback receives a zero-based index into groups.
            return new LocalPrintPaginator(new System.Windows.Size(pageWidth, pageHeight), groups.Count, index =>
            {
                var page = new Canvas { Width = pageWidth, Height = pageHeight, Background = System.Windows.Media.Brushes.White };
                var stack = new StackPanel { Width = contentWidth };
                stack.Children.Add(Cell(title, stack.Width, true, 17));
                stack.Children.Add(Cell(metadata, stack.Width, false, 10));
                // The header grid is rebuilt on each page, so column captions repeat on every
                // page.
                var grid = new Grid { Height = headerHeight, Background = System.Windows.Media.Brushes.WhiteSmoke };
                for (int j = 0; j < selected.Count; j++) { grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(widths[j]) }); var h = Cell(selected[j].Caption, widths[j] - 8, true, 10); h.Margin = new System.Windows.Thickness(4); Grid.SetColumn(h, j); grid.Children.Add(h); }
                stack.Children.Add(grid);
                foreach (var item in groups[index])
                {
                    // Fixing the height to the measured value keeps the drawn page identical to
                    // what pagination assumed.
                    var data = new Grid { Height = item.Item2 };
                    for (int j = 0; j < selected.Count; j++) { data.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(widths[j]) }); var c = Cell(selected[j].Value(item.Item1), widths[j] - 8, false, 10); c.Margin = new System.Windows.Thickness(4); Grid.SetColumn(c, j); data.Children.Add(c); }
                    stack.Children.Add(new Border { BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new System.Windows.Thickness(0, 0, 0, .5), Child = data });
                }
                Canvas.SetLeft(stack, LabelSheetLayout.Dip(10)); Canvas.SetTop(stack, LabelSheetLayout.Dip(10)); page.Children.Add(stack);
                // Shows a one-based page number out of groups.Count.
                var footer = Cell(summary + LocalizationService.T("\nOutPOSt · Сторінка ") + (index + 1) + " / " + groups.Count, stack.Width, true, 10);
                Canvas.SetLeft(footer, LabelSheetLayout.Dip(10)); Canvas.SetTop(footer, footerTop); page.Children.Add(footer);
                return page;
            });
        }
        /// <summary>
        /// Null text becomes empty. Font, colour and wrapping are fixed so measurement and
        /// rendering use identical settings.
        /// </summary>
        private static TextBlock Cell(string text, double width, bool bold, double font = 10)
        { return new TextBlock { Text = text ?? "", Width = width, TextWrapping = System.Windows.TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Arial"), FontSize = font, FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal, Foreground = System.Windows.Media.Brushes.Black }; }
        /// <summary>
        /// Measures at the block's own Width with unlimited height and returns only the height.
        /// </summary>
        private static double MeasureHeight(TextBlock text) { text.Measure(new System.Windows.Size(text.Width, double.PositiveInfinity)); return text.DesiredSize.Height; }
    }

    /// <summary>
    /// Filled by PurchaseReconciliationSafetyPolicy.Evaluate. The setters are internal, so callers
    /// outside the assembly can only read the result.
    /// </summary>
    public sealed class PurchaseReconciliationAssessment
    {
        public bool IsValid { get; internal set; }
        public string ValidationError { get; internal set; }
        public bool HasReconciliation { get; internal set; }
        public decimal Difference { get; internal set; }
        public bool IsHighRisk { get; internal set; }
        public string RiskReason { get; internal set; }
    }

    public sealed class PurchaseReconciliationPreviewRow
    {
        public string ProductKey { get; set; }
        public long ProductId { get; set; }
        public string InternalCode { get; set; }
        public string ProductName { get; set; }
        public string UnitName { get; set; }
        public decimal? BookStockQuantity { get; set; }
        public decimal? ActualStockQuantity { get; set; }
        public decimal Difference { get; set; }
        public decimal CurrentStockQuantity { get; set; }
        public decimal PurchaseQuantity { get; set; }
        /// <summary>
        /// Example: current stock 10 and difference -3 give 7, and a purchase of 5 then gives 12.
        /// </summary>
        public decimal AfterReconciliationQuantity => CurrentStockQuantity + Difference;
        public decimal AfterPurchaseQuantity => AfterReconciliationQuantity + PurchaseQuantity;
        public bool IsHighRisk { get; set; }
        public string RiskReason { get; set; }
        public string RiskDisplay => IsHighRisk ? "ДУЖЕ ВЕЛИКА" : "Перевірити";
    }

    public sealed class PurchaseReconciliationApprovalRow
    {
        public string ProductKey { get; set; }
        public decimal? BookStockQuantity { get; set; }
        public decimal? ActualStockQuantity { get; set; }
        public decimal Difference { get; set; }
    }

    /// <summary>
    /// Binds approved reconciliation rows to one session and user. Rows are copied and sorted by
    /// ordinal key, so the order in which they were passed does not matter.
    /// </summary>
    public sealed class PurchaseReconciliationApproval
    {
        private readonly List<PurchaseReconciliationApprovalRow> _rows;

        private PurchaseReconciliationApproval(long sessionId, long userId, IEnumerable<PurchaseReconciliationApprovalRow> rows)
        {
            SessionId = sessionId;
            UserId = userId;
            _rows = (rows ?? Enumerable.Empty<PurchaseReconciliationApprovalRow>())
                .Select(Copy)
                .OrderBy(x => x.ProductKey, StringComparer.Ordinal)
                .ToList();
        }

        public long SessionId { get; }
        public long UserId { get; }
        /// <summary>
        /// Returns fresh copies on every access, so editing them cannot change the stored approval.
        /// </summary>
        public IReadOnlyList<PurchaseReconciliationApprovalRow> Rows => _rows.Select(Copy).ToList().AsReadOnly();

        public static PurchaseReconciliationApproval Create(long sessionId, long userId, IEnumerable<PurchaseReconciliationApprovalRow> rows)
        {
            return new PurchaseReconciliationApproval(sessionId, userId, rows);
        }

        /// <summary>
        /// Returns true only when session, user, row count and every key and quantity match
        /// pairwise after both sides are sorted the same way. Rows sharing a key are compared in
        /// their original relative order, because OrderBy is stable.
        /// </summary>
        public bool Matches(long sessionId, long userId, IEnumerable<PurchaseReconciliationApprovalRow> currentRows)
        {
            if (SessionId != sessionId || UserId != userId) return false;
            var current = (currentRows ?? Enumerable.Empty<PurchaseReconciliationApprovalRow>())
                .Select(Copy)
                .OrderBy(x => x.ProductKey, StringComparer.Ordinal)
                .ToList();
            if (current.Count != _rows.Count) return false;
            for (int i = 0; i < current.Count; i++)
            {
                if (!string.Equals(current[i].ProductKey, _rows[i].ProductKey, StringComparison.Ordinal)
                    || current[i].BookStockQuantity != _rows[i].BookStockQuantity
                    || current[i].ActualStockQuantity != _rows[i].ActualStockQuantity
                    || current[i].Difference != _rows[i].Difference)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A null row becomes an empty key with null quantities and zero difference, so later
        /// comparisons never see null rows.
        /// </summary>
        private static PurchaseReconciliationApprovalRow Copy(PurchaseReconciliationApprovalRow row)
        {
            return new PurchaseReconciliationApprovalRow
            {
                ProductKey = row?.ProductKey ?? string.Empty,
                BookStockQuantity = row?.BookStockQuantity,
                ActualStockQuantity = row?.ActualStockQuantity,
                Difference = row?.Difference ?? 0
            };
        }
    }

    public static class PurchaseReconciliationSafetyPolicy
    {
        /// <summary>
        /// A change counts as high risk only when it reaches this absolute size and also the
        /// relative multiple below.
        /// </summary>
        public const decimal AbsoluteHighRiskThreshold = 50m;
        public const decimal RelativeHighRiskMultiplier = 5m;

        public static PurchaseReconciliationAssessment Evaluate(decimal? bookStockQuantity, decimal? actualStockQuantity, string unitName)
        {
            var result = new PurchaseReconciliationAssessment { IsValid = true };
            // A missing or blank unit is shown as "шт" in the risk text.
            string unit = string.IsNullOrWhiteSpace(unitName) ? "шт" : unitName.Trim();
            // A negative counted quantity is rejected before any difference is computed.
            if (actualStockQuantity.HasValue && actualStockQuantity.Value < 0)
            {
                result.IsValid = false;
                result.ValidationError = "Фактичний залишок не може бути від’ємним.";
                return result;
            }
            // An actual count needs a book snapshot to compare against.
            if (actualStockQuantity.HasValue && !bookStockQuantity.HasValue)
            {
                result.IsValid = false;
                result.ValidationError = "Не можна застосувати фактичний залишок без облікового знімка.";
                return result;
            }
            // No count, no snapshot or equal values leave the result valid with no reconciliation.
            if (!actualStockQuantity.HasValue || !bookStockQuantity.HasValue || actualStockQuantity.Value == bookStockQuantity.Value) return result;

            result.Difference = StockQuantityMath.Difference(bookStockQuantity.Value, actualStockQuantity.Value);
            // The computed difference is checked again, and a zero result still means no
            // reconciliation.
            if (result.Difference == 0) return result;
            result.HasReconciliation = true;

            decimal absoluteDifference = Math.Abs(result.Difference);
            // The floor of 1 keeps zero or tiny book stock from making the relative test trivially
            // true. Example: |difference| 52 with book 8 gives 52 ≥ 50 and 52 ≥ 40, so it is high
            // risk. With book 20 it needs 100, so it is not.
            decimal denominator = Math.Max(Math.Abs(bookStockQuantity.Value), 1m);
            result.IsHighRisk = absoluteDifference >= AbsoluteHighRiskThreshold
                && absoluteDifference >= RelativeHighRiskMultiplier * denominator;
            if (result.IsHighRisk)
            {
                result.RiskReason = $"Зміна {FormatSigned(result.Difference)} {unit} одночасно перевищує {AbsoluteHighRiskThreshold.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)} {unit} і у {RelativeHighRiskMultiplier.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)} разів більша за обліковий залишок.";
            }
            return result;
        }

        /// <summary>
        /// A positive id wins. Otherwise the code is trimmed and upper-cased, so " ab12 " becomes
        /// "code:AB12" and a null code becomes "code:".
        /// </summary>
        public static string GetProductKey(long productId, string internalCode)
        {
            return productId > 0 ? "product:" + productId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "code:" + (internalCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Always signs non-zero values with up to three decimals in the current culture: 3.5 gives
        /// "+3.5" (with the culture's separator), -2 gives "-2" and 0 gives "0".
        /// </summary>
        public static string FormatSigned(decimal value)
        {
            return value.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
