/*
 * Reads and writes the sales screen's quick-product slots as a small UTF-8 text file in the data
 * directory. Load never throws: a missing file gives all slots empty, unreadable lines are
 * skipped, and any exception is logged and yields all slots empty. Save writes every slot after a
 * header line, goes through a temporary file, and logs and rethrows failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The four quick-product buttons of the sales screen, kept for this installation as lines
    /// "Slot1=productId" … "Slot4=productId"; an empty value means an empty slot.
    /// </summary>
    public sealed class QuickProductsSettingsService
    {
        public const int SlotCount = 4;

        private static string SettingsPath => Path.Combine(AppPaths.DataDirectory, "sales-quick-products.ini");

        public long?[] Load()
        {
            var slots = new long?[SlotCount];
            string path = SettingsPath;
            if (!File.Exists(path)) return slots;
            try
            {
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    int separator = line.IndexOf('=');
                    // The separator must come after index 4 so that at least one character sits
                    // between "Slot" and "="; for "Slot2=15" it is at 5 and the slot text is "2".
                    // The prefix test ignores case.
                    if (separator <= 4 || !line.StartsWith("Slot", StringComparison.OrdinalIgnoreCase)) continue;
                    int slot;
                    long id;
                    // NumberStyles.None rejects signs, spaces and decimal points. Slot numbers
                    // outside 1–4 are ignored, and a later line for the same slot overwrites an
                    // earlier one.
                    if (!int.TryParse(line.Substring(4, separator - 4), NumberStyles.None, CultureInfo.InvariantCulture, out slot) || slot < 1 || slot > SlotCount) continue;
                    // Anything but a positive id leaves the slot empty.
                    if (long.TryParse(line.Substring(separator + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0)
                        slots[slot - 1] = id;
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("sales-quick-products-load", ex);
                // A fresh array is returned, so slots parsed before the failure are discarded.
                return new long?[SlotCount];
            }
            return slots;
        }

        public void Save(long?[] productIds)
        {
            var lines = new string[SlotCount + 1];
            lines[0] = "# OutPOSt quick products of the sales screen. Only product ids are stored here.";
            for (int i = 0; i < SlotCount; i++)
            {
                // A null or short array leaves the missing slots empty, and ids of zero or below
                // are written as empty values, which Load reads back as empty.
                long? id = productIds != null && i < productIds.Length ? productIds[i] : null;
                lines[i + 1] = "Slot" + (i + 1).ToString(CultureInfo.InvariantCulture) + "=" + (id.HasValue && id.Value > 0 ? id.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
            }
            try
            {
                string path = SettingsPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllLines(temp, lines, new UTF8Encoding(false));
                // Replacing a finished temp file keeps the previous slots whole if writing fails.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("sales-quick-products-save", ex);
                // Unlike Load, a save failure reaches the caller after logging.
                throw;
            }
        }
    }
}
