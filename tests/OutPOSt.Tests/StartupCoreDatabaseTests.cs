/*
 * Checks database start-up, the entitlement guard on writes and role-based permissions. The first
 * test snapshots the schema, the users and the store identities after one Initialize, and requires
 * a second Initialize to leave all three unchanged. The second test switches the current context
 * to a separate database file and to a QA trial decision, both inside disposable scopes. Inside
 * them it checks which writes SQLite itself refuses. The permission test works only on in-memory
 * User objects.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;
using Xunit;

namespace OutPOSt.Tests;

/// <summary>
/// Start-up core database jobs on a temporary data folder, set the way the program allows it: the
/// OUTPOST_QA_DATA_DIRECTORY variable that AppPaths reads.
/// </summary>
[Collection("DataFolder")]
public sealed class StartupCoreDatabaseTests : IDisposable
{
    private readonly TempDataFolder _data = new TempDataFolder("OutPOSt-core-");

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Returns the first column as text, so snapshots can be compared as plain strings.
    /// </summary>
    private static string Scalar(string sql)
    {
        using var connection = Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToString(command.ExecuteScalar());
    }

    [Fact]
    public void InitializeCreatesSchemaTwiceWithoutChangeAndTheLocalOperator()
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        Assert.StartsWith(Path.GetFullPath(_data.Folder), AppPaths.DatabasePath);

        Database.Initialize();
        Assert.True(File.Exists(AppPaths.DatabasePath));
        Assert.Equal("ok", Scalar("PRAGMA integrity_check;"));
        // The rows are ordered by type and name so the string is stable, and each object's SQL is
        // included so that any changed definition alters it.
        string schema = Scalar("SELECT group_concat(type || ':' || name || ':' || COALESCE(sql,''), '|') FROM (SELECT * FROM sqlite_master ORDER BY type, name);");
        // Id, login, role and super-admin flag are joined without a separator, so any added or
        // changed user changes the snapshot.
        string users = Scalar("SELECT group_concat(id || login || role_id || is_super_admin, ',') FROM users;");
        string store = Scalar("SELECT group_concat(global_id, ',') FROM sync_entity_identity WHERE entity_type IN ('Company','Store') ;");
        // The local operator is read before the second Initialize. The Id check further down then
        // shows that re-initializing kept the same account.
        var owner = LiteEdition.LocalOperator();

        Database.Initialize();
        Assert.Equal(schema, Scalar("SELECT group_concat(type || ':' || name || ':' || COALESCE(sql,''), '|') FROM (SELECT * FROM sqlite_master ORDER BY type, name);"));
        Assert.Equal(users, Scalar("SELECT group_concat(id || login || role_id || is_super_admin, ',') FROM users;"));
        Assert.Equal(store, Scalar("SELECT group_concat(global_id, ',') FROM sync_entity_identity WHERE entity_type IN ('Company','Store') ;"));

        Assert.True(owner.IsSuperAdmin && owner.IsActive);
        Assert.Equal(owner.Id, LiteEdition.LocalOperator().Id);
        Assert.True(PermissionService.Has(owner, "sales.create"));
    }

    [Fact]
    public void EntitlementGuardBlocksBusinessWritesButKeepsAuditAndLoginStamp()
    {
        using (Database.UseAutomatedTestDatabaseForCurrentContext(Path.Combine(_data.Folder, "guard.db")))
        {
            Database.Initialize();
            var expired = new TrialAccessDecision { State = TrialAccessState.TrialExpired };
            // The lambda captures the local variable, so reassigning expired further down changes
            // the decision the guard sees without leaving the scope.
            using (DesktopEntitlement.UseQaDecision(() => expired))
            {
                Assert.False(DesktopEntitlement.CanBusinessWrite());
                Assert.Throws<InvalidOperationException>(() => DesktopEntitlement.DemandBusinessWrite());
                // The business write is refused by SQLite itself, surfacing as SqliteException,
                // not only by the DemandBusinessWrite check.
                Assert.Throws<SqliteException>(() => Execute(Database.OpenConnection(), "UPDATE companies SET name='X';"));
                Execute(Database.OpenConnection(), "INSERT INTO audit_log(action,created_at) VALUES('Check','2026-01-01');");
                // On the authentication metadata connection only the last-login stamp may change
                // under an expired trial. A display-name update is refused.
                Execute(Database.OpenAuthenticationMetadataConnection(), "UPDATE users SET last_login_at='2026-01-01';");
                Assert.Throws<SqliteException>(() => Execute(Database.OpenAuthenticationMetadataConnection(), "UPDATE users SET display_name='X';"));
                // A running trial allows the same write at once.
                expired = new TrialAccessDecision { State = TrialAccessState.TrialActive };
                Execute(Database.OpenConnection(), "UPDATE companies SET name='Магазин';");
            }
            // The rename made under the active trial persisted, and the audit row written while
            // the trial was expired was kept exactly once.
            Assert.Equal("Магазин", Scalar("SELECT name FROM companies LIMIT 1;"));
            Assert.Equal("1", Scalar("SELECT COUNT(*) FROM audit_log WHERE action='Check';"));
        }
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        // Execute disposes the connection it is given, so callers pass a freshly opened one each
        // time.
        using (connection)
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    [Fact]
    public void PermissionsFollowRoleAndLiteAllowList()
    {
        var admin = new User { Id = 1, RoleCode = "Admin", IsActive = true };
        var guest = new User { Id = 2, RoleCode = "Guest", IsActive = true, Permissions = PermissionKeys.GuestPermissions() };
        var custom = new User { Id = 3, RoleCode = "Custom", IsActive = true, Permissions = new() { "purchases.post" } };
        Assert.True(PermissionService.Has(admin, "backups.manage"));
        // Admin is granted backups.manage yet refused prro.manage, so the admin role alone does
        // not grant every key.
        Assert.False(PermissionService.Has(admin, "prro.manage"));
        Assert.False(PermissionService.Has(guest, "products.edit"));
        // A user holding only purchases.post is also granted purchases.view.
        Assert.True(PermissionService.Has(custom, "purchases.view"));
        // An inactive user is refused even with the Admin role.
        Assert.False(PermissionService.Has(new User { RoleCode = "Admin", IsActive = false }, "sales.view"));
        Assert.Throws<UnauthorizedAccessException>(() => PermissionService.Demand(guest, "backups.manage", "Відновлення"));
    }
}
