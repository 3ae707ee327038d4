using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>
    /// Shared layout and editing helpers of the supplier order dialogs (edit and receipt).
    /// </summary>
    public static class SupplierOrderWindowUi
    {
        /// <summary>
        /// Opens the named columns of a table for editing: their bindings become two-way and report
        /// unreadable input as a validation error; every other column stays read-only.
        /// </summary>
        public static void Editable(DataGrid grid, params string[] paths)
        {
            grid.IsReadOnly = false;
            grid.CanUserAddRows = false;
            grid.CanUserDeleteRows = false;
            foreach (var column in grid.Columns.OfType<DataGridBoundColumn>())
            {
                var old = column.Binding as Binding;
                string path = old?.Path?.Path;
                if (path == null || !paths.Contains(path))
                {
                    column.IsReadOnly = true;
                    continue;
                }
                column.IsReadOnly = false;
                // "N3" writes group separators (1,500.000) that cannot be read back, so an editable
                // number shows as many decimals but no grouping: 1500.5.
                string format = old.StringFormat;
                var grouped = format == null ? null : System.Text.RegularExpressions.Regex.Match(format, @"^\{0:N(\d)\}$");
                if (grouped != null && grouped.Success)
                    format = "{0:0." + new string('#', int.Parse(grouped.Groups[1].Value)) + "}";
                column.Binding = new Binding(path)
                {
                    Mode = BindingMode.TwoWay,
                    StringFormat = format,
                    UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                    ValidatesOnExceptions = true,
                    NotifyOnValidationError = true
                };
            }
            foreach (var column in grid.Columns.Where(x => !(x is DataGridBoundColumn)))
                column.IsReadOnly = true;
        }

        /// <summary>
        /// Commits a cell or row still being edited. False means the typed value was refused (for
        /// example text in a quantity cell), and the caller must not act on the rows yet.
        /// </summary>
        public static bool Commit(DataGrid grid)
        {
            if (grid == null) return true;
            try
            {
                bool cell = grid.CommitEdit(DataGridEditingUnit.Cell, true);
                bool row = grid.CommitEdit(DataGridEditingUnit.Row, true);
                return cell && row && !Validation.GetHasError(grid);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The summary line on the left and the dialog buttons on the right.
        /// </summary>
        public static FrameworkElement Footer(TextBlock summary, FrameworkElement actions)
        {
            var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            footer.ColumnDefinitions.Add(new ColumnDefinition());
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            summary.VerticalAlignment = VerticalAlignment.Center;
            summary.TextWrapping = TextWrapping.Wrap;
            footer.Children.Add(summary);
            Grid.SetColumn(actions, 1);
            footer.Children.Add(actions);
            return footer;
        }

        /// <summary>
        /// Lays out a supplier order dialog: title and explanation, the controls above the table,
        /// the table taking the free height, and the footer.
        /// </summary>
        public static void Root(Window window, string title, string subtitle, FrameworkElement top, DataGrid grid, FrameworkElement footer)
        {
            window.Title = title;
            if (double.IsNaN(window.Width)) window.Width = 1100;
            if (double.IsNaN(window.Height)) window.Height = 680;
            window.MinWidth = 720;
            window.MinHeight = 460;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new Grid { Margin = new Thickness(16) };
            for (int i = 0; i < 4; i++) root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            root.Children.Add(ModernWorkspaceUi.Text(title, 20, true));
            var caption = ModernWorkspaceUi.Text(subtitle, 12, false, "MutedBrush");
            caption.Margin = new Thickness(0, 4, 0, 10);
            Grid.SetRow(caption, 1);
            root.Children.Add(caption);
            if (top != null)
            {
                top.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetRow(top, 2);
                root.Children.Add(top);
            }
            Grid.SetRow(grid, 3);
            root.Children.Add(grid);
            if (footer != null)
            {
                Grid.SetRow(footer, 4);
                root.Children.Add(footer);
            }
            window.Content = root;
            AppearanceSettingsService.ApplyToWindow(window);
            ReplenishmentUi.FitDialog(window);
        }
    }
}
