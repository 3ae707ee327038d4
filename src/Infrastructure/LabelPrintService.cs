/*
 * Turns a list of items and a label template into printable WPF pages. BarcodeValue chooses and
 * checks the text to encode. BuildLabel draws one label in either the fixed-row version 1 layout
 * or the element-based version 2 layout. CreateDocument and CreateCalibrationDocument return
 * paginators that build each page on demand from a cloned template, with the sheet grid from
 * LabelSheetLayout. The text helpers and BuildBarcode throw InvalidOperationException when content
 * does not fit, so a layout that is too small fails instead of printing clipped output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using OutPOSt.Models;
using ZXing;
using ZXing.OneD;

namespace OutPOSt.Infrastructure
{
    public sealed class LabelPrintService
    {
        /// <summary>
        /// Upper limit on the total of all copies in one print job, checked as the copies are
        /// summed.
        /// </summary>
        public const int MaximumLabels = 5000;
        /// <summary>
        /// Culture used both to format prices and to measure text, so the formatted price and its
        /// measured width match.
        /// </summary>
        static CultureInfo Ua { get { return LocalizationService.CurrentCulture; } }
        public static string BarcodeValue(LabelPrintItem item, LabelTemplate template)
        {
            // An internal code must be exactly five ASCII digits; anything else throws rather than
            // printing some other code in its place.
            if (template.BarcodeSource == LabelBarcodeSource.InternalCode)
            {
                var value = item.InternalCode ?? "";
                if (value.Length != 5 || value.Any(ch => ch < '0' || ch > '9')) throw new InvalidOperationException(LocalizationService.T("Товар «") + item.Name + LocalizationService.T("» не має коректного 5-значного коду. Штрихкод не буде підмінено."));
                return value;
            }
            var manufacturer = item.ManufacturerBarcode;
            // A manufacturer code is accepted only if it is one of the item's own Barcodes, is at
            // most 40 characters and uses only printable ASCII 32–126.
            if (string.IsNullOrEmpty(manufacturer) || !item.Barcodes.Contains(manufacturer) || manufacturer.Length > 40 || manufacturer.Any(ch => ch < 32 || ch > 126))
                throw new InvalidOperationException(LocalizationService.T("Оберіть підтримуваний штрихкод виробника для «") + item.Name + LocalizationService.T("» або використайте внутрішній код."));
            return manufacturer;
        }
        public DocumentPaginator CreateDocument(IEnumerable<LabelPrintItem> source, LabelTemplate template)
        {
            LabelTemplateService.Validate(template, true);
            // Only rows marked Included are printed, and they are cloned so the pages use these
            // copies rather than the caller's rows.
            var rows = (source ?? Enumerable.Empty<LabelPrintItem>()).Where(row => row.Included).Select(row => row.Clone()).ToList();
            if (rows.Count == 0) throw new InvalidOperationException(LocalizationService.T("Додайте товари до друку."));
            int total = 0;
            foreach (var row in rows)
            {
                if (row.Copies < 1 || row.Copies > 1000) throw new InvalidOperationException(LocalizationService.T("Копій кожного товару: від 1 до 1000."));
                // checked makes an overflowing sum throw instead of wrapping; the 5000 limit is
                // normally hit first.
                total = checked(total + row.Copies);
                if (total > MaximumLabels) throw new InvalidOperationException(LocalizationService.T("В одному завданні можна надрукувати до 5000 цінників."));
                if (row.Price < 0m) throw new InvalidOperationException(LocalizationService.T("Ціна цінника не може бути від’ємною."));
                // The finished label is thrown away. Building every row once here raises any fit
                // or barcode error before a paginator is returned, not while the printer is
                // drawing a page.
                BuildLabel(row, template);
            }
            // Each row appears Copies times in a row, so all copies of one item sit next to each
            // other on the sheet.
            var labels = rows.SelectMany(row => Enumerable.Repeat(row, row.Copies)).ToList();
            // Pages are built lazily from this clone and not from the caller's template.
            var frozen = template.Clone();
            var g = LabelSheetLayout.Calculate(frozen);
            return new LocalPrintPaginator(
                new Size(LabelSheetLayout.Dip(g.PageWidthMm), LabelSheetLayout.Dip(g.PageHeightMm)),
                (labels.Count + g.PerPage - 1) / g.PerPage,
                pageIndex =>
                {
                    var page = new Canvas { Width = LabelSheetLayout.Dip(g.PageWidthMm), Height = LabelSheetLayout.Dip(g.PageHeightMm), Background = Brushes.White };
                    int first = pageIndex * g.PerPage;
                    // The last page may be partly filled, so the loop stops at the remaining label
                    // count.
                    for (int k = 0; k < Math.Min(g.PerPage, labels.Count - first); k++)
                    {
                        var label = BuildLabel(labels[first + k], frozen);
                        // Labels fill the page row by row. With 4 columns, k = 5 gives column 5 %
                        // 4 = 1 and row 5 / 4 = 1.
                        Canvas.SetLeft(label, LabelSheetLayout.Dip(g.MarginMm + frozen.OffsetXMm + k % g.Columns * (frozen.WidthMm + frozen.GapXMm)));
                        Canvas.SetTop(label, LabelSheetLayout.Dip(g.MarginMm + frozen.OffsetYMm + k / g.Columns * (frozen.HeightMm + frozen.GapYMm)));
                        page.Children.Add(label);
                    }
                    return page;
                });
        }
        public static DocumentPaginator CreateCalibrationDocument(LabelTemplate template)
        {
            LabelTemplateService.Validate(template, true);
            // The calibration frame sits 1 mm inside the label edge, so on a roll an offset beyond
            // ±1 mm would push it off the paper.
            if (template.PaperMode == LabelPaperMode.Roll
                && (Math.Abs(template.OffsetXMm) > 1d || Math.Abs(template.OffsetYMm) > 1d))
                throw new InvalidOperationException(LocalizationService.T("Контрольна рамка потребує поля 1 мм. Для її друку тимчасово встановіть зсув у межах ±1 мм."));
            var frozen = template.Clone();
            var g = LabelSheetLayout.Calculate(frozen);
            var pageSize = new Size(LabelSheetLayout.Dip(g.PageWidthMm), LabelSheetLayout.Dip(g.PageHeightMm));
            return new LocalPrintPaginator(pageSize, 1, _ =>
            {
                var page = new Canvas { Width = pageSize.Width, Height = pageSize.Height, Background = Brushes.White };
                // The frame is 2 mm smaller than the label in both directions and is later placed
                // 1 mm in from the label's corner.
                var target = new Canvas { Width = LabelSheetLayout.Dip(frozen.WidthMm - 2), Height = LabelSheetLayout.Dip(frozen.HeightMm - 2) };
                target.Children.Add(new Rectangle { Width = target.Width, Height = target.Height, Stroke = Brushes.Black, StrokeThickness = .5 });
                var label = Text(LocalizationService.T("Контроль: 20 мм"), 8, target.Width - 4, 12);
                Canvas.SetLeft(label, 2); Canvas.SetTop(label, 2); target.Children.Add(label);
                // Draws a 20 mm ruler with 21 ticks 1 mm apart, from 2 mm to 22 mm. The ticks hang
                // down from the 6 mm baseline, and every fifth tick is 1 mm longer.
                for (int i = 0; i <= 20; i++) target.Children.Add(new Line { X1 = LabelSheetLayout.Dip(i + 2), X2 = LabelSheetLayout.Dip(i + 2), Y1 = LabelSheetLayout.Dip(6), Y2 = LabelSheetLayout.Dip(i % 5 == 0 ? 9 : 8), Stroke = Brushes.Black, StrokeThickness = .5 });
                target.Children.Add(new Line { X1 = LabelSheetLayout.Dip(2), X2 = LabelSheetLayout.Dip(22), Y1 = LabelSheetLayout.Dip(6), Y2 = LabelSheetLayout.Dip(6), Stroke = Brushes.Black, StrokeThickness = .5 });
                var note = Text(LocalizationService.T("Масштаб друку: 100%"), 7, target.Width - 4, 12); Canvas.SetLeft(note, 2); Canvas.SetTop(note, LabelSheetLayout.Dip(10)); target.Children.Add(note);
                Canvas.SetLeft(target, LabelSheetLayout.Dip(g.MarginMm + frozen.OffsetXMm + 1));
                Canvas.SetTop(target, LabelSheetLayout.Dip(g.MarginMm + frozen.OffsetYMm + 1));
                page.Children.Add(target);
                return page;
            });
        }
        /// <summary>
        /// Version 2 templates go to the element layout. Version 1 stacks fixed bands from top to
        /// bottom: name, price, details, then barcode.
        /// </summary>
        internal static Border BuildLabel(LabelPrintItem item, LabelTemplate t)
        {
            if (t.Version == 2) return BuildGraphicalLabel(item, t);
            // The content area leaves 1 mm on every side. On a 48 × 25 mm label that is 46 × 23
            // mm, about 173.9 × 86.9 DIP.
            double w = LabelSheetLayout.Dip(t.WidthMm - 2), h = LabelSheetLayout.Dip(t.HeightMm - 2);
            double nameSize = t.NameFontSize, priceSize = t.PriceFontSize, detailSize = t.DetailsFontSize;
            var details = new List<string>();
            if (t.ShowCode) details.Add(LocalizationService.T("Код: ") + item.InternalCode);
            if (t.ShowSku && !string.IsNullOrWhiteSpace(item.Sku)) details.Add(item.Sku);
            if (t.ShowUnit) details.Add(item.UnitName ?? LocalizationService.T("шт"));
            var detailText = string.Join(" · ", details);
            // Each text band is its font size times 1.35. With 23 mm height, details 8 and price
            // 20, the details take 11.8, the price 27 and the barcode 22.68 + 10.8 + 2 = 35.48.
            // That leaves about 12.65 for the name, which fits a size 9 name (12.15) but not a
            // size 10 name (13.5).
            double detailHeight = detailText.Length == 0 ? 0 : detailSize * 1.35 + 1;
            double priceHeight = t.ShowPrice ? priceSize * 1.35 : 0;
            double barcodeHeight = t.ShowBarcode ? LabelSheetLayout.Dip(6) + detailSize * 1.35 + 2 : 0;
            // The name gets whatever height the other bands leave.
            double nameHeight = h - detailHeight - priceHeight - barcodeHeight;
            if (nameHeight < (t.ShowName ? nameSize * 1.35 : 0)) throw new InvalidOperationException(LocalizationService.T("Поля та шрифти не поміщаються у цінник. Збільште висоту або зменште шрифт / кількість полів."));
            var layout = new Canvas { Width = w, Height = h, ClipToBounds = true };
            double y = 0;
            if (t.ShowName)
            {
                var nameText = Text(item.Name ?? "", nameSize, w, nameHeight, true);
                nameText.TextWrapping = TextWrapping.Wrap;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                // Shortens the name with an ellipsis until its wrapped lines fit in nameHeight.
                FitWrappedText(nameText);
                layout.Children.Add(nameText);
                y += nameHeight;
            }
            if (t.ShowPrice)
            {
                var price = Text(item.Price.ToString("N2", Ua) + LocalizationService.T(" грн"), priceSize, w, priceHeight, true);
                var formatted = new FormattedText(price.Text, Ua, FlowDirection.LeftToRight, new Typeface(price.FontFamily, price.FontStyle, price.FontWeight, price.FontStretch), priceSize, Brushes.Black, 1);
                // A price is never trimmed; if it is wider than the label, an error is thrown.
                if (formatted.Width > w)
                    throw new InvalidOperationException(LocalizationService.T("Ціна товару «") + item.Name + LocalizationService.T("» не поміщається у цінник. Зменште шрифт або збільште ширину."));
                price.TextAlignment = TextAlignment.Right; Canvas.SetTop(price, y); layout.Children.Add(price);
                y += priceHeight;
            }
            if (detailHeight > 0)
            {
                var detailsBlock = Text(detailText, detailSize, w, detailHeight);
                detailsBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                Canvas.SetTop(detailsBlock, y); layout.Children.Add(detailsBlock);
                y += detailHeight;
            }
            if (t.ShowBarcode)
            {
                var code = BarcodeValue(item, t);
                var barcode = BuildBarcode(code, w, LabelSheetLayout.Dip(6));
                // The bars are drawn 1 mm-equivalent...
                Canvas.SetTop(barcode, y + 1); layout.Children.Add(barcode);
                y += LabelSheetLayout.Dip(6) + 2;
                var codeText = Text(code, detailSize, w, detailSize * 1.35);
                codeText.TextAlignment = TextAlignment.Center; Canvas.SetTop(codeText, y); layout.Children.Add(codeText);
            }
            return new Border
            {
                Width = LabelSheetLayout.Dip(t.WidthMm),
                Height = LabelSheetLayout.Dip(t.HeightMm),
                Padding = new Thickness(LabelSheetLayout.Dip(1) - (t.ShowBorder ? .5 : 0)),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(t.ShowBorder ? .5 : 0),
                Background = Brushes.White,
                Child = layout
            };
        }
        /// <summary>
        /// Common text block: Arial, black, left-to-right, no padding or margin, with a fixed box
        /// size so the callers' height sums hold.
        /// </summary>
        static TextBlock Text(string text, double size, double width, double height, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Arial"),
                FontSize = size,
                Foreground = Brushes.Black,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Width = width,
                Height = height,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Thickness(0), Margin = new Thickness(0)
            };
        }

        /// <summary>
        /// Each element sits at its own millimetre position on a canvas the size of the label, and
        /// clipping hides anything past the edge. The optional border is added last, so it is drawn
        /// over the elements.
        /// </summary>
        static Border BuildGraphicalLabel(LabelPrintItem item, LabelTemplate template)
        {
            LabelTemplateService.Validate(template, true);
            var canvas = new Canvas { Width = LabelSheetLayout.Dip(template.WidthMm), Height = LabelSheetLayout.Dip(template.HeightMm), ClipToBounds = true };
            foreach (var element in template.Elements)
            {
                var view = BuildElement(item, template, element);
                Canvas.SetLeft(view, LabelSheetLayout.Dip(element.XMm));
                Canvas.SetTop(view, LabelSheetLayout.Dip(element.YMm));
                canvas.Children.Add(view);
            }
            if (template.ShowBorder)
                canvas.Children.Add(new Rectangle { Width = canvas.Width, Height = canvas.Height, Stroke = Brushes.Black, StrokeThickness = .5 });
            return new Border { Width = canvas.Width, Height = canvas.Height, Child = canvas, Background = Brushes.White };
        }
        internal static FrameworkElement BuildElement(LabelPrintItem item, LabelTemplate template, LabelLayoutElement element)
        {
            double width = LabelSheetLayout.Dip(element.WidthMm), height = LabelSheetLayout.Dip(element.HeightMm);
            if (element.Kind == LabelElementKind.Rectangle)
                return new Rectangle { Width = width, Height = height, Stroke = Brushes.Black, StrokeThickness = LabelSheetLayout.Dip(element.StrokeMm) };
            if (element.Kind == LabelElementKind.Line)
                return new Rectangle { Width = width, Height = Math.Min(height, LabelSheetLayout.Dip(element.StrokeMm)), Fill = Brushes.Black };
            string text = LabelLayoutService.Value(element, item, template);
            if (element.Kind == LabelElementKind.Barcode)
            {
                // A barcode element is split into a caption band at the bottom and bars above it.
                // The bars must keep at least 6 mm, with a tiny tolerance for rounding in
                // mm-to-DIP conversion.
                double textHeight = element.FontSize * 1.35 + 1, bars = height - textHeight;
                if (bars < LabelSheetLayout.Dip(6) - .000001) throw new InvalidOperationException(LocalizationService.T("Збільште висоту поля штрихкоду."));
                var group = new Canvas { Width = width, Height = height, Background = Brushes.White, Children = { BuildBarcode(text, width, bars) } };
                var caption = Text(text, element.FontSize, width, textHeight);
                caption.TextAlignment = TextAlignment.Center;
                EnsureTextFits(caption, LocalizationService.T("Підпис штрихкоду"), false);
                Canvas.SetTop(caption, bars); group.Children.Add(caption);
                return group;
            }
            var view = Text(text, element.FontSize, width, height, element.Bold);
            view.FontFamily = new FontFamily(element.FontFamily);
            view.FontStyle = element.Italic ? FontStyles.Italic : FontStyles.Normal;
            view.TextAlignment = element.Alignment == LabelElementAlignment.Center ? TextAlignment.Center : element.Alignment == LabelElementAlignment.Right ? TextAlignment.Right : TextAlignment.Left;
            view.TextWrapping = element.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
            view.TextTrimming = TextTrimming.CharacterEllipsis;
            // Only Name, Text and Sku may overflow their width and end in an ellipsis. Every other
            // kind must fit its whole text.
            bool optionalText = element.Kind == LabelElementKind.Name || element.Kind == LabelElementKind.Text || element.Kind == LabelElementKind.Sku;
            EnsureTextFits(view, LabelLayoutService.Caption(element.Kind), optionalText);
            if (element.Wrap) FitWrappedText(view);
            return view;
        }
        /// <summary>
        /// Empty text always passes. For wrapped text that may be cut with an ellipsis, only a
        /// fixed sample string is measured, which checks that one line fits the height. In all
        /// other cases the real text is measured, and the width is checked too unless an ellipsis
        /// is allowed. The 0.01 DIP tolerance absorbs rounding.
        /// </summary>
        static void EnsureTextFits(TextBlock text, string field, bool allowEllipsis)
        {
            if (text.Text.Length == 0) return;
            var f = new FormattedText(allowEllipsis && text.TextWrapping == TextWrapping.Wrap ? LocalizationService.T("ҐЇgj") : text.Text,
                Ua, FlowDirection.LeftToRight, new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch),
                text.FontSize, Brushes.Black, 1);
            if (f.Height > text.Height + .01 || (!allowEllipsis && f.WidthIncludingTrailingWhitespace > text.Width + .01))
                throw new InvalidOperationException(LocalizationService.T("Поле «") + field + LocalizationService.T("» не поміщається. Збільште його або зменште шрифт."));
        }
        /// <summary>
        /// Finds the longest grapheme prefix that, with "…" appended, wraps within the block's
        /// current height. The TextBlock is left holding the last prefix tried. If the full text
        /// already fits, it is left unchanged.
        /// </summary>
        static void FitWrappedText(TextBlock text)
        {
            string full = text.Text;
            double available = text.Height;
            Func<string, bool> fits = value =>
            {
                text.Text = value;
                // Height is briefly set to NaN so Measure reports the text's natural wrapped
                // height at the fixed width; the fixed height is then put back.
                text.Height = double.NaN;
                text.Measure(new Size(text.Width, double.PositiveInfinity));
                var ok = text.DesiredSize.Height <= available + .01;
                text.Height = available;
                return ok;
            };
            if (fits(full)) return;
            // The prefix is cut only at text-element boundaries, so combining marks stay with
            // their base character. The array holds the start index of each element.
            var graphemes = StringInfo.ParseCombiningCharacters(full);
            int low = 0, high = graphemes.Length;
            while (low < high)
            {
                // The middle is rounded up so that when low = high − 1 the loop still moves
                // forward. For example, low 2 and high 3 gives middle 3, not 2.
                int middle = (low + high + 1) / 2;
                // A prefix of `middle` graphemes ends where grapheme `middle` begins, or at the
                // end of the string when all of them are kept.
                int length = middle == graphemes.Length ? full.Length : graphemes[middle];
                if (fits(full.Substring(0, length) + "…")) low = middle;
                else high = middle - 1;
            }
            // When low is 0 only "…" is left. If even that does not fit, the block cannot hold a
            // single line and an error is thrown.
            int finalLength = low == graphemes.Length ? full.Length : graphemes[low];
            if (!fits(full.Substring(0, finalLength) + "…"))
                throw new InvalidOperationException(LocalizationService.T("Поле тексту надто низьке навіть для одного рядка."));
        }
        internal static Canvas BuildBarcode(string value, double width, double height)
        {
            // Encodes with no margin; the quiet zone is added below.
            var bits = new Code128Writer().encode(value, BarcodeFormat.CODE_128, 0, 1, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 });
            // Twenty extra modules of width give a 10-module quiet zone on each side. For example,
            // 68 modules across 173.9 DIP gives 173.9 / 88 ≈ 1.98 DIP per module, above the 0.25
            // mm (≈0.94 DIP) minimum.
            double pixel = width / (bits.Width + 20);
            if (pixel < LabelSheetLayout.Dip(.25)) throw new InvalidOperationException(LocalizationService.T("Для цього штрихкоду цінник надто вузький. Збільште ширину або використайте внутрішній код."));
            var canvas = new Canvas { Width = width, Height = height, Background = Brushes.White };
            for (int x = 0; x < bits.Width;)
            {
                // Each run of consecutive dark modules becomes one rectangle instead of one per
                // module.
                if (!bits[x, 0]) { x++; continue; }
                int start = x;
                while (x < bits.Width && bits[x, 0]) x++;
                var bar = new Rectangle { Fill = Brushes.Black, Width = (x - start) * pixel, Height = height };
                Canvas.SetLeft(bar, (start + 10) * pixel);
                canvas.Children.Add(bar);
            }
            return canvas;
        }
    }
}
