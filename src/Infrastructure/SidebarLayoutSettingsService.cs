/*
 * Keeps each user's sidebar width and collapsed state in a small key=value text file at a per-user
 * path. Load starts from the defaults and overrides only keys it can parse, so a missing file,
 * comment lines, unknown keys or bad numbers leave the defaults in place. Save writes a temporary
 * file and then swaps it in. Both methods clamp the width to 150–340 through Clamp, and both log
 * and swallow failures instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OutPOSt.Infrastructure
{
    public sealed class SidebarLayoutSettings
    {
        public double Width { get; set; } = 220d;
        public bool IsCollapsed { get; set; }
    }

    /// <summary>
    /// Owns small user-scoped shell-layout preferences. These preferences are
    /// outside SQLite and therefore never create business data or sync changes.
    /// </summary>
    public sealed class SidebarLayoutSettingsService
    {
        public const double MinimumWidth = 150d;
        public const double MaximumWidth = 340d;
        public const double DefaultWidth = 220d;

        public SidebarLayoutSettings Load(long userId)
        {
            SidebarLayoutSettings result = new SidebarLayoutSettings();
            string path = AppPaths.SidebarLayoutPath(userId);
            if (!File.Exists(path)) return result;
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                foreach (string rawLine in lines)
                {
                    string line = (rawLine ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int separator = line.IndexOf('=');
                    // A separator at or below index 0 means there is no '=' or the key is empty,
                    // so the line is skipped.
                    if (separator <= 0) continue;
                    string key = line.Substring(0, separator).Trim();
                    string value = line.Substring(separator + 1).Trim();
                    if (key.Equals("width", StringComparison.OrdinalIgnoreCase))
                    {
                        double parsed;
                        // The invariant culture makes "240.5" parse the same way under any locale.
                        // Out-of-range values are clamped: 500 becomes 340 and 100 becomes 150.
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                            result.Width = Clamp(parsed);
                    }
                    else if (key.Equals("collapsed", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only "1" or "true" (case-insensitive) counts as collapsed. Any other
                        // value, such as "yes", gives false.
                        result.IsCollapsed = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("sidebar-layout-load", ex); }
            return result;
        }

        public void Save(long userId, double width, bool isCollapsed)
        {
            try
            {
                string path = AppPaths.SidebarLayoutPath(userId);
                string temporaryPath = path + ".tmp";
                string[] lines = new string[]
                {
                    "# OutPOSt per-user sidebar layout",
                    "width=" + Clamp(width).ToString("0.###", CultureInfo.InvariantCulture),
                    "collapsed=" + (isCollapsed ? "1" : "0")
                };
                // The file is written without a BOM. Load reads it with Encoding.UTF8, which
                // accepts either form.
                File.WriteAllLines(temporaryPath, lines, new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temporary
                // file into place instead.
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
            }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("sidebar-layout-save", ex); }
        }

        /// <summary>
        /// Math.Min applies the upper bound first and Math.Max the lower, so 90 becomes 150 and 400
        /// becomes 340.
        /// </summary>
        public static double Clamp(double width)
        {
            return Math.Max(MinimumWidth, Math.Min(MaximumWidth, width));
        }
    }
}
