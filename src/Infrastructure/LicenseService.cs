/*
 * Validates a signed license token against this computer's ID, stores it on disk and answers
 * whether purchase writes are allowed. Activate checks the token against embedded public keys
 * chosen by key ID and rejects tokens made for another computer or that are not perpetual. It then
 * writes the whitespace-stripped token through a temporary file and signals the entitlement
 * change. DemandPurchaseWrite is the gate callers use before recording purchases.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>Offline import and removal of OutPOSt Lite entitlements.</summary>
    public sealed class LicenseService
    {
        private readonly ComputerIdentityService _computerIdentity = new ComputerIdentityService();

        public OutpostLicenseStatus GetStatus()
        {
            return LiteEdition.Status();
        }

        internal OutpostLicenseStatus GetPerpetualStatus()
        {
            return LiteEdition.Status();
        }

        public OutpostLicenseStatus Activate(string token)
        {
            string local = _computerIdentity.GetComputerId();
            OutpostLicensePayload payload;
            string message;
            // ResolvePublicKey supplies the key for the token's key ID. Every check here runs
            // before any file is written, so a rejected token leaves the stored license untouched.
            if (!LicenseTokenCodec.TryValidate(token, ResolvePublicKey, out payload, out message))
                throw new InvalidOperationException(message);
            if (!string.Equals(payload.ComputerId, local, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ключ створено для іншого Computer ID. Поточний ID: " + local);
            if (!payload.Perpetual) throw new InvalidOperationException("OutPOSt приймає лише безстрокові ліцензії.");
            // Whitespace is removed so that a pasted token with line breaks is stored as one
            // string.
            string normalized = (token ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch)).Aggregate(new StringBuilder(), (sb, ch) => sb.Append(ch)).ToString();
            // Writing to a sibling temporary file first means the existing license is only
            // replaced by a fully written token. If File.Replace fails, the code falls back to
            // copy-and-delete.
            string temporary = AppPaths.LicenseFilePath + ".tmp";
            File.WriteAllText(temporary, normalized, new UTF8Encoding(false));
            if (File.Exists(AppPaths.LicenseFilePath))
            {
                try { File.Replace(temporary, AppPaths.LicenseFilePath, null); }
                catch { File.Copy(temporary, AppPaths.LicenseFilePath, true); File.Delete(temporary); }
            }
            else File.Move(temporary, AppPaths.LicenseFilePath);
            DesktopEntitlement.NotifyChanged();
            return GetStatus();
        }

        public OutpostLicenseStatus ActivateFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("Файл ліцензії не знайдено.", path);
            return Activate(File.ReadAllText(path, System.Text.Encoding.UTF8));
        }

        public void RemoveLicense()
        {
            // The change notification is sent even when no file existed.
            if (File.Exists(AppPaths.LicenseFilePath)) File.Delete(AppPaths.LicenseFilePath);
            DesktopEntitlement.NotifyChanged();
        }

        public void DemandPurchaseWrite()
        {
            // When the entitlement policy is enabled, it alone decides. The test-context bypass
            // and the status check below apply only otherwise.
            if (DesktopEntitlement.IsPolicyEnabled)
            {
                DesktopEntitlement.DemandBusinessWrite();
                return;
            }
            if (Database.IsAutomatedTestContext) return;
            OutpostLicenseStatus status = GetStatus();
            if (status.CanWritePurchases) return;
            throw new InvalidOperationException("Запис закупівель недоступний у демонстраційному режимі.\n\nПродажі, товари, пошук, звіти та перегляд наявних даних продовжують працювати. Для активації відкрийте «Налаштування → Ліцензія», скопіюйте Computer ID та введіть отриманий ключ.\n\n" + status.Message);
        }

        private static OutpostLicenseStatus Demo(string computerId, string message)
        {
            return new OutpostLicenseStatus { State = OutpostLicenseState.Demo, ComputerId = computerId, Message = message };
        }
        /// <summary>
        /// Key IDs are matched case-sensitively to embedded resource names. An unknown ID returns
        /// null, while a known ID whose resource is missing throws.
        /// </summary>
        internal static string ResolvePublicKey(string keyId)
        {
            string resource;
            if (string.Equals(keyId, "outpost-rsa-2026-01", StringComparison.Ordinal))
                resource = "OutPOSt.LicensePublicKey.2026-01.xml";
            else if (string.Equals(keyId, "outpost-emergency-rsa-2026-01", StringComparison.Ordinal))
                resource = "OutPOSt.LicensePublicKey.Emergency.2026-01.xml";
            else if (string.Equals(keyId, "outpost-web-rsa-2026-08", StringComparison.Ordinal))
                resource = "OutPOSt.LicensePublicKey.Web.2026-08.xml";
            else return null;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) throw new InvalidOperationException("Публічний ключ ліцензування не вбудовано в програму.");
                // The public key is returned as the resource's XML text, read with byte-order-mark
                // detection.
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }
    }
}
