/*
 * PromotionEditWindow is a modal form. It copies a Promotion into input controls. On save it
 * copies the inputs back, passes the object to PromotionManagementRepository.Save, exposes the
 * returned id and closes with DialogResult true. Its static Field and Number helpers are reused by
 * the workspace view. PromotionsLoyaltyWorkspaceView builds four tabs: promotions, loyalty history
 * with CSV export and manual bonus correction, bonus program settings, and promotion statistics.
 * Each button made by Add, and the grid double-click, runs through Safe, so exceptions become a
 * status message and a log entry. Promotions and settings load on Loaded. History and statistics
 * load only on their buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>Editor of one promotion; also lends its field and number helpers to the sale benefits window.</summary>
    public sealed class PromotionEditWindow : Window
    {
        /// <summary>
        /// The object passed in is edited in place on save, so the caller's instance carries the
        /// new values.
        /// </summary>
        private readonly Promotion _promotion;
        private readonly TextBox _name = new TextBox { MaxLength = 200 };
        private readonly ComboBox _scope = new ComboBox();
        private readonly ComboBox _target = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id", IsTextSearchEnabled = true };
        private readonly ComboBox _type = new ComboBox();
        private readonly TextBox _value = new TextBox();
        private readonly TextBox _minimum = new TextBox();
        private readonly ComboBox _group = new ComboBox { DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        private readonly TextBox _code = new TextBox { MaxLength = 64 };
        private readonly DatePicker _starts = new DatePicker();
        private readonly DatePicker _ends = new DatePicker();
        private readonly CheckBox _active = new CheckBox { Content = LocalizationService.T("Активна"), Margin = new Thickness(0, 10, 0, 0) };
        private readonly TextBlock _error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Both arrays run parallel to the captions given to _scope and _type in the constructor. A
        /// combo index is used directly as an index into these arrays, so their orders must stay in
        /// step.
        /// </summary>
        private static readonly string[] Scopes = { "All", "Category", "Product" };
        private static readonly string[] Types = { "Percent", "Amount", "FixedPrice" };

        public long SavedPromotionId { get; private set; }

        /// <summary>Adds a caption and its input to a panel.</summary>
        public static void Field(Panel panel, string caption, FrameworkElement input)
        {
            panel.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T(caption), 12, false, "MutedBrush"));
            input.Margin = new Thickness(0, 2, 0, 8);
            panel.Children.Add(input);
        }

        /// <summary>A number typed with a point or a comma; an empty box is zero.</summary>
        public static decimal Number(string text)
        {
            // Spaces are removed and commas become points before an invariant-culture parse.
            // Example: "1 234,5" becomes "1234.5" and gives 1234.5. A comma can therefore only act
            // as a decimal separator: "1,234.5" becomes "1.234.5" and is rejected.
            string raw = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.');
            if (raw.Length == 0) return 0m;
            decimal value;
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                throw new InvalidOperationException(LocalizationService.T("Вкажіть коректне число."));
            return value;
        }

        public PromotionEditWindow(Promotion promotion, User user)
        {
            // A null argument starts a new promotion. The title then depends on whether the Id is
            // above zero.
            _promotion = promotion ?? new Promotion();
            Title = LocalizationService.T(_promotion.Id > 0 ? "Акція" : "Нова акція");
            Width = 460;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = ModernWorkspaceUi.Brush("BgBrush");
            var root = new DockPanel { Margin = new Thickness(14) };
            Content = root;
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var body = new StackPanel();
            root.Children.Add(ModernWorkspaceUi.Scroll(body));

            _scope.ItemsSource = new[] { LocalizationService.T("Усі товари"), LocalizationService.T("Категорія"), LocalizationService.T("Товар") };
            _type.ItemsSource = new[] { LocalizationService.T("Відсоток"), LocalizationService.T("Сума на одиницю"), LocalizationService.T("Фіксована ціна") };
            Field(body, "Назва", _name);
            Field(body, "Область дії", _scope);
            Field(body, "Категорія або товар", _target);
            Field(body, "Тип знижки", _type);
            Field(body, "Значення", _value);
            Field(body, "Мінімальна кількість", _minimum);
            Field(body, "Група клієнтів (необов'язково)", _group);
            Field(body, "Промокод (необов'язково)", _code);
            Field(body, "Діє з", _starts);
            Field(body, "Діє до (необов'язково)", _ends);
            body.Children.Add(_active);
            _error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            body.Children.Add(_error);

            var groups = new List<CustomerGroup> { new CustomerGroup { Id = 0, Name = LocalizationService.T("Усі клієнти") } };
            // The list holds active groups plus the promotion's current group even if it is
            // inactive, so opening an existing promotion still shows its group. Id 0 is a
            // placeholder meaning all customers.
            groups.AddRange(new OptionalModulesRepository().GetCustomerGroups().Where(x => x.IsActive || x.Id == _promotion.CustomerGroupId));
            _group.ItemsSource = groups;
            // Attached before the scope is set, so setting SelectedIndex also runs LoadTargets.
            // The explicit call that follows guarantees _target has items before its SelectedValue
            // is assigned; otherwise the stored ScopeId would match nothing.
            _scope.SelectionChanged += (s, e) => LoadTargets();

            _name.Text = _promotion.Name ?? string.Empty;
            // An unknown or missing scope type gives IndexOf -1, which Math.Max turns into 0, that
            // is "All". The discount type below is handled the same way.
            _scope.SelectedIndex = Math.Max(0, Array.IndexOf(Scopes, _promotion.ScopeType ?? "All"));
            LoadTargets();
            _target.SelectedValue = _promotion.ScopeId;
            _type.SelectedIndex = Math.Max(0, Array.IndexOf(Types, _promotion.DiscountType ?? "Percent"));
            _value.Text = _promotion.DiscountValue.ToString("0.##");
            _minimum.Text = _promotion.MinimumQuantity.ToString("0.###");
            // A null group maps to the boxed long 0 of the placeholder entry.
            _group.SelectedValue = _promotion.CustomerGroupId ?? 0L;
            _code.Text = _promotion.PromoCode ?? string.Empty;
            _starts.SelectedDate = _promotion.StartsAt;
            _ends.SelectedDate = _promotion.EndsAt;
            _active.IsChecked = _promotion.IsActive;

            buttons.Children.Add(ModernWorkspaceUi.Button(LocalizationService.T("Скасувати"), Close));
            buttons.Children.Add(ModernWorkspaceUi.Button(LocalizationService.T("Зберегти"), () =>
            {
                try
                {
                    // Fields are written one by one before Save. If Number throws on a later box,
                    // the fields already written stay on the caller's object, and the error text
                    // is shown instead.
                    _promotion.Name = _name.Text;
                    _promotion.ScopeType = Scopes[Math.Max(0, _scope.SelectedIndex)];
                    // With a Category or Product scope but no target picked, or a value that is
                    // not a long, ScopeId becomes null.
                    _promotion.ScopeId = _promotion.ScopeType == "All" ? null : _target.SelectedValue as long?;
                    _promotion.DiscountType = Types[Math.Max(0, _type.SelectedIndex)];
                    _promotion.DiscountValue = Number(_value.Text);
                    _promotion.MinimumQuantity = Number(_minimum.Text);
                    // The placeholder 0 is stored as null, meaning no customer group.
                    long group = _group.SelectedValue is long id ? id : 0L;
                    _promotion.CustomerGroupId = group > 0 ? group : (long?)null;
                    _promotion.PromoCode = _code.Text;
                    // An empty start date is saved as today; an empty end date stays null.
                    _promotion.StartsAt = _starts.SelectedDate ?? DateTime.Today;
                    _promotion.EndsAt = _ends.SelectedDate;
                    _promotion.IsActive = _active.IsChecked == true;
                    // A null user is saved with id 0.
                    SavedPromotionId = new PromotionManagementRepository().Save(_promotion, user?.Id ?? 0);
                    // Setting DialogResult closes the modal window. This line is reached only if
                    // Save did not throw.
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    // The error stays in the window so the user can correct the input and save
                    // again.
                    _error.Text = LocalizationService.T(ex.Message);
                }
            }, true));
        }

        private void LoadTargets()
        {
            // Each scope change queries a new ProductRepository. The product list is a search with
            // empty text and 1000 as its second argument.
            string scope = Scopes[Math.Max(0, _scope.SelectedIndex)];
            // For "All" the target box is disabled and emptied, which matches ScopeId being saved
            // as null.
            _target.IsEnabled = scope != "All";
            if (scope == "Category")
                _target.ItemsSource = new ProductRepository().GetCategories();
            else if (scope == "Product")
                _target.ItemsSource = new ProductRepository().Search(string.Empty, 1000);
            else
                _target.ItemsSource = null;
        }
    }

    /// <summary>
    /// Promotions, customer bonuses, bonus program settings and promotion statistics of the
    /// «Акції та лояльність» module.
    /// </summary>
    public sealed class PromotionsLoyaltyWorkspaceView : UserControl
    {
        private readonly User _user;
        private readonly PromotionManagementRepository _promotions = new PromotionManagementRepository();
        private readonly LoyaltyProgramRepository _loyalty = new LoyaltyProgramRepository();
        /// <summary>
        /// The arguments go in threes: caption, property path with an optional format after "|",
        /// and width.
        /// </summary>
        private readonly DataGrid _promotionGrid = ModernWorkspaceUi.Table("Назва", "Name", "*", "Область", "ScopeType", "90", "Тип", "DiscountType", "90",
            "Знижка", "DiscountValue|0.##", "80", "Від", "StartsAt|dd.MM.yyyy", "95", "До", "EndsAt|dd.MM.yyyy", "95", "Промокод", "PromoCode", "100", "Активна", "IsActive", "70");
        private readonly DataGrid _historyGrid = ModernWorkspaceUi.Table("Час", "CreatedAt|dd.MM.yyyy HH:mm", "130", "Клієнт", "CustomerName", "*", "Чек", "SaleNumber", "110",
            "Операція", "OperationDisplay", "170", "Бонуси", "Amount|N2", "90", "Коментар", "Comment", "*", "Користувач", "UserName", "120");
        private readonly DataGrid _statisticsGrid = ModernWorkspaceUi.Table("Акція", "Name", "*", "Чеків", "ReceiptCount", "80", "Знижка акції", "DiscountAmount|N2", "120",
            "Виручка чеків з акцією", "NetRevenue|N2", "170");
        /// <summary>
        /// Both date ranges default to the last 30 days through today, taken when the view is
        /// constructed.
        /// </summary>
        private readonly DatePicker _historyFrom = new DatePicker { SelectedDate = DateTime.Today.AddDays(-30), Width = 130 };
        private readonly DatePicker _historyTo = new DatePicker { SelectedDate = DateTime.Today, Width = 130 };
        private readonly TextBox _historySearch = new TextBox { Width = 200 };
        private readonly DatePicker _statsFrom = new DatePicker { SelectedDate = DateTime.Today.AddDays(-30), Width = 130 };
        private readonly DatePicker _statsTo = new DatePicker { SelectedDate = DateTime.Today, Width = 130 };
        private readonly CheckBox _enabled = new CheckBox { Content = LocalizationService.T("Бонусну програму увімкнено") };
        private readonly TextBox _earn = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBox _maximum = new TextBox { Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        /// <summary>
        /// Holds the last loaded history so that ExportHistory writes exactly the rows on screen.
        /// </summary>
        private List<LoyaltyHistoryRow> _history = new List<LoyaltyHistoryRow>();

        private static string T(string text) => LocalizationService.T(text);

        public PromotionsLoyaltyWorkspaceView(User user)
        {
            _user = user;
            var root = new DockPanel();
            Content = root;
            DockPanel.SetDock(_status, Dock.Bottom);
            root.Children.Add(_status);
            var tabs = new TabControl();
            root.Children.Add(tabs);
            tabs.Items.Add(new TabItem { Header = T("Акції"), Content = PromotionsTab() });
            tabs.Items.Add(new TabItem { Header = T("Клієнти та бонуси"), Content = HistoryTab() });
            tabs.Items.Add(new TabItem { Header = T("Налаштування"), Content = SettingsTab() });
            tabs.Items.Add(new TabItem { Header = T("Статистика"), Content = StatisticsTab() });
            // Both loads run inside one Safe call: if LoadPromotions throws, the settings are not
            // loaded. This runs each time WPF raises Loaded.
            Loaded += (s, e) => Safe(() => { LoadPromotions(); LoadSettings(); });
        }

        private UIElement PromotionsTab()
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            // Checked once when the tab is built. The buttons' enabled state does not follow later
            // permission changes.
            bool canEdit = PermissionService.Has(_user, "products.edit");
            Add(bar, "Нова акція", () => EditPromotion(new Promotion()), canEdit, true);
            Add(bar, "Редагувати", () => EditPromotion(SelectedPromotion()), canEdit);
            // The copy keeps scope, discount, quantity, group and end date. It drops the promo
            // code, starts today, begins inactive and leaves the Id at its default, so the editor
            // treats it as a new promotion.
            Add(bar, "Дублювати", () =>
            {
                var source = SelectedPromotion();
                EditPromotion(new Promotion
                {
                    Name = source.Name + " " + T("(копія)"), IsActive = false, ScopeType = source.ScopeType, ScopeId = source.ScopeId,
                    DiscountType = source.DiscountType, DiscountValue = source.DiscountValue, MinimumQuantity = source.MinimumQuantity,
                    CustomerGroupId = source.CustomerGroupId, StartsAt = DateTime.Today, EndsAt = source.EndsAt
                });
            }, canEdit);
            // Saves at once, without a dialog. With no selection, SelectedPromotion throws and
            // Safe shows the message.
            Add(bar, "Призупинити / відновити", () =>
            {
                var promotion = SelectedPromotion();
                promotion.IsActive = !promotion.IsActive;
                _promotions.Save(promotion, _user.Id);
                LoadPromotions();
            }, canEdit);
            Add(bar, "Оновити", LoadPromotions);
            // Not made by Add, so it is wrapped in Safe here. A double-click with no row selected
            // reports that a promotion must be chosen.
            _promotionGrid.MouseDoubleClick += (s, e) => { if (canEdit) Safe(() => EditPromotion(SelectedPromotion())); };
            panel.Children.Add(_promotionGrid);
            return panel;
        }

        private UIElement HistoryTab()
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(filters, Dock.Top);
            panel.Children.Add(filters);
            filters.Children.Add(ModernWorkspaceUi.Text(T("Від"), 12));
            filters.Children.Add(_historyFrom);
            filters.Children.Add(ModernWorkspaceUi.Text(T("До"), 12));
            filters.Children.Add(_historyTo);
            filters.Children.Add(ModernWorkspaceUi.Text(T("Пошук"), 12));
            filters.Children.Add(_historySearch);
            // History is loaded only here and by export, using the current dates and search text.
            Add(filters, "Показати", LoadHistory, true, true);
            Add(filters, "Експорт CSV", ExportHistory);
            bool canEdit = PermissionService.Has(_user, "customers.edit");
            Add(filters, "Ручна корекція…", AdjustBonuses, canEdit);
            // Overwrites the margins of every filter child, including the buttons that Add already
            // styled.
            foreach (var child in filters.Children.OfType<FrameworkElement>()) child.Margin = new Thickness(0, 0, 8, 6);
            panel.Children.Add(_historyGrid);
            return panel;
        }

        private UIElement SettingsTab()
        {
            var body = new StackPanel { Margin = new Thickness(12), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(ModernWorkspaceUi.Text(T("1 бонус = 1 грн знижки. Бонуси нараховуються лише на оплачену готівкою або карткою частину чека після всіх знижок; борг бонусів не нараховує."), 12, false, "MutedBrush"));
            _enabled.Margin = new Thickness(0, 12, 0, 8);
            body.Children.Add(_enabled);
            PromotionEditWindow.Field(body, "Нарахування, % від оплаченої суми", _earn);
            PromotionEditWindow.Field(body, "Максимальна частка чека, яку можна оплатити бонусами, %", _maximum);
            var bar = new WrapPanel();
            body.Children.Add(bar);
            // Number runs before SaveSettings, so an invalid percentage stops the save, and Safe
            // reports the error.
            Add(bar, "Зберегти", () =>
            {
                _loyalty.SaveSettings(new LoyaltyProgramSettings
                {
                    Enabled = _enabled.IsChecked == true,
                    EarnPercent = PromotionEditWindow.Number(_earn.Text),
                    MaximumSpendPercent = PromotionEditWindow.Number(_maximum.Text)
                }, _user.Id);
                _status.Text = T("Налаштування бонусної програми збережено.");
            }, PermissionService.Has(_user, "customers.edit"), true);
            return ModernWorkspaceUi.Scroll(body);
        }

        private UIElement StatisticsTab()
        {
            var panel = new DockPanel { Margin = new Thickness(8) };
            var filters = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(filters, Dock.Top);
            panel.Children.Add(filters);
            filters.Children.Add(ModernWorkspaceUi.Text(T("Від"), 12));
            filters.Children.Add(_statsFrom);
            filters.Children.Add(ModernWorkspaceUi.Text(T("До"), 12));
            filters.Children.Add(_statsTo);
            // Missing dates default to today. The grid is filled only when this button is pressed.
            Add(filters, "Розрахувати", () =>
                _statisticsGrid.ItemsSource = _promotions.GetStatistics(_statsFrom.SelectedDate ?? DateTime.Today, _statsTo.SelectedDate ?? DateTime.Today), true, true);
            foreach (var child in filters.Children.OfType<FrameworkElement>()) child.Margin = new Thickness(0, 0, 8, 6);
            var note = ModernWorkspaceUi.Text(T("Враховано чеки з записаною акцією; повернення до кінцевої дати віднімаються. Це не оцінка додаткового прибутку від акції."), 11, false, "MutedBrush");
            DockPanel.SetDock(note, Dock.Bottom);
            panel.Children.Add(note);
            panel.Children.Add(_statisticsGrid);
            return panel;
        }

        private Promotion SelectedPromotion()
        {
            // The message reaches the user through Safe or through the double-click handler.
            return _promotionGrid.SelectedItem as Promotion ?? throw new InvalidOperationException(T("Оберіть акцію."));
        }

        private void EditPromotion(Promotion promotion)
        {
            // The list reloads only when the editor closes with DialogResult true, that is after a
            // successful save.
            var window = new PromotionEditWindow(promotion, _user) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true) LoadPromotions();
        }

        private void LoadPromotions()
        {
            _promotionGrid.ItemsSource = _promotions.Load();
        }

        private void LoadSettings()
        {
            var settings = _loyalty.GetSettings();
            _enabled.IsChecked = settings.Enabled;
            _earn.Text = settings.EarnPercent.ToString("0.##");
            _maximum.Text = settings.MaximumSpendPercent.ToString("0.##");
        }

        private void LoadHistory()
        {
            // The search text is passed unchanged, empty included.
            _history = _loyalty.GetHistory(_historyFrom.SelectedDate ?? DateTime.Today, _historyTo.SelectedDate ?? DateTime.Today, _historySearch.Text);
            _historyGrid.ItemsSource = _history;
            _status.Text = T("Операцій") + ": " + _history.Count;
        }

        private void ExportHistory()
        {
            // Loads with the current filters only when the held list is empty. A non-empty list is
            // exported as it stands even if the filters changed since. If loading still yields
            // nothing, only the header is written.
            if (_history.Count == 0) LoadHistory();
            var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "bonuses-" + DateTime.Today.ToString("yyyyMMdd") + ".csv", AddExtension = true };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // Fields are separated by semicolons and rows end with CRLF. The header row is fixed
            // text.
            var text = new StringBuilder("Час;Клієнт;Чек;Операція;Бонуси;Коментар;Користувач\r\n");
            foreach (var row in _history)
                text.Append(string.Join(";", row.CreatedAt.ToString("dd.MM.yyyy HH:mm"), Csv(row.CustomerName), Csv(row.SaleNumber), Csv(row.OperationDisplay),
                    row.Amount.ToString("0.00", CultureInfo.InvariantCulture), Csv(row.Comment), Csv(row.UserName))).Append("\r\n");
            // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs read the
            // Cyrillic text as UTF-8.
            File.WriteAllText(dialog.FileName, text.ToString(), new UTF8Encoding(true));
            _status.Text = T("Експортовано") + ": " + dialog.FileName;
        }

        private void AdjustBonuses()
        {
            var picker = new CustomerPickerWindow(_user) { Owner = Window.GetWindow(this) };
            // Cancelling the picker, or picking no customer, ends the correction with no change.
            if (picker.ShowDialog() != true || picker.SelectedCustomer == null) return;
            var customer = picker.SelectedCustomer;
            var amount = new TextBox();
            var reason = new TextBox { MaxLength = 300 };
            var body = new StackPanel { Margin = new Thickness(14) };
            // The balance comes from Quote with an empty item list and zero. It is shown once and
            // not refreshed while the dialog is open.
            body.Children.Add(ModernWorkspaceUi.Text(customer.Name + " · " + T("баланс") + ": " + _loyalty.Quote(new List<SaleItem>(), customer.Id, 0m).Balance.ToString("N2"), 14, true));
            PromotionEditWindow.Field(body, "Сума (плюс — нарахувати, мінус — списати)", amount);
            PromotionEditWindow.Field(body, "Причина", reason);
            var dialog = new Window { Title = T("Корекція бонусів"), Width = 420, SizeToContent = SizeToContent.Height, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = body, Background = ModernWorkspaceUi.Brush("BgBrush") };
            var error = ModernWorkspaceUi.Text(string.Empty, 12, false, "ErrorBrush");
            body.Children.Add(error);
            body.Children.Add(ModernWorkspaceUi.Button(T("Зберегти"), () =>
            {
                try
                {
                    // The signed amount is passed unchanged. A parse or repository error stays in
                    // the dialog and keeps it open.
                    _loyalty.Adjust(customer.Id, PromotionEditWindow.Number(amount.Text), reason.Text, _user.Id);
                    dialog.DialogResult = true;
                }
                catch (Exception ex) { error.Text = T(ex.Message); }
            }, true));
            // After a saved correction the history reloads with the current filters, so the new
            // entry appears only if it falls within them.
            if (dialog.ShowDialog() == true) LoadHistory();
        }

        /// <summary>
        /// Every action runs inside Safe. A disabled button stays visible but cannot be clicked.
        /// </summary>
        private void Add(Panel panel, string caption, Action action, bool enabled = true, bool primary = false)
        {
            var button = ModernWorkspaceUi.Button(T(caption), () => Safe(action), primary);
            button.IsEnabled = enabled;
            button.Margin = new Thickness(0, 0, 8, 6);
            panel.Children.Add(button);
        }

        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // The message goes through T and is also written to the operational log under
                // "promotions-loyalty".
                _status.Text = T(ex.Message);
                DiagnosticsService.WriteOperationalLog("promotions-loyalty", ex);
            }
        }

        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            // A value with a semicolon, quote or line break is wrapped in quotes with inner quotes
            // doubled. Example: He said "hi" becomes "He said ""hi""". Null becomes an empty
            // field.
            return value.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }
}
