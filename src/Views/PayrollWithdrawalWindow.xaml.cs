/*
 * Builds two payroll screens that share the PayrollRepository type. The first is a dialog where
 * the signed-in user previews their own pay for the register and withdraws it. The second is a
 * settings panel, guarded by a director check, that switches self-payment on or off and hosts the
 * employee rules editor. The dialog loads a preview when it opens and on each refresh, and fills
 * the amount from it. Pay then passes that preview, the entered amount, the reason and one
 * operation id to WithdrawOwn, and demands a reason only when the amount differs from the
 * calculated payable.
 */
using System;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
namespace OutPOSt.Views
{
    public sealed class PayrollWithdrawalWindow : System.Windows.Window
    {
        private readonly User _actor;
        private readonly long _register;
        private readonly PayrollRepository _repo = new();
        private readonly System.Windows.Controls.TextBox _amount = ReplenishmentUi.Input("");
        private readonly System.Windows.Controls.TextBox _reason = ReplenishmentUi.Input("");
        private readonly System.Windows.Controls.ContentControl _summary = new()
        {
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top
        };
        /// <summary>
        /// Created once per window, so every WithdrawOwn call made from this dialog, including one
        /// retried after an error, carries the same operation id.
        /// </summary>
        private readonly Guid _operation = Guid.NewGuid();
        /// <summary>
        /// Null until a preview loads, and reset to null when a refresh fails; Pay refuses to
        /// continue while it is null.
        /// </summary>
        private PayrollPreview? _preview;
        /// <summary>
        /// Set just before WithdrawOwn and cleared in Pay's finally block; Pay returns at once
        /// while it is set.
        /// </summary>
        private bool _busy;

        public PayrollWithdrawalWindow(User actor, long register)
        {
            _actor = actor; _register = register;
            var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(12) };
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            grid.Children.Add(ModernWorkspaceUi.Scroll(_summary));
            var form = new System.Windows.Controls.StackPanel();
            ReplenishmentUi.Field(form, LocalizationService.T("Вилучити, грн"), _amount);
            ReplenishmentUi.Field(form, "Причина коригування *", _reason);
            form.Children.Add(ModernWorkspaceUi.Text(
                "Причина обов'язкова, якщо сума відрізняється від розрахованої. Виплата за сьогодні — один раз для цього профілю, до закриття власної зміни.",
                11, false, "TextBrush", false));
            System.Windows.Controls.Grid.SetRow(form, 1); grid.Children.Add(form);
            var actions = new System.Windows.Controls.WrapPanel();
            actions.Children.Add(ReplenishmentUi.Button("Оновити розрахунок", () =>
            {
                try { Load(); }
                catch (Exception ex)
                {
                    // Dropping the previous preview means Pay cannot proceed on figures that the
                    // failed refresh did not reload.
                    _preview = null;
                    _summary.Content = ModernWorkspaceUi.Text(
                        "Розрахунок недоступний. Перевірте дозвіл та власну зміну, потім оновіть.", 12, false);
                    ReplenishmentUi.Error(this, ex);
                }
            }));
            actions.Children.Add(ReplenishmentUi.Button("Скасувати", () => { DialogResult = false; }));
            actions.Children.Add(ReplenishmentUi.Button("Розрахувати та вилучити зарплатню", Pay, true));
            System.Windows.Controls.Grid.SetRow(actions, 2); grid.Children.Add(actions);
            PayrollUi.Dialog(this, "Виплата власної зарплатні з каси", grid, 720, 540);
            // Unlike the refresh button, this first load has no catch, so an exception from
            // PreviewOwn propagates out of the constructor.
            Load();
        }

