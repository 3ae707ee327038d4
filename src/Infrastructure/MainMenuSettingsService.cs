/*
 * Reads and writes the order and hidden set of the main menu sections as two comma-separated
 * key=value lines. Load starts from a new MainMenuSettings and applies whichever lines are
 * present. Any I/O or access error returns plain defaults, even if some lines were already
 * applied. Save writes the current order and the hidden keys, sorted, through a temporary file and
 * lets errors reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Order and visibility of the main menu sections, kept in main-menu.ini in the data folder.</summary>
    public sealed class MainMenuSettingsService
    {
        private static string PathName => Path.Combine(AppPaths.DataDirectory, "main-menu.ini");

        /// <summary>A missing or unreadable file gives the default menu.</summary>
        public MainMenuSettings Load()
        {
            var settings = new MainMenuSettings();
            try
            {
                if (!File.Exists(PathName)) return settings;
                string[] lines = File.ReadAllLines(PathName, Encoding.UTF8);
                // Only the first "order" line and the first "hidden" line are used; keys match
                // case-insensitively.
                string order = Value(lines, "order");
                string hidden = Value(lines, "hidden");
                // With no order line, the default order of a new MainMenuSettings stays in effect.
                if (order != null) settings.SetOrder(Split(order));
                // A present but empty "hidden=" line makes every key visible, while a missing
                // hidden line keeps the defaults.
                if (hidden != null)
                {
                    // The file lists every hidden key, so the defaults are replaced, not merged.
                    foreach (var key in MainMenuKeys.All) settings.SetVisible(key, true);
                    foreach (var key in Split(hidden)) settings.SetVisible(key, false);
                }
            }
            catch (IOException) { return new MainMenuSettings(); }
            catch (UnauthorizedAccessException) { return new MainMenuSettings(); }
            return settings;
        }

        public void Save(MainMenuSettings settings)
        {
            // Unlike Load, Save does not catch I/O errors, so a failed write reaches the caller.
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            string temporary = PathName + ".tmp";
            // Hidden keys are sorted ordinally, so the same set always produces the same file
            // text.
            File.WriteAllText(temporary,
                "# OutPOSt main menu" + Environment.NewLine +
                "order=" + string.Join(",", settings.OrderedKeys) + Environment.NewLine +
                "hidden=" + string.Join(",", settings.HiddenKeys.OrderBy(x => x, StringComparer.Ordinal)) + Environment.NewLine,
                new UTF8Encoding(false));
            if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName);
        }

        /// <summary>
        /// Returns the raw text after the first '=' without trimming; Split trims each entry
        /// afterwards. It returns null only when no line has the key.
        /// </summary>
        private static string Value(string[] lines, string key)
        {
            foreach (string raw in lines)
            {
                string line = (raw ?? string.Empty).Trim();
                int separator = line.IndexOf('=');
                if (separator > 0 && line.Substring(0, separator).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(separator + 1);
            }
            return null;
        }

        private static string[] Split(string value)
        {
            // Drops empty and blank entries: " a, ,b ," gives ["a", "b"].
            return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
    }
}
