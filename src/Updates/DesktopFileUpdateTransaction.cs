using System;
using System.IO;

namespace OutPOSt.Updates
{
    /// <summary>
    /// Marker of a file update being applied to the program folder. The update helper writes the
    /// marker before it replaces the first program file and deletes it after the last one is in
    /// place; a marker found at start means the swap was interrupted and the program files may be
    /// a mix of two versions.
    /// </summary>
    internal static class DesktopFileUpdateTransaction
    {
        internal const string MarkerName = "OutPOSt.file-update.pending";

        internal static string MarkerPath(string programDirectory)
        {
            if (string.IsNullOrWhiteSpace(programDirectory)) throw new ArgumentException("Не вказано папку програми.", "programDirectory");
            return Path.Combine(programDirectory, MarkerName);
        }

        internal static bool Pending(string programDirectory)
        {
            return File.Exists(MarkerPath(programDirectory));
        }
    }
}
