/*
 * Records connector activity as single lines in a text log that rotates once it reaches 2 MiB, and
 * keeps a small JSON status file with the latest state, the last successful request and the last
 * error. Write does both under one lock and swallows every failure, so a diagnostics problem never
 * reaches the caller; LoadStatus returns null when the status file is absent or unreadable.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace OutPOSt.Infrastructure.Accounting
{
    /// <summary>
    /// Times are round-trip UTC strings. LastSuccessfulRequestAtUtc moves only on the "request-ok"
    /// state, and LastError is kept until a newer error replaces it.
    /// </summary>
    internal sealed class AccountingConnectorRuntimeStatus
    {
        public string State { get; set; }
        public string Detail { get; set; }
        public string UpdatedAtUtc { get; set; }
        public string LastSuccessfulRequestAtUtc { get; set; }
        public string LastError { get; set; }
    }

    internal static class AccountingConnectorDiagnostics
    {
        private static readonly object Sync = new object();
        private const long MaximumLogBytes = 2 * 1024 * 1024;

        public static void Write(string state, string detail, Exception error)
        {
            try
            {
                lock (Sync)
                {
                    string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                    string cleanedState = Clean(state, 64);
                    string cleanedDetail = Clean(detail, 256);
                    // Uses the innermost exception's type and message, trimmed to 512 characters.
                    string cleanedError = error == null ? null
                        : Clean(error.GetBaseException().GetType().Name + ": " + error.GetBaseException().Message, 512);
                    RotateIfNeeded(AppPaths.AccountingConnectorLogPath);
                    File.AppendAllText(AppPaths.AccountingConnectorLogPath, now + " [" + cleanedState + "] "
                        + cleanedDetail + (cleanedError == null ? string.Empty : " | " + cleanedError)
                        + Environment.NewLine, new UTF8Encoding(false));
                    // The previous status supplies the last success time and the last error when
                    // this call does not replace them.
                    AccountingConnectorRuntimeStatus current = LoadStatus();
                    AccountingConnectorRuntimeStatus status = new AccountingConnectorRuntimeStatus
                    {
                        State = cleanedState,
                        Detail = cleanedDetail,
                        UpdatedAtUtc = now,
                        LastSuccessfulRequestAtUtc = string.Equals(cleanedState, "request-ok", StringComparison.Ordinal)
                            ? now : current?.LastSuccessfulRequestAtUtc,
                        LastError = cleanedError ?? current?.LastError
                    };
                    WriteAtomic(AppPaths.AccountingConnectorRuntimeStatusPath,
                        AccountingConnectorJson.Serialize(status));
                }
            }
            catch
            {
            }
        }

        public static AccountingConnectorRuntimeStatus LoadStatus()
        {
            try
            {
                if (!File.Exists(AppPaths.AccountingConnectorRuntimeStatusPath)) return null;
                return AccountingConnectorJson.Deserialize<AccountingConnectorRuntimeStatus>(
                    File.ReadAllText(AppPaths.AccountingConnectorRuntimeStatusPath, Encoding.UTF8));
            }
            catch { return null; }
        }

        /// <summary>
        /// When the log is at least MaximumLogBytes, it is renamed to ".1" and replaces any older
        /// copy, so only one previous file is kept.
        /// </summary>
        private static void RotateIfNeeded(string path)
        {
            if (!File.Exists(path) || new FileInfo(path).Length < MaximumLogBytes) return;
            string previous = path + ".1";
            try { if (File.Exists(previous)) File.Delete(previous); } catch { }
            File.Move(path, previous);
        }

        /// <summary>
        /// Writes to a randomly named temp file and then replaces or moves it into place; the
        /// finally block removes a temp file left behind by a failure.
        /// </summary>
        private static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            try
            {
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        /// <summary>
        /// Flattens line breaks, cuts everything after the first "Bearer " and puts [REDACTED] in
        /// its place, then truncates. For example, "auth Bearer abc" becomes "auth Bearer
        /// [REDACTED]".
        /// </summary>
        private static string Clean(string value, int maximumLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string cleaned = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            int bearer = cleaned.IndexOf("Bearer ", StringComparison.OrdinalIgnoreCase);
            if (bearer >= 0) cleaned = cleaned.Substring(0, bearer) + "Bearer [REDACTED]";
            return cleaned.Length <= maximumLength ? cleaned : cleaned.Substring(0, maximumLength);
        }
    }
}
