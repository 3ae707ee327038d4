/*
 * Loads and saves CheckBox settings and secrets as two separate files. Settings are normalized on
 * both load and save and stored as UTF-8 JSON. Secrets are serialized to JSON, encrypted with
 * DPAPI for the current Windows user and stored as binary. Both writes go through WriteAtomically.
 * Read failures never throw: settings fall back to normalized defaults and the error is logged,
 * while secrets fall back to an empty object.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// CheckBox (ПРРО) settings. Ordinary settings are a JSON file in the data folder; the
    /// licence key, access key, PIN and password are kept apart, encrypted for the current
    /// Windows user.
    /// </summary>
    public sealed class CheckBoxSettingsService
    {
        /// <summary>
        /// Passed to DPAPI on both protect and unprotect, and decryption succeeds only with the
        /// same bytes. Changing them makes an existing secrets file unreadable, and LoadSecrets
        /// then returns empty secrets.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutPOSt.CheckBox.Secrets.v1");
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        private static string SettingsPath => Path.Combine(AppPaths.DataDirectory, "checkbox-settings.json");
        private static string SecretsPath => Path.Combine(AppPaths.SecretsDirectory, "checkbox-secrets.bin");

        public CheckBoxSettings Load()
        {
            CheckBoxSettings settings = null;
            try
            {
                if (File.Exists(SettingsPath))
                    settings = _json.Deserialize<CheckBoxSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("checkbox-settings", ex);
            }
            // A missing file, a read or parse error, or JSON that deserializes to null all end
            // with defaults, so the result is never null.
            return Normalize(settings ?? new CheckBoxSettings());
        }

        public void Save(CheckBoxSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            // Normalize changes the caller's object in place, so after saving it holds the values
            // Load would return.
            WriteAtomically(SettingsPath, Encoding.UTF8.GetBytes(_json.Serialize(Normalize(settings))));
        }

        public CheckBoxSecrets LoadSecrets()
        {
            if (!File.Exists(SecretsPath)) return new CheckBoxSecrets();
            // Any failure is caught below and yields empty secrets without logging, including a
            // file encrypted by another Windows user or a malformed payload.
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SecretsPath), Entropy, DataProtectionScope.CurrentUser);
                // The decrypted bytes are zeroed once deserialization has read them; the strings
                // in the returned object are not affected.
                try { return _json.Deserialize<CheckBoxSecrets>(Encoding.UTF8.GetString(plain)) ?? new CheckBoxSecrets(); }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (Exception)
            {
                return new CheckBoxSecrets();
            }
        }

        public void SaveSecrets(CheckBoxSecrets secrets)
        {
            if (secrets == null) throw new ArgumentNullException(nameof(secrets));
            Directory.CreateDirectory(Path.GetDirectoryName(SecretsPath));
            byte[] plain = Encoding.UTF8.GetBytes(_json.Serialize(secrets));
            try
            {
                WriteAtomically(SecretsPath, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            }
            finally
            {
                // Zeroes the serialized plaintext whether or not encryption and the write
                // succeeded.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>"Production" for the live register; everything else is the test environment.</summary>
        public static string NormalizeEnvironment(string value)
        {
            // The value is trimmed and compared ignoring case, so " prod " gives Production while
            // null, empty or any other word gives Test.
            string text = (value ?? string.Empty).Trim();
            return string.Equals(text, "Production", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, "Prod", StringComparison.OrdinalIgnoreCase)
                ? "Production"
                : "Test";
        }

        /// <summary>"Password" signs in with login and password; everything else uses the cashier PIN.</summary>
        public static string NormalizeAuthMode(string value)
        {
            // "login", "LoginPassword" and "Password" in any casing give Password; null, empty or
            // unknown values give PinCode.
            string text = (value ?? string.Empty).Trim();
            return string.Equals(text, "Password", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, "Login", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(text, "LoginPassword", StringComparison.OrdinalIgnoreCase)
                ? "Password"
                : "PinCode";
        }

        private static CheckBoxSettings Normalize(CheckBoxSettings settings)
        {
            settings.Environment = NormalizeEnvironment(settings.Environment);
            settings.AuthMode = NormalizeAuthMode(settings.AuthMode);
            settings.CashierLogin = (settings.CashierLogin ?? string.Empty).Trim();
            // Zero or negative becomes 30, and the result is then clamped to 5..120. For example,
            // 0 gives 30, 3 gives 5 and 200 gives 120.
            settings.TimeoutSeconds = Math.Max(5, Math.Min(120, settings.TimeoutSeconds <= 0 ? 30 : settings.TimeoutSeconds));
            return settings;
        }

        private static void WriteAtomically(string path, byte[] content)
        {
            string temp = path + ".tmp";
            try
            {
                File.WriteAllBytes(temp, content);
                // File.Move fails when the target exists, so an existing file is swapped with
                // File.Replace instead, keeping no backup copy.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                // The content array is zeroed even on success, so callers must not use it after
                // this call.
                Array.Clear(content, 0, content.Length);
            }
        }
    }
}
