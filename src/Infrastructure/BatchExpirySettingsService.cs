/*
 * Keeps each user's batch filter in a small JSON file in the app data directory. Load reads it
 * back and checks it, and falls back to a default BatchFilter if the file is missing, larger than
 * 64 KB, unreadable or out of range. Save checks the threshold, writes to a temp file and then
 * swaps it into place.
 */
using System;
using System.IO;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    // Локальна пам'ять останнього вибору фільтра партій для кожного користувача.
    public sealed class BatchExpirySettingsService
    {
        private string PathFor(long user)
        {
            // The user id goes into the file name, e.g. user 7 maps to "batch-expiry-user-7.json".
            return Path.Combine(AppPaths.DataDirectory, "batch-expiry-user-" + user + ".json");
        }
        public BatchFilter Load(long user)
        {
            try
            {
                var path = PathFor(user);
                // Files over 65536 bytes are refused before any read, so a bloated file cannot be
                // parsed.
                if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return new BatchFilter();
                var value = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<BatchFilter>(File.ReadAllText(path, Encoding.UTF8)) ?? new BatchFilter();
                // An out-of-range value drops the whole saved filter rather than clamping it, e.g.
                // SoonDays 0 or ActiveState 3 returns the default.
                if (value.SoonDays < 1 || value.SoonDays > 365 || value.ActiveState < 0 || value.ActiveState > 2)
                    return new BatchFilter();
                // An unknown State only resets that field to "All"; the other saved values are
                // kept.
                if (value.State != "All" && value.State != "Expired" && value.State != "Soon"
                    && value.State != "Unknown" && value.State != "Reconcile") value.State = "All";
                value.Search = "";   // вільний пошук після перезапуску свідомо порожній
                return value;
            }
            catch { return new BatchFilter(); }
        }
        public void Save(long user, BatchFilter value)
        {
            // This is the same 1–365 bound Load applies, so a saved threshold is never discarded
            // on the next load.
            if (value.SoonDays < 1 || value.SoonDays > 365)
                throw new InvalidOperationException("Поріг терміну: 1–365 днів.");
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var path = PathFor(user);
            // A fresh GUID in the temp name keeps concurrent saves from writing the same temp
            // file.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The finally deletes the temp file only when the write, replace or move failed and
            // left it behind.
            try
            {
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(
                    temp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(value),
                    new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
