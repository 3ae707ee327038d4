/*
 * Builds a modal dialog in which a director turns batch automation on or off for the whole
 * database and, for one selected product and warehouse group, sets FEFO sale control and whether
 * an unknown expiry is allowed. The constructor checks access, then fills a scrolling StackPanel
 * with explanatory text, three checkboxes, a reason field and buttons. On save, the global switch,
 * the rule from RuleToSave, both product flags, the reason and the automation state captured when
 * the dialog opened go to BatchFlowRepository.ConfigureSnapshot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views{
    /// <summary>Director-only settings for automatic batch tracking and per-product FEFO sales control.</summary>
    public sealed class BatchAutomationWindow:Window{
        /// <summary>
        /// Null when no registry row was selected; the per-product checkboxes are then disabled.
        /// </summary>
        private readonly BatchGroup _group;
        private readonly CheckBox _enabled,_control,_unknown;
        /// <summary>
        /// Rebuilt on every read from the current checkbox states, where an indeterminate (null)
        /// IsChecked counts as false.
        /// </summary>
        internal BatchGroup RuleToSave=>BatchFlowRepository.RuleChanges(_group,_control.IsChecked==true,_unknown.IsChecked==true);
        public BatchAutomationWindow(User actor,BatchSnapshot snapshot,BatchGroup group){
            // The access check runs before any control is created or any field is assigned.
            DirectorAccess.Demand(actor); _group=group;
            var stack=new StackPanel{Margin=new Thickness(12)};
            stack.Children.Add(ModernWorkspaceUi.Text("Автоматичний партійний облік",19,true));
            _enabled=PayrollUi.Check("Увімкнути автооблік партій у цій базі",snapshot.AutomationEnabled); stack.Children.Add(_enabled);
            stack.Children.Add(ModernWorkspaceUi.Text("Початково вимкнено. Після ввімкнення нові проведені закупівлі створюють партії з конкретних рядків; термін невідомий до фізичної перевірки. Старі поставки не перетворюються на партії заднім числом. Загальний перемикач не змінює збережені правила товарів; його можна вимкнути й коли потрібна звірка.",12,false,"TextBrush"));
            // The null-conditional comparison makes a missing group read as unchecked instead of
            // throwing.
            _control=PayrollUi.Check("Контролювати продаж цього товару за FEFO",group?.FlowControlled==true);
            _unknown=PayrollUi.Check("Дозволити невідомий термін для цього товару",group?.AllowUnknown==true);
            stack.Children.Add(ModernWorkspaceUi.Text(group==null?"Для налаштування товару оберіть рядок у реєстрі.":group.ProductName+" · "+group.WarehouseName,14,true));
            // With no group, only the global automation switch stays editable.
            _control.IsEnabled=_unknown.IsEnabled=group!=null;
            stack.Children.Add(_control); stack.Children.Add(_unknown);
            stack.Children.Add(ModernWorkspaceUi.Text("Контроль діє тільки на цей товар і склад, коли автооблік та модуль увімкнені. Перед ввімкненням потрібна актуальна звірка та повний розподіл залишку. Найближчий відомий непрострочений термін використовується першим, невідомий — останнім і лише за дозволом. Прострочені партії не використовуються. Нестача придатної кількості блокує весь чек, без списань, оплати й фіскалізації.",12,false,"TextBrush"));
            stack.Children.Add(ModernWorkspaceUi.Text("Інвентаризація, переміщення або ручна зміна потребують нової фізичної звірки. Автооблік не змінює метод собівартості та не визначає, яку упаковку фактично взяв продавець.",12,false,"TextBrush"));
            // The asterisk only marks the field as required; any check on the reason text happens
            // inside ConfigureSnapshot, which receives it unchanged.
            var reason=ReplenishmentUi.Input("");ReplenishmentUi.Field(stack,"Причина зміни налаштувань *",reason);
            var buttons=new WrapPanel();
            buttons.Children.Add(ModuleHelp.Button(this,"batch-expiry"));
            buttons.Children.Add(ReplenishmentUi.Button("Скасувати",()=>{DialogResult=false;},false));
            // On success DialogResult true closes the dialog; any exception is shown by
            // ReplenishmentUi.Error, and the dialog stays open with the user's choices intact.
            buttons.Children.Add(ReplenishmentUi.Button("Зберегти",()=>{try{BatchFlowRepository.ConfigureSnapshot(actor,_enabled.IsChecked==true,RuleToSave,_control.IsChecked==true,_unknown.IsChecked==true,reason.Text,snapshot.AutomationEnabled);DialogResult=true;}catch(Exception ex){ReplenishmentUi.Error(this,ex);}},true));
            // 720 by 610 are the width and height passed for the dialog.
            stack.Children.Add(buttons); PayrollUi.Dialog(this,"Автооблік партій",ModernWorkspaceUi.Scroll(stack),720,610);
        }
    }
}
