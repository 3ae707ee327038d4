using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace OutPOSt.Infrastructure.ReserveCash
{
    /// <summary>
    /// The reserve cloud connection file. Origin and shop are stored in plain text (they name
    /// the queue's destination); the token is protected for the current Windows user, with the
    /// origin and shop as entropy, so an edited header no longer opens the token.
    /// </summary>
    public static class ReserveSettingsStore
    {
        private const int Version = 1;

        /// <summary>Null when no connection is saved at the path.</summary>
        public static ReserveCloudSettings Load(string path)
        {
            var header = ReadHeader(path);
            if (header == null) return null;
            byte[] token;
            try { token = ProtectedData.Unprotect(Convert.FromBase64String(header.ProtectedToken), Entropy(header.Origin, header.StoreId), DataProtectionScope.CurrentUser); }
            catch (FormatException) { throw new InvalidDataException("Файл підключення резервної каси пошкоджений."); }
            try
            {
                var settings = new ReserveCloudSettings { Origin = header.Origin, StoreId = header.StoreId, Token = new UTF8Encoding(false, true).GetString(token) };
                try { settings.Validate(); } catch (ArgumentException) { throw new InvalidDataException("Файл підключення резервної каси пошкоджений."); }
                return settings;
            }
            finally { Array.Clear(token, 0, token.Length); }
        }

        /// <summary>
        /// Origin and shop the saved connection points to, read without opening the token, or
        /// null when nothing is saved.
        /// </summary>
        public static ReserveCloudSettings Destination(string path)
        {
            var header = ReadHeader(path);
            return header == null ? null : new ReserveCloudSettings { Origin = header.Origin, StoreId = header.StoreId };
        }

        /// <summary>Validates and writes the connection through a temporary file and an atomic replace.</summary>
        public static void Save(string path, ReserveCloudSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            settings.Validate();
            var full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            var token = Encoding.UTF8.GetBytes(settings.Token);
            string json;
            try
            {
                json = new JavaScriptSerializer().Serialize(new Header
                {
                    Version = Version, Origin = settings.Origin, StoreId = settings.StoreId,
                    ProtectedToken = Convert.ToBase64String(ProtectedData.Protect(token, Entropy(settings.Origin, settings.StoreId), DataProtectionScope.CurrentUser))
                });
            }
            finally { Array.Clear(token, 0, token.Length); }
            var temp = full + ".tmp";
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            if (File.Exists(full)) File.Replace(temp, full, null);
            else File.Move(temp, full);
        }

        private static Header ReadHeader(string path)
        {
            var full = Path.GetFullPath(path);
            if (!File.Exists(full)) return null;
            var info = new FileInfo(full);
            if (info.Length > 16 * 1024) throw new InvalidDataException("Файл підключення резервної каси пошкоджений.");
            Header header;
            try { header = new JavaScriptSerializer().Deserialize<Header>(File.ReadAllText(full, new UTF8Encoding(false, true))); }
            catch (ArgumentException) { throw new InvalidDataException("Файл підключення резервної каси пошкоджений."); }
            catch (InvalidOperationException) { throw new InvalidDataException("Файл підключення резервної каси пошкоджений."); }
            if (header == null || header.Version != Version || string.IsNullOrEmpty(header.Origin) || string.IsNullOrEmpty(header.StoreId) || string.IsNullOrEmpty(header.ProtectedToken))
                throw new InvalidDataException("Файл підключення резервної каси пошкоджений.");
            return header;
        }

        private static byte[] Entropy(string origin, string storeId) { return Encoding.UTF8.GetBytes("OutPOSt.ReserveCloud.v1\n" + origin + "\n" + storeId); }

        private sealed class Header
        {
            public int Version { get; set; }
            public string Origin { get; set; }
            public string StoreId { get; set; }
            public string ProtectedToken { get; set; }
        }
    }
}
