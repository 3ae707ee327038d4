/*
 * Shows localized modal message boxes through a custom retail dialog, and verifies, stages and
 * hands off desktop application updates. Verify turns a signed JSON envelope into a
 * VerifiedDesktopRelease only after checking its size, key id, RSA signature, product, version
 * order, validity window and installer address. OpenVerifiedInstaller later checks a downloaded
 * package against that release's size and hash. The handoff protocol stores a DesktopUpdateJob as
 * DPAPI-protected JSON under a per-user folder that SafeDirectory builds. It reads the job back
 * only for the same Windows user within a short time window. DesktopUpdateSafety reports the first
 * condition that blocks an update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using System.Drawing.Printing;
using System.Media;
using System.Web.Script.Serialization;
using ProtoWire = Google.Protobuf.WellKnownTypes;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using WF = System.Windows.Forms;
using OutPOSt.Infrastructure;

namespace OutPOSt
{
    /// <summary>
    /// Within the OutPOSt namespace an unqualified MessageBox resolves to this class rather than
    /// the WPF one, because members of the enclosing namespace take precedence over types imported
    /// by using directives.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Every overload funnels into the six-argument owner overload. Overloads without a caption
        /// use "OutPOSt", and overloads without a button use OK with no icon.
        /// </summary>
        public static System.Windows.MessageBoxResult Show(string messageBoxText)
        {
            return Show((System.Windows.Window)null, messageBoxText, "OutPOSt",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.OK);
        }

        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show((System.Windows.Window)null, messageBoxText, caption,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None, System.Windows.MessageBoxResult.OK);
        }

        /// <summary>
        /// The default result comes from DefaultFor, so a YesNo box called this way defaults to No.
        /// </summary>
        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption,
            System.Windows.MessageBoxButton button)
        {
            return Show((System.Windows.Window)null, messageBoxText, caption, button,
                System.Windows.MessageBoxImage.None, DefaultFor(button));
        }

        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption,
            System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon)
        {
            return Show((System.Windows.Window)null, messageBoxText, caption, button, icon, DefaultFor(button));
        }

        public static System.Windows.MessageBoxResult Show(string messageBoxText, string caption,
            System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon,
            System.Windows.MessageBoxResult defaultResult)
        {
            return Show((System.Windows.Window)null, messageBoxText, caption, button, icon, defaultResult);
        }

        public static System.Windows.MessageBoxResult Show(System.Windows.Window owner, string messageBoxText,
            string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon)
        {
            return Show(owner, messageBoxText, caption, button, icon, DefaultFor(button));
        }

        /// <summary>
        /// Central overload: localizes the text, chooses an owner or centers on screen, shows the
        /// dialog modally and maps an empty result to the button default.
        /// </summary>
        public static System.Windows.MessageBoxResult Show(System.Windows.Window owner, string messageBoxText,
            string caption, System.Windows.MessageBoxButton button, System.Windows.MessageBoxImage icon,
            System.Windows.MessageBoxResult defaultResult)
        {
            // Both the message and the caption pass through LocalizationService.T, so callers pass
            // source strings, not translated ones.
            var dialog = new OutPOSt.Views.RetailMessageBoxWindow(
                OutPOSt.Infrastructure.LocalizationService.T(messageBoxText),
                OutPOSt.Infrastructure.LocalizationService.T(caption),
                button, icon, defaultResult);
            // An owner is attached only when it is visible and is not the dialog itself, because
            // WPF throws when Owner is set to a window that has never been shown. Otherwise the
            // dialog is centered on the screen.
            var resolvedOwner = owner ?? FindOwner();
            if (resolvedOwner != null && resolvedOwner.IsVisible && !object.ReferenceEquals(resolvedOwner, dialog))
                dialog.Owner = resolvedOwner;
            else dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            // A dialog that closes with Result None falls back to DefaultFor. For example, a YesNo
            // box closed without a choice returns No, while an OK box returns OK.
            return dialog.Result == System.Windows.MessageBoxResult.None ? DefaultFor(button) : dialog.Result;
        }

        /// <summary>
        /// YesNo maps to No. Every other button set, including OKCancel and YesNoCancel, maps to
        /// OK.
        /// </summary>
        private static System.Windows.MessageBoxResult DefaultFor(System.Windows.MessageBoxButton button)
        {
            return button == System.Windows.MessageBoxButton.YesNo
                ? System.Windows.MessageBoxResult.No
                : System.Windows.MessageBoxResult.OK;
        }

        /// <summary>
        /// Unlike Show, the message is not localized and the caption is fixed. The YesNo buttons
        /// are relabeled by UseRetryAndOkLabels, and the method returns true only when the Yes
        /// (retry) button is chosen, so any other close means no retry.
        /// </summary>
        public static bool ShowMiniT400Retry(System.Windows.Window owner, string message)
        {
            var dialog = new OutPOSt.Views.RetailMessageBoxWindow(
                message, "MINI-T400ME — результат фіскалізації", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Exclamation, System.Windows.MessageBoxResult.No);
            dialog.UseRetryAndOkLabels();
            var resolvedOwner = owner ?? FindOwner();
            if (resolvedOwner != null && resolvedOwner.IsVisible) dialog.Owner = resolvedOwner;
            dialog.ShowDialog();
            return dialog.Result == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// Returns null when no WPF Application exists. Otherwise it returns the first active
        /// application window, or MainWindow when none is active. MainWindow may be null or hidden,
        /// which is why callers also test IsVisible.
        /// </summary>
        private static System.Windows.Window FindOwner()
        {
            if (System.Windows.Application.Current == null) return null;
            var active = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<System.Windows.Window>(System.Windows.Application.Current.Windows), x => x.IsActive);
            return active ?? System.Windows.Application.Current.MainWindow;
        }
    }
}

namespace OutPOSt.Updates
{
    internal static class DesktopUpdateProtocol
    {
        /// <summary>
        /// No byte-order mark, and invalid UTF-8 throws instead of being replaced, so corrupt bytes
        /// never decode into a different string.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new System.Text.UTF8Encoding(false, true);

        internal const string FeedUrl = "https://retail-vendor.example/updates/desktop/stable.json";
        internal const string KeyId = "outpost-update-2026-10";
        internal const int ProtocolVersion = 1;
        /// <summary>
        /// 128 KiB (131072 bytes) caps the raw envelope. The same value is the serializer's
        /// MaxJsonLength and the character limit for the base64 payload field.
        /// </summary>
        internal const int MaxEnvelopeBytes = 128 * 1024;
        /// <summary>
        /// 512 MiB upper bound on the installer size declared in a verified release.
        /// </summary>
        internal const long MaxInstallerBytes = 512L * 1024 * 1024;
        internal const string ApplicationMutex = @"Local\OutPOSt.SingleInstance.v011";
        /// <summary>
        /// RegisteredApplication reads this key in the 32-bit registry view under LocalMachine.
        /// </summary>
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\C4D550E9-D403-4B76-9E1F-A3B21A0C37F0_is1";

        internal static bool InstallationAccepted { get { return true; } }

        internal static Version ParseVersion(string text)
        {
            if (text == null || !Regex.IsMatch(text,
                @"^(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})(\.(0|[1-9][0-9]{0,4}))?$"))
                throw new InvalidDataException("Некоректна версія оновлення.");
            Version parsed = new Version(text);
            return new Version(parsed.Major, parsed.Minor, parsed.Build, Math.Max(0, parsed.Revision));
        }

        /// <summary>
        /// Reads the RSA public key XML embedded as a manifest resource. A missing resource throws
        /// InvalidDataException rather than leaving the key null.
        /// </summary>
        internal static string PublicKey()
        {
            using (Stream resource = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("OutPOSt.UpdatePublicKey.2026-10.xml"))
            {
                if (resource == null) throw new InvalidDataException("Не знайдено ключ перевірки оновлень.");
                using (StreamReader reader = new StreamReader(resource, StrictUtf8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure throws InvalidDataException. The
        /// payload JSON is parsed only after the RSA signature over its exact bytes is verified.
        /// highestSeen may be null. publicKey overrides the embedded key when given.
        /// </summary>
        internal static VerifiedDesktopRelease Verify(byte[] envelope, DateTimeOffset utcNow,
            Version installed, Version highestSeen, string publicKey = null)
        {
            // Empty envelopes and envelopes over MaxEnvelopeBytes are rejected before any
            // decoding.
            if (envelope == null || envelope.Length == 0 || envelope.Length > MaxEnvelopeBytes)
                throw new InvalidDataException("Неправильний розмір опису оновлення.");

            Dictionary<string, object> root = Object(StrictUtf8.GetString(envelope));
            // The key id must match exactly before any signature work is done.
            if (Text(root, "key_id", 80) != KeyId) throw new InvalidDataException("Невідомий ключ оновлення.");

            byte[] payload;
            byte[] signature;
            try
            {
                // Bad base64 in either field is converted to InvalidDataException, so callers
                // handle a single exception type.
                payload = Convert.FromBase64String(Text(root, "payload", MaxEnvelopeBytes));
                signature = Convert.FromBase64String(Text(root, "signature", 2048));
            }
            catch (FormatException) { throw new InvalidDataException("Пошкоджений підпис оновлення."); }
            // 384 bytes is the signature length of a 3072-bit RSA key (3072 / 8). The decoded
            // payload is capped at 64 KiB.
            if (payload.Length == 0 || payload.Length > 64 * 1024 || signature.Length != 384)
                throw new InvalidDataException("Пошкоджений опис оновлення.");

            using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
            {
                // With PersistKeyInCsp false, the imported public key is not kept in a key
                // container after disposal.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey ?? PublicKey());
                // The key size is checked as well as the signature, so only a 3072-bit key signing
                // a SHA-256 digest passes.
                if (rsa.KeySize != 3072 || !rsa.VerifyData(payload,
                    System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Підпис оновлення не підтверджено. Пакет не буде запущений.");
            }

            Dictionary<string, object> updateObject = Object(StrictUtf8.GetString(payload));
            if (Number(updateObject, "schema") != 1 || Text(updateObject, "product", 40) != "OutPOSt" ||
                Text(updateObject, "channel", 40) != "stable" || Text(updateObject, "architecture", 20) != "x86")
                throw new InvalidDataException("Оновлення призначене для іншого продукту або платформи.");
            // Because ProtocolVersion is 1, minimum_updater must equal 1. Larger values ask for a
            // newer updater.
            if (Number(updateObject, "minimum_updater") > ProtocolVersion ||
                Number(updateObject, "minimum_updater") < 1)
                throw new InvalidDataException("Це оновлення потребує новішого Центру оновлення. Завантажте інсталятор із сайту OutPOSt.");

            string versionText = Text(updateObject, "version", 40);
            Version releaseVersion = ParseVersion(versionText);
            // Equal versions pass. A release older than the installed version or the highest
            // version seen is refused. For example, 1.4.0 is rejected when highestSeen is 1.5.0.
            if (releaseVersion < installed || (highestSeen != null && releaseVersion < highestSeen))
                throw new InvalidDataException("Отримано застарілий опис оновлення. Попередню версію не буде встановлено.");

            DateTimeOffset publishedAt = Timestamp(updateObject, "published_at");
            DateTimeOffset issuedAt = Timestamp(updateObject, "issued_at");
            DateTimeOffset expiresAt = Timestamp(updateObject, "expires_at");
            // The published and issued times may be up to 24 hours ahead of the local clock, and
            // publication may precede issue by at most 24 hours. Expiry must be after now and
            // after issue, and no more than 180 days after issue.
            if (publishedAt > utcNow.AddHours(24) || issuedAt > utcNow.AddHours(24) || publishedAt > issuedAt.AddHours(24) ||
                expiresAt <= utcNow || expiresAt <= issuedAt || expiresAt > issuedAt.AddDays(180))
                throw new InvalidDataException("Строк чинності опису оновлення не підтверджено. Перевірте дату на ПК та повторіть перевірку.");

            string installerUrl = Text(updateObject, "installer_url", 200);
            string expectedFileName = "OutPOSt-Setup-v" + versionText + ".exe";
            string expectedUrl = "https://retail-vendor.example/downloads/" + expectedFileName;
            if (!string.Equals(installerUrl, expectedUrl, StringComparison.Ordinal))
                throw new InvalidDataException("Неприпустима адреса інсталятора.");

            long size = Number(updateObject, "size_bytes");
            string sha256 = Text(updateObject, "sha256", 64);
            // At least 1024 bytes are required. The hash must be exactly 64 hex characters in
            // either case. It is stored uppercased because Hash returns uppercase hex and
            // OpenVerifiedInstaller compares ordinally.
            if (size < 1024 || size > MaxInstallerBytes || !Regex.IsMatch(sha256, "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Некоректний розмір або контрольна сума пакета.");

            VerifiedDesktopRelease release = new VerifiedDesktopRelease(
                versionText, releaseVersion, installerUrl, size, sha256.ToUpperInvariant(),
                Text(updateObject, "release_notes", 24000), publishedAt, expiresAt, envelope);
            // file_update is optional. When Parse rejects it with InvalidDataException, the
            // release is still returned with Files null. Other exception types propagate.
            object fileSection;
            if (updateObject.TryGetValue("file_update", out fileSection))
                try { release.Files = DesktopFileUpdateProtocol.Parse(fileSection); }
                catch (InvalidDataException) { release.Files = null; }
            return release;
        }

        /// <summary>
        /// RecursionLimit 12 bounds nesting. A top-level value that is not an object, such as an
        /// array or a string, throws InvalidDataException, and so does malformed JSON, which the
        /// serializer reports as ArgumentException.
        /// </summary>
        private static Dictionary<string, object> Object(string text)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxEnvelopeBytes, RecursionLimit = 12 };
                Dictionary<string, object> result = serializer.DeserializeObject(text) as Dictionary<string, object>;
                if (result == null) throw new InvalidDataException("Некоректний опис оновлення.");
                return result;
            }
            catch (ArgumentException) { throw new InvalidDataException("Некоректний опис оновлення."); }
        }

        /// <summary>
        /// Throws, naming the field, when it is missing, not a JSON string, or longer than limit
        /// characters. For example, a numeric product field fails here.
        /// </summary>
        private static string Text(Dictionary<string, object> obj, string name, int limit)
        {
            object value; if (!obj.TryGetValue(name, out value) || !(value is string) || ((string)value).Length > limit)
                throw new InvalidDataException("В описі оновлення відсутнє коректне поле «" + name + "».");
            return (string)value;
        }

        /// <summary>
        /// Only integer values that the serializer yields as int or long are accepted, so quoted
        /// numbers and fractional values fail.
        /// </summary>
        private static long Number(Dictionary<string, object> obj, string name)
        {
            object value; if (!obj.TryGetValue(name, out value) || !(value is int || value is long))
                throw new InvalidDataException("Некоректне числове поле оновлення «" + name + "».");
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the UTC "Z" form with an optional fraction of up to seven digits is allowed.
        /// Numeric offsets such as +02:00 fail the pattern before parsing.
        /// </summary>
        private static DateTimeOffset Timestamp(Dictionary<string, object> obj, string name)
        {
            string value = Text(obj, name, 40);
            DateTimeOffset result;
            if (!Regex.IsMatch(value, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,7})?Z$") ||
                !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result))
                throw new InvalidDataException("Некоректна дата оновлення.");
            return result;
        }

        /// <summary>
        /// Hashes from the stream's current position to its end. Returns 64 uppercase hex
        /// characters with the dashes from BitConverter removed.
        /// </summary>
        internal static string Hash(Stream stream)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// Refuses a missing file or a reparse point. The file is opened with FileShare.Read, so
        /// others cannot write it while it is held. On success the stream is rewound to 0 and the
        /// caller owns it. On any failure it is disposed before rethrowing.
        /// </summary>
        internal static FileStream OpenVerifiedInstaller(string path, VerifiedDesktopRelease release)
        {
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Пакет оновлення відсутній або має небезпечний шлях.");
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (stream.Length != release.SizeBytes || !string.Equals(Hash(stream), release.Sha256, StringComparison.Ordinal))
                    throw new InvalidDataException("Пакет оновлення пошкоджено. Завантажте його повторно.");
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        /// <summary>
        /// Rebuilds the path one segment at a time from the drive root, creating missing folders
        /// and rejecting any reparse point along the way. For example, root C:\Data\Updates with
        /// part "jobs" checks C:\Data, C:\Data\Updates and C:\Data\Updates\jobs.
        /// </summary>
        internal static string SafeDirectory(string root, params string[] parts)
        {
            string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string current = Path.GetPathRoot(normalized);
            // Paths with no root or a UNC root (\\server\share) are refused.
            if (string.IsNullOrEmpty(current) || current.StartsWith(@"\\", StringComparison.Ordinal))
                throw new IOException("Для оновлення потрібна локальна папка Windows.");
            string[] segments = normalized.Substring(current.Length).Split(Path.DirectorySeparatorChar);
            foreach (string segment in segments)
            {
                current = Path.Combine(current, segment);
                if (!Directory.Exists(current)) Directory.CreateDirectory(current);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Папка оновлення не може бути символічним посиланням.");
            }
            foreach (string segment in parts)
            {
                // Each extra part must be one plain folder name. Empty parts, ".", "..", and
                // anything with a separator or colon throw before any folder is created.
                if (string.IsNullOrEmpty(segment) || segment == "." || segment == ".." ||
                    segment.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
                    throw new IOException("Небезпечний шлях оновлення.");
                current = Path.Combine(current, segment);
                Directory.CreateDirectory(current);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Небезпечна папка оновлення.");
            }
            return current;
        }
    }

    /// <summary>
    /// All values are fixed at construction except Files, which Verify assigns afterwards. The
    /// envelope is cloned, so later changes to the caller's array do not alter the stored copy.
    /// </summary>
    internal sealed class VerifiedDesktopRelease
    {
        internal string VersionText { get; } internal Version Version { get; }
        internal string InstallerUrl { get; } internal long SizeBytes { get; }
        internal string Sha256 { get; } internal string ReleaseNotes { get; }
        internal DateTimeOffset PublishedAt { get; } internal DateTimeOffset ExpiresAt { get; }
        internal byte[] Envelope { get; }
        internal VerifiedFileUpdate Files { get; set; }
        internal VerifiedDesktopRelease(string text, Version version, string url, long bytes, string sha,
            string notes, DateTimeOffset published, DateTimeOffset expires, byte[] envelope)
        { VersionText = text; Version = version; InstallerUrl = url; SizeBytes = bytes; Sha256 = sha;
          ReleaseNotes = notes; PublishedAt = published; ExpiresAt = expires; Envelope = (byte[])envelope.Clone(); }
    }

    /// <summary>
    /// Property bag that Protect serializes and ReadJob deserializes with JavaScriptSerializer. The
    /// public setters let deserialization fill it. CreatedUtc is kept as text and parsed by
    /// ReadJob.
    /// </summary>
    internal sealed class DesktopUpdateJob
    {
        public string Id { get; set; }
        public int ParentPid { get; set; }
        public long ParentStartUtcTicks { get; set; }
        public string InstalledExe { get; set; }
        public string InstalledVersion { get; set; }
        public string UpdateVersion { get; set; }
        public string OriginalUserSid { get; set; }
        public string EnvelopeBase64 { get; set; }
        public bool RestartAfterInstall { get; set; }
        public bool FileUpdate { get; set; }
        public string CreatedUtc { get; set; }
    }

    internal static class DesktopUpdateHandoffProtocol
    {
        /// <summary>
        /// Additional DPAPI entropy. Data protected by Protect can be unprotected only when the
        /// same bytes are supplied.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OutPOSt.DesktopUpdate.Job.v1");
        /// <summary>
        /// Resolves to LocalApplicationData\OutPOSt\Updates, and each read passes through
        /// SafeDirectory, which creates the folder when it is missing.
        /// </summary>
        internal static string Root { get { return DesktopUpdateProtocol.SafeDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutPOSt", "Updates")); } }
        internal static string UserSid { get { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } }

        /// <summary>
        /// Requires exactly 32 lowercase hex characters, so an id can never carry path separators
        /// or event-name syntax.
        /// </summary>
        internal static void RequireId(string id)
        {
            if (id == null || !Regex.IsMatch(id, "^[a-f0-9]{32}$"))
                throw new InvalidDataException("Некоректний ідентифікатор оновлення.");
        }

        /// <summary>
        /// Kind is limited to Ready, Commit or Cancel. The Local\ prefix places the name in the
        /// current session's namespace.
        /// </summary>
        internal static string EventName(string kind, string id)
        {
            RequireId(id); if (kind != "Ready" && kind != "Commit" && kind != "Cancel") throw new ArgumentException("kind");
            return @"Local\OutPOSt.Update." + kind + "." + id;
        }

        /// <summary>
        /// Returns Root\jobs\&lt;id&gt;.bin after validating the id, creating the jobs folder if
        /// needed.
        /// </summary>
        internal static string JobPath(string id)
        {
            RequireId(id);
            return Path.Combine(DesktopUpdateProtocol.SafeDirectory(Root, "jobs"), id + ".bin");
        }

        /// <summary>
        /// CurrentUser scope means only the same Windows user can unprotect the job bytes.
        /// </summary>
        internal static byte[] Protect(DesktopUpdateJob job)
        {
            string json = new JavaScriptSerializer().Serialize(job);
            return System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(json),
                Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Rejects files that are missing, larger than 256 KiB or reparse points. The decrypted
        /// JSON must be strict UTF-8, its id must match the requested id, its SID must be the
        /// current user's, and ParentPid must be positive. CreatedUtc must fall between 10 minutes
        /// ago and 1 minute ahead.
        /// </summary>
        internal static DesktopUpdateJob ReadJob(string id)
        {
            string path = JobPath(id); if (!File.Exists(path) || new FileInfo(path).Length > 256 * 1024 ||
                (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Пошкоджене завдання оновлення.");
            byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),
                Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            DesktopUpdateJob job = new JavaScriptSerializer { MaxJsonLength = 256 * 1024 }
                .Deserialize<DesktopUpdateJob>(new UTF8Encoding(false, true).GetString(bytes));
            if (job == null || job.Id != id || job.OriginalUserSid != UserSid || job.ParentPid <= 0)
                throw new InvalidDataException("Завдання належить іншому сеансу Windows.");
            DateTimeOffset created;
            if (!DateTimeOffset.TryParse(job.CreatedUtc, out created) ||
                created > DateTimeOffset.UtcNow.AddMinutes(1) || created < DateTimeOffset.UtcNow.AddMinutes(-10))
                throw new InvalidDataException("Час очікування завдання оновлення завершився.");
            return job;
        }

        /// <summary>
        /// InstallLocation must be present and rooted. The folder then goes through SafeDirectory,
        /// so a reparse point anywhere on that path throws, and the executable itself must exist
        /// and not be a reparse point.
        /// </summary>
        internal static string RegisteredApplication()
        {
            using (Microsoft.Win32.RegistryKey local = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            using (Microsoft.Win32.RegistryKey uninstall = local.OpenSubKey(DesktopUpdateProtocol.UninstallKey, false))
            {
                string location = uninstall == null ? null : uninstall.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(location) || !Path.IsPathRooted(location))
                    throw new InvalidOperationException("Для встановлення через Центр оновлення потрібна стандартна встановлена копія OutPOSt.");
                string executable = Path.Combine(DesktopUpdateProtocol.SafeDirectory(location), "OutPOSt.exe");
                if (!File.Exists(executable) || (File.GetAttributes(executable) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Не знайдено встановлену програму OutPOSt.");
                return executable;
            }
        }

        /// <summary>
        /// Compares full paths case-insensitively. An empty or null requested path is refused
        /// outright.
        /// </summary>
        internal static void RequireMatchingApplication(string requested, string installed)
        {
            if (string.IsNullOrEmpty(requested) || !string.Equals(Path.GetFullPath(requested), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Центр оновлення має бути запущений зі встановленої копії OutPOSt.");
        }

        /// <summary>
        /// Both paths must be rooted and free of double quotes, because each is wrapped in quotes
        /// on the command line and an embedded quote would end the argument early.
        /// </summary>
        internal static string InstallerArguments(string directory, string log)
        {
            if (directory.IndexOf('"') >= 0 || log.IndexOf('"') >= 0 || !Path.IsPathRooted(directory) || !Path.IsPathRooted(log))
                throw new InvalidDataException("Некоректні параметри встановлення.");
            return "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /NOCLOSEAPPLICATIONS /NOFORCECLOSEAPPLICATIONS /DIR=\"" + directory + "\" /LOG=\"" + log + "\"";
        }
    }

    internal static class DesktopUpdateSafety
    {
        /// <summary>
        /// The checks run in a fixed order, and the first one that applies is returned, so
        /// postingSale true with 3 pending receipts yields the sale message. Null means the update
        /// may proceed.
        /// </summary>
        internal static string BlockReason(bool postingSale, int pendingReceipts, bool openEditors, bool backgroundVerification, bool safeMainScreen)
        {
            if (postingSale) return "Дочекайтеся завершення продажу. Оновлення не перериватиме проведення або друк чека.";
            if (pendingReceipts > 0) return "Є незавершені чеки. Завершіть або збережіть їх перед оновленням. Центр оновлення не видалятиме товари з чека.";
            if (openEditors) return "Спочатку збережіть і закрийте відкриті документи та вікна.";
            if (backgroundVerification) return "Дочекайтеся завершення перевірки бази даних.";
            if (!safeMainScreen) return "Збережіть поточні зміни та перейдіть на «Головну» або в порожнє вікно «Продаж», щоб встановити оновлення.";
            return null;
        }
    }

    internal sealed class VerifiedUpdateFile
    {
        /// <summary>
        /// Sha256 and Size describe the installed file. BlobSha256 and BlobSize describe the
        /// downloaded compressed blob.
        /// </summary>
        internal string Path; internal string Sha256; internal string BlobSha256;
        internal long Size; internal long BlobSize;
        /// <summary>
        /// Built from BlobSha256 in lowercase plus ".gz", so BlobSha256 must be set before Url is
        /// read.
        /// </summary>
        internal string Url { get { return "https://retail-vendor.example/updates/desktop/blobs/" + BlobSha256.ToLowerInvariant() + ".gz"; } }
    }
    internal sealed class VerifiedFileUpdate
    {
        /// <summary>
        /// Contract is a fixed identifier string. MinimumInstalled holds a version value alongside
        /// the file list and the removed paths.
        /// </summary>
        internal const string Contract = "outpost-inno-net48-x86-v1";
        internal VerifiedUpdateFile[] Files; internal string[] Removed;
        internal Version MinimumInstalled;
    }
}
