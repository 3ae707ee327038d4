using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Free layout (template version 2) of a price tag: the captions and values of the element
    /// kinds, the conversion of a simple field-toggle template into elements, and the checks a
    /// layout must pass before it is saved or printed. All sizes are millimetres inside the label.
    /// </summary>
    public static class LabelLayoutService
    {
        public const int MaximumElements = 40;
        /// <summary>
        /// Bars of a barcode need at least this height; the caption line comes on top of it.
        /// </summary>
        public const double MinimumBarcodeBarsMm = 6;

        public static string Caption(LabelElementKind kind)
        {
            switch (kind)
            {
                case LabelElementKind.Name: return LocalizationService.T("Назва");
                case LabelElementKind.Price: return LocalizationService.T("Ціна");
                case LabelElementKind.Code: return LocalizationService.T("Код");
                case LabelElementKind.Sku: return LocalizationService.T("Артикул");
                case LabelElementKind.Unit: return LocalizationService.T("Одиниця");
                case LabelElementKind.Barcode: return LocalizationService.T("Штрихкод");
                case LabelElementKind.Text: return LocalizationService.T("Текст");
                case LabelElementKind.Rectangle: return LocalizationService.T("Рамка");
                case LabelElementKind.Line: return LocalizationService.T("Лінія");
                default: return kind.ToString();
            }
        }

        public static bool IsShape(LabelElementKind kind) => kind == LabelElementKind.Rectangle || kind == LabelElementKind.Line;

        /// <summary>
        /// The text an element prints for a product: the price in the tag's currency format, the
        /// barcode value chosen by the template's barcode source, the free text of a text element,
        /// nothing for shapes.
        /// </summary>
        public static string Value(LabelLayoutElement element, LabelPrintItem item, LabelTemplate template)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            switch (element.Kind)
            {
                case LabelElementKind.Name: return item?.Name ?? string.Empty;
                case LabelElementKind.Price: return item == null ? string.Empty : item.Price.ToString("N2", LocalizationService.CurrentCulture) + LocalizationService.T(" грн");
                case LabelElementKind.Code: return item?.InternalCode ?? string.Empty;
                case LabelElementKind.Sku: return item?.Sku ?? string.Empty;
                case LabelElementKind.Unit: return item == null ? string.Empty : (string.IsNullOrWhiteSpace(item.UnitName) ? LocalizationService.T("шт") : item.UnitName);
                case LabelElementKind.Barcode: return item == null ? string.Empty : LabelPrintService.BarcodeValue(item, template);
                case LabelElementKind.Text: return element.Text ?? string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Height in millimetres of one text line of the given font size (the 1.35 line factor the
        /// printing uses, plus a small reserve).
        /// </summary>
        public static double LineMm(double fontSize) => fontSize * 1.35 * 25.4 / 96.0 + 0.3;

        /// <summary>
        /// Turns a simple template into a graphical one with the same fields stacked top to bottom
        /// inside a 1 mm inset: name (the remaining height), price on the right, code / SKU / unit
        /// side by side, barcode at the bottom. A graphical template is returned as a copy.
        /// </summary>
        public static LabelTemplate ToGraphical(LabelTemplate template)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            var copy = template.Clone();
            if (copy.Version == 2) return copy;
            double x = 1, width = copy.WidthMm - 2, top = 1, bottom = copy.HeightMm - 1;
            var elements = new List<LabelLayoutElement>();
            if (copy.ShowBarcode)
            {
                double height = MinimumBarcodeBarsMm + LineMm(copy.DetailsFontSize);
                bottom -= height;
                elements.Add(new LabelLayoutElement { Kind = LabelElementKind.Barcode, XMm = x, YMm = Round(bottom), WidthMm = Round(width), HeightMm = Round(height), FontSize = copy.DetailsFontSize, Alignment = LabelElementAlignment.Center });
            }
            var details = new List<LabelElementKind>();
            if (copy.ShowCode) details.Add(LabelElementKind.Code);
            if (copy.ShowSku) details.Add(LabelElementKind.Sku);
            if (copy.ShowUnit) details.Add(LabelElementKind.Unit);
            if (details.Count > 0)
            {
                double height = LineMm(copy.DetailsFontSize);
                bottom -= height;
                double each = width / details.Count;
                for (int i = 0; i < details.Count; i++)
                    elements.Add(new LabelLayoutElement { Kind = details[i], XMm = Round(x + i * each), YMm = Round(bottom), WidthMm = Round(each), HeightMm = Round(height), FontSize = copy.DetailsFontSize });
            }
            if (copy.ShowPrice)
            {
                double height = LineMm(copy.PriceFontSize);
                bottom -= height;
                elements.Add(new LabelLayoutElement { Kind = LabelElementKind.Price, XMm = x, YMm = Round(bottom), WidthMm = Round(width), HeightMm = Round(height), FontSize = copy.PriceFontSize, Bold = true, Alignment = LabelElementAlignment.Right });
            }
            if (copy.ShowName)
            {
                double height = bottom - top;
                if (height < LineMm(copy.NameFontSize))
                    throw new InvalidOperationException(LocalizationService.T("Поля та шрифти не поміщаються у цінник. Збільште висоту або зменште шрифт / кількість полів."));
                elements.Add(new LabelLayoutElement { Kind = LabelElementKind.Name, XMm = x, YMm = top, WidthMm = Round(width), HeightMm = Round(Math.Floor(height * 100) / 100), FontSize = copy.NameFontSize, Bold = true, Wrap = true });
            }
            else if (bottom < top)
                throw new InvalidOperationException(LocalizationService.T("Поля та шрифти не поміщаються у цінник. Збільште висоту або зменште шрифт / кількість полів."));
            elements.Reverse();
            copy.Elements = elements;
            copy.Version = 2;
            return copy;
        }

        /// <summary>
        /// Checks a graphical layout: 1–40 elements with unique ids, each inside the label with a
        /// positive size, readable font sizes, a barcode tall and wide enough to scan, a text
        /// element with text, and (when asked) no two content elements overlapping. Shapes may
        /// overlap anything.
        /// </summary>
        public static void Validate(LabelTemplate template, bool checkOverlap)
        {
            if (template == null) throw new ArgumentNullException(nameof(template));
            var elements = template.Elements;
            if (elements == null || elements.Count == 0) throw new InvalidOperationException(LocalizationService.T("Додайте хоча б одне поле на макет."));
            if (elements.Count > MaximumElements) throw new InvalidOperationException(LocalizationService.T("На макеті може бути до 40 полів."));
            if (elements.Any(e => e == null)) throw new InvalidOperationException(LocalizationService.T("Макет містить порожнє поле."));
            if (elements.Select(e => e.Id ?? string.Empty).Distinct(StringComparer.Ordinal).Count() != elements.Count || elements.Any(e => string.IsNullOrWhiteSpace(e.Id)))
                throw new InvalidOperationException(LocalizationService.T("Поля макета мають повторювані ідентифікатори."));
            const double eps = 0.0000001;
            foreach (var e in elements)
            {
                var name = Caption(e.Kind);
                if (!Enum.IsDefined(typeof(LabelElementKind), e.Kind) || !Enum.IsDefined(typeof(LabelElementAlignment), e.Alignment))
                    throw new InvalidOperationException(LocalizationService.T("Непідтримуваний тип поля макета."));
                if (!Finite(e.XMm, e.YMm, e.WidthMm, e.HeightMm, e.FontSize, e.StrokeMm))
                    throw new InvalidOperationException(LocalizationService.T("Поле «") + name + LocalizationService.T("» має некоректні розміри."));
                if (e.WidthMm <= 0 || e.HeightMm <= 0 || e.XMm < -eps || e.YMm < -eps ||
                    e.XMm + e.WidthMm > template.WidthMm + eps || e.YMm + e.HeightMm > template.HeightMm + eps)
                    throw new InvalidOperationException(LocalizationService.T("Поле «") + name + LocalizationService.T("» виходить за межі цінника."));
                if (IsShape(e.Kind))
                {
                    if (e.StrokeMm < 0.1 || e.StrokeMm > 5) throw new InvalidOperationException(LocalizationService.T("Товщина лінії: від 0,1 до 5 мм."));
                    continue;
                }
                if (e.FontSize < 5 || e.FontSize > 72) throw new InvalidOperationException(LocalizationService.T("Шрифт поля «") + name + LocalizationService.T("»: від 5 до 72."));
                if (string.IsNullOrWhiteSpace(e.FontFamily) || e.FontFamily.Length > 60) throw new InvalidOperationException(LocalizationService.T("Оберіть шрифт поля «") + name + "».");
                if (e.Kind == LabelElementKind.Text && (string.IsNullOrWhiteSpace(e.Text) || e.Text.Length > 200))
                    throw new InvalidOperationException(LocalizationService.T("Текстове поле має містити 1–200 символів."));
                if (e.Kind == LabelElementKind.Barcode && (e.HeightMm + eps < MinimumBarcodeBarsMm + LineMm(e.FontSize) - 0.3 || e.WidthMm < 20))
                    throw new InvalidOperationException(LocalizationService.T("Штрихкоду потрібно щонайменше 20 мм ширини та 6 мм висоти смуг із підписом."));
            }
            if (!checkOverlap) return;
            var content = elements.Where(e => !IsShape(e.Kind)).ToList();
            for (int i = 0; i < content.Count; i++)
                for (int j = i + 1; j < content.Count; j++)
                    if (Overlaps(content[i], content[j]))
                        throw new InvalidOperationException(LocalizationService.T("Поля «") + Caption(content[i].Kind) + LocalizationService.T("» та «") + Caption(content[j].Kind) + LocalizationService.T("» перекриваються."));
        }

        /// <summary>
        /// Touching edges do not overlap; a shared area of more than 0.01 mm in both directions does.
        /// </summary>
        public static bool Overlaps(LabelLayoutElement a, LabelLayoutElement b)
        {
            const double tolerance = 0.01;
            return a.XMm + tolerance < b.XMm + b.WidthMm && b.XMm + tolerance < a.XMm + a.WidthMm &&
                   a.YMm + tolerance < b.YMm + b.HeightMm && b.YMm + tolerance < a.YMm + a.HeightMm;
        }

        private static bool Finite(params double[] values) => values.All(v => !double.IsNaN(v) && !double.IsInfinity(v));

        private static double Round(double mm) => Math.Round(mm, 2, MidpointRounding.AwayFromZero);
    }
}
