/*
 * Describes a backup file and the settings for where backups are copied. In BackupInfo only
 * IntegrityStatus raises a change notification, so it can be filled in after the object is
 * displayed. The other properties raise no notification.
 */
using System;
using System.ComponentModel;
using OutPOSt.Infrastructure;

namespace OutPOSt.Models;

public sealed class BackupInfo : INotifyPropertyChanged
{
    private string _integrityStatus;

    public string FilePath { get; set; }
    public string FileName { get; set; }
    public DateTime CreatedAt { get; set; }
    public long SizeBytes { get; set; }
    public string Kind { get; set; }

    public string IntegrityStatus
    {
        get => _integrityStatus;
        set
        {
            // Equal values return early, so assigning the same status raises no PropertyChanged.
            if (_integrityStatus == value) return;
            _integrityStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntegrityStatus)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Uses 1024-based steps and picks the largest unit the size reaches. For example, 1536 bytes
    /// gives 1.5 with the kilobyte suffix (separator per current culture), and 500 gives the raw
    /// byte count.
    /// </summary>
    public string SizeText
    {
        get
        {
            if (SizeBytes >= 1024L * 1024L * 1024L) return ((double)SizeBytes / (1024d * 1024d * 1024d)).ToString("0.00") + LocalizationService.T(" ГБ");
            if (SizeBytes >= 1024L * 1024L) return ((double)SizeBytes / (1024d * 1024d)).ToString("0.0") + LocalizationService.T(" МБ");
            if (SizeBytes >= 1024L) return ((double)SizeBytes / 1024d).ToString("0.0") + LocalizationService.T(" КБ");
            return SizeBytes + LocalizationService.T(" Б");
        }
    }
}

public sealed class BackupSettings
{
    public bool NetworkEnabled { get; set; }
    public string NetworkPath { get; set; }
    public bool GoogleDriveEnabled { get; set; }
}
