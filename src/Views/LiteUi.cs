using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Builds a sales dashboard in code: a date range filter, four total cards, a line with returns
    /// and net, and a drawer-cash card with deposit and withdraw buttons. The data is read through
    /// ReloadAsync, and a generation counter keeps results from older or abandoned reloads off the
    /// screen.
    /// </summary>
    public sealed class LiteHomeView : UserControl
    {
        /// <summary>
        /// Passed on to LiteCashWindow so each cash movement is recorded under this user's id.
        /// </summary>
        private readonly User _user;
        private readonly DatePicker _from = new DatePicker { SelectedDate = DateTime.Today };
        private readonly DatePicker _to = new DatePicker { SelectedDate = DateTime.Today };
        /// <summary>
        /// Value blocks for the cards, in the same order as the titles array built in the
        /// constructor. ReloadAsync writes them by index (count, sales, cash, card), so the two
        /// orders must stay in step.
        /// </summary>
        private readonly TextBlock[] _values = new TextBlock[4];
        private readonly TextBlock _drawer = new TextBlock
        {
            FontSize = 28,
            FontWeight = FontWeights.SemiBold
        };
        private readonly TextBlock _note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Goes up at the start of each reload and on Unloaded. A reload applies its result only if
        /// the counter still holds the value it took. Example: reload A takes 1, then the user
        /// clicks Apply and reload B takes 2; when A finishes it sees 2 != 1 and returns without
        /// touching the UI.
        /// </summary>
        private int _generation;

        private static string T(string s)
        {
            return LocalizationService.T(s);
        }

        public LiteHomeView(User user)
        {
            // Gives RegisterName in the Button helper a scope to hold DepositButton and
            // WithdrawButton. It must be set before those buttons are created.
            NameScope.SetNameScope(this, new NameScope());
            _user = user;
            var root = new StackPanel { Margin = new Thickness(22) };
            Content = new ScrollViewer
            {
                Content = root,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(new TextBlock
            {
                Text = T("Підсумки продажів"),
                FontSize = 26,
                FontWeight = FontWeights.SemiBold
            });
            var filters = new WrapPanel { Margin = new Thickness(0, 16, 0, 20) };
            root.Children.Add(filters);
            filters.Children.Add(new TextBlock
            {
                Text = T("Від"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            _from.Width = 150;
            filters.Children.Add(_from);
            filters.Children.Add(new TextBlock
            {
                Text = T("До"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 8, 0)
            });
            _to.Width = 150;
            filters.Children.Add(_to);
            // The Button helper disables this button while the reload runs, so repeated clicks do
            // not overlap.
            filters.Children.Add(Button("Застосувати", () => ReloadAsync()));
            filters.Children.Add(Button("Сьогодні", async () =>
            {
                // The chained assignment sets both pickers to today before reloading.
                _from.SelectedDate = _to.SelectedDate = DateTime.Today;
                await ReloadAsync();
            }));
            // Two columns, so the four cards form a 2×2 grid.
            var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            root.Children.Add(cards);
            string[] titles = { "Кількість продажів", "Сума продажів", "Готівкові оплати", "Оплати карткою" };
            for (int i = 0; i < titles.Length; i++)
            {
                var body = new StackPanel();
                body.Children.Add(new TextBlock
                {
                    Text = T(titles[i]),
                    TextWrapping = TextWrapping.Wrap
                });
                _values[i] = new TextBlock
                {
                    Text = "—",
                    FontSize = 30,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 9, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                body.Children.Add(_values[i]);
                cards.Children.Add(Card(body));
            }
            _note.Margin = new Thickness(0, 10, 0, 22);
            root.Children.Add(_note);
            var cash = new StackPanel();
            cash.Children.Add(new TextBlock
            {
                Text = T("Готівка в касі зараз"),
                FontSize = 19,
                FontWeight = FontWeights.SemiBold
            });
            cash.Children.Add(_drawer);
            var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            cash.Children.Add(buttons);
            buttons.Children.Add(Button("Внести гроші", () => Movement(true), "DepositButton"));
            buttons.Children.Add(Button("Вилучити гроші", () => Movement(false), "WithdrawButton"));
            root.Children.Add(Card(cash));
            root.Children.Add(new TextBlock
            {
                Text = T("Внесення та вилучення змінюють лише готівку в касі й не включаються до суми продажів."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 10)
            });
            root.Children.Add(_status);
            // The first load happens when the control is attached. Unloaded bumps the generation
            // so a reload still in flight discards its result.
            Loaded += async (s, e) => await ReloadAsync();
            Unloaded += (s, e) => _generation++;
        }

        /// <summary>
        /// Wraps content in a rounded bordered panel. The brushes are set as resource references,
        /// so they follow later changes to PanelBrush and BorderBrush.
        /// </summary>
        private Border Card(UIElement content)
        {
            var card = new Border
            {
                Child = content,
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 12, 12),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            return card;
        }

        /// <summary>
        /// Creates a localized button and registers it by name when one is given, which needs the
        /// NameScope set in the constructor. A click disables the button while the async work runs.
        /// Any exception message is shown in _status through T, and finally re-enables the button
        /// even after a failure.
        /// </summary>
        private Button Button(string caption, Func<Task> work, string name = null)
        {
            var button = new Button
            {
                Content = T(caption),
                Margin = new Thickness(12, 0, 0, 8),
                Padding = new Thickness(14, 8, 14, 8)
            };
            if (name != null)
            {
                button.Name = name;
                RegisterName(name, button);
            }
            // TryFindResource returns null when the style is missing, which leaves the default
            // button style.
            button.Style = TryFindResource("ModernSecondaryButtonStyle") as Style;
            button.Click += async (s, e) =>
            {
                button.IsEnabled = false;
                try { await work(); }
                catch (Exception ex) { _status.Text = T(ex.Message); }
                finally { button.IsEnabled = true; }
            };
            return button;
        }


        /// <summary>
        /// Reads totals for the picked range off the UI thread and fills the cards, the drawer, the
        /// note and the status line.
        /// </summary>
        public async Task ReloadAsync()
        {
            // The counter goes up before the date check, so even a call rejected for missing dates
            // makes any earlier pending reload stale.
            int generation = ++_generation;
            DateTime? fromDate = _from.SelectedDate;
            DateTime? toDate = _to.SelectedDate;
            if (fromDate == null || toDate == null)
            {
                _status.Text = T("Оберіть обидві дати.");
                return;
            }
            try
            {
                // The repository read runs on the thread pool so the UI stays responsive. The
                // await resumes on the dispatcher context, which is why the control updates below
                // are allowed.
                var data = await System.Threading.Tasks.Task.Run(() => new LiteDashboardRepository().Read(fromDate.Value, toDate.Value));
                // A newer reload or an Unloaded has happened since this one started, so its data
                // is dropped.
                if (generation != _generation) return;
                _values[0].Text = data.SaleCount.ToString();
                _values[1].Text = Money(data.Sales);
                _values[2].Text = Money(data.Cash);
                _values[3].Text = Money(data.Card);
                _drawer.Text = Money(data.Drawer);
                _note.Text = T("Повернення за період:") + " " + Money(data.Returns) + " · " +
                             T("Продажі мінус повернення:") + " " + Money(data.Net);
                _status.Text = string.Empty;
            }
            catch (Exception ex)
            {
                // A failed read leaves the previous figures in place and shows only the message,
                // and only if this reload is still the current one.
                if (generation == _generation) _status.Text = T(ex.Message);
            }
        }

        /// <summary>
        /// N2 formats with two decimals and the current culture's grouping. Example: 1234.5 becomes
        /// "1,234.50" under en-US, followed by a space and AccountingCurrency.Unit.
        /// </summary>
        private static string Money(decimal v)
        {
            return v.ToString("N2") + " " + AccountingCurrency.Unit;
        }

        /// <summary>
        /// Opens the modal cash dialog owned by the hosting window. Totals are reloaded only when
        /// the dialog ends with DialogResult true; cancelling or closing leaves the figures as they
        /// were.
        /// </summary>
        private async Task Movement(bool deposit)
        {
            var dialog = new LiteCashWindow(_user, deposit) { Owner = Window.GetWindow(this) };
            if (dialog.ShowDialog() == true) await ReloadAsync();
        }
    }

    /// <summary>
    /// A modal dialog that takes an amount and a reason and records a cash deposit or withdrawal.
    /// The deposit flag picks the title and the repository call.
    /// </summary>
    public sealed class LiteCashWindow : Window
    {
        public LiteCashWindow(User user, bool deposit)
        {
            // Scope for the RegisterName calls below that name AmountBox, ReasonBox and
            // ConfirmMovementButton.
            NameScope.SetNameScope(this, new NameScope());
            Func<string, string> T = LocalizationService.T;
            Title = T(deposit ? "Внести гроші" : "Вилучити гроші");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(Control.BackgroundProperty, "BgBrush");
            var body = new StackPanel { Margin = new Thickness(24) };
            Content = body;
            body.Children.Add(new TextBlock
            {
                Text = Title,
                FontSize = 24,
                FontWeight = FontWeights.SemiBold
            });
            body.Children.Add(new TextBlock
            {
                Text = T("Сума") + " (" + AccountingCurrency.Unit + ")",
                Margin = new Thickness(0, 18, 0, 5)
            });
            var amount = new TextBox { MinHeight = 36, Name = "AmountBox" };
            RegisterName(amount.Name, amount);
            body.Children.Add(amount);
            body.Children.Add(new TextBlock
            {
                Text = T("Причина *"),
                Margin = new Thickness(0, 12, 0, 5)
            });
            var comment = new TextBox { MinHeight = 36, MaxLength = 500, Name = "ReasonBox" };
            RegisterName(comment.Name, comment);
            body.Children.Add(comment);
            var error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };
            body.Children.Add(error);
            var ok = new Button
            {
                Content = T("Підтвердити"),
                IsDefault = true,
                Name = "ConfirmMovementButton",
                Margin = new Thickness(0, 16, 0, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            RegisterName(ok.Name, ok);
            ok.Style = TryFindResource("ModernButtonStyle") as Style;
            body.Children.Add(ok);
            // Any exception in this handler, validation included, ends in the error text, and the
            // window stays open so the input can be corrected.
            ok.Click += (sender, args) =>
            {
                try
                {
                    decimal value;
                    // The amount must parse, be positive and have at most two decimals. Example:
                    // 12.345 rounds to 12.34, which differs from the input, so it is rejected;
                    // 12.30 passes. Because of short-circuiting, value is not checked when parsing
                    // fails.
                    if (!DecimalInput.TryParse(amount.Text, out value) || value <= 0 ||
                        decimal.Round(value, 2) != value)
                        throw new InvalidOperationException(T("Введіть додатну суму з точністю до копійок."));
                    // Runs before any repository write, with the user's id, so a failure here
                    // stops the movement from being recorded.
                    LiteEdition.EnsureLocalCashShift(user.Id);
                    var repository = new CashRepository();
                    // Both calls get the fixed 1L, the validated amount, the reason text as typed
                    // and the user id.
                    if (deposit)
                        repository.AddCashIn(1L, value, comment.Text, user.Id);
                    else
                        repository.AddCashOut(1L, value, comment.Text, user.Id);
                    // Setting DialogResult closes the window and makes ShowDialog return true,
                    // which triggers LiteHomeView's reload.
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    error.Text = T(ex.Message);
                }
            };
            // Focus goes to the amount box both on Loaded and through LiteUi.FocusOnOpen.
            Loaded += (s, e) => amount.Focus();
            LiteUi.FocusOnOpen(this, delegate { return amount; });
        }
    }

    /// <summary>
    /// A language picker whose texts are fixed literals rather than T lookups. Clicking a language
    /// saves it, sets SelectedLanguage and closes with DialogResult true. A save error is shown in
    /// the clicked language and the window stays open.
    /// </summary>
    internal sealed class LiteLanguageWindow : Window
    {
        /// <summary>
        /// Stays null until a save succeeds.
        /// </summary>
        public string SelectedLanguage { get; private set; }
        /// <summary>
        /// Resolved through ExactForLanguage with the clicked code, not through T.
        /// </summary>
        private const string SaveError = "Не вдалося зберегти мову. Спробуйте ще раз.";

        public LiteLanguageWindow(LanguageSettingsService settings, string preferredLanguage)
        {
            Title = "OutPOSt Lite";
            Width = 448;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetResourceReference(Control.BackgroundProperty, "BgBrush");
            // The window is marked with SetNoTranslate, matching its hard-coded multilingual
            // texts.
            UiLocalizationBehavior.SetNoTranslate(this, true);
            var body = new StackPanel { Margin = new Thickness(24) };
            var shell = new Border { Child = body };
            shell.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            Content = shell;
            body.Children.Add(new TextBlock
            {
                Text = "Оберіть мову",
                FontSize = 24,
                FontWeight = FontWeights.SemiBold
            });
            var subtitle = new TextBlock
            {
                Text = "Choose your language · Выберите язык",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 18)
            };
            subtitle.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            body.Children.Add(subtitle);
            // One row, so the three language buttons share the width equally.
            var row = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
            body.Children.Add(row);
            var error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 12, 0, 0)
            };
            error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            body.Children.Add(error);
            string[] codes = { "uk", "en", "ru" };
            for (int i = 0; i < codes.Length; i++)
            {
                // A fresh local copy per pass: a lambda that captured the shared loop variable i
                // would see its final value, 3, and index past the array.
                string code = codes[i];
                Window owner = this;
                var button = new Button
                {
                    Content = LocalizationService.LanguageNativeName(code),
                    MinHeight = 42,
                    Margin = new Thickness(3)
                };
                button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "ModernSecondaryButtonStyle");
                button.Click += (sender, args) =>
                {
                    try
                    {
                        // SelectedLanguage and DialogResult are set only after Save returns
                        // without throwing.
                        settings.Save(new LanguageSettings { LanguageCode = code });
                        SelectedLanguage = code;
                        DialogResult = true;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        DiagnosticsService.WriteOperationalLog("lite-language-setup", ex);
                        error.Text = LocalizationService.ExactForLanguage(SaveError, code);
                        error.Visibility = Visibility.Visible;
                    }
                };
                row.Children.Add(button);
                // Only the preferred language's button gets the open-time focus. If
                // preferredLanguage matches none of the codes, no FocusOnOpen call is made.
                if (code == preferredLanguage)
                    LiteUi.FocusOnOpen(owner, delegate { return button; });
            }
        }
    }

    /// <summary>
    /// One dialog for three PIN flows, chosen by Purpose. Setup creates a PIN or skips it, Unlock
    /// verifies one, and Change sets a new PIN or disables it after the current one is given. Every
    /// flow closes with DialogResult true on success.
    /// </summary>
    public sealed class LitePinWindow : Window
    {
        /// <summary>
        /// Queried for Enabled while the layout is built and again in the focus callbacks.
        /// </summary>
        private readonly LiteAccessService _access = new LiteAccessService();
        private readonly Purpose _purpose;
        private readonly PasswordBox _pin = new PasswordBox();
        private readonly PasswordBox _confirm = new PasswordBox();
        /// <summary>
        /// Added to the layout only in Change mode with a PIN enabled. Otherwise its Password stays
        /// empty and is passed to Configure as such.
        /// </summary>
        private readonly PasswordBox _current = new PasswordBox();
        private readonly TextBlock _error = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };

        private static string T(string s)
        {
            return LocalizationService.T(s);
        }

        public LitePinWindow(Purpose purpose)
        {
            NameScope.SetNameScope(this, new NameScope());
            _purpose = purpose;
            Title = "OutPOSt Lite — " + T(purpose == Purpose.Unlock ? "Вхід за PIN-кодом" : "PIN-код");
            Width = 430;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var body = new StackPanel { Margin = new Thickness(26) };
            body.SetResourceReference(Panel.BackgroundProperty, "BgBrush");
            Content = body;
            body.Children.Add(new TextBlock
            {
                Text = T(purpose == Purpose.Setup ? "Захистіть вхід у програму" :
                    purpose == Purpose.Unlock ? "Введіть PIN-код" : "Налаштування PIN-коду"),
                FontSize = 23,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            body.Children.Add(new TextBlock
            {
                Text = T(purpose == Purpose.Setup
                    ? "Можна створити PIN зараз або зробити це пізніше в налаштуваннях."
                    : purpose == Purpose.Unlock
                        ? "Для відкриття OutPOSt Lite потрібен ваш PIN-код."
                        : "Для зміни або вимкнення захисту введіть поточний PIN-код."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 16)
            });
            // The current PIN is asked for only when there is one to check.
            if (purpose == Purpose.Change && _access.Enabled)
                Field(body, "Поточний PIN-код", _current, "CurrentPinBox");
            Field(body, purpose == Purpose.Unlock ? "PIN-код" : "Новий PIN-код", _pin, "PinBox");
            // Unlock needs just one field; Setup and Change also ask for confirmation.
            if (purpose != Purpose.Unlock) Field(body, "Повторіть PIN-код", _confirm, "ConfirmPinBox");
            var actions = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            body.Children.Add(actions);
            // Save is the default button, so Enter triggers it.
            Add(actions, purpose == Purpose.Unlock ? "Увійти" : "Зберегти", Save, "SavePinButton", true);
            if (purpose == Purpose.Setup)
            {
                Add(actions, "Поки без PIN-коду", () =>
                {
                    _access.SkipSetup();
                    DialogResult = true;
                    return;
                }, "SkipPinButton");
            }
            if (purpose == Purpose.Change && _access.Enabled)
            {
                // Passing null as the new PIN disables protection. A wrong current PIN surfaces as
                // an exception caught by Add and shown in _error.
                Add(actions, "Вимкнути PIN-код", () =>
                {
                    _access.Configure(_current.Password, null);
                    DialogResult = true;
                    return;
                }, "DisablePinButton");
            }
            body.Children.Add(_error);
            Loaded += (s, e) =>
            {
                // The focus target follows the same rule as the field layout: the current PIN when
                // it is shown, otherwise the new or unlock PIN.
                if (_current.IsVisible && purpose == Purpose.Change && _access.Enabled) _current.Focus();
                else _pin.Focus();
            };
            LiteUi.FocusOnOpen(this, delegate { return purpose == Purpose.Change && _access.Enabled ? _current : _pin; });
        }

        /// <summary>
        /// Adds a caption and a password box. MaxLength caps typing at 12 characters, and the name
        /// is registered in the window's scope.
        /// </summary>
        private void Field(Panel body, string caption, PasswordBox input, string name)
        {
            body.Children.Add(new TextBlock { Text = T(caption), Margin = new Thickness(0, 8, 0, 4) });
            input.MaxLength = 12;
            input.MinHeight = 36;
            input.Padding = new Thickness(8);
            input.Name = name;
            RegisterName(name, input);
            body.Children.Add(input);
        }

        /// <summary>
        /// Click exceptions from the synchronous action are shown in _error, and the dialog stays
        /// open.
        /// </summary>
        private void Add(Panel parent, string caption, Action action, string name, bool primary = false)
        {
            var button = new Button
            {
                Content = T(caption),
                Name = name,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8),
                IsDefault = primary
            };
            RegisterName(name, button);
            button.Style = TryFindResource(primary ? "ModernButtonStyle" : "ModernSecondaryButtonStyle") as Style;
            button.Click += (s, e) =>
            {
                try { action(); }
                catch (Exception ex) { _error.Text = T(ex.Message); }
            };
            parent.Children.Add(button);
        }

        /// <summary>
        /// For Unlock, a failed Verify clears and refocuses the PIN box and returns, keeping the
        /// window open. For the other purposes, a mismatch is reported before an empty PIN. Any
        /// further rule enforced by Configure reaches the user through Add's catch.
        /// </summary>
        private void Save()
        {
            if (_purpose == Purpose.Unlock)
            {
                if (!_access.Verify(_pin.Password))
                {
                    _error.Text = T("Невірний PIN-код. Після 5 помилок вхід блокується на 30 секунд.");
                    _pin.Clear();
                    _pin.Focus();
                    return;
                }
            }
            else
            {
                if (_pin.Password != _confirm.Password) throw new InvalidOperationException(T("PIN-коди не співпадають."));
                if (string.IsNullOrEmpty(_pin.Password)) throw new InvalidOperationException(T("PIN має містити від 4 до 12 цифр."));
                _access.Configure(_current.Password, _pin.Password);
            }
            DialogResult = true;
        }

        /// <summary>
        /// Selects the texts, fields and buttons built in the constructor, and the branch taken in
        /// Save.
        /// </summary>
        public enum Purpose { Setup, Unlock, Change }
    }

}
