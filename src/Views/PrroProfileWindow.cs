/*
 * Edits a fiscal profile in a modal dialog, for either a new profile or an existing one, with each
 * profile tied to one legal entity. The constructor fills the entity list and, when editing,
 * preloads the fields. Save checks the entity and the name, then copies the trimmed values into
 * the public read-only properties and sets DialogResult to true. The caller should read those
 * properties only after ShowDialog returns true. Enter and Escape map to Save and Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public partial class PrroProfileWindow : Window
    {
        private readonly bool _modernInterface;
        /// <summary>
        /// Passes a null profile to the main constructor, which puts the dialog in create mode.
        /// </summary>
        public PrroProfileWindow(IEnumerable<LegalEntityRecord> entities)
            : this(entities, null)
        {
        }

        public PrroProfileWindow(IEnumerable<LegalEntityRecord> entities, FiscalProfile existing)
        {
            InitializeComponent();
            _modernInterface = OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // Keeps active entities, and also the entity of the profile being edited even if it is
            // inactive, so an existing profile can still show its entity. A null list gives an
            // empty combo.
            var rows = (entities ?? Enumerable.Empty<LegalEntityRecord>())
                .Where(x => x.IsActive || (existing != null && x.Id == existing.LegalEntityId))
                .ToList();
            EntityComboBox.ItemsSource = rows;

            if (existing == null)
            {
                // With no active entities, nothing is selected and Save later shows the warning to
                // create one first.
                if (rows.Count > 0)
                    EntityComboBox.SelectedIndex = 0;
            }
            else
            {
                Title = "Редагування native ПРРО";
                // If the profile's entity is not in the supplied list, FirstOrDefault gives null,
                // the combo stays empty and Save refuses.
                EntityComboBox.SelectedItem = rows.FirstOrDefault(x => x.Id == existing.LegalEntityId);
                OutPOSt.Infrastructure.UiLocalizationBehavior.SetDataText(NameTextBox, existing.Name ?? string.Empty);
                FiscalNumberTextBox.Text = existing.FiscalNumber ?? string.Empty;
                ConfigKeyTextBox.Text = existing.ProviderConfigKey ?? string.Empty;
                DefaultCheckBox.IsChecked = existing.IsDefault;
                // In edit mode the box shows the stored flag but is locked, so IsDefault comes
                // back unchanged from existing.IsDefault.
                DefaultCheckBox.IsEnabled = false;
                DefaultCheckBox.Content = "ПРРО за замовчуванням змінюється окремою кнопкою в Control Center";
            }

            // Focus is set once the window has loaded, so the cursor lands in the name field when
            // the dialog appears.
            Loaded += delegate
            {
                NameTextBox.Focus();
            };
        }

        /// <summary>
        /// Classic mode keeps the XAML look as declared. Modern mode swaps in brushes and styles
        /// from resources, and FindResource throws if a key is missing.
        /// </summary>
        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
                return;

            var pageBrush = FindResource("BgBrush") as System.Windows.Media.Brush;
            Background = pageBrush;
            PrroProfilePage.Background = pageBrush;
            PrroProfilePage.Margin = (Thickness)FindResource("ModernPageMargin");
            PrroProfileTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            PrroProfileSubtitleText.Style = FindResource("ModernCaptionTextStyle") as Style;

            // In WPF, values set locally outrank style setters, so the card's XAML background,
            // border and padding are cleared before the surface style can apply. Padding is then
            // set locally again.
            PrroProfileFormCard.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
            PrroProfileFormCard.ClearValue(System.Windows.Controls.Border.BorderThicknessProperty);
            PrroProfileFormCard.ClearValue(System.Windows.Controls.Border.PaddingProperty);
            PrroProfileFormCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PrroProfileFormCard.Padding = new Thickness(14);

            PrroProfileHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            PrroProfileHintCard.Padding = new Thickness(12);

            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        /// <summary>
        /// These are set only by a successful Save. After Cancel or Escape they keep their
        /// defaults.
        /// </summary>
        public long LegalEntityId { get; private set; }
        public string ProfileName { get; private set; }
        public string FiscalNumber { get; private set; }
        public string ProviderConfigKey { get; private set; }
        public bool IsDefault { get; private set; }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// PreviewKeyDown runs before the focused control sees the key, so Enter saves even while
        /// typing in a text box.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Save();
            }
        }

        private void Save()
        {
            // Gives null when nothing is selected, which covers an empty list.
            var entity = EntityComboBox.SelectedItem as LegalEntityRecord;
            if (entity == null)
            {
                MessageBox.Show("Спочатку створіть активного ФОП/юридичну особу.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The name is trimmed first, so a name made only of spaces counts as empty.
            var name = (NameTextBox.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Вкажіть назву ПРРО профілю.", "Native ПРРО", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameTextBox.Focus();
                return;
            }

            LegalEntityId = entity.Id;
            ProfileName = name;
            // Fiscal number and config key are optional and may come back as empty strings.
            FiscalNumber = (FiscalNumberTextBox.Text ?? string.Empty).Trim();
            ProviderConfigKey = (ConfigKeyTextBox.Text ?? string.Empty).Trim();
            // IsChecked is a nullable bool, and a null or indeterminate state counts as false.
            IsDefault = DefaultCheckBox.IsChecked == true;
            // On a window opened with ShowDialog, this closes it and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
