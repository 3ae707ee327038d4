/*
 * Shows a window listing MINI product transfer jobs with a summary line, and lets a user with the
 * sync permission re-queue the selected jobs. The list reloads on the refresh button, after a
 * retry, and whenever the shared background queue raises StatusChanged while the window is open.
 * Reloads coming from that event are marshalled to the UI thread, and each reload restores the
 * previously selected job by its Id. A retry writes through the repository first and only then
 * signals the shared background queue.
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
    public sealed class MiniT400ProductQueueWindow : Window
    {
        /// <summary>
        /// Kept for Retry, which passes it to the repository as the acting user.
        /// </summary>
        private readonly User _actor;
        private readonly DataGrid _table;
        private readonly TextBlock _summary;
        private readonly MiniT400ProductQueueRepository _repository = new MiniT400ProductQueueRepository();

        public MiniT400ProductQueueWindow(User actor)
        {
            // Viewing needs only the view permission; the sync permission separately enables the
            // retry button below.
            PermissionService.Demand(actor, "rro.minit400.view", "перегляд черги товарів MINI");
            _actor = actor;
            Title = LocalizationService.T("Передавання товарів MINI");
            // The window size is capped by the work area minus 30: a work area 900 wide gives a
            // width of 870, while a wider one gives 980.
            Width = Math.Min(980, SystemParameters.WorkArea.Width - 30);
            Height = Math.Min(550, SystemParameters.WorkArea.Height - 30);
            MinWidth = 400;
            MinHeight = 260;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "PanelBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");

            DockPanel root = new DockPanel { Margin = new Thickness(12) };
            _summary = ModernWorkspaceUi.Text("", 13, false, "TextBrush", false);
            _summary.TextWrapping = TextWrapping.Wrap;
            DockPanel.SetDock(_summary, Dock.Top);
            root.Children.Add(_summary);
            TextBlock help = ModernWorkspaceUi.Text("Передача як ручною кнопкою, але у фоні. Зіставлення за кодом товару — назва та штрихкоди не впливають. Повтор непідтверджених товарів сьогоднішніх сесій — раз на 5 хвилин. Попередні дні та помилки даних — вручну після перевірки. Друк чеків має пріоритет.", 12, false, "TextBrush", false);
            help.TextWrapping = TextWrapping.Wrap;
            help.Margin = new Thickness(0, 6, 0, 10);
            DockPanel.SetDock(help, Dock.Top);
            root.Children.Add(help);
            WrapPanel buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            buttons.Children.Add(ReplenishmentUi.Button("Оновити", Reload, false));
            Button retry = ReplenishmentUi.Button("Повторити вибрані", Retry, true);
            retry.IsEnabled = PermissionService.Has(actor, "rro.minit400.sync");
            buttons.Children.Add(retry);
            buttons.Children.Add(ReplenishmentUi.Button("Закрити", Close, false));
            _table = ReplenishmentUi.Table("MiniProductJobs", "Сесія", "Session", "120", "Товар", "Product", "*", "Стан", "State", "140", "Спроби", "TryCount", "70", "Остання причина", "Reason", "*");
            // Extended selection lets one retry send the Ids of several jobs at once.
            _table.SelectionMode = DataGridSelectionMode.Extended;
            root.Children.Add(_table);
            Content = root;
            Reload();
            // Subscribing on Loaded and unsubscribing on Closed keeps the shared queue's event
            // from referencing a closed window.
            Loaded += delegate { MiniT400ProductBackgroundQueue.Shared.StatusChanged += OnStatus; };
            Closed += delegate { MiniT400ProductBackgroundQueue.Shared.StatusChanged -= OnStatus; };
        }

        private void OnStatus(object sender, EventArgs args)
        {
            // Skips the reload once the dispatcher is shutting down; BeginInvoke queues the reload
            // on this window's dispatcher, whatever thread raised the event.
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.BeginInvoke(new Action(Reload));
            }
        }

        private void Reload()
        {
            // Selection is remembered by Id because ItemsSource is replaced with new objects; only
            // the first selected job is restored, and if it is gone FirstOrDefault yields null and
            // clears the selection.
            long? selected = (_table.SelectedItem as MiniT400ProductJob)?.Id;
            List<MiniT400ProductJob> jobs = _repository.List();
            _table.ItemsSource = jobs;
            if (selected.HasValue)
            {
                _table.SelectedItem = jobs.FirstOrDefault(x => x.Id == selected.Value);
            }
            // The summary is computed for the current local time on every reload.
            _summary.Text = _repository.Summary(DateTime.Now).Message;
        }

        private void Retry()
        {
            try
            {
                List<long> ids = _table.SelectedItems.Cast<MiniT400ProductJob>().Select(x => x.Id).ToList();
                // With no rows selected, nothing is asked or written.
                if (ids.Count == 0)
                {
                    return;
                }
                if (MessageBox.Show("Повторити передавання вибраних товарів з актуальними даними OutPOSt? Для записів попередніх днів також буде дозволено повтор сьогодні.", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Settings are loaded afresh for each retry; any exception from the loading, the
                // repository update or the signal is shown as a warning instead of propagating.
                _repository.Retry(ids, _actor, new MiniT400SettingsService().Load());
                // Signalled only after the repository update, so the background queue sees the
                // retried jobs.
                MiniT400ProductBackgroundQueue.Shared.Signal();
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
