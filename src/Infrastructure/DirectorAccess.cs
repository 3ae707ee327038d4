using System;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The director cabinet (payroll, batch automation, director links) is for the active main
    /// administrator only. The role is read fresh from the database on every call, so a role
    /// lowered since sign-in no longer passes.
    /// </summary>
    public static class DirectorAccess
    {
        public static void Demand(User user)
        {
            if (user == null || user.Id <= 0) throw new UnauthorizedAccessException("Увійдіть як головний адміністратор.");
            using (var connection = Database.OpenConnection())
                Demand(connection, null, user);
        }

        internal static void Demand(SqliteConnection connection, SqliteTransaction transaction, User user)
        {
            if (user == null || user.Id <= 0) throw new UnauthorizedAccessException("Увійдіть як головний адміністратор.");
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT is_active, COALESCE(is_super_admin,0) FROM users WHERE id=@id;";
                command.Parameters.AddWithValue("@id", user.Id);
                using (var reader = command.ExecuteReader())
                    if (!reader.Read() || reader.GetInt64(0) == 0 || reader.GetInt64(1) == 0)
                        throw new UnauthorizedAccessException("Кабінет директора доступний лише головному адміністратору.");
            }
        }
    }
}
