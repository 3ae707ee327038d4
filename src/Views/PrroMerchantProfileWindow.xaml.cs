/*
 * Dialog for creating or editing a merchant profile tied to a legal entity. The constructor fills
 * the entity list and the text boxes, either from an existing record or with defaults for a new
 * profile. After ShowDialog returns, the caller reads the trimmed values through the public
 * properties. The Save handler sets DialogResult to true only when an entity is selected and both
 * the name and the provider key are non-empty. The modern styling runs once, right after
 * InitializeComponent, because it restyles controls that only exist from that point on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Compact native editor for local PRRO merchant profiles.
    /// </summary>
    public partial class PrroMerchantProfileWindow : Window
    {
        /// <summary>
        /// Read once at construction, so changing the appearance setting later does not restyle a
        /// window that is already open.
        /// </summary>
        private readonly bool _modernInterface;

        /// <summary>
        /// Create mode: chains to the main constructor with no existing profile.
        /// </summary>
        public PrroMerchantProfileWindow(IEnumerable<LegalEntityRecord> entities)
            : this(entities, null)
        {
        }

        public PrroMerchantProfileWindow(IEnumerable<LegalEntityRecord> entities,
                                         PrroMerchantProfileRecord existing)
        {
            InitializeComponent();
            _modernInterface = AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();

            // Only active entities are offered, but the entity of the profile being edited stays
            // listed even when inactive, so SelectedValue can still match it. A null sequence
            // gives an empty list.
            EntityBox.ItemsSource = (entities ?? Enumerable.Empty<LegalEntityRecord>())
                .Where(x => x.IsActive || (existing != null && x.Id == existing.LegalEntityId))
                .ToList();

            if (existing == null)
            {
                if (EntityBox.Items.Count > 0) EntityBox.SelectedIndex = 0;
                // A new profile gets a unique default key: "merchant-" followed by 32 hex digits,
                // since format "N" drops the dashes.
                ProviderKeyBox.Text = "merchant-" + Guid.NewGuid().ToString("N");
            }
            else
            {
                // If no listed item matches this id, nothing is selected and Save refuses with the
                // entity error.
                EntityBox.SelectedValue = existing.LegalEntityId;
                UiLocalizationBehavior.SetDataText(NameBox, existing.Name ?? string.Empty);
                ProviderKeyBox.Text = existing.ProviderKey ?? string.Empty;
                MerchantLabelBox.Text = existing.MerchantLabel ?? string.Empty;
                TerminalLabelBox.Text = existing.TerminalLabel ?? string.Empty;
            }

            // Focus is deferred to Loaded, when the window and its controls are shown.
            Loaded += delegate
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        private void ApplyInterfaceMode()
        {
            if (!_modernInterface)
            {
                return;
            }

            Brush windowBackground = FindResource("BgBrush") as Brush;
            Background = windowBackground;
            MerchantProfilePage.Background = windowBackground;
            MerchantProfilePage.Margin = (Thickness)FindResource("ModernPageMargin");
            MerchantProfileTitleText.Style = FindResource("ModernPageTitleTextStyle") as Style;
            MerchantProfileTitleText.FontSize = 24.0;
            MerchantProfileHintCard.Style = FindResource("ModernSurfaceStyle") as Style;
            MerchantProfileHintCard.Padding = new Thickness(12.0);
            CancelButton.Style = FindResource("ModernSecondaryButtonStyle") as Style;
            SaveButton.Style = FindResource("ModernButtonStyle") as Style;
        }

        public long LegalEntityId
        {
            // Convert.ToInt64 turns a null SelectedValue into 0, so read this only after the
            // dialog returned true.
            get { return Convert.ToInt64(EntityBox.SelectedValue); }
        }

        public string ProfileName
        {
            // Trimmed, so whitespace-only input counts as empty in the Save checks.
            get { return (NameBox.Text ?? string.Empty).Trim(); }
        }

        public string ProviderKey
        {
            get { return (ProviderKeyBox.Text ?? string.Empty).Trim(); }
        }

        public string MerchantLabel
        {
            get { return (MerchantLabelBox.Text ?? string.Empty).Trim(); }
        }

        public string TerminalLabel
        {
            get { return (TerminalLabelBox.Text ?? string.Empty).Trim(); }
        }

        private void SaveButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The old error is cleared first. The checks then run in order and stop at the first
            // failure, focusing the box that needs input.
            ErrorText.Text = string.Empty;
            if (EntityBox.SelectedItem == null)
            {
                ErrorText.Text = "Виберіть ФОП/юр. особу.";
                return;
            }
            if (ProfileName.Length == 0)
            {
                ErrorText.Text = "Вкажіть назву merchant-профілю.";
                NameBox.Focus();
                return;
            }
            if (ProviderKey.Length == 0)
            {
                ErrorText.Text = "Provider key не може бути порожнім.";
                ProviderKeyBox.Focus();
                return;
            }
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
