using System;
using System.Linq;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Security
{
    /// <summary>
    /// Permission checks for the acting user, who is passed in by each screen. Admins (and the
    /// main administrator) hold every permission; other roles hold the keys in User.Permissions,
    /// and any action permission of a module also opens that module's ".view" permission. In
    /// OutPOSt Lite only the permissions of its allow-list can be held at all.
    /// </summary>
    public static class PermissionService
    {
        public static bool Has(User user, string permission)
        {
            if (user == null || !user.IsActive || string.IsNullOrWhiteSpace(permission)) return false;
            if (LiteEdition.Enabled && !LiteEdition.AllowsPermission(permission)) return false;
            if (user.IsSuperAdmin || string.Equals(user.RoleCode, "Admin", StringComparison.OrdinalIgnoreCase)) return true;
            var granted = user.Permissions;
            if (granted == null) return false;
            if (granted.Contains(permission)) return true;
            if (permission.EndsWith(".view", StringComparison.Ordinal))
            {
                string module = permission.Substring(0, permission.Length - "view".Length);
                return granted.Any(x => x != null && x.StartsWith(module, StringComparison.Ordinal));
            }
            return false;
        }

        public static bool HasAny(User user, params string[] permissions)
        {
            return permissions != null && permissions.Any(x => Has(user, x));
        }

        public static void Demand(User user, string permission, string action)
        {
            if (Has(user, permission)) return;
            string what = string.IsNullOrWhiteSpace(action) ? permission : LocalizationService.T(action);
            throw new UnauthorizedAccessException(LocalizationService.T("Недостатньо прав для дії: ") + what + ".");
        }
    }
}
