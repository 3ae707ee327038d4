/*
 * Shows a page with a title; when the modern interface is active at construction, it restyles the
 * page, its card and its texts with the modern resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class PlaceholderView : UserControl
    {
        /// <summary>
        /// Read once in the constructor, so a later change of the setting does not restyle an
        /// instance that already exists.
        /// </summary>
        private readonly bool _modernInterface;

        public PlaceholderView(string title)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            TitleText.Text = title;
        }

        private void ApplyInterfaceMode()
        {
            // In classic mode the styles from the XAML are left unchanged.
            if (!_modernInterface) return;
            Brush background = FindResource("BgBrush") as Brush;
            Background = background;
            PlaceholderPage.Background = background;
            PlaceholderPage.Margin = (Thickness)FindResource("ModernPageMargin");
            PlaceholderCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PlaceholderCard.Padding = new Thickness(32);
            TitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            PlaceholderCaptionText.Style = FindResource("ModernCaptionTextStyle") as Style;
        }
    }
}
