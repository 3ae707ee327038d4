/*
 * Shows negative-stock incidents from NegativeStockControlRepository in a read-only grid, for a
 * period picked in a combo box, with a status line that gives the row count and the current policy
 * title. The constructor only builds the layout and wires events. The first fetch runs on Loaded,
 * and each later change of the period combo calls Reload again. Reload turns the combo index into
 * a day count and asks the repository for recent rows. Any failure is shown in the status line
 * instead of escaping.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OutPOSt.Data;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>Journal of sales posted below the recorded stock, for the chosen number of days.</summary>
    public sealed class NegativeStockIncidentsWindow : Window
    {
        /// <summary>
        /// One repository instance serves the whole window: both the incident query and the
        /// settings read go through it.
        /// </summary>
        private readonly NegativeStockControlRepository _repository = new NegativeStockControlRepository();
        private readonly DataGrid _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            Margin = new Thickness(0, 10, 0, 10)
        };
        /// <summary>
        /// The item order matters: Reload maps index 0 to 7 days, index 2 to 90 days and anything
        /// else to 30 days.
        /// </summary>
        private readonly ComboBox _period = new ComboBox { Width = 140 };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        private static string T(string text) => LocalizationService.T(text);

        public NegativeStockIncidentsWindow()
        {
            Title = T("Продажі понад залишок");
            Width = 900;
            Height = 560;
            MinWidth = 560;
            MinHeight = 320;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var root = new DockPanel { Margin = new Thickness(16) };
            Content = root;
            var top = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            top.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
            _period.ItemsSource = new[] { T("7 днів"), T("30 днів"), T("90 днів") };
            // This is set before the SelectionChanged handler is attached below, so picking the
            // default does not call Reload while the window is still being built. The first load
            // is left to Loaded.
            _period.SelectedIndex = 1;
            _period.SelectionChanged += (s, e) => Reload();
            top.Children.Add(_period);
            var bottom = new DockPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            var close = new Button { Content = T("Закрити"), IsCancel = true, Padding = new Thickness(14, 6, 14, 6) };
            close.Style = TryFindResource("ModernSecondaryButtonStyle") as Style;
            close.Click += (s, e) => Close();
            DockPanel.SetDock(close, Dock.Right);
            bottom.Children.Add(close);
            bottom.Children.Add(_status);
            // Each binding path names a property of the rows returned by GetRecentIncidents. A WPF
            // binding to a missing property leaves the cell blank instead of raising an error, so
            // a renamed row property shows up only as an empty column.
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Час"), Binding = new Binding("CreatedAt") { StringFormat = "dd.MM.yyyy HH:mm" }, Width = 130 });
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Чек"), Binding = new Binding("SaleNumber"), Width = 120 });
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Користувач"), Binding = new Binding("UserName"), Width = 150 });
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Рішення та позиції"), Binding = new Binding("DisplayDetails"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Style = TryFindResource("ModernDataGridStyle") as Style;
            root.Children.Add(_grid);
            // Loading on Loaded rather than in the constructor means the grid and status line
            // already exist when Reload fills them.
            Loaded += (s, e) => Reload();
        }

        private void Reload()
        {
            // Example: index 0 gives 7 and index 2 gives 90. Index 1, and also -1 when nothing is
            // selected, falls through to 30.
            int days = _period.SelectedIndex == 0 ? 7 : _period.SelectedIndex == 2 ? 90 : 30;
            try
            {
                // 1000 is passed as the second argument. The count shown in the status line is the
                // size of the returned list, not a separate total.
                var rows = _repository.GetRecentIncidents(days, 1000);
                _grid.ItemsSource = rows;
                // The settings read sits inside the same try. If the incident query succeeds but
                // GetSettings throws, the grid already shows the new rows while the status line
                // shows the error.
                _status.Text = T("Записів") + ": " + rows.Count + " · " + T("режим") + ": "
                    + NegativeStockControlRepository.PolicyTitle(_repository.GetSettings().Policy);
            }
            catch (Exception ex)
            {
                // Only the message is shown. The grid keeps whatever ItemsSource it had before.
                _status.Text = T("Не вдалося завантажити журнал") + ": " + ex.Message;
            }
        }
    }
}
