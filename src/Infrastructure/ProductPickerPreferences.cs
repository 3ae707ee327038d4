/*
 * Stores a per-user goods/services choice as a two-bit number in a small text file under the data
 * directory. Save packs the two flags into bits 1 and 2 and writes through a temp file. Load reads
 * the number back and falls back to 3, both bits set, when the file is missing, oversized,
 * malformed or out of range. Errors inside either method's try block are logged, not rethrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OutPOSt.Infrastructure
{
    public static class ProductPickerPreferences
    {
        private static string PathFor(long userId)
        {
            return Path.Combine(
                AppPaths.DataDirectory,
                "picker-kinds-" + userId.ToString(CultureInfo.InvariantCulture) + ".ini");
        }

        public static int Load(long userId)
        {
            try
            {
                string path = PathFor(userId);
                // Files over 32 bytes are not read at all; like a missing file, they yield 3.
                if (!File.Exists(path) || new FileInfo(path).Length > 32) return 3;
                int value;
                // Only 0 to 3 is accepted, the range Save can produce: text "2" returns 2, while
                // "5" or "abc" returns 3.
                return int.TryParse(
                    File.ReadAllText(path, Encoding.UTF8),
                    out value) && value >= 0 && value <= 3
                    ? value : 3;
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog(
                    "picker-preferences-load", ex);
                return 3;
            }
        }

        public static void Save(long userId, bool goods, bool services)
        {
            // Non-positive ids are ignored, so nothing is written for them.
            if (userId <= 0) return;
            string path = PathFor(userId);
            // A unique temp name per call keeps concurrent saves from writing into the same temp
            // file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // Goods alone gives 1, services alone gives 2, both give 3 and neither gives 0.
                int value = (goods ? 1 : 0) | (services ? 2 : 0);
                File.WriteAllText(
                    temp,
                    value.ToString(CultureInfo.InvariantCulture),
                    new UTF8Encoding(false));
                // File.Replace needs an existing target, so the first save moves the temp file
                // into place instead; either way the full value is written before the real file
                // changes.
                if (File.Exists(path))
                    File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog(
                    "picker-preferences-save", ex);
            }
            finally
            {
                // Removes the temp file if the write or the rename failed; errors here are
                // swallowed so they do not replace the one already logged.
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
            }
        }
    }
}
