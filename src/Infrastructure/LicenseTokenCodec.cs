/*
 * Signs and checks license tokens made of three dot-separated parts: a fixed prefix, a Base64Url
 * payload of key=value lines, and a Base64Url RSA signature over that payload. CreateToken builds
 * the canonical payload text and signs its UTF-8 bytes with SHA-256, using a private key supplied
 * as XML. TryValidate removes whitespace and checks the token's shape and sizes. It then parses
 * the payload to learn its key id and asks the caller's resolver for the matching public key. It
 * verifies the signature over the exact decoded bytes, and finally requires the payload to equal
 * the canonical text rebuilt from the parsed values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public static class LicenseTokenCodec
    {
        /// <summary>
        /// The first segment must equal this exactly, compared ordinally and case-sensitively.
        /// </summary>
        public const string TokenPrefix = "OUTPOST-LIC1";
        public const string CurrentKeyId = "outpost-rsa-2026-01";
        public const string EmergencyKeyId = "outpost-emergency-rsa-2026-01";
        public const string WebKeyId = "outpost-web-rsa-2026-08";
        /// <summary>
        /// Limit in characters, 16384, applied after whitespace removal and before any decoding.
        /// </summary>
        private const int MaximumTokenLength = 16 * 1024;

        /// <summary>
        /// Throws InvalidOperationException when the key is blank or when BuildCanonicalPayload
        /// rejects a field, so an invalid license is never signed.
        /// </summary>
        public static string CreateToken(OutpostLicensePayload license, string privateKeyXml)
        {
            if (string.IsNullOrWhiteSpace(privateKeyXml)) throw new InvalidOperationException("Приватний ключ видавця відсутній.");
            var json = BuildCanonicalPayload(license);
            var bytes = Encoding.UTF8.GetBytes(json);
            // The size argument only matters for a generated key; FromXmlString replaces it with
            // the imported key, and PersistKeyInCsp = false keeps that key out of the machine's
            // key container store.
            using (var rsa = new RSACryptoServiceProvider(3072))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(privateKeyXml);
                var signature = rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"));
                // The signed bytes and the encoded payload are the same array, so a verifier must
                // check these bytes exactly rather than re-encoded text.
                return TokenPrefix + "." + Base64UrlEncode(bytes) + "." + Base64UrlEncode(signature);
            }
        }

        public static bool TryValidate(string token, Func<string, string> publicKeyResolver, out OutpostLicensePayload license, out string error)
        {
            // Outputs start cleared, so every false return leaves license null.
            license = null; error = string.Empty;
            try
            {
                var normalized = NormalizeToken(token);
                if (normalized.Length == 0) { error = "Ключ ліцензії порожній."; return false; }
                if (normalized.Length > MaximumTokenLength) { error = "Ключ ліцензії має неприпустиму довжину."; return false; }
                var parts = normalized.Split('.');
                // A payload or signature that contains an extra dot yields more than three parts
                // and is rejected here.
                if (parts.Length != 3 || !string.Equals(parts[0], TokenPrefix, StringComparison.Ordinal)) { error = "Невідомий формат ключа ліцензії."; return false; }
                var payloadBytes = Base64UrlDecode(parts[1]);
                var signature = Base64UrlDecode(parts[2]);
                // An RSA signature is as long as the key modulus, so 128 to 1024 bytes admits keys
                // of 1024 to 8192 bits.
                if (payloadBytes.Length > 8 * 1024 || signature.Length < 128 || signature.Length > 1024) { error = "Структура ключа ліцензії пошкоджена."; return false; }
                // The throwing decoder turns invalid UTF-8 into DecoderFallbackException, caught
                // below, instead of silently substituting characters.
                var payload = new UTF8Encoding(false, true).GetString(payloadBytes);
                // Parsing has to come before verification because the key id inside the payload
                // selects the public key. Malformed text throws FormatException here.
                var parsed = ParsePayload(payload);
                // A missing resolver is handled the same way as an unknown key id.
                var publicKey = publicKeyResolver == null ? null : publicKeyResolver(parsed.KeyId);
                if (string.IsNullOrWhiteSpace(publicKey))
                {
                    error = "Цей ключ підписаний невідомим ключем видавця. Оновіть OutPOSt або зверніться до розробника.";
                    return false;
                }
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKey);
                    // Verification runs over the original decoded bytes, not over the decoded
                    // string.
                    if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature)) { error = "Цифровий підпис ключа не пройшов перевірку. Ключ змінено або пошкоджено."; return false; }
                }
                var canonical = BuildCanonicalPayload(parsed);
                // Rejects text that parses to acceptable values but is not canonical. For example,
                // modules decoding to "sales,backup" canonicalise to "backup,sales", and a
                // lowercase computer id is upper-cased, so either mismatches even though the
                // signature was valid.
                if (!string.Equals(payload, canonical, StringComparison.Ordinal)) { error = "Ключ має неканонічний або несумісний формат."; return false; }
                license = parsed;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException || ex is DecoderFallbackException)
            {
                // These exception types come from Base64 decoding, date parsing, RSA key import or
                // verification, and strict UTF-8 decoding; their message is appended to the error
                // text.
                error = "Ключ ліцензії пошкоджено: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Produces exactly ten lines in a fixed order, each ending in "\n". Identifiers pass
        /// through StrictValue; free-text fields are Base64Url-encoded so they cannot contain a
        /// newline or an '='. Dates keep only the date part, an absent UpdatesUntil becomes an
        /// empty value, and a null Edition becomes "Full".
        /// </summary>
        public static string BuildCanonicalPayload(OutpostLicensePayload license)
        {
            if (license == null) throw new ArgumentNullException("license");
            if (license.FormatVersion != 1) throw new InvalidOperationException("Підтримується лише формат ліцензії 1.");
            if (string.IsNullOrWhiteSpace(license.KeyId)) throw new InvalidOperationException("Не вказано ідентифікатор ключа видавця.");
            if (string.IsNullOrWhiteSpace(license.LicenseId)) throw new InvalidOperationException("Не вказано номер ліцензії.");
            if (string.IsNullOrWhiteSpace(license.ComputerId)) throw new InvalidOperationException("Не вказано Computer ID.");
            // DateTime.MinValue is treated as "not set".
            if (license.IssuedOn == DateTime.MinValue) throw new InvalidOperationException("Не вказано дату видачі ліцензії.");
            // Splits on commas, trims, drops empty entries and case-insensitive duplicates
            // (keeping the first), then sorts case-insensitively. For example, " Sales,
            // backup,,sales " becomes "backup,Sales".
            var modules = string.Join(",", (license.Modules ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            return "format=1\n"
                + "keyId=" + StrictValue(license.KeyId, "KeyId") + "\n"
                + "licenseId=" + StrictValue(license.LicenseId, "LicenseId") + "\n"
                + "computerId=" + StrictValue(license.ComputerId.ToUpperInvariant(), "ComputerId") + "\n"
                + "customer64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(license.CustomerName ?? string.Empty)) + "\n"
                + "edition64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(license.Edition ?? "Full")) + "\n"
                + "issuedOn=" + license.IssuedOn.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\n"
                + "updatesUntil=" + (license.UpdatesUntil.HasValue ? license.UpdatesUntil.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty) + "\n"
                + "perpetual=" + (license.Perpetual ? "1" : "0") + "\n"
                + "modules64=" + Base64UrlEncode(Encoding.UTF8.GetBytes(modules)) + "\n";
        }

        /// <summary>
        /// Each line is split at its first '=', so the key must be non-empty and the value may
        /// contain further '=' signs. Values are returned exactly as written, with no trimming or
        /// case change; TryValidate's canonical comparison catches any deviation.
        /// </summary>
        private static OutpostLicensePayload ParsePayload(string payload)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in payload.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = line.IndexOf('=');
                if (separator <= 0) throw new FormatException("Некоректний рядок даних ліцензії.");
                var key = line.Substring(0, separator);
                // A repeated key fails even when both values are identical.
                if (values.ContainsKey(key)) throw new FormatException("Поле ліцензії повторюється: " + key);
                values[key] = line.Substring(separator + 1);
            }
            const int expectedFields = 10;
            // Together with the ten Required lookups, this count means the payload holds exactly
            // these ten names and no others.
            if (values.Count != expectedFields) throw new FormatException("Ліцензія містить невідомі або відсутні поля.");
            string Required(string key)
            {
                string value;
                if (!values.TryGetValue(key, out value)) throw new FormatException("У ліцензії немає поля " + key + ".");
                return value;
            }
            if (Required("format") != "1") throw new FormatException("Версія формату ліцензії не підтримується.");
            // ParseExact accepts only a four-digit year, two-digit month and two-digit day, and
            // throws FormatException otherwise.
            var issuedOn = DateTime.ParseExact(Required("issuedOn"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            DateTime? updatesUntil = null;
            var updatesRaw = Required("updatesUntil");
            // An empty value means no update limit, matching how BuildCanonicalPayload writes a
            // null UpdatesUntil.
            if (updatesRaw.Length > 0) updatesUntil = DateTime.ParseExact(updatesRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
            var perpetualRaw = Required("perpetual");
            // Only "0" and "1" are valid, mirroring the values BuildCanonicalPayload writes.
            if (perpetualRaw != "0" && perpetualRaw != "1") throw new FormatException("Некоректний тип ліцензії.");
            return new OutpostLicensePayload
            {
                FormatVersion = 1,
                KeyId = Required("keyId"),
                LicenseId = Required("licenseId"),
                ComputerId = Required("computerId"),
                CustomerName = Encoding.UTF8.GetString(Base64UrlDecode(Required("customer64"))),
                Edition = Encoding.UTF8.GetString(Base64UrlDecode(Required("edition64"))),
                IssuedOn = issuedOn,
                UpdatesUntil = updatesUntil,
                Perpetual = perpetualRaw == "1",
                Modules = Encoding.UTF8.GetString(Base64UrlDecode(Required("modules64")))
            };
        }

        /// <summary>
        /// Trims the value, then rejects it if it is empty, longer than 160 characters, or contains
        /// '=' or any control character (CR and LF included). For example, "  ABC-1 " becomes
        /// "ABC-1".
        /// </summary>
        private static string StrictValue(string value, string name)
        {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0 || value.Length > 160 || value.Any(ch => ch == '\r' || ch == '\n' || ch == '=' || char.IsControl(ch))) throw new InvalidOperationException(name + " має неприпустиме значення.");
            return value;
        }
        /// <summary>
        /// Removes whitespace anywhere in the token, so a token pasted across line breaks still
        /// validates; null becomes an empty string.
        /// </summary>
        private static string NormalizeToken(string token) { return new string((token ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).ToArray()); }
        /// <summary>
        /// Standard Base64 with the '=' padding removed and '+' and '/' replaced by '-' and '_'; a
        /// null array encodes as an empty string.
        /// </summary>
        public static string Base64UrlEncode(byte[] value)
        {
            return Convert.ToBase64String(value ?? new byte[0]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        public static byte[] Base64UrlDecode(string value)
        {
            var raw = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
            // Restores padding from the length remainder: 2 adds "==", 3 adds "=", 0 needs none,
            // and 1 can never come from encoding and is rejected. For example, "abc" becomes
            // "abc=".
            if (raw.Length % 4 == 2) raw += "=="; else if (raw.Length % 4 == 3) raw += "="; else if (raw.Length % 4 == 1) throw new FormatException("Некоректний Base64Url.");
            return Convert.FromBase64String(raw);
        }
    }
}
