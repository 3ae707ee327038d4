/*
 * Shared helpers for the fiscal data layer on Microsoft.Data.Sqlite. They build and run
 * parameterised commands inside an optional transaction, convert values to their stored form and
 * read columns back with null defaults, and provide SHA-256 hex hashing and money rounding. Every
 * command helper sends its parameters through ToDb. Decimals, dates and booleans are therefore
 * stored in one form, invariant text, round-trip UTC text and 0/1, which the reader helpers parse
 * back.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Data
{
    /// <summary>
    /// Small shared helpers of the Native PRRO data layer: parameterised commands, invariant
    /// decimal and date conversion, and SHA-256 hex.
    /// </summary>
    internal static class PrroDb
    {
        /// <summary>
        /// Current UTC time in round-trip "o" form, the same form Date and ToDb produce for stored
        /// timestamps.
        /// </summary>
        public static string Now() => DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// The value is converted to UTC first. DateTime.ToUniversalTime treats a value of
        /// Unspecified kind as local time.
        /// </summary>
        public static string Date(DateTime value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

        /// <summary>
        /// The caller owns the returned command and must dispose it. tx may be null to run outside
        /// a transaction.
        /// </summary>
        public static SqliteCommand Command(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            var command = connection.CreateCommand();
            command.Transaction = tx;
            command.CommandText = sql;
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Name, ToDb(p.Value));
            return command;
        }

        public static int Execute(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, tx, sql, parameters);
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// DBNull is mapped to null, so a null result means either no row or a NULL column.
        /// </summary>
        public static object Scalar(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, tx, sql, parameters);
            var value = command.ExecuteScalar();
            return value == DBNull.Value ? null : value;
        }

        /// <summary>
        /// A null scalar becomes 0, so a missing row, a NULL and a real zero all read as 0.
        /// </summary>
        public static long ScalarLong(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            var value = Scalar(connection, tx, sql, parameters);
            return value == null ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SELECT last_insert_rowid() is appended after the given SQL, so that SQL must end with a
        /// semicolon. The returned id is the rowid of the last insert on this connection.
        /// </summary>
        public static long Insert(SqliteConnection connection, SqliteTransaction tx, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, tx, sql + " SELECT last_insert_rowid();", parameters);
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null becomes DBNull, decimals are stored as invariant text, dates as round-trip UTC text
        /// and booleans as 0/1.
        /// </summary>
        public static object ToDb(object value)
        {
            // Types not listed, such as long or int, are passed through unchanged. The string case
            // only keeps strings from falling into the default.
            switch (value)
            {
                case null: return DBNull.Value;
                case decimal d: return d.ToString(CultureInfo.InvariantCulture);
                case DateTime t: return Date(t);
                case bool b: return b ? 1 : 0;
                case string s: return s;
                default: return value;
            }
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null, which ToDb turns into DBNull; anything else
        /// is trimmed.
        /// </summary>
        public static object Text(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// The non-nullable readers below turn a NULL column into 0, false, 0m or
        /// DateTime.MinValue; each N-prefixed reader returns null instead.
        /// </summary>
        public static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);

        public static long Long(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0L : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);

        public static long? NLong(SqliteDataReader r, int i) => r.IsDBNull(i) ? (long?)null : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture);

        public static int Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);

        public static int? NInt(SqliteDataReader r, int i) => r.IsDBNull(i) ? (int?)null : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);

        public static bool Bool(SqliteDataReader r, int i) => !r.IsDBNull(i) && Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture) != 0;

        public static bool? NBool(SqliteDataReader r, int i) => r.IsDBNull(i) ? (bool?)null : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture) != 0;

        public static decimal Dec(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0m : ToDecimal(r.GetValue(i));

        public static decimal? NDec(SqliteDataReader r, int i) => r.IsDBNull(i) ? (decimal?)null : ToDecimal(r.GetValue(i));

        /// <summary>
        /// Text is parsed invariantly and may carry an exponent, so "1E-2" gives 0.01. A double is
        /// rounded to 6 decimal places, so a REAL of 1.2345678 reads as 1.234568. Other types go
        /// through Convert.ToDecimal.
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            if (value is string s) return decimal.Parse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
            if (value is double d) return decimal.Round(Convert.ToDecimal(d), 6);
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Both a NULL column and text that cannot be parsed read as DateTime.MinValue.
        /// </summary>
        public static DateTime DateOf(SqliteDataReader r, int i) => r.IsDBNull(i) ? DateTime.MinValue : ParseDate(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));

        public static DateTime? NDate(SqliteDataReader r, int i) => r.IsDBNull(i) ? (DateTime?)null : ParseDate(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));

        /// <summary>
        /// RoundtripKind keeps the kind written in the text, so a stored "o" UTC string comes back
        /// with Kind Utc. Unparseable text gives MinValue, not an exception.
        /// </summary>
        public static DateTime ParseDate(string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed
                : DateTime.MinValue;
        }

        public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text ?? string.Empty));

        /// <summary>
        /// The result is 64 lowercase hex characters. Null input is hashed as empty, and the text
        /// overload hashes its UTF-8 bytes.
        /// </summary>
        public static string Sha256Hex(byte[] bytes)
        {
            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(bytes ?? new byte[0]);
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Rounds to cents with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
        /// -2.35, where banker's rounding would give 2.34.
        /// </summary>
        public static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Null shows as a dash; otherwise two fixed decimals in invariant form, for example 5
        /// becomes "5.00".
        /// </summary>
        public static string MoneyText(decimal? value) => value.HasValue ? Money(value.Value).ToString("0.00", CultureInfo.InvariantCulture) : "—";
    }
}
