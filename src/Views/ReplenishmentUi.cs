using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    /// <summary>
    /// Plain building blocks of the code-built dialogs and workspaces: buttons, labelled fields,
    /// number parsing, error boxes and read-only tables with a remembered column layout.
    /// </summary>
    public static class ReplenishmentUi
    {
        public static Button Button(string label, Action action, bool primary = false)
        {
            var button = ModernWorkspaceUi.Button(label, action, primary);
            button.Margin = new Thickness(0, 0, 8, 0);
            return button;
        }

        public static TextBox Input(string text)
        {
            return new TextBox
            {
                Text = text ?? string.Empty,
                MinHeight = 32,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Adds a caption above the control to the panel.
        /// </summary>
        public static FrameworkElement Field(Panel panel, string label, UIElement control)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var caption = ModernWorkspaceUi.Text(label, 12, false, "MutedBrush");
            caption.Margin = new Thickness(0, 0, 0, 4);
            stack.Children.Add(caption);
            if (control != null) stack.Children.Add(control);
            panel?.Children.Add(stack);
            return stack;
        }

        /// <summary>
        /// Reads a decimal typed with either a comma or a point; an empty or unreadable value
        /// throws with the field name.
        /// </summary>
        public static decimal Number(string text, string name)
        {
            string value = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\u00A0", string.Empty).Replace(',', '.');
            decimal result;
            if (value.Length == 0 || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result))
                throw new InvalidOperationException(LocalizationService.T("Перевірте число в полі") + " «" + name + "».");
            return result;
        }

        public static int Integer(string text, string name)
        {
            int result;
            if (!int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                throw new InvalidOperationException(LocalizationService.T("Вкажіть ціле число в полі") + " «" + name + "».");
            return result;
        }

        public static void Error(DependencyObject owner, Exception exception)
        {
            string message = exception == null ? LocalizationService.T("Невідома помилка.") : exception.Message;
            var window = owner as Window ?? (owner == null ? null : Window.GetWindow(owner));
            if (window != null && window.IsLoaded)
                MessageBox.Show(window, message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                MessageBox.Show(message, "OutPOSt", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Keeps a dialog inside the working area of the screen.
        /// </summary>
        public static void FitDialog(Window window)
        {
            if (window == null) return;
            Rect area = SystemParameters.WorkArea;
            double maxWidth = Math.Max(320, area.Width - 24);
            double maxHeight = Math.Max(240, area.Height - 24);
            window.MaxWidth = maxWidth;
            window.MaxHeight = maxHeight;
            if (!double.IsNaN(window.Width) && window.Width > maxWidth) window.Width = maxWidth;
            if (!double.IsNaN(window.Height) && window.Height > maxHeight) window.Height = maxHeight;
            if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
            if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;
        }

        /// <summary>
        /// A read-only table named by the layout key, whose column widths and order are
        /// remembered; the columns come as triples header, path[|format], width.
        /// </summary>
        public static DataGrid Table(string layoutKey, params string[] columns)
        {
            var grid = ModernWorkspaceUi.Table(columns);
            string name = Regex.Replace(layoutKey ?? string.Empty, "[^A-Za-z0-9_]", "_");
            if (name.Length > 0)
            {
                if (!char.IsLetter(name[0]) && name[0] != '_') name = "_" + name;
                grid.Name = name;
                DataGridColumnLayoutBehavior.SetRememberLayout(grid, true);
            }
            return grid;
        }
    }
}
