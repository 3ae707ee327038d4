/*
 * Stores and reads a sandbox access token encrypted with Windows DPAPI, and derives comparable
 * identifiers from it. The token is kept in one of two places, fixed at construction by whether
 * _tokenFile is set: as Base64 ciphertext plus a scope marker in the settings row reached through
 * the repository, or as raw ciphertext in a file. SaveToken validates and encrypts the token.
 * GetToken and LoadToken decrypt it, and GetToken rechecks the same format rules. The fingerprint
 * and capability-binding methods combine the decrypted token with a repository salt, so callers
 * can tell tokens apart without keeping the plaintext. Every protect and unprotect call uses the
 * same entropy from EntropyFor("vm"), so changing that value makes existing ciphertext unreadable.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class EExciseSettingsService
    {
        /// <summary>
        /// Marker written next to the ciphertext in the settings row. GetToken rejects a row whose
        /// marker differs with a CryptographicException instead of trying to decrypt it.
        /// </summary>
        private const string Scope = "EXIS_SANDBOX_TOKEN";
        private readonly EExciseRepository _repository;

        /// <summary>Set when the token is kept in a DPAPI-protected file instead of the settings row.</summary>
        private readonly string _tokenFile;

        /// <summary>
        /// Settings-row mode. When no repository is passed, a new EExciseRepository is created.
        /// _tokenFile stays null, and every method branches on that null.
        /// </summary>
        public EExciseSettingsService(EExciseRepository repository = null)
        {
            _repository = repository ?? new EExciseRepository();
        }

        /// <summary>Keeps the token in the given file, encrypted for the current Windows user.</summary>
        public EExciseSettingsService(string tokenFile)
        {
            // A blank or whitespace path is rejected here, so the later File calls always receive
            // a non-blank path.
            if (string.IsNullOrWhiteSpace(tokenFile)) throw new ArgumentException("Не вказано файл токена.", nameof(tokenFile));
            _tokenFile = tokenFile;
        }

        /// <summary>
        /// In file mode, the file merely existing counts as a token, without decrypting it. In row
        /// mode, any non-blank ProtectedToken counts, even if the scope marker is missing, so
        /// GetToken can still throw after this returns true.
        /// </summary>
        public bool HasToken => _tokenFile != null ? System.IO.File.Exists(_tokenFile) : !string.IsNullOrWhiteSpace(_repository.GetSettings().ProtectedToken);

        public string LoadToken()
        {
            // Row mode delegates to GetToken, which also enforces the length and trailing-hyphen
            // rules. The file branch below does not recheck them.
            if (_tokenFile == null) return GetToken();
            // The file branch decrypts with CurrentUser scope. Unprotect throws a
            // CryptographicException if the bytes were protected for another Windows account or
            // with different entropy.
            byte[] value = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(_tokenFile), EntropyFor("vm"), DataProtectionScope.CurrentUser);
            // The decrypted buffer is zeroed in finally once the string is built, so the plaintext
            // bytes are cleared even if decoding throws.
            try { return Encoding.UTF8.GetString(value); }
            finally { Array.Clear(value, 0, value.Length); }
        }

        public void SaveToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Вкажіть Sandbox-токен XTrace.", nameof(token));
            // Trimming comes before the checks, so a pasted token with surrounding spaces or a
            // trailing newline is measured without them.
            string value = token.Trim();
            // The trimmed length must be 24 to 4096 characters inclusive, and the token must not
            // end in '-'. For example, a 23-character value is rejected, and so is a cut-off paste
            // ending in "-".
            if (value.Length < 24 || value.Length > 4096 || value.EndsWith("-", StringComparison.Ordinal))
                throw new ArgumentException("Вкажіть повний діючий Sandbox-токен без переносу рядка на кінці.", nameof(token));

            // Encryption happens before the storage branch, so both modes hold the same ciphertext
            // bytes for a given token, user and entropy.
            byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), EntropyFor("vm"), DataProtectionScope.CurrentUser);
            if (_tokenFile != null)
            {
                // WriteAllBytes replaces any existing file, so saving twice keeps only the newest
                // token.
                System.IO.File.WriteAllBytes(_tokenFile, encrypted);
                return;
            }
            // Row mode stores the Base64 text and the scope marker in the same UpdateSettings
            // callback. GetToken requires both fields to be non-blank.
            _repository.UpdateSettings(settings =>
            {
                settings.ProtectedToken = Convert.ToBase64String(encrypted);
                settings.ProtectedTokenScope = Scope;
            });
        }

        public void DeleteToken()
        {
            if (_tokenFile != null)
            {
                // Deleting when the file is already gone does nothing, so repeated deletes do not
                // throw for a missing file.
                if (System.IO.File.Exists(_tokenFile)) System.IO.File.Delete(_tokenFile);
                return;
            }
            // Clearing both fields makes HasToken false in row mode, and makes GetToken throw "not
            // configured".
            _repository.UpdateSettings(settings =>
            {
                settings.ProtectedToken = null;
                settings.ProtectedTokenScope = null;
            });
        }

        /// <summary>
        /// Returns null when there is no token. Otherwise it hashes "Base64(salt):SHA256:token"
        /// with SHA-256 and keeps the first 12 of the 32 hash bytes. The same token with a
        /// different salt gives a different fingerprint. The view compares these strings to detect
        /// that the token changed between two reads.
        /// </summary>
        public string GetTokenFingerprint()
        {
            if (!HasToken) return null;
            string token = GetToken();
            byte[] salt = _repository.GetFingerprintSalt();
            string canonical = Convert.ToBase64String(salt) + ":SHA256:" + token;
            byte[] bytes;
            using (SHA256 sha = SHA256.Create())
                bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            // BitConverter yields "AB-01-…" for the 12 bytes (35 characters). Removing the hyphens
            // and lowering the case leaves 24 hex characters, such as "ab01…".
            return BitConverter.ToString(bytes, 0, 12).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when there is no token. The result has the form
        /// "XTRACE_SANDBOX_CAPABILITY:v6:SHA512:&lt;salt Base64&gt;:&lt;hash Base64&gt;". The
        /// SHA-512 input is only the fixed prefix plus the token. The salt appears beside the hash
        /// in the output, not inside the hashed text.
        /// </summary>
        internal string GetTokenCapabilityBinding()
        {
            if (!HasToken)
            {
                return null;
            }

            string token = GetToken();
            byte[] salt = _repository.GetFingerprintSalt();
            byte[] hash;
            using (SHA512 sha = SHA512.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("xtrace-sandbox-capability:v6:" + token));
            return "XTRACE_SANDBOX_CAPABILITY:v6:SHA512:" + Convert.ToBase64String(salt)
                + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Reads the settings row and throws InvalidOperationException when the token or scope
        /// marker is blank. It throws CryptographicException when the marker is foreign. Only after
        /// both checks does it decrypt, using the scope named in settings.ProtectionScope.
        /// </summary>
        public string GetToken()
        {
            EExciseSettings settings = _repository.GetSettings();
            if (string.IsNullOrWhiteSpace(settings.ProtectedToken)
                || string.IsNullOrWhiteSpace(settings.ProtectedTokenScope))
            {
                throw new InvalidOperationException("Sandbox-токен не налаштовано.");
            }

            if (settings.ProtectedTokenScope != Scope)
            {
                throw new CryptographicException("Збережений токен має неочікуваний контекст шифрування.");
            }

            // Convert.FromBase64String throws FormatException on malformed stored text, before
            // DPAPI is called.
            byte[] value = ProtectedData.Unprotect(
                Convert.FromBase64String(settings.ProtectedToken),
                EntropyFor("vm"),
                SelectedScope(settings.ProtectionScope));
            try
            {
                string token = Encoding.UTF8.GetString(value);
                // The rules SaveToken applies are rechecked on the decrypted value, so a stored
                // value that decrypts but breaks them is refused rather than returned.
                if (token.Length < 24 || token.Length > 4096 || token.EndsWith("-", StringComparison.Ordinal))
                {
                    throw new CryptographicException("Збережений токен має неприпустимий формат.");
                }
                return token;
            }
            finally
            {
                // The plaintext buffer is cleared on both the success path and the throwing path.
                Array.Clear(value, 0, value.Length);
            }
        }

        /// <summary>
        /// For purpose "vm" this yields the bytes of "OutPOSt.XTrace.Sandbox.vm.v2". DPAPI needs
        /// identical entropy to unprotect, so editing this string orphans every stored token.
        /// </summary>
        private static byte[] EntropyFor(string purpose)
        {
            return Encoding.UTF8.GetBytes("OutPOSt.XTrace.Sandbox." + purpose + ".v2");
        }

        /// <summary>
        /// Maps the stored scope text to the enum, ignoring case, so "localmachine" gives
        /// LocalMachine. Null, empty or any other text throws, so decryption cannot proceed until
        /// this setting is configured.
        /// </summary>
        private static DataProtectionScope SelectedScope(string value)
        {
            if (string.Equals(value, DataProtectionScope.LocalMachine.ToString(), StringComparison.OrdinalIgnoreCase))
                return DataProtectionScope.LocalMachine;
            if (string.Equals(value, DataProtectionScope.CurrentUser.ToString(), StringComparison.OrdinalIgnoreCase))
                return DataProtectionScope.CurrentUser;
            throw new InvalidOperationException("Прив'язку шифрування XTrace не налаштовано. Відкрийте вікно еАкциз з правом");
        }
    }
}
