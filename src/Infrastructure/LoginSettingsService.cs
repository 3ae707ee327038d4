/*
 * Keeps the last login in a one-line key=value file in the application data folder, so the next
 * start can preselect it. LoadLastLogin returns null when there is no file, no matching line, an
 * empty value or an I/O or access error. SaveLastLogin rewrites the whole file through a temporary
 * copy, and a failure is only logged.
 */
using System;
using System.IO;
using System.Text;

namespace OutPOSt.Infrastructure
{
    /// <summary>Remembers the last login used on this computer, so the login window can preselect it.</summary>
    public sealed class LoginSettingsService
    {
        private static string PathName => Path.Combine(AppPaths.DataDirectory, "login-settings.ini");

        public string LoadLastLogin()
        {
            try
            {
                if (!File.Exists(PathName)) return null;
                // Lines are scanned in order and the first last_login line wins; a later duplicate
                // is ignored.
                foreach (string raw in File.ReadAllLines(PathName, Encoding.UTF8))
                {
                    string line = (raw ?? string.Empty).Trim();
                    int separator = line.IndexOf('=');
                    // Skips lines without '=' (index -1) and lines that start with '=' (index 0,
                    // an empty key).
                    if (separator <= 0) continue;
                    if (line.Substring(0, separator).Trim().Equals("last_login", StringComparison.OrdinalIgnoreCase))
                    {
                        string value = line.Substring(separator + 1).Trim();
                        // "last_login=" with nothing after it counts as no stored login.
                        return value.Length == 0 ? null : value;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        public void SaveLastLogin(string login)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // The new content goes to a .tmp file first, so an interrupted write leaves the
                // existing settings file as it was.
                string temporary = PathName + ".tmp";
                File.WriteAllText(temporary, "last_login=" + (login ?? string.Empty).Trim() + Environment.NewLine, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(PathName)) File.Replace(temporary, PathName, null); else File.Move(temporary, PathName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A login must not fail because the preference could not be stored.
                DiagnosticsService.WriteOperationalLog("login-settings-save", ex);
            }
        }
    }
}
