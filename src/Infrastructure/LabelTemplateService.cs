/*
 * Stores label templates as size-limited JSON, checks every field against fixed ranges, and works
 * out how labels fit on A4 or a roll. Parse accepts only known top-level and element property
 * names before deserializing. Save writes to a temporary file and swaps it in, keeping the old
 * file in LabelTemplateHistory. LabelSheetLayout turns a template into a grid and converts
 * millimetres to DIPs. LanguageSettingsService reads and writes a key=value file with the
 * interface language.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Safe JSON file storage for printable-label settings.</summary>
    public sealed class LabelTemplateService
    {
        /// <summary>
        /// Size cap in bytes, used for files on disk, serialized JSON and serializer limits.
        /// </summary>
        public const int MaximumFileBytes = 131072;
        private readonly string _path;

        public LabelTemplateService(string path = null)
        {
            _path = path ?? Path.Combine(AppPaths.DataDirectory, "label-template.json");
        }

        public LabelTemplate Load()
        {
            // A missing file yields a default template rather than an error.
            if (!File.Exists(_path)) return new LabelTemplate();
            if (new FileInfo(_path).Length > MaximumFileBytes) throw new InvalidOperationException("Файл налаштувань цінників надто великий.");
            try { return Parse(File.ReadAllText(_path, Encoding.UTF8)); }
            catch (Exception ex) { throw new InvalidOperationException("Не вдалося прочитати налаштування цінників. Файл збережено без змін.", ex); }
        }

        public void Save(LabelTemplate template)
        {
            Validate(template);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            string temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                string next = Serialize(template);
                // If the file already holds exactly this JSON, nothing is written and no history
                // entry is made.
                if (File.Exists(_path) && new FileInfo(_path).Length <= MaximumFileBytes && File.ReadAllText(_path, Encoding.UTF8) == next) return;
                File.WriteAllText(temporary, next, new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    string historyDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_path)), "LabelTemplateHistory");
                    Directory.CreateDirectory(historyDirectory);
                    string backup = Path.Combine(historyDirectory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Guid.NewGuid().ToString("N") + ".json");
                    // File.Replace swaps the new content in and moves the old file into history in
                    // one step. The time-plus-GUID name keeps backups unique and sortable.
                    File.Replace(temporary, _path, backup);
                }
                else File.Move(temporary, _path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Runs every field check and throws InvalidOperationException with the first failure.
        /// Version 2 element checks go to LabelLayoutService. It ends with paper-fit checks that
        /// need the computed sheet layout.
        /// </summary>
        public static void Validate(LabelTemplate template, bool checkOverlap = true)
        {
            if (template == null || template.Version != 1 && template.Version != 2) throw new InvalidOperationException("Непідтримуваний шаблон цінника.");
            if (string.IsNullOrWhiteSpace(template.Name) || template.Name.Length > 80) throw new InvalidOperationException("Назва шаблону має містити 1–80 символів.");
            Range(template.WidthMm, 30, 200, "Ширина цінника");
            Range(template.HeightMm, 20, 150, "Висота цінника");
            Range(template.MarginMm, 0, 30, "Поле аркуша");
            Range(template.GapXMm, 0, 20, "Горизонтальний проміжок");
            Range(template.GapYMm, 0, 20, "Вертикальний проміжок");
            Range(template.OffsetXMm, -5, 5, "Зсув друку по X");
            Range(template.OffsetYMm, -5, 5, "Зсув друку по Y");
            Range(template.NameFontSize, 6, 24, "Шрифт назви");
            Range(template.PriceFontSize, 8, 40, "Шрифт ціни");
            Range(template.DetailsFontSize, 6, 20, "Шрифт реквізитів");
            if (template.Columns < 0 || template.Columns > 20) throw new InvalidOperationException("Кількість колонок: 0 (автоматично) або 1–20.");
            if (!Enum.IsDefined(typeof(LabelPaperMode), template.PaperMode) || !Enum.IsDefined(typeof(LabelBarcodeSource), template.BarcodeSource)) throw new InvalidOperationException("Оберіть підтримуваний формат паперу та джерело штрихкоду.");
            if (template.Version == 1 && !template.ShowName && !template.ShowPrice && !template.ShowCode && !template.ShowSku && !template.ShowUnit && !template.ShowBarcode) throw new InvalidOperationException("Оберіть хоча б одне поле цінника.");
            if (template.Version == 1 && template.Elements != null && template.Elements.Count != 0) throw new InvalidOperationException("Графічний макет потребує формату шаблону 2.");
            if (template.Version == 2) LabelLayoutService.Validate(template, checkOverlap);
            LabelSheetLayout layout = LabelSheetLayout.Calculate(template);
            if (template.PaperMode == LabelPaperMode.A4)
            {
                // On A4 the shifted grid must stay between 0 and 210 × 297 mm. The tolerance of
                // 1e-7 keeps an exact fit from failing on rounding.
                if (layout.MarginMm + template.OffsetXMm < 0 || layout.MarginMm + template.OffsetYMm < 0 || layout.MarginMm + template.OffsetXMm + (layout.Columns - 1) * (template.WidthMm + template.GapXMm) + template.WidthMm > 210.0000001 || layout.MarginMm + template.OffsetYMm + (layout.Rows - 1) * (template.HeightMm + template.GapYMm) + template.HeightMm > 297.0000001) throw new InvalidOperationException("Зсув виводить цінники за межі аркуша. Збільште поля або зменште зсув.");
            }
            if (template.PaperMode == LabelPaperMode.Roll)
            {
                // On a roll, a border drawn at the label's edge cannot move, so any offset is
                // refused.
                if (template.ShowBorder && (template.OffsetXMm != 0 || template.OffsetYMm != 0)) throw new InvalidOperationException("Рамка на краю рулонного цінника не дозволяє зсув. Вимкніть її або залиште зсув 0.");
                if (template.Version == 1 && (Math.Abs(template.OffsetXMm) > 1 || Math.Abs(template.OffsetYMm) > 1)) throw new InvalidOperationException("Для простого рулонного цінника зсув може бути лише в межах ±1 мм.");
                // Each graphical element, moved by the offset, must stay within the label's width
                // and height.
                if (template.Version == 2 && template.Elements.Any(e => e.XMm + template.OffsetXMm < -0.0000001 || e.YMm + template.OffsetYMm < -0.0000001 || e.XMm + e.WidthMm + template.OffsetXMm > template.WidthMm + 0.0000001 || e.YMm + e.HeightMm + template.OffsetYMm > template.HeightMm + 0.0000001)) throw new InvalidOperationException("Зсув виводить поля за край рулонного цінника. Змініть зсув або положення полів.");
            }
        }

        public static string Serialize(LabelTemplate template)
        {
            Validate(template);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 12 };
            string json = serializer.Serialize(template);
            if (Encoding.UTF8.GetByteCount(json) > MaximumFileBytes) throw new InvalidOperationException("Шаблон надто великий.");
            return json;
        }
        public static LabelTemplate ReadExistingFile(string path)
        {
            if (!File.Exists(path)) throw new InvalidOperationException("Файл шаблону більше не доступний. Оновіть бібліотеку або оберіть інший файл.");
            if (new FileInfo(path).Length > MaximumFileBytes) throw new InvalidOperationException("Файл шаблону надто великий.");
            try { return Parse(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception ex) { throw new InvalidOperationException("Не вдалося прочитати шаблон. Вихідний файл не змінено.", ex); }
        }
        public static LabelTemplate Parse(string json)
        {
            if (json == null || Encoding.UTF8.GetByteCount(json) > MaximumFileBytes) throw new InvalidOperationException("Шаблон надто великий.");
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = MaximumFileBytes, RecursionLimit = 12 };
            // A first, untyped pass gives a dictionary so the key names can be checked before any
            // typed deserialization.
            var raw = serializer.DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
            var allowed = new System.Collections.Generic.HashSet<string>(typeof(LabelTemplate).GetProperties().Select(p => p.Name), StringComparer.Ordinal);
            // Keys must match LabelTemplate public property names exactly, case included. Anything
            // else rejects the whole file.
            if (raw == null || raw.Keys.Any(key => !allowed.Contains(key))) throw new InvalidOperationException("Шаблон містить невідомі поля. SQL, вирази, посилання та зовнішні файли не підтримуються.");
            if (!raw.ContainsKey("Version")) throw new InvalidOperationException("У шаблоні немає версії формату.");
            if (raw.TryGetValue("Elements", out object elementsRaw) && elementsRaw != null)
            {
                var items = elementsRaw as object[];
                var elementFields = new System.Collections.Generic.HashSet<string>(typeof(LabelLayoutElement).GetProperties().Select(p => p.Name), StringComparer.Ordinal);
                // At most 40 elements. Each must be an object with known property names plus Id
                // and Kind.
                if (items == null || items.Length > 40) throw new InvalidOperationException("Непідтримуваний список елементів.");
                foreach (var item in items)
                {
                    var element = item as System.Collections.Generic.Dictionary<string, object>;
                    if (element == null || element.Keys.Any(key => !elementFields.Contains(key))) throw new InvalidOperationException("Непідтримувані властивості елемента макета.");
                    if (!element.ContainsKey("Id") || !element.ContainsKey("Kind")) throw new InvalidOperationException("Елемент не має ідентифікатора або типу.");
                }
            }
            // The second pass builds the typed template, which still has to pass Validate.
            LabelTemplate template = serializer.Deserialize<LabelTemplate>(json);
            Validate(template);
            return template;
        }
        private static void Range(double value, double min, double max, string field)
        {
            // NaN and infinities are rejected explicitly, because every comparison with NaN is
            // false and NaN would otherwise pass the range test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) throw new InvalidOperationException(field + ": від " + min + " до " + max + ".");
        }
    }

    public sealed class LabelSheetLayout
    {
        public double PageWidthMm { get; private set; }
        public double PageHeightMm { get; private set; }
        public double MarginMm { get; private set; }
        public int Columns { get; private set; }
        public int Rows { get; private set; }
        public int PerPage { get { return Columns * Rows; } }
        /// <summary>
        /// Converts millimetres to WPF units at 96 per inch (25.4 mm): 25.4 mm gives 96.
        /// </summary>
        public static double Dip(double mm) { return mm * 96.0 / 25.4; }
        /// <summary>
        /// A roll holds one label per page, with no margin, and the page is the size of the label.
        /// </summary>
        public static LabelSheetLayout Calculate(LabelTemplate t)
        {
            if (t.PaperMode == LabelPaperMode.Roll)
                return new LabelSheetLayout { PageWidthMm = t.WidthMm, PageHeightMm = t.HeightMm, Columns = 1, Rows = 1 };
            // n labels need n − 1 gaps, so one gap is added to the usable width. With margin 5,
            // width 48 and gap 2: (210 − 10 + 2) / 50 = 4.04, which gives 4 columns. The epsilon
            // keeps an exact fit from rounding down.
            int byWidth = (int)Math.Floor((210 - 2 * t.MarginMm + t.GapXMm + 0.000000001) / (t.WidthMm + t.GapXMm));
            int byHeight = (int)Math.Floor((297 - 2 * t.MarginMm + t.GapYMm + 0.000000001) / (t.HeightMm + t.GapYMm));
            // A requested column count can lower the computed count; 0 means automatic.
            if (t.Columns > 0) byWidth = Math.Min(byWidth, t.Columns);
            // Throws when not even one label fits, or when more columns are requested than fit.
            if (byWidth < 1 || byHeight < 1 || t.Columns > byWidth) throw new InvalidOperationException("Цінники з такими полями, розміром та колонками не поміщаються на A4.");
            return new LabelSheetLayout { PageWidthMm = 210, PageHeightMm = 297, MarginMm = t.MarginMm, Columns = byWidth, Rows = byHeight };
        }
    }

    /// <summary>Interface language preference stored in a settings file.</summary>
    public sealed class LanguageSettingsService
    {
        public LanguageSettings Load()
        {
            LanguageSettings settings = new LanguageSettings();
            try
            {
                string path = AppPaths.LanguageSettingsPath;
                // Falls back to a file in the application folder when the user settings file is
                // missing.
                if (!File.Exists(path)) path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lite-language.ini");
                if (!File.Exists(path)) return settings;
                foreach (string rawLine in File.ReadAllLines(path, System.Text.Encoding.UTF8))
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int separator = line.IndexOf('=');
                    if (separator <= 0) continue;
                    // Only the "language" key is read; the last matching line wins. Blank lines, #
                    // comments and lines without a key before = are skipped.
                    if (line.Substring(0, separator).Trim().Equals("language", StringComparison.OrdinalIgnoreCase))
                        settings.LanguageCode = AppLanguageCodes.Normalize(line.Substring(separator + 1));
                }
            }
            catch { settings.LanguageCode = "uk"; }
            return settings;
        }

        public void Save(LanguageSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            string code = AppLanguageCodes.Normalize(settings.LanguageCode);
            string path = AppPaths.LanguageSettingsPath;
            string temporary = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(temporary, "# OutPOSt interface language. Applied after application restart." + Environment.NewLine + "language=" + code + Environment.NewLine, new UTF8Encoding(false));
            // Replaces the existing file without keeping a backup.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
