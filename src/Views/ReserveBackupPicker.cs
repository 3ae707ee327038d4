/*
 * Shows standard WPF file dialogs for saving or opening a queue backup file, returning the chosen
 * path or null.
 */
using System;

namespace OutPOSt.Views
{
    // Діалоги для файлу копії черги (.reservebackup). Реалізація інтерфейсу
    // IReserveBackupPicker через стандартні WPF-діалоги.
    internal sealed class ReserveBackupPicker : IReserveBackupPicker
    {
        public string Save()
        {
            // The suggested name carries a timestamp to the second, so repeated saves propose
            // different names.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Копія черги OutPOSt|*.reservebackup",
                DefaultExt = ".reservebackup",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "Черга-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss")
            };
            // ShowDialog returns a nullable bool, so cancelling and a null result both give null.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        public string Open()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Копія черги OutPOSt|*.reservebackup",
                CheckFileExists = true
            };
            // CheckFileExists makes the dialog accept only files that exist.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }
    }
}
