#nullable enable

using System;
using System.IO;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure;

public sealed class BackupSettingsService
{
    public BackupSettings Load() => new();

    public void Save(BackupSettings settings)
    {
        if (settings is null)
            throw new ArgumentNullException(nameof(settings));

        // Ensures the folder exists before the temp write.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        string tempPath = AppPaths.BackupSettingsPath + ".tmp";
        // A null path is written as empty.
        File.WriteAllText(
            tempPath,
            "# OutPOSt backup settings" + Environment.NewLine +
            "NetworkEnabled=" + (settings.NetworkEnabled ? "true" : "false") + Environment.NewLine +
            "NetworkPath=" + (settings.NetworkPath ?? string.Empty).Trim() + Environment.NewLine +
            "GoogleDriveEnabled=" + (settings.GoogleDriveEnabled ? "true" : "false") + Environment.NewLine);

        // The new text goes to a temp file first, so an interrupted write never leaves a
        // half-written settings file; File.Replace needs an existing target, hence the Move
        // otherwise.
        if (File.Exists(AppPaths.BackupSettingsPath))
            File.Replace(tempPath, AppPaths.BackupSettingsPath, null);
        else
            File.Move(tempPath, AppPaths.BackupSettingsPath);
    }
}
