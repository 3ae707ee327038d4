/*
 * Persists per-user dashboard preferences as "key=value" text lines. Every readable and writable
 * bool property of DashboardDisplaySettings, found by reflection, becomes a key, alongside the
 * chart type and period; in modern mode two order strings are added and normalized through
 * ModernDashboardLayout. Load tolerates any bad content by falling back to defaults. Save builds
 * every line first, then writes a temporary file that replaces the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; using System.Globalization; using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Stores per-user dashboard display preferences in plain text (no secrets).</summary>
    public sealed class DashboardDisplaySettingsService
    {
        private readonly bool _modern;
        public DashboardDisplaySettingsService(bool modern = false) { _modern = modern; }
        /// <summary>
        /// The modern instance appends ".modern", so each user keeps separate classic and modern
        /// files.
        /// </summary>
        private string SettingsPath(long userId) { return AppPaths.DashboardSettingsPath(userId) + (_modern ? ".modern" : ""); }

        /// <summary>
        /// Computed once per process, so Load and Save iterate the same key list in the same order.
        /// </summary>
        private static readonly string[] PropertyNames = typeof(DashboardDisplaySettings)
            .GetProperties()
            .Where(x => x.PropertyType == typeof(bool) && x.CanRead && x.CanWrite)
            .Select(x => x.Name)
            .ToArray();

        public DashboardDisplaySettings Load(long userId)
        {
            DashboardDisplaySettings settings = new DashboardDisplaySettings();
            try
            {
                string path = SettingsPath(userId);
                if (!File.Exists(path)) return settings;

                // Keys match case-insensitively, and a repeated key keeps the last value in the
                // file.
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = (line ?? string.Empty).Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int e = t.IndexOf('=');
                    // A value of zero or less skips lines without '=' and lines with an empty key
                    // such as "=True"; "ShowSales = True" yields key "ShowSales" and value "True".
                    if (e <= 0) continue;
                    map[t.Substring(0, e).Trim()] = t.Substring(e + 1).Trim();
                }

                foreach (string name in PropertyNames)
                {
                    string raw;
                    bool value;
                    // A missing key or an unparsable value leaves that property at its default.
                    if (map.TryGetValue(name, out raw) && bool.TryParse(raw, out value))
                    {
                        typeof(DashboardDisplaySettings).GetProperty(name).SetValue(settings, value, null);
                    }
                }
                string mode;
                if (map.TryGetValue("SalesChartType", out mode) && (string.Equals(mode, "Bars", StringComparison.OrdinalIgnoreCase) || string.Equals(mode, "Line", StringComparison.OrdinalIgnoreCase))) settings.SalesChartType = mode;
                string rawPeriod;
                int period;
                // Only 1, 7, 14 or 30 is accepted; for example, 10 keeps the default.
                if (map.TryGetValue("SalesChartPeriodDays", out rawPeriod) && int.TryParse(rawPeriod, out period) && (period == 1 || period == 7 || period == 14 || period == 30)) settings.SalesChartPeriodDays = period;
                string rawOrder;
                // The order keys are ignored by the classic instance even if present in its file.
                if (_modern && map.TryGetValue("MetricOrder", out rawOrder)) settings.MetricOrder = ModernDashboardLayout.Normalize(rawOrder, ModernDashboardLayout.Metrics);
                if (_modern && map.TryGetValue("SectionOrder", out rawOrder)) settings.SectionOrder = ModernDashboardLayout.Normalize(rawOrder, ModernDashboardLayout.Sections);
            }
            catch
            {
                // Any exception discards the values parsed so far and returns plain defaults.
                return new DashboardDisplaySettings();
            }
            return settings;
        }

        public void Save(long userId, DashboardDisplaySettings settings)
        {
            // A null argument is written as the default settings.
            settings = settings ?? new DashboardDisplaySettings();
            Directory.CreateDirectory(AppPaths.DataDirectory);
            List<string> lines = new List<string>
            {
                "# OutPOSt dashboard layout. No business data is stored here."
            };
            foreach (string name in PropertyNames)
            {
                bool value = (bool)typeof(DashboardDisplaySettings).GetProperty(name).GetValue(settings, null);
                lines.Add(name + "=" + value.ToString());
            }
            // Any value other than "Line", in any case, is written as "Bars".
            lines.Add("SalesChartType=" + (string.Equals(settings.SalesChartType, "Line", StringComparison.OrdinalIgnoreCase) ? "Line" : "Bars"));
            // Periods outside 1, 14 or 30 are written as 7, so 10 becomes 7 and Load accepts every
            // value written here.
            int period = settings.SalesChartPeriodDays == 1 || settings.SalesChartPeriodDays == 14 || settings.SalesChartPeriodDays == 30 ? settings.SalesChartPeriodDays : 7;
            lines.Add("SalesChartPeriodDays=" + period);
            if (_modern)
            {
                lines.Add("MetricOrder=" + ModernDashboardLayout.Normalize(settings.MetricOrder, ModernDashboardLayout.Metrics));
                lines.Add("SectionOrder=" + ModernDashboardLayout.Normalize(settings.SectionOrder, ModernDashboardLayout.Sections));
            }
            string path = SettingsPath(userId);
            // The GUID gives each save its own temporary name; if writing fails, the existing
            // settings file is left as it was.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllLines(temp, lines);
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // Runs whether or not the write or swap threw, removing the leftover temporary
                // file while any exception still propagates to the caller.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
