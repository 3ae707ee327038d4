/*
 * A modal dialog for editing a category name and choosing a tax number, where each combo item
 * holds its number in Tag. The caller reads CategoryName and MiniT400TaxNumber after ShowDialog
 * returns true, and Save returns true only for a name that is non-empty after trimming.
 */
using System;
using System.Windows;
using System.Windows.Media;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class CategoryNameWindow : Window
    {
        private readonly bool _modernInterface;

        public string CategoryName
        {
            get { return NameBox.Text.Trim(); }
        }

        /// <summary>
        /// Parses the selected item's Tag as an int. No selection, or a Tag that does not parse
        /// (such as an empty one), gives null; a Tag of "2" gives 2.
        /// </summary>
        public int? MiniT400TaxNumber
        {
            get
            {
                var item = TaxBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
                int parsed;
                return item != null && Int32.TryParse(Convert.ToString(item.Tag), out parsed)
                    ? (int?)parsed
                    : null;
            }
        }

        public CategoryNameWindow(string title, string value, int? miniT400TaxNumber = null)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            Title = title;
            NameBox.Text = value ?? string.Empty;
            // The number is matched as a string against the combo's values, and a null number is
            // matched as an empty string.
            TaxBox.SelectedValue = miniT400TaxNumber.HasValue
                ? miniT400TaxNumber.Value.ToString()
                : string.Empty;
            Loaded += (s, e) => { NameBox.Focus(); NameBox.SelectAll(); };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush pageBg = FindResource("BgBrush") as Brush;
            Background = pageBg;
            CategoryNamePage.Background = pageBg;
            CategoryNamePage.Margin = (Thickness)FindResource("ModernPageMargin");
            CategoryNameTitleText.Style = FindResource("ModernSectionTitleTextStyle") as Style;
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // An empty trimmed name keeps the dialog open.
            if (CategoryName.Length == 0) return;
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
