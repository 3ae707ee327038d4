/*
 * Renders a details panel for whatever the customer list currently has selected. Nothing selected
 * gives a prompt, several give combined debt totals, and exactly one gives a full card with action
 * buttons. ShowSelection rebuilds the whole panel on each call and keeps the single shown customer
 * in a field that the button handlers read. Every action opens a modal window through Open, which
 * raises CustomerChanged once the window closes so the host can refresh and call ShowSelection
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    /// <summary>
    /// Details pane beside the customer list in the modern interface: the selected customer's
    /// contacts, debt and purchases with the card, edit and debt actions. CustomerChanged is
    /// raised after any action that may have changed the customer.
    /// </summary>
    public sealed class CustomerWorkspacePane : UserControl
    {
        private readonly User _user;
        /// <summary>
        /// Used only to reread the single selected customer by id.
        /// </summary>
        private readonly CustomerRepository _repository = new CustomerRepository();
        private readonly StackPanel _body = new StackPanel();
        /// <summary>
        /// Set only while exactly one customer is shown and null otherwise; the action lambdas read
        /// it when clicked.
        /// </summary>
        private Customer _customer;

        public event Action CustomerChanged;

        private static string T(string text) => LocalizationService.T(text);

        public CustomerWorkspacePane(User user)
        {
            _user = user;
            Content = ModernWorkspaceUi.Surface(ModernWorkspaceUi.Scroll(_body));
            // Starting with null puts the empty-selection prompt in place before any selection
            // arrives.
            ShowSelection(null);
        }

        public void ShowSelection(IList<Customer> selected)
        {
            _body.Children.Clear();
            // A null list is treated the same as an empty one.
            var list = selected ?? new List<Customer>();
            if (list.Count == 0)
            {
                _customer = null;
                _body.Children.Add(ModernWorkspaceUi.Text(T("Оберіть клієнта в списку."), 13, false, "MutedBrush"));
                return;
            }
            // For several customers only sums are shown, e.g. debts of 120.50 and 79.50 give
            // 200.00. No action buttons are built because no single customer is set.
            if (list.Count > 1)
            {
                _customer = null;
                _body.Children.Add(ModernWorkspaceUi.Text(T("Вибрано клієнтів") + ": " + list.Count, 16, true));
                ModernWorkspaceUi.Field(_body, T("Загальний борг"), list.Sum(x => x.CurrentDebt).ToString("N2") + T(" грн"));
                ModernWorkspaceUi.Field(_body, T("Прострочено"), list.Sum(x => x.OverdueDebt).ToString("N2") + T(" грн"));
                return;
            }
            // If the reread returns null, the list item is used. If it throws, the list item is
            // used and the failure is logged, so the card still appears.
            try { _customer = _repository.GetById(list[0].Id) ?? list[0]; }
            catch (Exception ex) { _customer = list[0]; DiagnosticsService.WriteOperationalLog("customer-pane", ex); }
            _body.Children.Add(ModernWorkspaceUi.Text(_customer.Name, 18, true));
            // Only non-blank phone and email are joined; with neither, the contacts line is left
            // out.
            string contacts = string.Join("  •  ", new[] { _customer.Phone, _customer.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (contacts.Length > 0) _body.Children.Add(ModernWorkspaceUi.Text(contacts, 12, false, "MutedBrush"));
            ModernWorkspaceUi.Field(_body, T("Борг"), _customer.CurrentDebt.ToString("N2") + T(" грн"));
            ModernWorkspaceUi.Field(_body, T("Прострочено"), _customer.OverdueDebt.ToString("N2") + T(" грн"));
            ModernWorkspaceUi.Field(_body, T("Ліміт боргу"), _customer.CreditLimitDisplay);
            ModernWorkspaceUi.Field(_body, T("Покупки"), _customer.TotalPurchases.ToString("N2") + T(" грн"));
            ModernWorkspaceUi.Field(_body, T("Остання покупка"), _customer.LastPurchaseAt.HasValue ? _customer.LastPurchaseAt.Value.ToString("dd.MM.yyyy") : "—");
            ModernWorkspaceUi.Field(_body, T("Знижка"), _customer.DiscountPercent.ToString("0.##") + " %");
            ModernWorkspaceUi.Field(_body, T("Стан"), _customer.StatusDisplay);
            if (!string.IsNullOrWhiteSpace(_customer.Comment))
                _body.Children.Add(ModernWorkspaceUi.Text(_customer.Comment, 12, false, "MutedBrush"));

            var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            _body.Children.Add(actions);
            // The handlers capture the field rather than a local, so they act on whichever
            // customer is current at click time.
            actions.Children.Add(ModernWorkspaceUi.Button(T("Картка"), () => Open(new CustomerDetailsWindow(_user, _customer.Id)), true));
            var edit = ModernWorkspaceUi.Button(T("Редагувати"), () => Open(new CustomerEditWindow(_user, _customer)));
            edit.IsEnabled = PermissionService.Has(_user, "customers.edit");
            actions.Children.Add(edit);
            var pay = ModernWorkspaceUi.Button(T("Погасити борг"), () => Open(new DebtAdjustmentWindow(_customer, _user, false)));
            // Both debt buttons need a debt above 0.004 and the matching permission. A debt of
            // 0.004 or less keeps them disabled even for a permitted user.
            pay.IsEnabled = _customer.CurrentDebt > 0.004m && PermissionService.Has(_user, "debt.payment");
            actions.Children.Add(pay);
            var writeOff = ModernWorkspaceUi.Button(T("Списати борг"), () => Open(new DebtAdjustmentWindow(_customer, _user, true)));
            writeOff.IsEnabled = _customer.CurrentDebt > 0.004m && PermissionService.Has(_user, "debt.adjust");
            actions.Children.Add(writeOff);
            foreach (var child in actions.Children.OfType<FrameworkElement>()) child.Margin = new Thickness(0, 0, 8, 8);
        }

        /// <summary>
        /// Shows the window modally over this pane's window and reports any exception in a warning
        /// box. CustomerChanged is raised whether or not opening succeeded.
        /// </summary>
        private void Open(Window window)
        {
            try
            {
                window.Owner = Window.GetWindow(this);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            CustomerChanged?.Invoke();
        }
    }
}
