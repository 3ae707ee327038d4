/*
 * Lists, copies and opens template JSON files kept in two folders under a data root:
 * LabelTemplates for saved templates and LabelTemplateHistory for backups. Reading and writing go
 * through LabelTemplateService, so the same size and content checks apply. Presets builds the
 * built-in templates in the graphical format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class LabelTemplateEntry
    {
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        public DateTime SavedAt { get; internal set; }
        public bool IsValid { get; internal set; }
        public string Error { get; internal set; }
        /// <summary>
        /// Shows the template name, a mark if the file could not be read, and the file's last write
        /// time in local time.
        /// </summary>
        public string Display { get { return Name + (IsValid ? "" : " — файл пошкоджено") + " · " + SavedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"); } }
    }

    public sealed class LabelTemplateLibrary
    {
        readonly string _root;
        public LabelTemplateLibrary(string dataDirectory = null)
        {
            // The root is made absolute so that Read can compare it with full paths.
            _root = Path.GetFullPath(dataDirectory ?? AppPaths.DataDirectory);
        }
        public List<LabelTemplateEntry> List(bool history = false)
        {
            var directory = Path.Combine(_root, history ? "LabelTemplateHistory" : "LabelTemplates");
            if (!Directory.Exists(directory)) return new List<LabelTemplateEntry>();
            return Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                .Select(path =>
                {
                    // The file name and write time are kept as fallbacks; the name is replaced by
                    // the template's own Name only when the file parses.
                    var entry = new LabelTemplateEntry { Path = path, Name = System.IO.Path.GetFileNameWithoutExtension(path), SavedAt = File.GetLastWriteTimeUtc(path) };
                    try { entry.Name = LabelTemplateService.ReadExistingFile(path).Name; entry.IsValid = true; }
                    catch (Exception exception) { entry.Error = exception.Message; }
                    return entry;
                })
                .OrderByDescending(entry => entry.SavedAt)
                .ToList();
        }
        public string SaveCopy(LabelTemplate template)
        {
            // A random file name means saving a copy never overwrites an existing template.
            var path = Path.Combine(Path.Combine(_root, "LabelTemplates"), Guid.NewGuid().ToString("N") + ".json");
            new LabelTemplateService(path).Save(template.Clone());
            return path;
        }
        public LabelTemplate Read(LabelTemplateEntry entry)
        {
            if (entry == null) throw new InvalidOperationException("Оберіть шаблон.");
            var full = Path.GetFullPath(entry.Path);
            var directory = Path.GetDirectoryName(full);
            // Only files lying directly in one of the two library folders are opened; the
            // comparison ignores case.
            if (!string.Equals(directory, Path.Combine(_root, "LabelTemplates"), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(directory, Path.Combine(_root, "LabelTemplateHistory"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Файл не належить бібліотеці шаблонів.");
            return LabelTemplateService.ReadExistingFile(full).Clone();
        }
        public static List<LabelTemplate> Presets()
        {
            return new List<LabelTemplate>
            {
                LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Компактний 48 × 25 мм" }),
                LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Рулон 58 × 40 мм", WidthMm = 58, HeightMm = 40, PaperMode = LabelPaperMode.Roll, ShowBorder = false, NameFontSize = 12, PriceFontSize = 24, DetailsFontSize = 9 }),
                LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Великий 70 × 45 мм", WidthMm = 70, HeightMm = 45, NameFontSize = 14, PriceFontSize = 28, DetailsFontSize = 10 }),
                LabelLayoutService.ToGraphical(new LabelTemplate { Name = "Без штрихкоду 48 × 25 мм", ShowBarcode = false, NameFontSize = 12, PriceFontSize = 22, ShowSku = true })
            };
        }
    }
}