        private void Load()
        {
            _preview = _repo.PreviewOwn(_actor, _register);
            _summary.Content = PayrollUi.Summary(_preview);
            // Each reload puts the payable into the amount at two decimals and clears any earlier
            // reason, so the form restarts from the calculated figure.
            _amount.Text = _preview.Payable.ToString("0.00");
            _reason.Text = "";
        }
        private void Pay()
        {
            if (_busy) return;
            if (_preview is null)
            {
                ReplenishmentUi.Error(this, new InvalidOperationException("Оновіть розрахунок перед виплатою."));
                return;
            }
            try
            {
                var amount = ReplenishmentUi.Number(_amount.Text, "Сума");
                // Example: with a payable of 850.00, typing 800 with an empty or whitespace-only
                // reason throws before any confirmation, while typing 850 goes straight to the
                // confirmation.
                if (amount != _preview.Payable && string.IsNullOrWhiteSpace(_reason.Text))
                    throw new InvalidOperationException("Укажіть обов'язкову причину зміни суми.");
                if (!PayrollUi.Confirm(this,
                    "Вилучити з каси " + amount.ToString("N2") + LocalizationService.T(
                    " грн як вашу зарплатню за сьогодні?\nРозраховано: ")
                    + _preview.Payable.ToString("N2") + LocalizationService.T(" грн")
                    + (string.IsNullOrWhiteSpace(_reason.Text) ? "" : "\nПричина: " + _reason.Text)
                    + "\nКасовий залишок зменшиться; розрахунок та виплата будуть зафіксовані разом."))
                    return;
                // Set only after the user confirms, so declining the confirmation leaves the
                // dialog ready for another attempt.
                _busy = true;
                _repo.WithdrawOwn(_actor, _register, _preview, amount, _reason.Text, _operation);
                // Reached only when WithdrawOwn returns without throwing; on an exception the
                // error is shown and the window stays open.
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
            finally { _busy = false; }
        }
    }

    public sealed class PayrollPolicySettingsView : System.Windows.Controls.UserControl
    {
        public PayrollPolicySettingsView(User actor)
        {
            // Runs before the repository or any control is created.
            DirectorAccess.Demand(actor);
            var repo = new Data.PayrollRepository();
            var root = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
            root.Children.Add(ModernWorkspaceUi.Text("Зарплатня продавців", 22, true));
            var allow = PayrollUi.Check(
                "Дозволити продавцю самостійно розраховувати та брати зарплатню в кінці робочого дня",
                repo.SelfPaymentEnabled(actor));
            // Replaces the checkbox's text content with a wrapping TextBlock holding the same
            // text, so the long label wraps within the panel width.
            allow.Content = new System.Windows.Controls.TextBlock
            {
                Text = Convert.ToString(allow.Content),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            root.Children.Add(allow);
            root.Children.Add(ModernWorkspaceUi.Text(
                "За замовчуванням вимкнено. Дозвіл спільний для цієї бази, діє одразу. Потрібні ввімкнений модуль «Кабінет директора та мережа», право вилучення коштів, налаштовані умови зарплатні та власна відкрита касова зміна. Продавець бачить тільки свій розрахунок, не Кабінет директора. Коригування суми потребує причини; повторна виплата за один день заборонена.",
                12, false, "TextBrush", false));
            var status = ModernWorkspaceUi.Text("", 12);
            root.Children.Add(ReplenishmentUi.Button("Зберегти дозвіл",
                () =>
                {
                    // Comparing IsChecked with true saves an indeterminate (null) state as
                    // disabled, and the status text is set only after the save call returns.
                    try { repo.SetSelfPaymentEnabled(actor, allow.IsChecked == true); status.Text = "Збережено. Перезапуск не потрібен."; }
                    catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
                }, true));
            root.Children.Add(status);
            // Embeds the employee rules editor for the same actor below the permission controls.
            root.Children.Add(new PayrollEmployeeRulesView(actor));
            root.Children.Add(ModernWorkspaceUi.Text(
                LocalizationService.T("Готовий шаблон магазину: 500 грн за відпрацьований день + 50 грн при обороті магазину 5000 грн і за кожну наступну повну тисячу. Ставку, поріг, крок та джерело обороту можна змінити. Умови також доступні в кабінеті директора; це спільні дані, не друга копія налаштувань."),
                12, false, "TextBrush", false));
            Content = root;
        }
    }
}
