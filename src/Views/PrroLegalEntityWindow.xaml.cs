/*
 * Provides a dialog for entering or editing a fiscal entity's name, type and tax ID. Passing an
 * existing record prefills the fields. Save checks that a name is present, stores the trimmed
 * values in the public properties, and sets DialogResult to true. Escape and Cancel set it to
 * false instead. In the modern interface mode, resource styles replace the form's own look.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class PrroLegalEntityWindow : Window
    {
        private readonly bool _modernInterface;

        public PrroLegalEntityWindow() : this(null) { }

        public PrroLegalEntityWindow(LegalEntityRecord existing)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            if (existing != null)
            {
                Title = "Редагування суб'єкта для ПРРО";
                UiLocalizationBehavior.SetDataText(NameTextBox, existing.Name ?? string.Empty);
                UiLocalizationBehavior.SetDataText(TaxIdTextBox, existing.TaxId ?? string.Empty);
                // Selects index 1 when the existing type equals "LegalEntity", ignoring case. Any
                // other value, including null, selects index 0.
                TypeComboBox.SelectedIndex = string.Equals(existing.EntityType, "LegalEntity", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            // Focuses the name box and selects its text when the window opens, so typing replaces
            // a prefilled name.
            Loaded += delegate
            {
                NameTextBox.Focus();
                NameTextBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface) return;
            var background = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = background;
            LegalEntityPage.Background = background;
            LegalEntityPage.Margin = (Thickness)FindResource("ModernPageMargin");
            LegalEntityTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            LegalEntitySubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;
            // Clears locally set values so the surface style can apply. Padding is then set
            // locally again after the style.
            LegalEntityFormCard.ClearValue(Border.BackgroundProperty);
            LegalEntityFormCard.ClearValue(Border.BorderThicknessProperty);
            LegalEntityFormCard.ClearValue(Border.PaddingProperty);
            LegalEntityFormCard.Style = FindResource("ModernSurfaceStyle") as Style;
            LegalEntityFormCard.Padding = new Thickness(14);
            LegalEntityHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            LegalEntityHintCard.Padding = new Thickness(12);
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        public string EntityName { get; private set; }
        public string EntityType { get; private set; }
        public string TaxId { get; private set; }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e) { Save(); }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }
            // Return is intercepted in the preview phase, so pressing Enter in any field runs the
            // same validation as the Save button.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Save();
            }
        }

        private void Save()
        {
            // Only the name is required, and surrounding whitespace is trimmed. A name consisting
            // only of spaces is rejected.
            var name = (NameTextBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Вкажіть назву ФОП або юридичної особи.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }

            var item = TypeComboBox.SelectedItem as ComboBoxItem;
            EntityName = name;
            // The type comes from the selected item's Tag. It falls back to "FOP" when nothing is
            // selected or the Tag is not a string.
            EntityType = (item != null ? item.Tag as string : null) ?? "FOP";
            // The tax ID is trimmed but not validated, so it may be empty.
            TaxId = (TaxIdTextBox.Text ?? string.Empty).Trim();
            DialogResult = true;
        }
    }
}
