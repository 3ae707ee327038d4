/*
 * Builds a licence computer ID by hashing a fixed prefix with the registry machine GUID and three
 * WMI hardware values. The first 120 bits of the SHA-256 are encoded as 24 Base32 characters in
 * six dash-separated groups after OPC1. Each source is normalized, and placeholder values or
 * failing sources yield empty text, so the ID changes if a source later becomes readable or
 * unreadable. The result is cached in a static field shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Computer ID for licences: "OPC1-" and six groups of four Base32 characters, derived by
    /// SHA-256 from the machine GUID and hardware serial numbers. The serial numbers themselves
    /// never leave the computer.
    /// </summary>
    public sealed class ComputerIdentityService
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        /// <summary>
        /// Shared by every instance; once it is set, later calls return it without querying the
        /// registry or WMI again.
        /// </summary>
        private static string _cached;

        public string GetComputerId()
        {
            var cached = _cached;
            if (cached != null) return cached;
            var parts = new List<string>
            {
                "machine=" + MachineGuid(),
                "board=" + Wmi("Win32_BaseBoard", "SerialNumber"),
                "bios=" + Wmi("Win32_BIOS", "SerialNumber"),
                "product=" + Wmi("Win32_ComputerSystemProduct", "UUID")
            };
            // Without any hardware source the machine name is the only distinguishing value left.
            if (parts.TrueForAll(x => x.EndsWith("=", StringComparison.Ordinal)))
                parts.Add("name=" + Environment.MachineName);
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("OutPOSt.ComputerId.v1|" + string.Join("|", parts)));
            // 24 characters of 5 bits each use 120 bits, which is the first 15 of the 32 hash
            // bytes.
            var code = Base32(hash, 24);
            var sb = new StringBuilder("OPC1");
            for (int i = 0; i < 24; i += 4) sb.Append('-').Append(code, i, 4);
            _cached = sb.ToString();
            return _cached;
        }

        private static string Base32(byte[] data, int length)
        {
            var sb = new StringBuilder(length);
            int buffer = 0, bits = 0, index = 0;
            while (sb.Length < length)
            {
                // A byte is appended whenever fewer than 5 bits are pending, and the top 5 pending
                // bits then pick a letter. Example: a first byte 0xAB (10101011) gives 10101 = 21,
                // letter V, leaving 3 bits, so the next byte is added before the second letter.
                if (bits < 5)
                {
                    buffer = (buffer << 8) | data[index++ % data.Length];
                    bits += 8;
                }
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
            return sb.ToString();
        }

        private static string MachineGuid()
        {
            try
            {
                // The 64-bit registry view is requested explicitly, so a 32-bit process reads the
                // same MachineGuid as a 64-bit one. A missing key gives an empty string.
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return Normalize(Convert.ToString(key?.GetValue("MachineGuid")));
            }
            catch { return string.Empty; }
        }

        private static string Wmi(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject item in results)
                    {
                        // Only the first result with a non-empty normalized value is used; further
                        // instances are ignored.
                        using (item)
                        {
                            var value = Normalize(Convert.ToString(item[property]));
                            if (value.Length > 0) return value;
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private static string Normalize(string value)
        {
            // Upper-casing first makes the placeholder comparisons below independent of the casing
            // the firmware reports.
            value = (value ?? string.Empty).Trim().ToUpperInvariant();
            // Placeholder serials that many boards report carry no identity.
            if (value == "TO BE FILLED BY O.E.M." || value == "DEFAULT STRING" || value == "NONE" ||
                value == "00000000-0000-0000-0000-000000000000" || value == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")
                return string.Empty;
            return value;
        }
    }
}
