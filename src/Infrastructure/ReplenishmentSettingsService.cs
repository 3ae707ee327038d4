using System;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Replenishment plan options per user, in replenishment-user-{id}.json of the data folder. A
    /// missing or unreadable file gives the defaults; values out of range fall back to them too.
    /// </summary>
    public sealed class ReplenishmentSettingsService
    {
        public static string PathFor(long userId)
        {
            return Path.Combine(AppPaths.DataDirectory, "replenishment-user-" + userId.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        public ReplenishmentOptions Load(long userId)
        {
            var path = PathFor(userId);
            try
            {
                if (File.Exists(path))
                {
                    var options = new JavaScriptSerializer().Deserialize<ReplenishmentOptions>(File.ReadAllText(path));
                    if (options != null)
                    {
                        try { options.Validate(); return options; }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return new ReplenishmentOptions();
        }

        /// <summary>
        /// Written to a temporary file first and then moved over the old one, so a failure never
        /// leaves half a file.
        /// </summary>
        public void Save(long userId, ReplenishmentOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            options.Validate();
            var path = PathFor(userId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(options));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
