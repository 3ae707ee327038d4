using System;
using System.Linq;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Which licence "modules" claims unlock Native PRRO: the wildcard "all", the module key
    /// "native-prro" or its legacy preview key. An empty claim or any other module does not.
    /// </summary>
    public static class NativePrroLicensePolicy
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n', '|' };

        public static bool AllowsModules(string modulesClaim)
        {
            if (string.IsNullOrWhiteSpace(modulesClaim)) return false;
            return modulesClaim
                .Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Any(x => string.Equals(x, "all", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(x, ModuleKeys.NativePrro, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(x, ModuleKeys.LegacyNativePrro, StringComparison.OrdinalIgnoreCase));
        }
    }
}
