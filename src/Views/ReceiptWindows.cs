using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>Buttons shared by the receipt windows.</summary>
    public static class ReceiptWindowUi
    {
        public static Button Button(string text, bool primary = false)
        {
            var button = new Button
            {
                Content = LocalizationService.T(text),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 4, 8, 4),
                IsDefault = false
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, primary ? "ModernButtonStyle" : "ModernSecondaryButtonStyle");
            return button;
        }
    }

    /// <summary>Lays out a merchandise receipt as a printable document, from a library template or the built-in layout.</summary>
    public static class ReceiptDocumentBuilder
    {
        private const double DipPerMm = 96d / 25.4d;

        public static FlowDocument Build(MerchandiseReceipt receipt, ReceiptPrintSettings settings)
        {
            settings = settings ?? new ReceiptPrintSettings();
            ReceiptTemplate template = null;
            if (!string.IsNullOrWhiteSpace(settings.TemplateId))
            {
                try { template = new ReceiptTemplateLibrary().Load(settings.TemplateId); }
                catch (Exception ex) { DiagnosticsService.WriteOperationalLog("receipt-template-load", ex); }
            }
            return Build(receipt, template ?? ReceiptTemplateSchema.Preset(settings.PaperWidthMm), settings.FooterText);
        }

        public static FlowDocument Build(MerchandiseReceipt receipt, ReceiptTemplate template, string footerText = null)
        {
            double width = template.PaperWidthMm * DipPerMm;
            var document = new FlowDocument
            {
                PageWidth = width,
                ColumnWidth = width,
                PagePadding = new Thickness(template.PaperWidthMm >= 210 ? 40 : 6),
                FontFamily = new FontFamily("Consolas, Courier New"),
                Background = Brushes.White,
                Foreground = Brushes.Black
            };
            if (!string.IsNullOrEmpty(template.LogoBase64))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = new MemoryStream(Convert.FromBase64String(template.LogoBase64));
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    document.Blocks.Add(new BlockUIContainer(new Image { Source = image, MaxHeight = 80, MaxWidth = width * 0.6 }));
                }
                catch (Exception ex) { DiagnosticsService.WriteOperationalLog("receipt-logo", ex); }
            }
            if (!string.IsNullOrWhiteSpace(receipt.StoreName))
                document.Blocks.Add(new Paragraph(new Run(receipt.StoreName)) { TextAlignment = TextAlignment.Center, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
            foreach (var field in template.Fields.Where(x => x.Band == ReceiptBand.Header)) Add(document, field, receipt, null);
            foreach (var line in receipt.Lines)
                foreach (var field in template.Fields.Where(x => x.Band == ReceiptBand.Item)) Add(document, field, receipt, line);
            string unit = " " + receipt.CurrencyUnit;
            Add(document, LocalizationService.T("Сума без знижки") + ": " + receipt.Subtotal.ToString("N2") + unit, TextAlignment.Right, false);
            if (receipt.Discount > 0.004m) Add(document, LocalizationService.T("Знижка") + ": " + receipt.Discount.ToString("N2") + unit, TextAlignment.Right, false);
            Add(document, LocalizationService.T("РАЗОМ") + ": " + receipt.Total.ToString("N2") + unit, TextAlignment.Right, true);
            foreach (var payment in receipt.Payments) Add(document, payment.Key + ": " + payment.Value.ToString("N2") + unit, TextAlignment.Right, false);
            if (receipt.Change.HasValue) Add(document, LocalizationService.T("Решта") + ": " + receipt.Change.Value.ToString("N2") + unit, TextAlignment.Right, false);
            foreach (var field in template.Fields.Where(x => x.Band == ReceiptBand.Footer)) Add(document, field, receipt, null);
            if (!string.IsNullOrWhiteSpace(footerText)) Add(document, footerText, TextAlignment.Center, false);
            Add(document, LocalizationService.T("Нефіскальний документ"), TextAlignment.Center, false);
            return document;
        }

        private static void Add(FlowDocument document, ReceiptTemplateField field, MerchandiseReceipt receipt, MerchandiseReceiptLine line)
        {
            if (field.Kind == ReceiptFieldKind.Logo) return;
            if (field.Kind == ReceiptFieldKind.Line || field.Kind == ReceiptFieldKind.Rectangle)
            {
                document.Blocks.Add(new BlockUIContainer(new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 3, 0, 3) }));
                return;
            }
            string value = Value(field.Kind, receipt, line);
            if (value == null) return;
            var paragraph = new Paragraph(new Run((field.Text ?? string.Empty) + value))
            {
                FontSize = field.FontSize,
                FontWeight = field.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = field.Alignment == ReceiptAlignment.Center ? TextAlignment.Center : field.Alignment == ReceiptAlignment.Right ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(0)
            };
            document.Blocks.Add(paragraph);
        }

        private static void Add(FlowDocument document, string text, TextAlignment alignment, bool bold)
        {
            document.Blocks.Add(new Paragraph(new Run(text)) { TextAlignment = alignment, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0) });
        }

        /// <summary>The printed value of a field; null skips an empty optional value (no customer, no discount).</summary>
        private static string Value(ReceiptFieldKind kind, MerchandiseReceipt receipt, MerchandiseReceiptLine line)
        {
            switch (kind)
            {
                case ReceiptFieldKind.Text: return string.Empty;
                case ReceiptFieldKind.Number: return receipt.Number ?? string.Empty;
                case ReceiptFieldKind.Date: return receipt.CreatedAt.ToString("dd.MM.yyyy HH:mm");
                case ReceiptFieldKind.Cashier: return string.IsNullOrWhiteSpace(receipt.Cashier) ? null : receipt.Cashier;
                case ReceiptFieldKind.Customer: return string.IsNullOrWhiteSpace(receipt.Customer) ? null : receipt.Customer;
            }
            if (line == null) return null;
            switch (kind)
            {
                case ReceiptFieldKind.Name: return line.Name;
                case ReceiptFieldKind.Code: return string.IsNullOrWhiteSpace(line.Code) ? null : line.Code;
                case ReceiptFieldKind.Sku: return string.IsNullOrWhiteSpace(line.Sku) ? null : line.Sku;
                case ReceiptFieldKind.Unit: return line.Unit;
                case ReceiptFieldKind.Quantity: return line.Quantity.ToString("0.###") + " " + line.Unit;
                case ReceiptFieldKind.Price: return line.Price.ToString("N2");
                case ReceiptFieldKind.ItemTotal: return line.Total.ToString("N2");
                case ReceiptFieldKind.ItemDiscount: return line.Discount > 0.004m ? line.Discount.ToString("N2") : null;
                default: return null;
            }
        }

        /// <summary>Sends the document to the chosen printer (or the default one). Not available in OutPOSt Lite.</summary>
        public static void Print(MerchandiseReceipt receipt, ReceiptPrintSettings settings)
        {
            LiteEdition.DemandPrinting();
            FlowDocument document = Build(receipt, settings);
            var dialog = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(settings?.PrinterName))
                dialog.PrintQueue = new LocalPrintServer().GetPrintQueue(settings.PrinterName.Trim());
            document.PageHeight = Math.Max(document.PageHeight, dialog.PrintableAreaHeight);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "OutPOSt " + receipt.Number);
        }
    }

    /// <summary>Preview of a merchandise receipt; with printing allowed, «Друкувати» sends it to the printer and closes with true.</summary>
    public sealed class ReceiptPrintPreviewWindow : Window
    {
        public ReceiptPrintPreviewWindow(MerchandiseReceipt receipt, ReceiptPrintSettings settings, bool allowPrint)
        {
            Title = LocalizationService.T("Товарний чек") + " " + receipt.Number;
            Width = 520;
            Height = 720;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(error, Dock.Bottom);
            error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            root.Children.Add(error);
            root.Children.Add(new FlowDocumentScrollViewer { Document = ReceiptDocumentBuilder.Build(receipt, settings), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            var close = ReceiptWindowUi.Button("Закрити");
            close.IsCancel = true;
            close.Click += (s, e) => Close();
            buttons.Children.Add(close);
            if (allowPrint)
            {
                var print = ReceiptWindowUi.Button("Друкувати", true);
                print.Click += (s, e) =>
                {
                    try
                    {
                        ReceiptDocumentBuilder.Print(receipt, settings);
                        DialogResult = true;
                    }
                    catch (Exception ex)
                    {
                        DiagnosticsService.WriteOperationalLog("receipt-print", ex);
                        error.Text = LocalizationService.T(ex.Message);
                    }
                };
                buttons.Children.Add(print);
            }
        }
    }

    /// <summary>Choice between a merchandise receipt copy and the fiscal copy of a MINI-T400ME receipt.</summary>
    public sealed class ReceiptPrintChoiceWindow : Window
    {
        public bool RequestMiniCopy { get; private set; }

        public ReceiptPrintChoiceWindow(Sale sale, User user)
        {
            Title = LocalizationService.T("Друк чека") + " " + (sale?.Number ?? string.Empty);
            Width = 440;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var body = new StackPanel { Margin = new Thickness(20) };
            Content = body;
            body.Children.Add(new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
            ReceiptFiscalCopyDecision fiscal = ReceiptFiscalCopyPolicy.Evaluate(sale);
            bool mayMini = fiscal.CanRequestMiniCopy && OutPOSt.Security.PermissionService.Has(user, "rro.minit400.manage");
            var merchandise = ReceiptWindowUi.Button("Товарний чек (нефіскальний)", true);
            merchandise.Click += (s, e) => { RequestMiniCopy = false; DialogResult = true; };
            body.Children.Add(merchandise);
            var mini = ReceiptWindowUi.Button("Копія фіскального чека MINI-T400ME");
            mini.IsEnabled = mayMini;
            mini.Click += (s, e) => { RequestMiniCopy = true; DialogResult = true; };
            body.Children.Add(mini);
            if (!mayMini)
            {
                body.Children.Add(new TextBlock
                {
                    Text = fiscal.CanRequestMiniCopy ? LocalizationService.T("Недостатньо прав для роботи з MINI-T400ME.") : fiscal.Reason,
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.75
                });
            }
            var cancel = ReceiptWindowUi.Button("Скасувати");
            cancel.IsCancel = true;
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(cancel);
        }
    }

    /// <summary>Settings page for merchandise receipts: after-sale mode, printer, template and footer.</summary>
    public sealed class ReceiptPrintSettingsView : UserControl
    {
        private readonly User _user;
        private readonly ReceiptPrintSettingsService _service = new ReceiptPrintSettingsService(null);
        private readonly ComboBox _mode = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly ComboBox _printer = new ComboBox { Width = 320, IsEditable = true, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly ComboBox _width = new ComboBox { Width = 160, HorizontalAlignment = HorizontalAlignment.Left };
        private readonly TextBlock _template = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        private readonly TextBox _footer = new TextBox { MinHeight = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 500 };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        private string _templateId = string.Empty;

        private static string T(string text) => LocalizationService.T(text);

        public ReceiptPrintSettingsView(User user)
        {
            _user = user;
            var body = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            Content = body;
            body.Children.Add(new TextBlock { Text = T("Товарний чек після продажу"), FontSize = 18, FontWeight = FontWeights.SemiBold });
            body.Children.Add(new TextBlock { Text = T("Нефіскальний товарний чек друкується лише після збереження продажу і не змінює продаж, касу чи склад."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), Opacity = 0.75 });
            _mode.ItemsSource = new[] { T("Не друкувати"), T("Питати після продажу"), T("Друкувати автоматично") };
            Field(body, "Режим", _mode);
            try { _printer.ItemsSource = new LocalPrintServer().GetPrintQueues().Select(x => x.FullName).ToList(); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("receipt-printers", ex); }
            Field(body, "Принтер (порожньо — типовий)", _printer);
            _width.ItemsSource = new[] { "58 мм", "80 мм", "210 мм" };
            Field(body, "Ширина паперу", _width);
            body.Children.Add(new TextBlock { Text = T("Шаблон"), Margin = new Thickness(0, 8, 0, 2) });
            body.Children.Add(_template);
            var templateButtons = new WrapPanel();
            body.Children.Add(templateButtons);
            var choose = ReceiptWindowUi.Button("Бібліотека шаблонів…");
            choose.Click += (s, e) => ChooseTemplate();
            templateButtons.Children.Add(choose);
            var builtIn = ReceiptWindowUi.Button("Вбудований макет");
            builtIn.Click += (s, e) => { _templateId = string.Empty; ShowTemplate(); };
            templateButtons.Children.Add(builtIn);
            Field(body, "Текст унизу чека", _footer);
            var save = ReceiptWindowUi.Button("Зберегти", true);
            save.Click += (s, e) => Save();
            body.Children.Add(save);
            body.Children.Add(_status);
            bool admin = _user != null && (_user.IsSuperAdmin || string.Equals(_user.RoleCode, "Admin", StringComparison.OrdinalIgnoreCase));
            IsEnabled = admin;
            if (!admin) _status.Text = T("Змінювати налаштування друку може лише адміністратор.");
            Load();
        }

        private static void Field(Panel body, string caption, FrameworkElement input)
        {
            body.Children.Add(new TextBlock { Text = T(caption), Margin = new Thickness(0, 8, 0, 2) });
            body.Children.Add(input);
        }

        private void Load()
        {
            var settings = _service.Load();
            _mode.SelectedIndex = (int)settings.Mode;
            _printer.Text = settings.PrinterName;
            _width.SelectedIndex = settings.PaperWidthMm == 58 ? 0 : settings.PaperWidthMm == 210 ? 2 : 1;
            _footer.Text = settings.FooterText;
            _templateId = settings.TemplateId;
            ShowTemplate();
        }

        private void ShowTemplate()
        {
            if (string.IsNullOrWhiteSpace(_templateId)) { _template.Text = T("Вбудований макет"); return; }
            try { _template.Text = new ReceiptTemplateLibrary().Load(_templateId).Name; }
            catch (Exception) { _template.Text = T("Шаблон недоступний — буде використано вбудований макет."); }
        }

        private void ChooseTemplate()
        {
            try
            {
                var window = new ReceiptTemplateLibraryWindow(_user, _templateId) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() == true) { _templateId = window.SelectedTemplateId; ShowTemplate(); }
            }
            catch (Exception ex) { _status.Text = T(ex.Message); }
        }

        private void Save()
        {
            try
            {
                ReceiptTemplateLibrary.DemandAdmin(_user);
                _service.Save(new ReceiptPrintSettings
                {
                    Mode = (ReceiptAfterSaleMode)Math.Max(0, _mode.SelectedIndex),
                    PrinterName = (_printer.Text ?? string.Empty).Trim(),
                    PaperWidthMm = _width.SelectedIndex == 0 ? 58 : _width.SelectedIndex == 2 ? 210 : 80,
                    TemplateId = _templateId ?? string.Empty,
                    FooterText = _footer.Text ?? string.Empty
                });
                _status.Text = T("Налаштування друку збережено.");
            }
            catch (Exception ex) { _status.Text = T(ex.Message); }
        }
    }

    /// <summary>
    /// Editor of a receipt template: name, paper width, logo and the ordered list of elements of
    /// each band. Saving stores it in the library and keeps the previous version in history.
    /// </summary>
    public sealed class ReceiptDesignerWindow : Window
    {
        private readonly User _user;
        private readonly ReceiptTemplate _template;
        private readonly ObservableCollection<ReceiptTemplateField> _fields;
        private readonly DataGrid _grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBox _name = new TextBox { MaxLength = 100, MinWidth = 260 };
        private readonly ComboBox _width = new ComboBox { Width = 110 };
        private readonly TextBlock _logo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap };

        public string SavedTemplateId { get; private set; }

        private static string T(string text) => LocalizationService.T(text);

        public ReceiptDesignerWindow(User user, ReceiptTemplate template)
        {
            ReceiptTemplateLibrary.DemandAdmin(user);
            _user = user;
            _template = template ?? ReceiptTemplateSchema.Preset(80);
            _fields = new ObservableCollection<ReceiptTemplateField>(_template.Fields);
            Title = T("Редактор товарного чека");
            Width = 900;
            Height = 620;
            MinWidth = 640;
            MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;

            var top = new WrapPanel();
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            top.Children.Add(new TextBlock { Text = T("Назва") + ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _name.Text = _template.Name;
            top.Children.Add(_name);
            top.Children.Add(new TextBlock { Text = T("Папір") + ":", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) });
            _width.ItemsSource = new[] { 58, 80, 210 };
            _width.SelectedItem = _template.PaperWidthMm;
            top.Children.Add(_width);
            var logo = ReceiptWindowUi.Button("Логотип…");
            logo.Click += (s, e) => Safe(ChooseLogo);
            top.Children.Add(logo);
            var noLogo = ReceiptWindowUi.Button("Без логотипа");
            noLogo.Click += (s, e) => { _template.LogoBase64 = string.Empty; ShowLogo(); };
            top.Children.Add(noLogo);
            top.Children.Add(_logo);
            ShowLogo();

            var tools = new WrapPanel();
            DockPanel.SetDock(tools, Dock.Top);
            root.Children.Add(tools);
            AddTool(tools, "Додати елемент", () => { var field = new ReceiptTemplateField { Band = ReceiptBand.Header }; _fields.Add(field); _grid.SelectedItem = field; });
            AddTool(tools, "Видалити", () => { if (_grid.SelectedItem is ReceiptTemplateField field) _fields.Remove(field); });
            AddTool(tools, "Вище", () => Move(-1));
            AddTool(tools, "Нижче", () => Move(1));
            AddTool(tools, "Попередній перегляд", Preview);

            var bottom = new DockPanel();
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);
            var actions = new WrapPanel();
            DockPanel.SetDock(actions, Dock.Right);
            bottom.Children.Add(actions);
            var cancel = ReceiptWindowUi.Button("Скасувати");
            cancel.IsCancel = true;
            cancel.Click += (s, e) => Close();
            actions.Children.Add(cancel);
            var save = ReceiptWindowUi.Button("Зберегти", true);
            save.Click += (s, e) => Safe(Save);
            actions.Children.Add(save);
            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            bottom.Children.Add(_status);

            _grid.Columns.Add(Combo("Частина", "Band", Enum.GetValues(typeof(ReceiptBand))));
            _grid.Columns.Add(Combo("Елемент", "Kind", Enum.GetValues(typeof(ReceiptFieldKind))));
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Текст / підпис"), Binding = new System.Windows.Data.Binding("Text") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(Combo("Вирівнювання", "Alignment", Enum.GetValues(typeof(ReceiptAlignment))));
            _grid.Columns.Add(new DataGridTextColumn { Header = T("Шрифт"), Binding = new System.Windows.Data.Binding("FontSize"), Width = 70 });
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = T("Жирний"), Binding = new System.Windows.Data.Binding("Bold"), Width = 70 });
            _grid.ItemsSource = _fields;
            root.Children.Add(_grid);
        }

        private static DataGridComboBoxColumn Combo(string header, string path, Array values)
        {
            return new DataGridComboBoxColumn { Header = LocalizationService.T(header), ItemsSource = values, SelectedItemBinding = new System.Windows.Data.Binding(path), Width = 130 };
        }

        private void AddTool(Panel panel, string text, Action action)
        {
            var button = ReceiptWindowUi.Button(text);
            button.Click += (s, e) => Safe(action);
            panel.Children.Add(button);
        }

        private void Move(int step)
        {
            if (!(_grid.SelectedItem is ReceiptTemplateField field)) return;
            int index = _fields.IndexOf(field), target = index + step;
            if (target < 0 || target >= _fields.Count) return;
            _fields.Move(index, target);
            _grid.SelectedItem = field;
        }

        private void ShowLogo()
        {
            _logo.Text = string.IsNullOrEmpty(_template.LogoBase64) ? T("Логотипа немає") : T("Логотип додано");
        }

        private void ChooseLogo()
        {
            var dialog = new OpenFileDialog { Filter = "PNG / JPEG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            if (new FileInfo(dialog.FileName).Length > 256 * 1024) throw new InvalidOperationException("Логотип має бути не більшим за 256 КБ.");
            _template.LogoBase64 = Convert.ToBase64String(File.ReadAllBytes(dialog.FileName));
            ShowLogo();
        }

        private ReceiptTemplate Current()
        {
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            _template.Name = (_name.Text ?? string.Empty).Trim();
            _template.PaperWidthMm = _width.SelectedItem is int width ? width : 80;
            _template.Fields = _fields.ToList();
            ReceiptTemplateSchema.Validate(_template);
            return _template;
        }

        private void Preview()
        {
            var template = Current();
            var sample = new MerchandiseReceipt
            {
                Number = "SALE-000001",
                CreatedAt = DateTime.Now,
                StoreName = string.Empty,
                Cashier = _user?.DisplayName ?? string.Empty,
                Subtotal = 110m,
                Discount = 10m,
                Total = 100m,
                CurrencyUnit = AccountingCurrency.Unit,
                Lines = new List<MerchandiseReceiptLine> { new MerchandiseReceiptLine { Name = T("Товар"), Code = "10001", Unit = "шт", Quantity = 2m, Price = 55m, Discount = 10m, Total = 100m } },
                Payments = new List<KeyValuePair<string, decimal>> { new KeyValuePair<string, decimal>(T("Готівка"), 100m) }
            };
            var window = new Window
            {
                Title = T("Попередній перегляд"),
                Width = 480,
                Height = 640,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new FlowDocumentScrollViewer { Document = ReceiptDocumentBuilder.Build(sample, template) }
            };
            window.ShowDialog();
        }

        private void Save()
        {
            var template = Current();
            new ReceiptTemplateLibrary().Save(template, _user);
            SavedTemplateId = template.Id;
            DialogResult = true;
        }

        private void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                _status.Text = T(ex.Message);
                DiagnosticsService.WriteOperationalLog("receipt-designer", ex);
            }
        }
    }
}
