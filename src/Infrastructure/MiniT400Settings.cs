/*
 * Keeps the MINI-T400ME connection and behaviour settings in a plain key=value text file, and the
 * device secrets in a separate file encrypted with Windows DPAPI for the current user. Both Save
 * and SaveSecrets write to a ".tmp" sibling first and then swap it into place through Replace.
 * Load and Validate share the same allowed ranges: Load quietly clamps or defaults bad values,
 * while Save calls Validate first and throws instead. After settings are saved, the shared product
 * background queue is signalled.
 */
using System;
using System.IO;
using System.Management;
using System.Text;
using System.Web.Script.Serialization;
using System.Linq;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure {
    /// <summary>
    /// Derives from IOException, so handlers that catch IOException around port I/O also receive
    /// protocol failures. The two flags tell callers whether a retry makes sense and whether the
    /// device refused the command.
    /// </summary>
    public sealed class MiniT400ProtocolException : IOException {
        public MiniT400ProtocolException(string message, bool retryable, bool commandRejected = false) : base(message) {
            Retryable = retryable;
            CommandRejected = commandRejected;
        }
        public bool Retryable { get; }
        public bool CommandRejected { get; }
    }
    /// <summary>Операційні налаштування: COM-порт, тайм-аути, касир, відділ. Паролі заборонені.</summary>
    public sealed class MiniT400SettingsService {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Serves both as the whitelist for Validate and NormalizeBaudRate and as the list
        /// GetSupportedBaudRates hands out.
        /// </summary>
        private static readonly int[] BaudRates = {115200,57600,38400,28800,19200,14400,9600,4800,2400,1200,600};
        /// <summary>
        /// Passed to both Protect and Unprotect. If it changes, secrets already on disk no longer
        /// decrypt, and LoadSecrets falls back to an empty instance.
        /// </summary>
        private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("OutPOSt.MiniT400.v0.15");
        public MiniT400Settings Load() {
            var settings = new MiniT400Settings();
            if (!File.Exists(AppPaths.MiniT400SettingsPath)) return settings;
            // Reads back the key=value lines Save writes; unknown keys and unreadable values keep
            // the defaults.
            foreach (var line in File.ReadAllLines(AppPaths.MiniT400SettingsPath, Encoding.UTF8)) {
                // A line such as "=5" has eq 0, and a line with no '=' has eq -1. Both are skipped
                // along with "#" comments.
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                // Any value other than "true" in any casing, including "1" or "yes", reads as
                // false.
                bool flag = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                int number; bool isNumber = int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number);
                // Keys not listed here, such as the TaxGroup line that Save writes, are ignored.
                // If a key appears twice, the later line wins.
                switch (key) {
                    case "Enabled": settings.Enabled = flag; break;
                    case "FiscalizeSales": settings.FiscalizeSales = flag; break;
                    case "ShowSalesFiscalStatus": settings.ShowSalesFiscalStatus = flag; break;
                    case "AskXReportOnShiftOpen": settings.AskXReportOnShiftOpen = flag; break;
                    case "AskZReportOnShiftClose": settings.AskZReportOnShiftClose = flag; break;
                    case "PortName": settings.PortName = value; break;
                    case "BaudRate": if (isNumber) settings.BaudRate = NormalizeBaudRate(number); break;
                    case "Parity": settings.Parity = NormalizeParity(value); break;
                    // Only the value 2 is kept. Any other number, such as 0 or 3, becomes 1.
                    case "StopBits": if (isNumber) settings.StopBits = number == 2 ? 2 : 1; break;
                    // Out-of-range values are pulled to the nearest bound rather than rejected.
                    // For example, 20000 becomes 15000 and 100 becomes 500.
                    case "ReadTimeoutMs": if (isNumber) settings.ReadTimeoutMs = Clamp(number, 500, 15000); break;
                    case "WriteTimeoutMs": if (isNumber) settings.WriteTimeoutMs = Clamp(number, 500, 15000); break;
                    case "CashierNumber": if (isNumber) settings.CashierNumber = Clamp(number, 1, 8); break;
                    case "DebtPaymentType": if (isNumber) settings.DebtPaymentType = Clamp(number, 3, 7); break;
                    case "Department": if (isNumber) settings.Department = Clamp(number, 0, 63); break;
                    case "DisableRroQuantityAccounting": settings.DisableRroQuantityAccounting = flag; break;
                    case "VerifyProductWrites": settings.VerifyProductWrites = flag; break;
                    case "AutoSyncPurchaseProducts": settings.AutoSyncPurchaseProducts = flag; break;
                }
            }
            return settings;
        }
        public void Save(MiniT400Settings settings) {
            if(settings==null)throw new ArgumentNullException("settings");
            // TaxGroup is forced to 0 before validation, so that check cannot fail here. Validate
            // throws before anything is written, which leaves the existing file untouched.
            settings.TaxGroup=0; Validate(settings);
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var temp=AppPaths.MiniT400SettingsPath+".tmp";
            // Parity is written in its canonical casing, so lowercase "even" is stored as "Even".
            // The clamps repeat the ranges that Validate has just enforced.
            File.WriteAllText(temp,"# OutPOSt MINI-T400ME settings. Passwords are NOT stored here."+Environment.NewLine+
                "Enabled="+settings.Enabled.ToString().ToLowerInvariant()+Environment.NewLine+
                "FiscalizeSales="+settings.FiscalizeSales.ToString().ToLowerInvariant()+Environment.NewLine+
                "ShowSalesFiscalStatus="+settings.ShowSalesFiscalStatus.ToString().ToLowerInvariant()+Environment.NewLine+
                "AskXReportOnShiftOpen="+settings.AskXReportOnShiftOpen.ToString().ToLowerInvariant()+Environment.NewLine+
                "AskZReportOnShiftClose="+settings.AskZReportOnShiftClose.ToString().ToLowerInvariant()+Environment.NewLine+
                "PortName="+(settings.PortName??string.Empty).Trim()+Environment.NewLine+
                "BaudRate="+settings.BaudRate.ToString()+Environment.NewLine+
                "Parity="+NormalizeParity(settings.Parity)+Environment.NewLine+
                "StopBits="+(settings.StopBits==2?2:1).ToString()+Environment.NewLine+
                "ReadTimeoutMs="+Clamp(settings.ReadTimeoutMs,500,15000).ToString()+Environment.NewLine+
                "WriteTimeoutMs="+Clamp(settings.WriteTimeoutMs,500,15000).ToString()+Environment.NewLine+
                "CashierNumber="+Clamp(settings.CashierNumber,1,8).ToString()+Environment.NewLine+
                "DebtPaymentType="+Clamp(settings.DebtPaymentType,3,7).ToString()+Environment.NewLine+
                "TaxGroup="+0.ToString()+Environment.NewLine+
                "Department="+Clamp(settings.Department,0,63).ToString()+Environment.NewLine+
                "DisableRroQuantityAccounting="+settings.DisableRroQuantityAccounting.ToString().ToLowerInvariant()+Environment.NewLine+
                "VerifyProductWrites="+settings.VerifyProductWrites.ToString().ToLowerInvariant()+Environment.NewLine+
                "AutoSyncPurchaseProducts="+settings.AutoSyncPurchaseProducts.ToString().ToLowerInvariant()+Environment.NewLine,Encoding.UTF8);
            Replace(temp,AppPaths.MiniT400SettingsPath);
            // Lets background product work pick up the new settings. Secrets saving does not
            // signal the queue.
            MiniT400ProductBackgroundQueue.Shared.Signal();
        }
        public MiniT400Secrets LoadSecrets(){
            // A missing file, a file encrypted under another Windows user, or undecodable JSON all
            // end in an empty MiniT400Secrets. The catch swallows every failure.
            if(!File.Exists(AppPaths.MiniT400SecretsPath))return new MiniT400Secrets();
            try{
                var p=System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(AppPaths.MiniT400SecretsPath),Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                try{return _json.Deserialize<MiniT400Secrets>(Encoding.UTF8.GetString(p))??new MiniT400Secrets();}
                finally{Array.Clear(p,0,p.Length);}
            }catch{return new MiniT400Secrets();}
        }
        public void SaveSecrets(MiniT400Secrets secrets){
            if(secrets==null)throw new ArgumentNullException("secrets");
            Directory.CreateDirectory(AppPaths.SecretsDirectory);
            var plain=Encoding.UTF8.GetBytes(_json.Serialize(secrets));
            byte[] encrypted=null;
            try{
                // CurrentUser scope means only the same Windows account can decrypt the file
                // later.
                encrypted=System.Security.Cryptography.ProtectedData.Protect(plain,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var temp=AppPaths.MiniT400SecretsPath+".tmp";File.WriteAllBytes(temp,encrypted);Replace(temp,AppPaths.MiniT400SecretsPath);
            }finally{Array.Clear(plain,0,plain.Length);if(encrypted!=null)Array.Clear(encrypted,0,encrypted.Length);}
        }
        public static void Validate(MiniT400Settings settings) {
            if (settings == null) throw new ArgumentNullException("settings");
            // A port is required only when integration is enabled, so a disabled configuration may
            // be saved without one.
            if (settings.Enabled && string.IsNullOrWhiteSpace(settings.PortName)) throw new InvalidOperationException("Оберіть COM-порт MINI-T400ME.");
            if (!BaudRates.Contains(settings.BaudRate)) throw new InvalidOperationException("Оберіть швидкість MINI-T400ME зі списку підтримуваних значень (600–115200 бод).");
            if (!IsSupportedParity(settings.Parity)) throw new InvalidOperationException("Оберіть підтримуваний режим парності MINI-T400ME.");
            if (settings.StopBits != 1 && settings.StopBits != 2) throw new InvalidOperationException("Кількість стоп-бітів MINI-T400ME повинна бути 1 або 2.");
            if (settings.CashierNumber < 1 || settings.CashierNumber > 8) throw new InvalidOperationException("Номер касира MINI-T400ME повинен бути 1–8.");
            // The accepted protocol codes 3–7 are five values, which the message presents to the
            // user as programmable types 1–5.
            if (settings.DebtPaymentType < 3 || settings.DebtPaymentType > 7) throw new InvalidOperationException("Для оплати «В борг» оберіть один із п’яти програмованих типів MINI-T400ME (1–5).");
            if (settings.TaxGroup != 0) throw new InvalidOperationException("Нові товари MINI-T400ME повинні створюватися в непідакцизній групі A (Tax=1 у файлі, TaxGroup=0 у протоколі).");
            if (settings.Department < 0 || settings.Department > 63) throw new InvalidOperationException("Відділ MINI-T400ME повинен бути 0–63.");
        }
        public static string NormalizeParity(string value) {
            if (string.Equals(value, "Even", StringComparison.OrdinalIgnoreCase)) return "Even";
            if (string.Equals(value, "Odd", StringComparison.OrdinalIgnoreCase)) return "Odd";
            if (string.Equals(value, "Mark", StringComparison.OrdinalIgnoreCase)) return "Mark";
            if (string.Equals(value, "Space", StringComparison.OrdinalIgnoreCase)) return "Space";
            // Null, empty or unrecognised text all map to "None".
            return "None";
        }
        /// <summary>
        /// Returns a copy so callers cannot alter the shared whitelist.
        /// </summary>
        public static int[] GetSupportedBaudRates() { return (int[])BaudRates.Clone(); }
        private static int NormalizeBaudRate(int value) {
            // Unsupported rates from the file fall back to 115200 rather than to the nearest
            // listed rate.
            return BaudRates.Contains(value) ? value : 115200;
        }
        private static bool IsSupportedParity(string value) {
            var normalized = NormalizeParity(value);
            // The value is accepted when it matches its normalized form ignoring case: "odd" →
            // "Odd" passes, "foo" → "None" fails. Blank or whitespace also passes because it
            // normalizes to "None". Null fails the first test, since "" differs from "None", but
            // passes the second.
            return string.Equals(value ?? string.Empty, normalized, StringComparison.OrdinalIgnoreCase) ||
                (string.IsNullOrWhiteSpace(value) && normalized == "None");
        }
        /// <summary>
        /// Example: Clamp(0, 1, 8) gives Math.Min(8, 0) = 0, then Math.Max(1, 0) = 1.
        /// </summary>
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        private static void Replace(string temp, string destination) {
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead. A null backup path means no backup copy is kept.
            if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
        }
    }
}
