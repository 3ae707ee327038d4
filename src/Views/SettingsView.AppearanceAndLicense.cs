/*
 * Drives the appearance, license and tools sections of the settings screen. Appearance edits flow
 * from combo boxes and hex text boxes into a settings object, with a color dialog and live swatch
 * previews that tie each text box (named property name plus "Box") to a button whose Tag holds the
 * same property name. Category navigation shows one panel at a time and highlights its button.
 * License handlers call the license service or the trial entitlement, then refresh the status
 * widgets. The shared _trialActivationCancellation field marks a running trial request, and
 * LoadLicenseStatus reads it before touching the trial button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaBrush = System.Windows.Media.Brush;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using PrintDialog = System.Windows.Controls.PrintDialog;
using TextBlockAlias = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using OutPOSt.Security;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ColorDialog = System.Windows.Forms.ColorDialog;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using FormsDialogResult = System.Windows.Forms.DialogResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using TabControl = System.Windows.Controls.TabControl;
using UserControl = System.Windows.Controls.UserControl;

namespace OutPOSt.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Builds appearance settings from the editor controls in two layers: a theme/accent
        /// preset, then the combo box values and each color text box written over it. It throws
        /// FormatException at the first invalid color, so the caller gets no partial result and
        /// must catch it to show the message.
        /// </summary>
        private AppearanceSettings ReadAppearanceFromControls()
        {
            var theme = SelectedTag(ThemeComboBox, "Light");
            var accent = SelectedTag(AccentComboBox, "Blue");
            double fontSize;
            // Invariant culture makes "13" or "13.5" parse the same way whatever the system
            // decimal separator is. A tag that fails to parse falls back to 13.
            if (!double.TryParse(SelectedTag(FontSizeComboBox, "13"), NumberStyles.Float, CultureInfo.InvariantCulture, out fontSize))
            {
                fontSize = 13;
            }

            // The preset comes first so that any color property without a matching text box keeps
            // its preset value instead of being left unset.
            var settings = AppearanceSettingsService.CreatePreset(theme, accent);
            settings.InterfaceMode = SelectedTag(InterfaceModeComboBox, "Modern");
            settings.FontSize = fontSize;
            settings.BoldText = BoldFontCheckBox.IsChecked == true;
            settings.ButtonSize = SelectedTag(ButtonSizeComboBox, "Normal");

            foreach (var colorName in AppearanceSettingsService.ColorPropertyNames)
            {
                // Text boxes are found by naming convention: property name plus "Box". A property
                // with no such element is skipped rather than treated as an error.
                var box = FindName(colorName + "Box") as TextBox;
                if (box == null)
                {
                    continue;
                }
                // A null Text is treated as empty, and surrounding spaces are trimmed before
                // validation, so " #112233 " is accepted.
                var text = (box.Text ?? String.Empty).Trim();
                if (!AppearanceSettingsService.IsValidColor(text))
                {
                    // Aborts the whole read on the first bad field. Color boxes after this one are
                    // not validated.
                    throw new FormatException(
                        "Некоректний колір «" + text + "» у полі " + colorName +
                        ". Використовуйте формат #RRGGBB.");
                }
                AppearanceSettingsService.SetColor(settings, colorName, text);
            }
            return settings;
        }

        /// <summary>
        /// Writes each color from the settings into its text box, using empty text for a null
        /// color. It then refreshes every swatch explicitly, so previews are correct even if the
        /// text-changed handlers have not been attached yet.
        /// </summary>
        private void PopulateColorBoxes(AppearanceSettings settings)
        {
            foreach (var colorName in AppearanceSettingsService.ColorPropertyNames)
            {
                var box = FindName(colorName + "Box") as TextBox;
                if (box == null)
                {
                    continue;
                }
                box.Text = AppearanceSettingsService.GetColor(settings, colorName) ?? String.Empty;
            }
            UpdateAllColorButtonPreviews();
        }

        private void LoadPresetPaletteButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Fills only the color boxes from the preset for the current theme and accent. The
            // combo boxes are left as they are, and nothing is saved until the user applies.
            var settings = AppearanceSettingsService.CreatePreset(SelectedTag(ThemeComboBox, "Light"), SelectedTag(AccentComboBox, "Blue"));
            PopulateColorBoxes(settings);
            AppearanceStatusText.Text = "Палітру базової теми завантажено в редактор. Натисніть «Застосувати», щоб зберегти її.";
        }

        /// <summary>
        /// Puts every appearance control back to its default. Colors come from CreateDefaultPreset
        /// rather than from CreatePreset with the reset theme and accent. Like the palette loader,
        /// it only prepares the editor and does not persist anything.
        /// </summary>
        private void ResetAppearanceButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectComboItemByTag(InterfaceModeComboBox, "Modern");
            SelectComboItemByTag(ThemeComboBox, "Light");
            SelectComboItemByTag(AccentComboBox, "Blue");
            SelectComboItemByTag(FontSizeComboBox, "13");
            SelectComboItemByTag(ButtonSizeComboBox, "Normal");
            BoldFontCheckBox.IsChecked = false;
            PopulateColorBoxes(AppearanceSettingsService.CreateDefaultPreset());
            UpdateInterfaceModeRestartText("Modern");
            AppearanceStatusText.Text = "Підготовлено сучасний інтерфейс зі стандартною світлою темою. Натисніть «Застосувати».";
        }

        private void ColorButton_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The clicked button's Tag holds the color property name that pairs it with its text
            // box. If the sender is not a button or has no tag, the lookup finds no box and the
            // handler returns.
            var propertyName = Convert.ToString(button == null ? null : button.Tag);
            var box = FindName(propertyName + "Box") as TextBox;
            if (box == null)
            {
                return;
            }

            // Uses the Windows Forms color dialog. FullOpen shows the custom-color area at once,
            // and AnyColor allows colors outside the basic palette.
            var dialog = new ColorDialog
            {
                FullOpen = true,
                AnyColor = true
            };
            // Seeds the dialog with the box's current color when it parses. Any conversion failure
            // is swallowed, so the dialog just opens with its own default color.
            try
            {
                if (AppearanceSettingsService.IsValidColor(box.Text))
                {
                    var existingColor = (Color)ColorConverter.ConvertFromString(box.Text.Trim());
                    // Only the RGB channels are carried over. Any alpha in the text is dropped, in
                    // line with the #RRGGBB format the reader expects.
                    dialog.Color = System.Drawing.Color.FromArgb(existingColor.R, existingColor.G, existingColor.B);
                }
            }
            catch
            {
            }

            // Cancelling leaves the text box unchanged.
            if (dialog.ShowDialog() != FormsDialogResult.OK)
            {
                return;
            }
            // Formats the choice as uppercase #RRGGBB: R=255, G=128, B=0 gives "#FF8000". Setting
            // Text raises TextChanged, which updates the swatch when the preview handlers are
            // attached.
            box.Text = "#" + dialog.Color.R.ToString("X2") +
                       dialog.Color.G.ToString("X2") +
                       dialog.Color.B.ToString("X2");
        }
        /// <summary>
        /// Stores each color box's property name in its Tag and subscribes the shared preview
        /// handler. Each call adds another subscription, so calling it more than once makes the
        /// handler run repeatedly per edit.
        /// </summary>
        private void AttachColorPreviewHandlers()
        {
            foreach (var colorName in AppearanceSettingsService.ColorPropertyNames)
            {
                var box = FindName(colorName + "Box") as TextBox;
                if (box == null) continue;
                box.Tag = colorName;
                box.TextChanged += ColorBox_OnTextChanged;
            }
        }

        private void ColorBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var box = sender as TextBox;
            // Without a Tag the name becomes empty, and UpdateColorButtonPreview returns at its
            // blank-name check.
            var propertyName = Convert.ToString(box == null ? null : box.Tag);
            UpdateColorButtonPreview(propertyName);
        }


        private void UpdateAllColorButtonPreviews()
        {
            foreach (var colorName in AppearanceSettingsService.ColorPropertyNames)
            {
                UpdateColorButtonPreview(colorName);
            }
        }

        /// <summary>
        /// Paints the swatch button for one color property from its text box. While the text is not
        /// a valid color, for example halfway through typing a hex value, the swatch keeps its last
        /// valid color.
        /// </summary>
        private void UpdateColorButtonPreview(string propertyName)
        {
            if (String.IsNullOrWhiteSpace(propertyName) || AppearanceCard == null)
            {
                return;
            }
            var box = FindName(propertyName + "Box") as TextBox;
            if (box == null || !AppearanceSettingsService.IsValidColor(box.Text))
            {
                return;
            }
            // The swatch is the first Button under AppearanceCard whose Tag equals the property
            // name, compared case-sensitively. Only realized visual children are searched, so
            // nothing is updated before the card's visual tree exists.
            var button = FindVisualChildren<Button>(AppearanceCard)
                .FirstOrDefault(x => String.Equals(Convert.ToString(x.Tag), propertyName, StringComparison.Ordinal));
            if (button == null)
            {
                return;
            }
            var color = (Color)ColorConverter.ConvertFromString(box.Text.Trim());
            button.Background = new SolidColorBrush(color);
            button.BorderBrush = new SolidColorBrush(color);
            button.BorderThickness = new Thickness(1);
            // Perceived brightness uses weights 0.299/0.587/0.114, scaled to 0–1. Yellow
            // (255,255,0) gives 0.886, so the text is black. Mid gray (128,128,128) gives 0.502
            // and blue (0,0,255) gives 0.114, so both get white text.
            var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
            button.Foreground = luminance >= 0.58 ? MediaBrushes.Black : MediaBrushes.White;
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each matching element before its
        /// descendants. Recursion goes through nested iterators, and a null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
        {
            if (root == null) yield break;
            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var typed = child as T;
                if (typed != null) yield return typed;
                foreach (var nested in FindVisualChildren<T>(child)) yield return nested;
            }
        }

        private void SettingsCategoryButton_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            ShowSettingsCategory(Convert.ToString(button == null ? null : button.Tag));
        }

        /// <summary>
        /// Opens the modules section only for a super admin. The false result tells the caller that
        /// nothing was shown.
        /// </summary>
        public bool OpenModulesSection()
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return false;
            }
            ShowSettingsCategory("Modules");
            return true;
        }

        /// <summary>
        /// Maps a dashboard request to a category. "License" always opens. "Backups" needs the
        /// backups.view permission. "Cloud" opens the Network panel only for a super admin with the
        /// director-network module enabled. Any other value returns false without changing the
        /// view.
        /// </summary>
        public bool OpenDashboardSection(string section)
        {
            if (section == "License")
            {
                ShowSettingsCategory("License");
                return true;
            }
            if (section == "Backups")
            {
                if (!PermissionService.Has(_currentUser, "backups.view"))
                {
                    return false;
                }

                ShowSettingsCategory("Backups");
                return true;
            }

            if (section != "Cloud" || _currentUser == null || !_currentUser.IsSuperAdmin ||
                !ModuleRuntime.IsEnabled("director-network"))
            {
                return false;
            }

            ShowSettingsCategory("Network");
            // The scroll is deferred to ContextIdle so layout has settled after the panel became
            // visible. Visibility and IsLoaded are checked again because the user may have
            // switched panels or the view may have been unloaded by then. The one-pixel-high rect
            // brings the card's top edge into view.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (NetworkPanel.Visibility == Visibility.Visible && IsLoaded)
                {
                    CloudSyncCard.BringIntoView(new Rect(0, 0, CloudSyncCard.ActualWidth, 1));
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
            return true;
        }

        private void ShowSettingsCategory(string category)
        {
            // "RetailPrice" is an alias. Both the retail price and purchase posting panels are
            // shown for "PurchasePosting", and that category's button gets the highlight.
            if (category == "RetailPrice")
            {
                category = "PurchasePosting";
            }

            _selectedSettingsCategory = category ?? "Theme";
            // The receipt and payroll hosts create their views lazily on first display and keep
            // them afterwards. Payroll stays collapsed for anyone who is not a super admin, even
            // when that category is requested.
            ReceiptPrintSettingsHost.Visibility = category == "ReceiptPrinting" ? Visibility.Visible : Visibility.Collapsed;
            if (ReceiptPrintSettingsHost.Visibility == Visibility.Visible && ReceiptPrintSettingsHost.Content == null)
            {
                ReceiptPrintSettingsHost.Content = new ReceiptPrintSettingsView(_currentUser);
            }

            PayrollSettingsHost.Visibility = category == "Payroll" && _currentUser?.IsSuperAdmin == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (PayrollSettingsHost.Visibility == Visibility.Visible && PayrollSettingsHost.Content == null)
            {
                PayrollSettingsHost.Content = new PayrollPolicySettingsView(_currentUser);
            }
            ThemePanel.Visibility = category == "Theme" ? Visibility.Visible : Visibility.Collapsed;
            LanguagePanel.Visibility = category == "Language" ? Visibility.Visible : Visibility.Collapsed;
            RetailPricePanel.Visibility = category == "PurchasePosting" ? Visibility.Visible : Visibility.Collapsed;
            PurchasePostingPanel.Visibility = category == "PurchasePosting" ? Visibility.Visible : Visibility.Collapsed;
            MainMenuPanel.Visibility = category == "MainMenu" ? Visibility.Visible : Visibility.Collapsed;
            StockControlPanel.Visibility = category == "StockControl" ? Visibility.Visible : Visibility.Collapsed;
            ModulesPanel.Visibility = category == "Modules" ? Visibility.Visible : Visibility.Collapsed;
            LicensePanel.Visibility = category == "License" ? Visibility.Visible : Visibility.Collapsed;
            UsersPanel.Visibility = category == "Users" ? Visibility.Visible : Visibility.Collapsed;
            TransferPanel.Visibility = category == "Transfer" ? Visibility.Visible : Visibility.Collapsed;
            BackupPanel.Visibility = category == "Backups" ? Visibility.Visible : Visibility.Collapsed;
            FiscalPanel.Visibility = category == "Fiscal" ? Visibility.Visible : Visibility.Collapsed;
            MiniT400Panel.Visibility = category == "MiniT400" ? Visibility.Visible : Visibility.Collapsed;
            NetworkPanel.Visibility = category == "Network" ? Visibility.Visible : Visibility.Collapsed;
            AccountingPanel.Visibility = category == "Accounting" ? Visibility.Visible : Visibility.Collapsed;
            MaintenancePanel.Visibility = category == "Maintenance" ? Visibility.Visible : Visibility.Collapsed;
            AboutPanel.Visibility = category == "About" ? Visibility.Visible : Visibility.Collapsed;
            // Each switch starts the new panel scrolled to the top.
            SettingsScrollViewer.ScrollToTop();

            // Resets every category button to the unselected look before highlighting one. Modern
            // mode uses a transparent background, classic mode uses SecondaryBrush.
            foreach (var item in SettingsCategoryButtons())
            {
                item.Background = _modernInterface
                    ? MediaBrushes.Transparent
                    : FindResource("SecondaryBrush") as MediaBrush;
                item.Foreground = FindResource("TextBrush") as MediaBrush;
                item.FontWeight = FontWeights.Normal;
            }

            // Tags are matched case-insensitively against the possibly rewritten category. If no
            // button matches, none is highlighted.
            var selected = SettingsCategoryButtons()
                .FirstOrDefault(x => String.Equals(Convert.ToString(x.Tag), category, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                selected.Background = FindResource("AccentBrush") as MediaBrush;
                selected.Foreground = FindResource("AccentTextBrush") as MediaBrush;
                selected.FontWeight = FontWeights.SemiBold;
            }

            UpdateTrialDisplayTimer();
            EnsureSelectedCategoryLoadedAsync();
        }

        /// <summary>
        /// Reads the license status once and refreshes every license widget from it. If anything
        /// throws, the status line shows a failure and the exception message, and widgets updated
        /// before the failure keep their new values.
        /// </summary>
        private void LoadLicenseStatus()
        {
            try
            {
                var status = _licenseService.GetStatus();
                TrialAccessCard.Visibility = DesktopEntitlement.IsPolicyEnabled && !status.IsActivated
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // While a trial request is running, the trial button's label and enabled state are
                // left alone so a refresh cannot re-enable it mid-request. In an automated test
                // context the button stays disabled.
                if (_trialActivationCancellation == null)
                {
                    ActivateTrialButton.Content = LocalizationService.T(status.State == OutpostLicenseState.TrialActivationRequired
                        ? "Активувати 7 днів"
                        : "Звірити доступ через сервер");
                    ActivateTrialButton.IsEnabled = !Database.IsAutomatedTestContext;
                }
                LicenseComputerIdText.Text = status.ComputerId ?? String.Empty;
                // Both self-test buttons are enabled only for an activated license, since the full
                // self-test writes a test purchase.
                RunAutomatedSelfTestButton.IsEnabled = status.IsActivated;
                RunReleaseCandidateGateButton.IsEnabled = status.IsActivated;
                if (!status.IsActivated)
                {
                    AutomatedSelfTestStatusText.Text = "Повний regression Self-Test містить тестовий запис закупівлі й доступний після активації.";
                    ReleaseCandidateStatusText.Text = "RC gate містить повний Self-Test і доступний після активації.";
                }
                else
                {
                    // After activation, only the hint texts this method wrote for the
                    // non-activated state are cleared, recognised by their prefixes. Any other
                    // status text in these fields is kept.
                    if ((AutomatedSelfTestStatusText.Text ?? String.Empty).StartsWith("Повний regression", StringComparison.Ordinal))
                    {
                        AutomatedSelfTestStatusText.Text = String.Empty;
                    }
                    if ((ReleaseCandidateStatusText.Text ?? String.Empty).StartsWith("RC gate містить", StringComparison.Ordinal))
                    {
                        ReleaseCandidateStatusText.Text = String.Empty;
                    }
                }

                // Maps each license state to a label and brush: success for active states, error
                // for wrong-PC, invalid or expired, warning otherwise. The default branch covers
                // any state not listed.
                switch (status.State)
                {
                    case OutpostLicenseState.Activated:
                        LicenseStatusText.Text = "Активовано";
                        LicenseStatusText.Foreground = FindResource("SuccessBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.WrongComputer:
                        LicenseStatusText.Text = "Ключ видано для іншого ПК";
                        LicenseStatusText.Foreground = FindResource("ErrorBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.Invalid:
                        LicenseStatusText.Text = "Ключ пошкоджений або недійсний";
                        LicenseStatusText.Foreground = FindResource("ErrorBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.TrialActive:
                        LicenseStatusText.Text = LocalizationService.T("Пробний доступ активний");
                        LicenseStatusText.Foreground = FindResource("SuccessBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.TrialActivationRequired:
                        LicenseStatusText.Text = LocalizationService.T("Потрібна активація");
                        LicenseStatusText.Foreground = FindResource("WarningTextBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.TrialExpired:
                        LicenseStatusText.Text = LocalizationService.T("Пробний доступ завершено");
                        LicenseStatusText.Foreground = FindResource("ErrorBrush") as MediaBrush;
                        break;
                    case OutpostLicenseState.TrialClockReview:
                        LicenseStatusText.Text = LocalizationService.T("Потрібна звірка часу");
                        LicenseStatusText.Foreground = FindResource("WarningTextBrush") as MediaBrush;
                        break;
                    default:
                        LicenseStatusText.Text = "Демонстраційний режим";
                        LicenseStatusText.Foreground = FindResource("WarningTextBrush") as MediaBrush;
                        break;
                }

                // Without a license object only the service message is shown.
                if (status.License == null)
                {
                    LicenseDetailsText.Text = status.Message;
                    return;
                }

                // An empty module list is shown as a placeholder instead of a blank.
                var modules = String.IsNullOrWhiteSpace(status.License.Modules) ? "не вказано" : status.License.Modules;
                UiLocalizationBehavior.SetDataText(LicenseDetailsText,
                    status.Message + Environment.NewLine +
                    LocalizationService.T("Ліцензія: ") + status.License.LicenseId +
                    LocalizationService.T(" · Власник: ") + (String.IsNullOrWhiteSpace(status.License.CustomerName) ? "—" : status.License.CustomerName) +
                    LocalizationService.T(" · Повна версія · Модулі ліцензії: ") + modules +
                    LocalizationService.T(" · Безстроково · Оновлення без обмежень"));
            }
            catch (Exception ex)
            {
                LicenseStatusText.Text = "Не вдалося перевірити ліцензію";
                LicenseDetailsText.Text = ex.Message;
            }
        }

        private void CopyComputerIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Refreshes the status first so the copied ID is the current one, not what was loaded
            // earlier.
            LoadLicenseStatus();
            try
            {
                System.Windows.Clipboard.SetText(LicenseComputerIdText.Text ?? String.Empty);
                MessageBox.Show(Window.GetWindow(this), "Computer ID скопійовано. Надішліть його розробнику OutPOSt для створення ключа.",
                    "Ліцензія", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Не вдалося скопіювати ID.\n\n" + ex.Message,
                    "Ліцензія", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts a server-checked trial activation. The field blocks a second concurrent request,
        /// and the local cancellation variable ensures the finally block disposes the same source
        /// this call created.
        /// </summary>
        private async void ActivateTrialButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_trialActivationCancellation != null)
            {
                return;
            }

            var cancellation = new CancellationTokenSource();
            _trialActivationCancellation = cancellation;
            ActivateTrialButton.IsEnabled = false;
            CancelTrialActivationButton.Visibility = Visibility.Visible;
            TrialActivationProgressText.Text = LocalizationService.T("Звіряємо доступ із сервером…");
            try
            {
                // The await resumes on the UI thread, so the texts and module settings after it
                // can be updated directly.
                var decision = await DesktopEntitlement.ActivateTrialAsync(cancellation.Token);
                TrialActivationProgressText.Text = DesktopEntitlement.Message(decision);
                LoadModuleSettings();
            }
            catch (OperationCanceledException)
            {
                // Reached when the cancel button fires the token and the entitlement call observes
                // it.
                TrialActivationProgressText.Text = LocalizationService.T("Перевірку перервано. Повторний запит поверне той самий пробний період.");
            }
            catch (Exception)
            {
                TrialActivationProgressText.Text = LocalizationService.T("Не вдалося активувати доступ. Перевірте інтернет і повторіть. Дані магазину збережені.");
            }
            finally
            {
                // The field is cleared before LoadLicenseStatus so that call restores the trial
                // button's label and enabled state.
                _trialActivationCancellation = null;
                cancellation.Dispose();
                CancelTrialActivationButton.Visibility = Visibility.Collapsed;
                LoadLicenseStatus();
            }
        }

        private void CancelTrialActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Does nothing when no trial request is running.
            _trialActivationCancellation?.Cancel();
        }

        /// <summary>
        /// Activates from the typed key. The key box is cleared only on success, so a rejected key
        /// stays in place for correction, and the service's exception message is shown as the
        /// reason.
        /// </summary>
        private void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var status = _licenseService.Activate(LicenseKeyTextBox.Text);
                LicenseKeyTextBox.Clear();
                LoadLicenseStatus();
                LoadModuleSettings();
                MessageBox.Show(Window.GetWindow(this), status.Message, "OutPOSt активовано",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ключ не прийнято",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow as key activation, but reads the license from a chosen file. Closing the
        /// picker without a file does nothing.
        /// </summary>
        private void ImportLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Оберіть ліцензію OutPOSt",
                Filter = "Ліцензія OutPOSt (*.outpost-license)|*.outpost-license|Текстовий файл (*.txt)|*.txt|Усі файли (*.*)|*.*"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var status = _licenseService.ActivateFromFile(dialog.FileName);
                LoadLicenseStatus();
                LoadModuleSettings();
                MessageBox.Show(Window.GetWindow(this), status.Message, "OutPOSt активовано",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Файл не прийнято",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Non-super-admins are ignored silently. The confirmation defaults to No, so pressing
        /// Enter does not remove the activation.
        /// </summary>
        private void RemoveLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_currentUser == null || !_currentUser.IsSuperAdmin)
            {
                return;
            }

            if (MessageBox.Show(Window.GetWindow(this),
                    "Видалити локальну активацію з цього ПК?\n\nБаза й історія залишаться без змін, але запис закупівель буде заблоковано до повторної активації.",
                    "Видалення активації", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _licenseService.RemoveLicense();
                LicenseKeyTextBox.Clear();
                LoadLicenseStatus();
                LoadModuleSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Ліцензія",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenExportsFolderButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the export folder in Explorer.
            Process.Start("explorer.exe", AppPaths.ExportDirectory);
        }

        private void OpenHelpButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Shows help as a modal dialog owned by this view's window.
            var help = new HelpWindow(null)
            {
                Owner = Window.GetWindow(this)
            };
            help.ShowDialog();
        }

        /// <summary>
        /// Exports products to an .xlsx file chosen by the user, after a permission check. The
        /// suggested name embeds the current local time as year-month-day_hour-minute.
        /// </summary>
        private async void ExportProductsExcelButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!RequirePermission("products.excel_export", "експорт товарів у Excel"))
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Експорт товарів OutPOSt у Excel",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                InitialDirectory = AppPaths.ExportDirectory,
                FileName = "OutPOSt-Товари-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".xlsx"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The button is disabled and a wait cursor set for the duration so the export
                // cannot be started twice.
                ExportProductsExcelButton.IsEnabled = false;
                Mouse.OverrideCursor = Cursors.Wait;
                ProductExcelStatusText.Text = "Експорт товарів…";

                // The export runs on a pool thread to keep the UI responsive. The result is used
                // after the await, back on the UI thread.
                var result = await Task.Run(() => _productExcelService.Export(dialog.FileName));
                ProductExcelStatusText.Text = "Експортовано товарів: " + result.ProductCount +
                                              ". Файл: " + result.FilePath;
                MessageBox.Show(Window.GetWindow(this),
                    "Експорт завершено.\n\nТоварів: " + result.ProductCount + "\n\n" + result.FilePath,
                    "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ProductExcelStatusText.Text = "Помилка експорту.";
                MessageBox.Show(Window.GetWindow(this), "Не вдалося експортувати товари.\n\n" + ex.Message,
                    "Товари → Excel", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The cursor is always restored. The button is re-enabled from the permission
                // again rather than simply turned back on.
                Mouse.OverrideCursor = null;
                ExportProductsExcelButton.IsEnabled = PermissionService.Has(_currentUser, "products.excel_export");
            }
        }
    }
}
