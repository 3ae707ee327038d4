using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Data
{
    /// <summary>
    /// Value conversions and command helpers shared by the repositories: decimals are stored as
    /// invariant text, stored times are ISO-8601 and read back as local time.
    /// </summary>
    internal static class RepositoryDb
    {
        /// <summary>A command in the transaction; parameters come as name/value pairs, null as DBNull.</summary>
        internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, params object[] parameters)
        {
            var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            return command;
        }

        internal static void Audit(SqliteConnection connection, SqliteTransaction tx, long userId, string action, string entity, long id, string details, string now)
        {
            using (var command = Command(connection, tx,
                "INSERT INTO audit_log(user_id, action, entity_type, entity_id, details, created_at) VALUES(@user, @action, @entity, @id, @details, @now);",
                "@user", userId, "@action", action, "@entity", entity, "@id", id, "@details", details, "@now", now))
                command.ExecuteNonQuery();
        }

        /// <summary>The single number a query returns.</summary>
        internal static long ScalarLong(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Blank text is stored as NULL.</summary>
        internal static object NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value;

        internal static string ToDb(decimal value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Null, DBNull and any unparsable value read as 0.</summary>
        internal static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            decimal result;
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0m;
        }

        /// <summary>A stored time in local time; an unparsable value is DateTime.MinValue.</summary>
        internal static DateTime ParseDate(string value)
        {
            DateTime result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result) ? result.ToLocalTime() : DateTime.MinValue;
        }

        /// <summary>A stored time in UTC (a time without a kind is taken as UTC); empty or unparsable text is null.</summary>
        internal static DateTime? ParseUtc(string text)
        {
            DateTime value;
            if (string.IsNullOrWhiteSpace(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value)) return null;
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : value.ToUniversalTime();
        }
    }
}
