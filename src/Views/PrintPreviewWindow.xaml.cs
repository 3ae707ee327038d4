/*
 * Previews a paginated document one page at a time, prints it on request, and then reports the
 * print through an optional callback. PrintUiTheme applies modern button and background styling to
 * the window after its components are initialised. ShowPage is the one place that redraws the page
 * and refreshes the counter and button states after each move.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using OutPOSt.Infrastructure;

namespace OutPOSt.Views
{
    public partial class PrintPreviewWindow : Window
    {
        private readonly DocumentPaginator _document;
        private readonly Action? _submitted;
        /// <summary>
        /// Zero-based; ShowPage displays it plus one, so page 0 of 3 reads "1 / 3".
        /// </summary>
        private int _page;

        public PrintPreviewWindow(DocumentPaginator document, string title, Action? submitted = null)
        {
            _document = document; _submitted = submitted;
            InitializeComponent();
            PrintUiTheme.Apply(this);
            Title = title;
            ShowPage();
        }
        private void ShowPage()
        {
            PreviewHost.Child = null;
            // If the page visual is not a UIElement, the as cast yields null and the host stays
            // empty.
            PreviewHost.Child = _document.GetPage(_page).Visual as UIElement;
            PageText.Text = "Сторінка " + (_page + 1) + " / " + _document.PageCount;
            PreviousButton.IsEnabled = _page > 0;
            NextButton.IsEnabled = _page + 1 < _document.PageCount;
        }
        private void Previous_OnClick(object sender, RoutedEventArgs e)
        { if (_page > 0) { _page--; ShowPage(); } }
        private void Next_OnClick(object sender, RoutedEventArgs e)
        { if (_page + 1 < _document.PageCount) { _page++; ShowPage(); } }
        private void Print_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // When Print returns false nothing else happens: no callback runs and no message
                // appears.
                if (!LocalDocumentPrinter.Print(_document, Title)) return;
                // Spooler acceptance and durable intent logging are distinct
                // facts. A failing local log must not trigger a
                // "document did not print" correction for an already spooled
                // label.
                try
                {
                    _submitted?.Invoke();
                }
                catch (Exception logEx)
                {
                    DiagnosticsService.WriteOperationalLog("label-print-log", logEx);
                    MessageBox.Show(this,
                        "Завдання передано принтеру, але журнал друку не вдалося записати. Не повторюйте друк лише через цю помилку.",
                        "Друк", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here keeps the success message from appearing after the warning.
                    return;
                }
                MessageBox.Show(this, "Завдання передано в чергу друку Windows. Перевірте результат на принтері.",
                    "Друк", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            { MessageBox.Show(this, ex.Message, "Не вдалося надрукувати", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }

    internal static class PrintUiTheme
    {
        internal static void Apply(FrameworkElement view)
        {
            if (!AppearanceSettingsService.IsModernInterfaceActive) return;
            // Stores ModernSecondaryButtonStyle as the implicit Button style in the view's own
            // resources, so buttons inside it without an explicit style take it on.
            view.Resources[typeof(System.Windows.Controls.Button)] = view.FindResource("ModernSecondaryButtonStyle");
            if (view is System.Windows.Controls.Control control)
                control.Background = view.FindResource("BgBrush") as System.Windows.Media.Brush;
        }
    }
}
