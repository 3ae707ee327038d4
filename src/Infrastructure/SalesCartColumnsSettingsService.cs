/*
 * Stores which sales-cart columns are visible as a small text file holding a "Visible=" line of
 * comma-separated keys. Load keeps only recognised keys, matched case-insensitively, and falls
 * back to every column when the file is missing, has no recognised key, or cannot be read. Save
 * filters the same way and refuses an empty set. It writes to a temporary sibling file, which then
 * replaces the settings file or becomes it. Keys are written in AllColumnKeys order, whatever
 * order the caller passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace OutPOSt.Infrastructure
{
    public sealed class SalesCartColumnsSettingsService
    {
        /// <summary>
        /// Canonical column order: Save writes the visible keys in this order, and CreateDefaults
        /// makes every one of them visible.
        /// </summary>
        public static readonly string[] AllColumnKeys = { "Barcode", "InternalCode", "ProductName", "Promotion", "Quantity", "Unit", "UnitPrice", "DiscountPercent", "FinalUnitPrice", "LineTotal", "AvailableStock", "ProjectedStock" };
        private static readonly HashSet<string> KnownKeys = new HashSet<string>(AllColumnKeys, StringComparer.OrdinalIgnoreCase);

        public HashSet<string> Load()
        {
            var defaults = CreateDefaults();
            var path = AppPaths.SalesCartColumnsSettingsPath;
            if (!File.Exists(path)) return defaults;
            try
            {
                var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = (raw ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int separator = line.IndexOf('=');
                    // Skips lines with no '=' or an empty key, and any key other than "Visible" in
                    // any case; several Visible lines merge into one set.
                    if (separator <= 0 || !line.Substring(0, separator).Trim().Equals("Visible", StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var entry in line.Substring(separator + 1).Split(','))
                    {
                        var key = (entry ?? string.Empty).Trim();
                        // Unknown and blank entries are dropped, so "Visible=Barcode, foo ,,"
                        // yields only Barcode.
                        if (KnownKeys.Contains(key)) loaded.Add(key);
                    }
                }
                // A file with no recognised key gives all columns, never an empty cart.
                return loaded.Count > 0 ? loaded : defaults;
            }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("sales-cart-columns-load", ex); return defaults; }
        }

        public void Save(IEnumerable<string> visibleKeys)
        {
            var filtered = new HashSet<string>((visibleKeys ?? Enumerable.Empty<string>()).Where(KnownKeys.Contains), StringComparer.OrdinalIgnoreCase);
            // Throws before touching the disk, so the file can never hold an empty Visible line
            // that Load would then read as all columns.
            if (filtered.Count == 0) throw new InvalidOperationException("У поточному чеку має залишатися хоча б одна видима колонка.");
            try
            {
                var path = AppPaths.SalesCartColumnsSettingsPath;
                // Writing the full content to a ".tmp" sibling first means a write that fails
                // partway leaves the existing settings file untouched.
                var temp = path + ".tmp";
                var ordered = AllColumnKeys.Where(filtered.Contains);
                File.WriteAllLines(temp, new[]
                {
                    "# OutPOSt shared sales cart columns. No business data is stored here.",
                    "Visible=" + string.Join(",", ordered)
                }, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead; the null argument keeps no backup copy.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("sales-cart-columns-save", ex); throw; }
        }

        /// <summary>
        /// Builds a new set on each call, so callers can change the result without affecting one
        /// another.
        /// </summary>
        public static HashSet<string> CreateDefaults() => new HashSet<string>(AllColumnKeys, StringComparer.OrdinalIgnoreCase);
    }
}
