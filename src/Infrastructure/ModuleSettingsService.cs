/*
 * Keeps the on/off state of a fixed list of module keys in a plain key=value text file. Load
 * builds a ModuleSettings from the lines it recognises. Save writes every listed key back as 1 or
 * 0 through a temporary file. Keys outside the list are neither loaded nor written, so such lines
 * disappear on the next Save.
 */
using System;
using System.IO;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Which optional modules are switched on, kept in modules.ini in the data folder.</summary>
    public sealed class ModuleSettingsService
    {
        /// <summary>
        /// The only keys Load accepts, and the order in which Save writes them.
        /// </summary>
        private static readonly string[] Keys =
        {
            "purchase-orders", "auto-replenishment", "multi-location-transfers", "promotions-loyalty",
            "labels-printing", "batch-expiry", "advanced-analytics", "director-network", "e-excise", "native-prro"
        };

        private static string PathName => Path.Combine(AppPaths.DataDirectory, "modules.ini");

        /// <summary>Every module is off unless the file says "key=1"; unknown keys are ignored.</summary>
        public ModuleSettings Load()
        {
            var settings = new ModuleSettings();
            // Any read or access error throws away lines already parsed and returns all-off
            // settings, so a partly read file never switches on only some modules.
            try
            {
                if (!File.Exists(PathName)) return settings;
                foreach (string raw in File.ReadAllLines(PathName, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    // A line with no '=' or with '=' as its first character (separator 0, as in
                    // "=1") is skipped, as is a comment line starting with '#'.
                    if (separator <= 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    string key = line.Substring(0, separator).Trim();
                    if (Array.IndexOf(Keys, key) < 0) continue;
                    // Only the exact value "1" switches a module on, so "true" or "01" turn it
                    // off. If a key appears twice, the later line wins.
                    settings.SetEnabled(key, line.Substring(separator + 1).Trim() == "1");
                }
            }
            catch (IOException) { return new ModuleSettings(); }
            catch (UnauthorizedAccessException) { return new ModuleSettings(); }
            return settings;
        }

        public void Save(ModuleSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var text = new StringBuilder("# OutPOSt optional modules. Applied after restart." + Environment.NewLine);
            foreach (var key in Keys) text.Append(key).Append('=').Append(settings.IsEnabled(key) ? "1" : "0").Append(Environment.NewLine);
            string temporary = PathName + ".tmp";
            // The new text goes to the .tmp file first. If that write fails, the existing
            // modules.ini is left untouched. UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName);
        }
    }
}
