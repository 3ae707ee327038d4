/*
 * Shows which version is available and closes with a true dialog result when the user chooses to
 * update.
 */
using System.Windows;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Views;

namespace OutPOSt.Views
{
    public partial class DesktopUpdateAvailableWindow : Window
    {
        public DesktopUpdateAvailableWindow(string version)
        {
            InitializeComponent();
            VersionText.Text = "Доступна версія v" + version;
        }

        private void Update_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
