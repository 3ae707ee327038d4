/*
 * Defines the receipt layout model, builds the standard layouts, validates any layout and stores
 * layouts as JSON files. Every path into the library goes through ReceiptTemplateSchema.Validate:
 * Save validates before writing and Read validates after deserializing. As a result, List, Load,
 * Import and LoadHistory return only templates that pass it. Template ids must be 32-digit GUID
 * strings, which CurrentPath checks before building a file name. Changes go through Save, which
 * requires an administrator, copies the existing file into History and then replaces the current
 * file through a temporary file; Archive and Import read a template and then call Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>One printed element of a receipt band: a fixed text, a receipt value, a line or the logo.</summary>
    public sealed class ReceiptTemplateField
    {
        public ReceiptBand Band { get; set; }
        public ReceiptFieldKind Kind { get; set; }
        /// <summary>Fixed text, or the caption printed before a value.</summary>
        public string Text { get; set; } = string.Empty;
        public ReceiptAlignment Alignment { get; set; }
        /// <summary>
        /// The default of 11 matches the 80 mm preset; Validate allows 6 to 40.
        /// </summary>
        public double FontSize { get; set; } = 11;
        public bool Bold { get; set; }
    }

    /// <summary>A merchandise receipt layout: header fields, one item block repeated per line, footer fields.</summary>
    public sealed class ReceiptTemplate
    {
        /// <summary>
        /// Defaults to the current schema version; Validate rejects any other, so a file written
        /// under another version cannot be loaded.
        /// </summary>
        public int SchemaVersion { get; set; } = ReceiptTemplateSchema.Version;
        /// <summary>
        /// Each new template gets a fresh 32-digit id, the only form Validate and the library's
        /// paths accept.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Only 58, 80 and 210 pass validation.
        /// </summary>
        public int PaperWidthMm { get; set; } = 80;
        public bool Archived { get; set; }
        /// <summary>PNG or JPEG logo as base64, or empty.</summary>
        public string LogoBase64 { get; set; } = string.Empty;
        public List<ReceiptTemplateField> Fields { get; set; } = new List<ReceiptTemplateField>();
    }

    public sealed class ReceiptTemplateEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int PaperWidthMm { get; set; }
        /// <summary>
        /// List fills this from the file's last write time, in local time.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
        public override string ToString() => Name + " · " + PaperWidthMm + " мм · " + UpdatedAt.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>Presets and the validation every template passes before it is saved or printed.</summary>
    public static class ReceiptTemplateSchema
    {
        public const int Version = 1;
        /// <summary>
        /// Limit on the decoded logo bytes, not on the base64 text.
        /// </summary>
        private const int MaxLogoBytes = 256 * 1024;

        public static ReceiptTemplate Preset(int paperWidthMm)
        {
            // Any width other than 58 or 210 becomes 80, so Preset(81) gives an 80 mm layout.
            // Fonts are 9, 11 and 12 points for 58, 80 and 210, with the title two points larger.
            int width = paperWidthMm == 58 || paperWidthMm == 210 ? paperWidthMm : 80;
            double font = width == 58 ? 9 : width == 80 ? 11 : 12;
            var template = new ReceiptTemplate
            {
                Name = LocalizationService.T("Товарний чек") + " " + width + " мм",
                PaperWidthMm = width
            };
            // Appends fields in call order, so the list holds the header fields, then the item
            // block, then the footer.
            Action<ReceiptBand, ReceiptFieldKind, string, ReceiptAlignment, double, bool> add = (band, kind, text, alignment, size, bold) =>
                template.Fields.Add(new ReceiptTemplateField { Band = band, Kind = kind, Text = text, Alignment = alignment, FontSize = size, Bold = bold });
            add(ReceiptBand.Header, ReceiptFieldKind.Text, LocalizationService.T("ТОВАРНИЙ ЧЕК"), ReceiptAlignment.Center, font + 2, true);
            add(ReceiptBand.Header, ReceiptFieldKind.Number, "№ ", ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Header, ReceiptFieldKind.Date, string.Empty, ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Header, ReceiptFieldKind.Cashier, LocalizationService.T("Касир: "), ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Header, ReceiptFieldKind.Customer, LocalizationService.T("Клієнт: "), ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Header, ReceiptFieldKind.Line, string.Empty, ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Item, ReceiptFieldKind.Name, string.Empty, ReceiptAlignment.Left, font, true);
            add(ReceiptBand.Item, ReceiptFieldKind.Quantity, string.Empty, ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Item, ReceiptFieldKind.Price, " × ", ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Item, ReceiptFieldKind.ItemDiscount, LocalizationService.T("Знижка: "), ReceiptAlignment.Right, font, false);
            add(ReceiptBand.Item, ReceiptFieldKind.ItemTotal, string.Empty, ReceiptAlignment.Right, font, true);
            add(ReceiptBand.Footer, ReceiptFieldKind.Line, string.Empty, ReceiptAlignment.Left, font, false);
            add(ReceiptBand.Footer, ReceiptFieldKind.Text, LocalizationService.T("Дякуємо за покупку!"), ReceiptAlignment.Center, font, false);
            return template;
        }

        /// <summary>Throws InvalidDataException for anything outside the supported layout.</summary>
        public static void Validate(ReceiptTemplate template)
        {
            if (template == null) throw new InvalidDataException("Порожній шаблон.");
            if (template.SchemaVersion != Version) throw new InvalidDataException("Непідтримувана версія шаблону чека.");
            Guid id;
            // Requires exactly 32 characters that parse as a GUID in N format, which rejects ids
            // with path characters such as "../evil".
            if (string.IsNullOrEmpty(template.Id) || template.Id.Length != 32 || !Guid.TryParseExact(template.Id, "N", out id))
                throw new InvalidDataException("Неправильний ідентифікатор шаблону.");
            string name = (template.Name ?? string.Empty).Trim();
            // Length is judged after trimming, but the stored name is not changed here; Save trims
            // it first.
            if (name.Length == 0 || name.Length > 100) throw new InvalidDataException("Назва шаблону має містити від 1 до 100 символів.");
            if (template.PaperWidthMm != 58 && template.PaperWidthMm != 80 && template.PaperWidthMm != 210)
                throw new InvalidDataException("Ширина паперу має бути 58, 80 або 210 мм.");
            if (template.Fields == null || template.Fields.Count == 0 || template.Fields.Count > 200)
                throw new InvalidDataException("Шаблон має містити від 1 до 200 елементів.");
            foreach (var field in template.Fields)
            {
                if (field == null) throw new InvalidDataException("Порожній елемент шаблону.");
                // Enum.IsDefined rejects numeric values that name no member, which a deserialized
                // file can carry.
                if (!Enum.IsDefined(typeof(ReceiptBand), field.Band) || !Enum.IsDefined(typeof(ReceiptFieldKind), field.Kind) || !Enum.IsDefined(typeof(ReceiptAlignment), field.Alignment))
                    throw new InvalidDataException("Невідомий тип елемента шаблону.");
                if ((field.Text ?? string.Empty).Length > 500) throw new InvalidDataException("Текст елемента шаблону задовгий.");
                // The NaN test is needed because every comparison with NaN is false, so NaN would
                // pass both bounds; infinities fail the bounds.
                if (double.IsNaN(field.FontSize) || field.FontSize < 6 || field.FontSize > 40) throw new InvalidDataException("Розмір шрифту має бути від 6 до 40.");
            }
            if (!string.IsNullOrEmpty(template.LogoBase64))
            {
                byte[] logo;
                // Base64 that does not decode becomes InvalidDataException, like every other
                // failure here.
                try { logo = Convert.FromBase64String(template.LogoBase64); }
                catch (FormatException) { throw new InvalidDataException("Логотип пошкоджений."); }
                // Only the leading bytes are compared, so the image itself is not decoded; a PNG
                // must be longer than 8 bytes and a JPEG longer than 3.
                bool png = logo.Length > 8 && logo[0] == 0x89 && logo[1] == 0x50 && logo[2] == 0x4E && logo[3] == 0x47;
                bool jpeg = logo.Length > 3 && logo[0] == 0xFF && logo[1] == 0xD8;
                if (logo.Length > MaxLogoBytes || (!png && !jpeg)) throw new InvalidDataException("Логотип має бути PNG або JPEG до 256 КБ.");
            }
        }
    }

    /// <summary>
    /// Receipt layouts kept as JSON files in the data folder. Every save keeps the previous
    /// version in the history folder; archiving hides a template from the main list without
    /// deleting it. Only administrators manage the library.
    /// </summary>
    public sealed class ReceiptTemplateLibrary
    {
        /// <summary>
        /// Current templates are stored as &lt;id&gt;.json directly in Root. Earlier versions go to
        /// the History subfolder, which List does not search because GetFiles looks only at the top
        /// folder.
        /// </summary>
        private static string Root => Path.Combine(AppPaths.DataDirectory, "ReceiptTemplates");
        private static string HistoryRoot => Path.Combine(Root, "History");

        public static void DemandAdmin(User user)
        {
            // Rejects null and inactive users; an active user passes as super admin or with role
            // code Admin in any letter case.
            if (user == null || !user.IsActive || !(user.IsSuperAdmin || string.Equals(user.RoleCode, "Admin", StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException(LocalizationService.T("Керувати шаблонами чеків може лише адміністратор."));
        }

        public List<ReceiptTemplateEntry> List(bool archived)
        {
            var result = new List<ReceiptTemplateEntry>();
            if (!Directory.Exists(Root)) return result;
            // Each file is read and validated in full; a file that fails is logged and skipped so
            // the others are still listed.
            foreach (string path in Directory.GetFiles(Root, "*.json"))
            {
                try
                {
                    var template = Read(path);
                    // Only templates whose archived flag matches the argument are returned:
                    // List(false) gives the main list and List(true) the archive.
                    if (template.Archived != archived) continue;
                    result.Add(new ReceiptTemplateEntry { Id = template.Id, Name = template.Name, PaperWidthMm = template.PaperWidthMm, UpdatedAt = File.GetLastWriteTime(path) });
                }
                catch (Exception ex)
                {
                    DiagnosticsService.WriteOperationalLog("receipt-template-list", ex);
                }
            }
            // Sorted by name with a current-culture, case-insensitive comparison.
            return result.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public ReceiptTemplate Load(string id)
        {
            // CurrentPath throws InvalidDataException for a malformed id before any file access; a
            // well-formed id without a file gives FileNotFoundException.
            string path = CurrentPath(id);
            if (!File.Exists(path)) throw new FileNotFoundException(LocalizationService.T("Шаблон не знайдено."));
            return Read(path);
        }

        public void Save(ReceiptTemplate template, User user)
        {
            DemandAdmin(user);
            // Trimming before validation means a name made only of spaces fails as empty, and the
            // trimmed name is what gets stored; a null template goes on to Validate, which throws.
            if (template != null) template.Name = (template.Name ?? string.Empty).Trim();
            ReceiptTemplateSchema.Validate(template);
            Directory.CreateDirectory(Root);
            string path = CurrentPath(template.Id);
            // The existing file is copied before the new version is written, so history holds the
            // replaced version even if the write below fails. The copy is named with the id, an
            // underscore and a UTC stamp to the millisecond.
            if (File.Exists(path))
            {
                Directory.CreateDirectory(HistoryRoot);
                File.Copy(path, Path.Combine(HistoryRoot, template.Id + "_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".json"), false);
            }
            string temp = path + ".tmp";
            // Writes a complete temporary file first, then swaps it in with File.Replace, or moves
            // it into place when no current file exists.
            File.WriteAllText(temp, Json().Serialize(template), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        public void Archive(string id, User user)
        {
            // Archiving is a normal save with the flag set, so it needs an administrator and
            // leaves the previous version in history.
            var template = Load(id);
            template.Archived = true;
            Save(template, user);
        }

        /// <summary>An imported layout always gets a new id, so it can never overwrite an existing template.</summary>
        public ReceiptTemplate Import(string filePath, User user)
        {
            DemandAdmin(user);
            // Files over 1 MiB are refused before reading; Read then validates the content as it
            // would a stored template.
            if (new FileInfo(filePath).Length > 1024 * 1024) throw new InvalidDataException("Файл шаблону завеликий.");
            var template = Read(filePath);
            // Together with the cleared archive flag, the fresh id makes the import a new template
            // that appears in the main list.
            template.Id = Guid.NewGuid().ToString("N");
            template.Archived = false;
            Save(template, user);
            return template;
        }

        public void Export(string id, string filePath, User user)
        {
            DemandAdmin(user);
            var template = Load(id);
            // Writes straight to the chosen path, without a temporary file or a history copy.
            File.WriteAllText(filePath, Json().Serialize(template), new UTF8Encoding(false));
        }

        /// <summary>File names of the earlier versions of a template, newest first.</summary>
        public List<string> History(string id)
        {
            // Called only to validate the id before it becomes part of the search pattern.
            CurrentPath(id);
            if (!Directory.Exists(HistoryRoot)) return new List<string>();
            // The stamp after the underscore has a fixed width, so descending ordinal order of the
            // names puts the newest first.
            return Directory.GetFiles(HistoryRoot, id + "_*.json").Select(Path.GetFileName)
                .OrderByDescending(x => x, StringComparer.Ordinal).ToList();
        }

        public ReceiptTemplate LoadHistory(string id, string fileName)
        {
            CurrentPath(id);
            // The name must be a bare file name with no directory part and must start with this id
            // and an underscore, so only this template's history files can be opened.
            if (string.IsNullOrEmpty(fileName) || fileName != Path.GetFileName(fileName) || !fileName.StartsWith(id + "_", StringComparison.Ordinal))
                throw new InvalidDataException("Неправильна версія шаблону.");
            var template = Read(Path.Combine(HistoryRoot, fileName));
            // The id is set back to the requested one, so saving the returned template writes it
            // over the current version.
            template.Id = id;
            return template;
        }

        private static string CurrentPath(string id)
        {
            Guid parsed;
            if (string.IsNullOrEmpty(id) || id.Length != 32 || !Guid.TryParseExact(id, "N", out parsed))
                throw new InvalidDataException("Неправильний ідентифікатор шаблону.");
            return Path.Combine(Root, id + ".json");
        }

        private static ReceiptTemplate Read(string path)
        {
            ReceiptTemplate template;
            // Serializer errors become InvalidDataException; file-system exceptions pass through
            // unchanged.
            try { template = Json().Deserialize<ReceiptTemplate>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { throw new InvalidDataException("Файл не є шаблоном чека OutPOSt.", ex); }
            ReceiptTemplateSchema.Validate(template);
            return template;
        }

        /// <summary>
        /// A new serializer is made for each call, with the JSON text limited to 2 M characters and
        /// nesting to 8 levels.
        /// </summary>
        private static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 8 };
    }
}
