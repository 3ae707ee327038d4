/*
 * Holds the fixed rules of the free Lite edition. These are a whitelist of permissions and
 * navigation routes, guards that throw for printing and full-version features, a single local cash
 * register whose shift is kept open, the local operator account, and a license status reported as
 * activated without any token. Callers query these members instead of consulting a license.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public static class LiteEdition
    {
        public const bool Enabled = true;
        public const string ProductName = "OutPOSt Lite";
        public const string Version = "1.1.1";
        public const string DataFolder = "OutPOSt_Lite_Data";
        private const long LocalCashRegisterId = 1;
        private static readonly object CashGate = new object();

        /// <summary>
        /// Matching is ordinal and case-sensitive; any permission not listed, including null, is
        /// refused.
        /// </summary>
        private static readonly HashSet<string> Permissions = new HashSet<string>(StringComparer.Ordinal)
        { "sales.view", "sales.create", "sales.return", "sales.change_payment", "purchases.view", "purchases.edit", "purchases.post", "purchases.unpost",
          "suppliers.manage", "products.view", "products.edit", "categories.manage", "products.excel_export", "products.excel_import", "backups.view", "backups.manage",
          "cash.shift" };

        public static bool AllowsPermission(string permission) { return permission != null && Permissions.Contains(permission); }
        public static bool AllowsNavigation(string route)
        {
            return route == "Dashboard" || route == "Products" || route == "Sales" || route == "Purchases" || route == "Settings";
        }
        public static void DemandPrinting() { throw new NotSupportedException(LocalizationService.T("Друк у OutPOSt Lite недоступний.")); }
        public static void DemandFullFeature() { throw new NotSupportedException(LocalizationService.T("Ця можливість доступна у повній версії OutPOSt.")); }
        /// <summary>
        /// Closes an expired shift first, so an outdated shift is not reused, then opens a new
        /// shift with the suggested opening balance if none is open. The static lock serialises
        /// callers within this process only.
        /// </summary>
        public static void EnsureLocalCashShift(long userId)
        {
            lock (CashGate)
            {
                var repo = new CashRepository();
                repo.AutoCloseExpiredShift(LocalCashRegisterId);
                if (repo.GetOpenShift(LocalCashRegisterId) != null) return;
                try { repo.OpenShift(LocalCashRegisterId, repo.GetSuggestedOpeningBalance(LocalCashRegisterId), userId); }
                catch (InvalidOperationException) { if (repo.GetOpenShift(LocalCashRegisterId) == null) throw; }
            }
        }
        /// <summary>
        /// Picks the first active super-admin in GetAll order and reloads that user by id; throws
        /// when no such user exists.
        /// </summary>
        public static OutPOSt.Models.User LocalOperator()
        {
            var owner = new UserRepository().GetAll().FirstOrDefault(x => x.IsActive && x.IsSuperAdmin);
            if (owner == null) throw new InvalidOperationException("OutPOSt Lite: local operator is missing.");
            return new UserRepository().GetById(owner.Id);
        }
        /// <summary>
        /// Returns a new status object on each call: activated, computer id "LITE-LOCAL", Lite
        /// edition, no modules, perpetual.
        /// </summary>
        internal static OutpostLicenseStatus Status() { return new OutpostLicenseStatus { State = OutpostLicenseState.Activated, ComputerId = "LITE-LOCAL", Message = LocalizationService.T("Безкоштовна безстрокова версія."), License = new OutpostLicensePayload { Edition = "Lite", Modules = "", Perpetual = true } }; }
    }
}
