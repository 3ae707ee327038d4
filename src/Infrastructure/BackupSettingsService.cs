/*
 * Stores backup settings as key=value lines in a text file and reads them back. Save writes a
 * temporary file and then swaps it in, and Load parses whatever lines it finds.
 */
#nullable enable

using System;
using System.IO;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure;

public sealed class BackupSettingsService
{
    public BackupSettings Load()
    {
        // Reads back the keys Save writes; a missing or unreadable file gives the defaults.
        var settings = new BackupSettings();
        try
        {
            if (!File.Exists(AppPaths.BackupSettingsPath)) return settings;
            foreach (string line in File.ReadAllLines(AppPaths.BackupSettingsPath))
            {
                int index = line.IndexOf('=');
                // Lines are skipped when they have no '=', start with '=' (which leaves an empty
                // key), or begin with '#'.
                if (index <= 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string key = line.Substring(0, index).Trim();
                // Only the first '=' splits a line, so "NetworkPath=a=b" keeps "a=b".
                string value = line.Substring(index + 1).Trim();
                // Only the exact lowercase "true" counts; "True" or "1" reads as false, and
                // unknown keys are ignored.
                if (key == "NetworkEnabled") settings.NetworkEnabled = value == "true";
                else if (key == "NetworkPath") settings.NetworkPath = value;
                else if (key == "GoogleDriveEnabled") settings.GoogleDriveEnabled = value == "true";
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return settings;
    }

    public void Save(BackupSettings settings)
    {
        if (settings is null)
            throw new ArgumentNullException(nameof(settings));

        Directory.CreateDirectory(AppPaths.DataDirectory);
        string tempPath = AppPaths.BackupSettingsPath + ".tmp";
        File.WriteAllText(
            tempPath,
            "# OutPOSt backup settings" + Environment.NewLine +
            "NetworkEnabled=" + (settings.NetworkEnabled ? "true" : "false") + Environment.NewLine +
            "NetworkPath=" + (settings.NetworkPath ?? string.Empty).Trim() + Environment.NewLine +
            "GoogleDriveEnabled=" + (settings.GoogleDriveEnabled ? "true" : "false") + Environment.NewLine);

        // File.Replace needs an existing target, so the first save moves the temporary file into
        // place instead.
        if (File.Exists(AppPaths.BackupSettingsPath))
            File.Replace(tempPath, AppPaths.BackupSettingsPath, null);
        else
            File.Move(tempPath, AppPaths.BackupSettingsPath);
    }
}
