/*
 * Decides whether a module screen may open for a user. A blank key, a missing or inactive user, or
 * a module that ModuleRuntime reports as off gives false before any permission is checked. Each
 * known key is then mapped to one permission check, and any other key gives false.
 */
using System;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Infrastructure
{
    /// <summary>Whether a module screen may be opened: the module is switched on and the user holds its right.</summary>
    public static class ModuleNavigationCatalog
    {
        public static bool CanOpen(string moduleKey, User user)
        {
            if (string.IsNullOrWhiteSpace(moduleKey) || user == null || !user.IsActive) return false;
            if (!ModuleRuntime.IsEnabled(moduleKey)) return false;
            // Two pairs of keys share a right: purchase orders and auto-replenishment both need
            // purchases.view, and labels and batch-expiry both need products.view. The director
            // cabinet checks no permission, only the super-admin flag.
            switch (moduleKey)
            {
                case "purchase-orders":
                case "auto-replenishment":
                    return PermissionService.Has(user, "purchases.view");
                case "multi-location-transfers":
                    return PermissionService.Has(user, "inventory.view");
                case "promotions-loyalty":
                    return PermissionService.Has(user, "products.edit");
                case "labels-printing":
                case "batch-expiry":
                    return PermissionService.Has(user, "products.view");
                case "advanced-analytics":
                    return PermissionService.Has(user, "reports.export");
                case "director-network":
                    // The local director cabinet belongs to the main administrator only.
                    return user.IsSuperAdmin;
                case "e-excise":
                    return PermissionService.Has(user, "eexcise.view");
                case "native-prro":
                    return PermissionService.Has(user, "prro.view");
                // An unlisted key is refused even if ModuleRuntime says it is enabled, so a new
                // module needs its own case here.
                default:
                    return false;
            }
        }
    }
}
