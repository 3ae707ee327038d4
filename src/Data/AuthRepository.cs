namespace OutPOSt.Data
{
    using System;
    using Microsoft.Data.Sqlite;
    using OutPOSt.Infrastructure;
    using OutPOSt.Models;
    using OutPOSt.Security;

    /// <summary>PIN checks of staff accounts. Only active accounts can sign in or approve.</summary>
    public sealed class AuthRepository
    {
        /// <summary>
        /// Returns the user with permissions when the PIN matches, and stamps the login time;
        /// null otherwise.
        /// </summary>
        public User Authenticate(string login, string pin)
        {
            var user = VerifyPin(login, pin);
            if (user == null) return null;
            // The stamp goes through the authentication completion connection, so signing in works
            // even when new business writes are blocked.
            using (var connection = Database.OpenAuthenticationMetadataConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE users SET last_login_at=@now WHERE id=@id;";
                command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                command.Parameters.AddWithValue("@id", user.Id);
                command.ExecuteNonQuery();
            }
            return user;
        }

        /// <summary>Checks the PIN of an active account without recording a login.</summary>
        public User VerifyPin(string login, string pin)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(pin)) return null;
            long id;
            string hash;
            using (var connection = Database.OpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id,password_hash FROM users WHERE login=@login AND is_active=1 LIMIT 1;";
                    command.Parameters.AddWithValue("@login", login.Trim());
                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read()) return null;
                        id = reader.GetInt64(0);
                        hash = reader.IsDBNull(1) ? null : reader.GetString(1);
                    }
                }
                if (!PasswordHasher.Verify(pin, hash)) return null;
                return new UserRepository().GetById(connection, id);
            }
        }
    }
}
