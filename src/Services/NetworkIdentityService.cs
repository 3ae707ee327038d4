using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Services
{
    /// <summary>
    /// Identity of this installation in store-network exchange: the device identity (a file in the
    /// data folder, created once) and a snapshot of the store identity and exchange state read from
    /// the database. The device identity never touches the database, because every connection
    /// asks for it while opening.
    /// </summary>
    public sealed class NetworkIdentityService
    {
        private static readonly object Gate = new object();
        private static string _cachedPath;
        private static DeviceIdentity _cached;

        private static string IdentityPath => Path.Combine(AppPaths.DataDirectory, "device-identity.json");

        public DeviceIdentity EnsureDeviceIdentity()
        {
            lock (Gate)
            {
                string path = IdentityPath;
                if (_cached != null && string.Equals(_cachedPath, path, StringComparison.OrdinalIgnoreCase)) return _cached;
                DeviceIdentity identity = Read(path);
                if (identity == null)
                {
                    identity = new DeviceIdentity
                    {
                        DeviceId = Guid.NewGuid().ToString("D"),
                        DeviceName = Environment.MachineName,
                        CreatedAtUtc = DateTime.UtcNow
                    };
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string temporary = path + ".tmp";
                    File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(new StoredIdentity
                    {
                        DeviceId = identity.DeviceId,
                        DeviceName = identity.DeviceName,
                        CreatedAtUtc = identity.CreatedAtUtc.ToString("o", CultureInfo.InvariantCulture)
                    }), new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                }
                _cachedPath = path;
                _cached = identity;
                return identity;
            }
        }

        /// <summary>A file that does not hold a valid GUID counts as missing and is written anew.</summary>
        private static DeviceIdentity Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var stored = new JavaScriptSerializer().Deserialize<StoredIdentity>(File.ReadAllText(path, Encoding.UTF8));
                Guid id;
                if (stored == null || !Guid.TryParse(stored.DeviceId, out id) || id == Guid.Empty) return null;
                DateTime created;
                DateTime.TryParse(stored.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind | DateTimeStyles.AdjustToUniversal, out created);
                return new DeviceIdentity
                {
                    DeviceId = id.ToString("D"),
                    DeviceName = string.IsNullOrWhiteSpace(stored.DeviceName) ? Environment.MachineName : stored.DeviceName,
                    CreatedAtUtc = created
                };
            }
            catch { return null; }
        }

        public NetworkIdentitySnapshot GetSnapshot()
        {
            var device = EnsureDeviceIdentity();
            var snapshot = new NetworkIdentitySnapshot { DeviceId = device.DeviceId, DeviceName = device.DeviceName };
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT c.id, c.name, (SELECT global_id FROM sync_entity_identity WHERE entity_type='Company' AND local_id=c.id)
FROM companies c ORDER BY c.id LIMIT 1;";
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            snapshot.CompanyLocalId = reader.GetInt64(0);
                            snapshot.CompanyName = reader.GetString(1);
                            snapshot.CompanyGlobalId = reader.IsDBNull(2) ? null : reader.GetString(2);
                        }
                }
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = @"
SELECT s.id, s.name, (SELECT global_id FROM sync_entity_identity WHERE entity_type='Store' AND local_id=s.id)
FROM stores s ORDER BY s.id LIMIT 1;";
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            snapshot.StoreLocalId = reader.GetInt64(0);
                            snapshot.StoreName = reader.GetString(1);
                            snapshot.StoreGlobalId = reader.IsDBNull(2) ? null : reader.GetString(2);
                        }
                }
                snapshot.SyncEnabled = Meta(connection, "network_sync_enabled") == "1";
                snapshot.SyncMode = Meta(connection, "network_sync_mode") ?? "Disabled";
                snapshot.SchemaVersion = Meta(connection, "schema_version");
                int protocol;
                snapshot.ProtocolVersion = int.TryParse(Meta(connection, "sync_protocol_version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out protocol) ? protocol : 0;
                snapshot.PayloadContract = Meta(connection, "sync_payload_contract");
                snapshot.OutboxCaptureEnabled = (Meta(connection, "sync_outbox_capture") ?? "1") == "1";
                snapshot.IdentityCount = Count(connection, "SELECT COUNT(*) FROM sync_entity_identity;");
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT status, COUNT(*) FROM sync_outbox GROUP BY status;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            int count = Convert.ToInt32(reader.GetInt64(1));
                            snapshot.OutboxTotalCount += count;
                            switch (reader.GetString(0))
                            {
                                case "Pending": case "Sending": snapshot.PendingOutboxCount += count; break;
                                case "Retry": snapshot.RetryOutboxCount += count; break;
                                case "Sent": snapshot.SentOutboxCount += count; break;
                                case "Failed": snapshot.FailedOutboxCount += count; break;
                            }
                        }
                }
                snapshot.InboxCount = Count(connection, "SELECT COUNT(*) FROM sync_inbox;");
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT last_push_at, last_pull_at, last_error FROM sync_state WHERE scope_key='default';";
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            snapshot.LastPushAtUtc = Utc(reader.IsDBNull(0) ? null : reader.GetString(0));
                            snapshot.LastPullAtUtc = Utc(reader.IsDBNull(1) ? null : reader.GetString(1));
                            snapshot.LastError = reader.IsDBNull(2) ? null : reader.GetString(2);
                        }
                }
            }
            return snapshot;
        }

        private static string Meta(SqliteConnection connection, string key)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM app_meta WHERE key=@key;";
                command.Parameters.AddWithValue("@key", key);
                var value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static int Count(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        private static DateTime? Utc(string text)
        {
            DateTime value;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind | DateTimeStyles.AdjustToUniversal, out value)
                ? value : (DateTime?)null;
        }

        private sealed class StoredIdentity
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string CreatedAtUtc { get; set; }
        }
    }
}
