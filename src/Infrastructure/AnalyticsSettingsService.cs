/*
 * Keeps each user's analytics preferences in a JSON file named after the user id in the data
 * directory. Load never throws: a missing file, a file over 1 MiB, a failed parse or any other
 * exception yields default preferences. A restored last query is converted to local dates,
 * anchored to the current time and today, then validated. Save writes a uniquely named temporary
 * file, then replaces or moves it over the target.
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
    /// <summary>Per-user analytics preferences stored as a JSON file.</summary>
    public sealed class AnalyticsSettingsService
    {
        private static string PathFor(long userId) => Path.Combine(
            AppPaths.DataDirectory, "analytics-user-" + userId.ToString(CultureInfo.InvariantCulture) + ".json");

        public AnalyticsPreferences Load(long userId)
        {
            try
            {
                var path = PathFor(userId);
                if (!File.Exists(path) || new FileInfo(path).Length > 1_048_576) return new AnalyticsPreferences();
                var loaded = new JavaScriptSerializer()
                    .Deserialize<AnalyticsPreferences>(File.ReadAllText(path, Encoding.UTF8))
                    ?? new AnalyticsPreferences();
                loaded.LastQuery = loaded.LastQuery ?? new AnalyticsQuery();
                // JavaScriptSerializer returns dates as UTC, so they are converted first.
                // AsOfLocal is then reset to now, so the stored period is recomputed against today
                // instead of the saved moment.
                LocalDates(loaded.LastQuery); loaded.LastQuery.AsOfLocal = DateTime.Now;
                AnalyticsCalculator.ApplyPeriod(loaded.LastQuery, DateTime.Today);
                loaded.LastQuery.Validate();
                // Drops null presets, presets without a query and presets with a blank name, then
                // keeps at most the first 30.
                loaded.Presets = (loaded.Presets ?? new List<AnalyticsPreset>())
                    .Where(x => x != null && x.Query != null && !string.IsNullOrWhiteSpace(x.Name))
                    .Take(30).ToList();
                foreach (var preset in loaded.Presets) LocalDates(preset.Query);
                return loaded;
            }
            catch { return new AnalyticsPreferences(); }
        }
        /// <summary>
        /// Converts only UTC values and leaves Local or Unspecified dates as they are.
        /// </summary>
        private static void LocalDates(AnalyticsQuery q)
        {
            if (q.FromLocal.Kind == DateTimeKind.Utc) q.FromLocal = q.FromLocal.ToLocalTime();
            if (q.ToLocalExclusive.Kind == DateTimeKind.Utc) q.ToLocalExclusive = q.ToLocalExclusive.ToLocalTime();
        }

        public void Save(long userId, AnalyticsPreferences value)
        {
            var json = new JavaScriptSerializer().Serialize(value);
            var path = PathFor(userId);
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // If the write or the move fails, the finally block removes the temporary file. A
            // failed write leaves the existing preferences file untouched.
            try
            {
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
