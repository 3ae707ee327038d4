using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Shared helpers of the short self tests that SelfTestService runs: a failed expectation
    /// throws InvalidOperationException with its message, and each SQL helper opens its own
    /// connection, so it reads committed state only.
    /// </summary>
    internal static class SelfTestChecks
    {
        internal static void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>Passes only when the action throws T (or a subclass); any other outcome fails.</summary>
        internal static void Throws<T>(Action action, string message) where T : Exception
        {
            try
            {
                action();
            }
            catch (T)
            {
                return;
            }
            throw new InvalidOperationException(message);
        }

        /// <summary>The fixtures commit real rows, so they run only in an isolated test database.</summary>
        internal static void RequireIsolatedDatabase(string area)
        {
            if (!Database.IsAutomatedTestContext)
                throw new InvalidOperationException(area + " self-test requires an isolated automated-test database.");
        }

        internal static string Scalar(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        internal static long ScalarLong(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        internal static void Execute(string sql)
        {
            using (SqliteConnection connection = Database.OpenConnection())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
