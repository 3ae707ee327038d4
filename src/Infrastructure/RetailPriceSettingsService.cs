/*
 * Reads and writes the shop's retail-price rounding mode as one "rounding=" line in a small text
 * file, falling back to LegacyDownTenth when the file is missing, unreadable or holds no valid
 * mode. LoadAndApply and Save both push the mode into PricingRules.CurrentRetailPriceRoundingMode,
 * so pricing code uses it without reading the file again.
 */
using System;
using System.IO;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>One choice of the retail-price rounding list in the settings.</summary>
    public sealed class RetailPriceRoundingOption
    {
        public RetailPriceRoundingMode Mode { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Shop-wide retail-price rounding mode, kept in retail-price-settings.ini in the data folder
    /// (read at start, before the database is opened) and applied to PricingRules.
    /// </summary>
    public sealed class RetailPriceSettingsService
    {
        private static string PathName => Path.Combine(AppPaths.DataDirectory, "retail-price-settings.ini");

        /// <summary>A missing or unreadable file, or an unknown mode, gives the legacy rule.</summary>
        public RetailPriceRoundingMode Load()
        {
            try
            {
                if (!File.Exists(PathName)) return RetailPriceRoundingMode.LegacyDownTenth;
                foreach (string raw in File.ReadAllLines(PathName, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    // Lines with no '=', with '=' first (separator 0) or with another key are
                    // skipped; the key match ignores case, so "Rounding = X" counts, and the first
                    // line with a valid value wins.
                    if (separator <= 0 || !line.Substring(0, separator).Trim().Equals("rounding", StringComparison.OrdinalIgnoreCase)) continue;
                    RetailPriceRoundingMode mode;
                    // TryParse is case-sensitive here and also accepts numbers, so IsDefined is
                    // what rejects a line such as "rounding=99".
                    if (Enum.TryParse(line.Substring(separator + 1).Trim(), false, out mode) &&
                        Enum.IsDefined(typeof(RetailPriceRoundingMode), mode))
                        return mode;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Also reached when no line gives a defined mode.
            return RetailPriceRoundingMode.LegacyDownTenth;
        }

        public RetailPriceRoundingMode LoadAndApply()
        {
            var mode = Load();
            PricingRules.CurrentRetailPriceRoundingMode = mode;
            return mode;
        }

        public void Save(RetailPriceRoundingMode mode)
        {
            // Rejects cast values such as (RetailPriceRoundingMode)99, which Load would not read
            // back.
            if (!Enum.IsDefined(typeof(RetailPriceRoundingMode), mode)) throw new ArgumentOutOfRangeException("mode");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            string temporary = PathName + ".tmp";
            // The "#" header line has no '=', so Load skips it; writing to a temporary file first
            // leaves the old file whole if this write fails.
            File.WriteAllText(temporary, "# OutPOSt retail price rounding" + Environment.NewLine + "rounding=" + mode + Environment.NewLine, new UTF8Encoding(false));
            if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName);
            // Set only after the file is in place, so a failed write leaves the running mode
            // unchanged.
            PricingRules.CurrentRetailPriceRoundingMode = mode;
        }
    }
}
