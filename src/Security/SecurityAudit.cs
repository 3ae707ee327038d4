using System;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Security
{
    /// <summary>
    /// Audit rows (audit_log) for logins and sensitive actions. Inserts into audit_log are let
    /// through by the entitlement guard, so the audit works in every licence state. A failing
    /// write goes to the operational log and never stops the action.
    /// </summary>
    public static class SecurityAudit
    {
        public static void LoginSuccess(User user)
        {
            Write(user, "LoginSuccess", "Вхід: " + (user == null ? string.Empty : user.Login));
        }

        public static void SensitiveAction(User user, string action, string details = null)
        {
            Write(user, string.IsNullOrWhiteSpace(action) ? "SensitiveAction" : action, details);
        }

        private static void Write(User user, string action, string details)
        {
            try
            {
                using (var connection = Database.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@user,@action,'Security',NULL,@details,@now);";
                    command.Parameters.AddWithValue("@user", user == null || user.Id <= 0 ? (object)DBNull.Value : user.Id);
                    command.Parameters.AddWithValue("@action", action);
                    command.Parameters.AddWithValue("@details", (object)details ?? DBNull.Value);
                    command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("security-audit", ex);
            }
        }
    }
}
