using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Additional information about the program and its data: version, data folder, database
    /// size and the newest local backup.
    /// </summary>
    public sealed class AdditionalInfoWindow : Window
    {
        public AdditionalInfoWindow()
        {
            Title = LocalizationService.T("Додаткова інформація");
            Width = 620;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");

            var body = new StackPanel { Margin = new Thickness(20) };
            body.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Про програму та дані магазину"), 20, true));
            var facts = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            ModernWorkspaceUi.Field(facts, LocalizationService.T("Програма"), LiteEdition.ProductName + " " + LiteEdition.Version);
            ModernWorkspaceUi.Field(facts, LocalizationService.T("Комп'ютер"), Environment.MachineName);
            ModernWorkspaceUi.Field(facts, LocalizationService.T("Папка даних"), AppPaths.DataDirectory);
            ModernWorkspaceUi.Field(facts, LocalizationService.T("Розмір бази"), DatabaseSize());
            ModernWorkspaceUi.Field(facts, LocalizationService.T("Остання резервна копія"), LatestBackup());
            body.Children.Add(ModernWorkspaceUi.Surface(facts, 14));

            var close = ModernWorkspaceUi.Button(LocalizationService.T("Закрити"), Close, true);
            close.IsDefault = true;
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(close);
            Content = body;
        }

        private static string DatabaseSize()
        {
            try
            {
                long bytes = 0;
                foreach (string suffix in new[] { string.Empty, "-wal" })
                    if (File.Exists(AppPaths.DatabasePath + suffix)) bytes += new FileInfo(AppPaths.DatabasePath + suffix).Length;
                return new BackupInfo { SizeBytes = bytes }.SizeText;
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static string LatestBackup()
        {
            try
            {
                BackupInfo latest = new BackupService().GetBackups().FirstOrDefault();
                return latest == null
                    ? LocalizationService.T("ще немає")
                    : latest.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + latest.Kind + " · " + latest.SizeText;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }
}
