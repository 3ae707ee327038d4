/*
 * Writes an analytics result to a semicolon-separated CSV file for spreadsheets. Export writes a
 * UTF-8 file with a byte order mark, a delimiter hint, a header block, a blank line, then a column
 * header row and one line per row. The header block holds the title, period, serialized query,
 * filter text and a method note. Every value passes through Cell, and ColumnTitle turns property
 * names into localized headers.
 */
using OutPOSt.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Infrastructure
{
    public static class AnalyticsCsvExporter
    {
        public static string Cell(object value)
        {
            // Values are formatted with the current localization culture, so numbers and dates
            // match the UI language.
            string s = Convert.ToString(value, LocalizationService.CurrentCulture) ?? "";
            // Only strings starting with =, +, - or @ (after leading spaces) get an apostrophe, so
            // spreadsheets show them as text rather than evaluate a formula; negative numbers are
            // left as they are. For example, =SUM(A1) becomes "'=SUM(A1)".
            if (value is string && s.TrimStart().Length > 0 && "=+-@".Contains(s.TrimStart()[0])) s = "'" + s;
            // Embedded quotes are doubled, as CSV requires: a"b becomes "a""b".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
        public static void Export(string path, AnalyticsResult result, bool categories, IEnumerable<string> columnKeys,
            IEnumerable<object> orderedRows = null)
        {
            // The check runs before the file is opened, so an existing file is not truncated when
            // there is no result.
            if (result == null) throw new InvalidOperationException(LocalizationService.T("Спочатку сформуйте аналітику."));
            // false overwrites any existing file; UTF8Encoding(true) writes a byte order mark so
            // spreadsheet programs detect UTF-8.
            using (var writer = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(true)))
            {
                // The sep=; line tells Excel which delimiter to use regardless of regional
                // settings.
                writer.WriteLine("sep=;");
                writer.WriteLine(Cell(LocalizationService.T("OutPOSt — Розширена аналітика")));
                writer.WriteLine(Cell(LocalizationService.T("Період")) + ";" + Cell(result.Query.FromLocal.ToString("dd.MM.yyyy HH:mm")) + ";" + Cell(result.Query.EffectiveTo.ToString("dd.MM.yyyy HH:mm")));
                writer.WriteLine(Cell(LocalizationService.T("Параметри звіту")) + ";" +
                    Cell(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result.Query)));
                writer.WriteLine(Cell(LocalizationService.T("Фільтри")) + ";" + Cell(result.FilterDescription));
                writer.WriteLine(Cell(LocalizationService.T("Поточні залишки за складом; вартість за поточною закупівельною ціною картки, не FIFO. Каса/працівник фільтрують операції. Валовий, не чистий прибуток. ABC до пошуку/фільтра стану; повернення за датою повернення.")));
                writer.WriteLine();
                var keys = columnKeys.ToList();
                var type = categories ? typeof(AnalyticsCategoryRow) : typeof(AnalyticsProductRow);
                // Keys that do not name a public property of the chosen row type are dropped, so
                // the header and cells stay aligned.
                keys = keys.Where(x => type.GetProperty(x) != null).ToList();
                writer.WriteLine(string.Join(";", keys.Select(x => Cell(ColumnTitle(x)))));
                // When orderedRows is given, it replaces the result's own list; its items must be
                // instances of the chosen row type, or the reflective GetValue call fails.
                foreach (var row in orderedRows ?? (categories ? (IEnumerable<object>)result.Categories : result.Rows))
                    writer.WriteLine(string.Join(";", keys.Select(x => Cell(type.GetProperty(x).GetValue(row, null)))));
            }
        }
        /// <summary>
        /// Unknown keys fall back to the key itself; ABC is returned untranslated.
        /// </summary>
        public static string ColumnTitle(string key)
        {
            switch (key)
            {
                case "InternalCode": return LocalizationService.T("Код");
                case "Sku": return LocalizationService.T("Артикул");
                case "ProductName": return LocalizationService.T("Товар");
                case "CategoryName": return LocalizationService.T("Категорія");
                case "UnitName": return LocalizationService.T("Од.");
                case "Stock": return LocalizationService.T("Поточний залишок");
                case "SoldQuantity": return LocalizationService.T("Продано");
                case "ReturnedQuantity": return LocalizationService.T("Повернено");
                case "NetRevenue": return LocalizationService.T("Чиста виручка");
                case "SalesAmount": return LocalizationService.T("Продажі після знижок");
                case "ReturnAmount": return LocalizationService.T("Повернення, грн");
                case "NetDiscount": return LocalizationService.T("Знижки мінус повернені");
                case "NetCost": return LocalizationService.T("Собівартість реалізації");
                case "GrossProfit": return LocalizationService.T("Валовий прибуток");
                case "MarginPercent": return LocalizationService.T("Маржа, %");
                case "RevenueChange": return LocalizationService.T("Зміна виручки, грн");
                case "AbcClass": return "ABC";
                case "AbcShare": return LocalizationService.T("Частка ABC, %");
                case "CumulativeShare": return LocalizationService.T("Накопичена частка, %");
                case "DaysCoverDisplay": return LocalizationService.T("Запас, днів");
                case "LastSaleDisplay": return LocalizationService.T("Останній продаж");
                case "State": return LocalizationService.T("Стан");
                case "ActiveDisplay": return LocalizationService.T("Активність");
                case "InventoryCost": return LocalizationService.T("Поточна вартість запасу");
                case "ProductCount": return LocalizationService.T("Товарів");
                default: return key;
            }
        }
    }
}
