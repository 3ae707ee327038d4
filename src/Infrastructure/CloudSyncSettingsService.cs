/*
 * Keeps the cloud snapshot on/off switch in a plain key=value text file and the device token in a
 * file encrypted with DPAPI for the current Windows user. Loading returns defaults on a missing
 * file or on IO, access or decryption errors; for the token this means the device counts as not
 * enrolled. Saving writes a .tmp file and then replaces or moves it into place. Saving a blank
 * token deletes the encrypted file instead.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// The cloud snapshot switch lives in cloud-sync-settings.ini; the device token lives in
    /// Secrets\cloud-sync-secrets.dat, encrypted with Windows DPAPI for the current user.
    /// </summary>
    public sealed class CloudSyncSettingsService
    {
        /// <summary>
        /// Must match between SaveSecrets and LoadSecrets; with different bytes decryption fails
        /// and the token reads as empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutPOSt.CloudSync.DeviceToken.v1");

        private static string SettingsPath => Path.Combine(AppPaths.DataDirectory, "cloud-sync-settings.ini");
        private static string SecretsPath => Path.Combine(AppPaths.SecretsDirectory, "cloud-sync-secrets.dat");

        public CloudSyncSettings Load()
        {
            var settings = new CloudSyncSettings();
            try
            {
                if (!File.Exists(SettingsPath)) return settings;
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    // Lines without '=' are skipped, such as the '#' header written by Save, and
                    // so are lines that start with '='. Only the key Enabled is read, and a later
                    // Enabled line overrides an earlier one.
                    int index = line.IndexOf('=');
                    if (index <= 0) continue;
                    // Any value other than true in any casing reads as false, for example 1 or
                    // yes.
                    if (line.Substring(0, index).Trim() == "Enabled")
                        settings.Enabled = string.Equals(line.Substring(index + 1).Trim(), "true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return settings;
        }

        public void Save(CloudSyncSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            Directory.CreateDirectory(AppPaths.DataDirectory);
            WriteAtomically(SettingsPath, Encoding.UTF8.GetBytes(
                "# OutPOSt cloud snapshot settings" + Environment.NewLine +
                "Enabled=" + (settings.Enabled ? "true" : "false") + Environment.NewLine));
        }

        /// <summary>
        /// Empty secrets when the file is missing or cannot be decrypted (another Windows user or
        /// PC): the device then counts as not enrolled.
        /// </summary>
        public CloudSyncSecrets LoadSecrets()
        {
            var secrets = new CloudSyncSecrets();
            try
            {
                if (!File.Exists(SecretsPath)) return secrets;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SecretsPath), Entropy, DataProtectionScope.CurrentUser);
                // The token is trimmed on read as well as on write, and the decrypted bytes are
                // zeroed afterwards.
                try { secrets.DeviceToken = Encoding.UTF8.GetString(plain).Trim(); }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (CryptographicException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return secrets;
        }

        public void SaveSecrets(CloudSyncSecrets secrets)
        {
            if (secrets == null) throw new ArgumentNullException(nameof(secrets));
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            // A blank token removes the encrypted file, so a later LoadSecrets returns an empty
            // token and IsEnrolled returns false.
            if (string.IsNullOrWhiteSpace(secrets.DeviceToken))
            {
                if (File.Exists(SecretsPath)) File.Delete(SecretsPath);
                return;
            }
            WriteAtomically(SecretsPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(secrets.DeviceToken.Trim()), Entropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Enrolled means a usable device token (at least 32 characters) is stored.
        /// </summary>
        public bool IsEnrolled()
        {
            string token = LoadSecrets().DeviceToken;
            // For example, a token of 31 characters after trimming still counts as not enrolled.
            return !string.IsNullOrWhiteSpace(token) && token.Trim().Length >= 32;
        }

        private static void WriteAtomically(string path, byte[] content)
        {
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, content);
            // An existing file is swapped in with File.Replace, since File.Move would fail on an
            // existing target.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }
}
