using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Preview of a price tag for the template dialogs, drawn with the printing code itself, so
    /// what fits here fits on paper; a template that cannot be drawn shows the reason instead.
    /// </summary>
    internal static class LabelPreview
    {
        public static LabelPrintItem Sample(LabelPrintItem item)
        {
            if (item != null)
            {
                var copy = item.Clone();
                if (string.IsNullOrEmpty(copy.ManufacturerBarcode) && copy.Barcodes.Count > 0) copy.ManufacturerBarcode = copy.Barcodes[0];
                return copy;
            }
            var sample = new LabelPrintItem { Name = LocalizationService.T("Приклад товару"), InternalCode = "10000", Sku = "ART-1", UnitName = "шт", CurrentPrice = 99.90m, Barcodes = new List<string> { "4820000000000" } };
            sample.ManufacturerBarcode = "4820000000000";
            return sample;
        }

        public static void Show(ContentControl host, TextBlock error, LabelTemplate template, LabelPrintItem item)
        {
            try
            {
                LabelTemplateService.Validate(template, true);
                var label = LabelPrintService.BuildLabel(item, template);
                host.Content = new Viewbox { Child = label, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, MaxHeight = 260 };
                error.Text = string.Empty;
            }
            catch (Exception ex)
            {
                host.Content = null;
                error.Text = ex.Message;
            }
        }

        public static TextBox Number(double value) => ReplenishmentUi.Input(value.ToString("0.##", CultureInfo.InvariantCulture));

        public static double Read(TextBox box, string name) => (double)ReplenishmentUi.Number(box.Text, name);

        public static FrameworkElement PreviewPanel(ContentControl host, TextBlock error)
        {
            var panel = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
            panel.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Попередній перегляд"), 14, true));
            var frame = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 8), Background = Brushes.White, Child = host, MinHeight = 140 };
            frame.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            panel.Children.Add(frame);
            error.TextWrapping = TextWrapping.Wrap;
            error.SetResourceReference(TextBlock.ForegroundProperty, "ErrorBrush");
            panel.Children.Add(error);
            return panel;
        }
    }

    /// <summary>
    /// Settings of a simple price tag: size, sheet, fonts, fields and barcode source.
    /// SelectedTemplate holds the checked result after OK.
    /// </summary>
    public sealed class LabelTemplateWindow : Window
    {
        private readonly LabelPrintItem _sample;
        private readonly LabelTemplate _source;
        private readonly TextBox _name, _width, _height, _margin, _gapX, _gapY, _offsetX, _offsetY, _columns, _nameFont, _priceFont, _detailsFont;
        private readonly CheckBox _showName, _showPrice, _showCode, _showSku, _showUnit, _showBarcode, _showBorder;
        private readonly ComboBox _paper = new ComboBox { MinHeight = 30 }, _barcode = new ComboBox { MinHeight = 30 };
        private readonly ContentControl _preview = new ContentControl();
        private readonly TextBlock _error = new TextBlock();

        public LabelTemplate SelectedTemplate { get; private set; }

        public LabelTemplateWindow(LabelTemplate template, LabelPrintItem sample)
        {
            _source = (template ?? new LabelTemplate()).Clone();
            _sample = LabelPreview.Sample(sample);
            var t = _source;
            _name = ReplenishmentUi.Input(t.Name);
            _width = LabelPreview.Number(t.WidthMm); _height = LabelPreview.Number(t.HeightMm); _margin = LabelPreview.Number(t.MarginMm);
            _gapX = LabelPreview.Number(t.GapXMm); _gapY = LabelPreview.Number(t.GapYMm); _offsetX = LabelPreview.Number(t.OffsetXMm); _offsetY = LabelPreview.Number(t.OffsetYMm);
            _columns = ReplenishmentUi.Input(t.Columns.ToString(CultureInfo.InvariantCulture));
            _nameFont = LabelPreview.Number(t.NameFontSize); _priceFont = LabelPreview.Number(t.PriceFontSize); _detailsFont = LabelPreview.Number(t.DetailsFontSize);
            _showName = Check("Назва", t.ShowName); _showPrice = Check("Ціна", t.ShowPrice); _showCode = Check("Код", t.ShowCode);
            _showSku = Check("Артикул", t.ShowSku); _showUnit = Check("Одиниця", t.ShowUnit); _showBarcode = Check("Штрихкод", t.ShowBarcode); _showBorder = Check("Рамка", t.ShowBorder);
            _paper.ItemsSource = new[] { LocalizationService.T("Аркуш A4"), LocalizationService.T("Рулон") };
            _paper.SelectedIndex = t.PaperMode == LabelPaperMode.Roll ? 1 : 0;
            _barcode.ItemsSource = new[] { LocalizationService.T("Внутрішній 5-значний код"), LocalizationService.T("Штрихкод виробника") };
            _barcode.SelectedIndex = t.BarcodeSource == LabelBarcodeSource.Manufacturer ? 1 : 0;

            var form = new StackPanel();
            ReplenishmentUi.Field(form, LocalizationService.T("Назва шаблону"), _name);
            form.Children.Add(Row(Field("Ширина, мм", _width), Field("Висота, мм", _height), Field("Колонок (0 — авто)", _columns)));
            form.Children.Add(Row(Field("Поле аркуша, мм", _margin), Field("Проміжок X, мм", _gapX), Field("Проміжок Y, мм", _gapY)));
            form.Children.Add(Row(Field("Зсув X, мм", _offsetX), Field("Зсув Y, мм", _offsetY), Field("Папір", _paper)));
            form.Children.Add(Row(Field("Шрифт назви", _nameFont), Field("Шрифт ціни", _priceFont), Field("Шрифт реквізитів", _detailsFont)));
            var checks = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
            foreach (var c in new[] { _showName, _showPrice, _showCode, _showSku, _showUnit, _showBarcode, _showBorder }) checks.Children.Add(c);
            form.Children.Add(checks);
            ReplenishmentUi.Field(form, LocalizationService.T("Джерело штрихкоду"), _barcode);
            if (t.Version == 2)
                form.Children.Add(ModernWorkspaceUi.Text(LocalizationService.T("Цей шаблон має графічний макет; поля змінюються в конструкторі, а тут — розмір, папір і зсув."), 12, false, "MutedBrush"));

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            body.Children.Add(ModernWorkspaceUi.Scroll(form));
            var preview = LabelPreview.PreviewPanel(_preview, _error);
            Grid.SetColumn(preview, 1);
            body.Children.Add(preview);

            var ok = ReplenishmentUi.Button(LocalizationService.T("Зберегти"), Accept, true);
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(this, "Шаблон цінника", body, 960, 640, cancel, ok);
            foreach (var box in new[] { _name, _width, _height, _margin, _gapX, _gapY, _offsetX, _offsetY, _columns, _nameFont, _priceFont, _detailsFont })
                box.TextChanged += (s, e) => Refresh();
            foreach (var c in new[] { _showName, _showPrice, _showCode, _showSku, _showUnit, _showBarcode, _showBorder }) { c.Checked += (s, e) => Refresh(); c.Unchecked += (s, e) => Refresh(); }
            _paper.SelectionChanged += (s, e) => Refresh();
            _barcode.SelectionChanged += (s, e) => Refresh();
            Loaded += (s, e) => Refresh();
        }

        private static CheckBox Check(string caption, bool value) => new CheckBox { Content = LocalizationService.T(caption), IsChecked = value, Margin = new Thickness(0, 0, 14, 6) };

        private static FrameworkElement Field(string caption, UIElement control) => ReplenishmentUi.Field(null, LocalizationService.T(caption), control);

        private static UIElement Row(params FrameworkElement[] fields)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = fields.Length };
            foreach (var f in fields) { f.Margin = new Thickness(0, 0, 10, 6); grid.Children.Add(f); }
            return grid;
        }

        private LabelTemplate Build()
        {
            var t = _source.Clone();
            t.Name = (_name.Text ?? string.Empty).Trim();
            t.WidthMm = LabelPreview.Read(_width, "Ширина"); t.HeightMm = LabelPreview.Read(_height, "Висота"); t.MarginMm = LabelPreview.Read(_margin, "Поле");
            t.GapXMm = LabelPreview.Read(_gapX, "Проміжок X"); t.GapYMm = LabelPreview.Read(_gapY, "Проміжок Y");
            t.OffsetXMm = LabelPreview.Read(_offsetX, "Зсув X"); t.OffsetYMm = LabelPreview.Read(_offsetY, "Зсув Y");
            t.Columns = ReplenishmentUi.Integer(_columns.Text, "Колонок");
            t.NameFontSize = LabelPreview.Read(_nameFont, "Шрифт назви"); t.PriceFontSize = LabelPreview.Read(_priceFont, "Шрифт ціни"); t.DetailsFontSize = LabelPreview.Read(_detailsFont, "Шрифт реквізитів");
            t.ShowName = _showName.IsChecked == true; t.ShowPrice = _showPrice.IsChecked == true; t.ShowCode = _showCode.IsChecked == true;
            t.ShowSku = _showSku.IsChecked == true; t.ShowUnit = _showUnit.IsChecked == true; t.ShowBarcode = _showBarcode.IsChecked == true; t.ShowBorder = _showBorder.IsChecked == true;
            t.PaperMode = _paper.SelectedIndex == 1 ? LabelPaperMode.Roll : LabelPaperMode.A4;
            t.BarcodeSource = _barcode.SelectedIndex == 1 ? LabelBarcodeSource.Manufacturer : LabelBarcodeSource.InternalCode;
            return t;
        }

        private void Refresh()
        {
            if (!IsLoaded) return;
            try { LabelPreview.Show(_preview, _error, Build(), _sample); }
            catch (Exception ex) { _preview.Content = null; _error.Text = ex.Message; }
        }

        private void Accept()
        {
            try
            {
                var t = Build();
                LabelTemplateService.Validate(t, true);
                LabelPrintService.BuildLabel(_sample, t);
                SelectedTemplate = t;
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }

    /// <summary>
    /// Graphical layout editor: each field of the tag with its position, size and font in
    /// millimetres. A simple template is converted to a layout when opened.
    /// </summary>
    public sealed class LabelDesignerWindow : Window
    {
        private readonly LabelTemplate _template;
        private readonly LabelPrintItem _sample;
        private readonly ObservableCollection<LabelLayoutElement> _elements;
        private readonly DataGrid _grid;
        private readonly ComboBox _kind = new ComboBox { MinHeight = 30, MinWidth = 140 };
        private readonly ContentControl _preview = new ContentControl();
        private readonly TextBlock _error = new TextBlock();

        public LabelTemplate SelectedTemplate { get; private set; }

        public LabelDesignerWindow(LabelTemplate template, LabelPrintItem sample)
        {
            _sample = LabelPreview.Sample(sample);
            _template = LabelLayoutService.ToGraphical(template ?? new LabelTemplate());
            _elements = new ObservableCollection<LabelLayoutElement>(_template.Elements.Select(x => x.Clone()));
            _grid = new DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
                ItemsSource = _elements, MinHeight = 220
            };
            ModernWorkspaceUi.ApplyGridStyles(_grid);
            _grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Поле"), Binding = new Binding("Kind") { Converter = new KindCaption(), Mode = BindingMode.OneWay }, IsReadOnly = true, Width = new DataGridLength(100) });
            foreach (var column in new[] { "XMm|X, мм", "YMm|Y, мм", "WidthMm|Ширина", "HeightMm|Висота", "FontSize|Шрифт", "StrokeMm|Лінія, мм" })
            {
                var parts = column.Split('|');
                _grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T(parts[1]), Binding = new Binding(parts[0]) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, ConverterCulture = CultureInfo.InvariantCulture }, Width = new DataGridLength(72) });
            }
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LocalizationService.T("Жирний"), Binding = new Binding("Bold"), Width = new DataGridLength(64) });
            _grid.Columns.Add(new DataGridCheckBoxColumn { Header = LocalizationService.T("Перенос"), Binding = new Binding("Wrap"), Width = new DataGridLength(64) });
            _grid.Columns.Add(new DataGridComboBoxColumn { Header = LocalizationService.T("Вирівн."), SelectedItemBinding = new Binding("Alignment"), ItemsSource = Enum.GetValues(typeof(LabelElementAlignment)), Width = new DataGridLength(80) });
            _grid.Columns.Add(new DataGridTextColumn { Header = LocalizationService.T("Текст"), Binding = new Binding("Text"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(new Action(Refresh), System.Windows.Threading.DispatcherPriority.Background);

            _kind.ItemsSource = Enum.GetValues(typeof(LabelElementKind)).Cast<LabelElementKind>().Select(k => new KeyValuePair<LabelElementKind, string>(k, LabelLayoutService.Caption(k))).ToList();
            _kind.DisplayMemberPath = "Value";
            _kind.SelectedValuePath = "Key";
            _kind.SelectedIndex = 0;
            var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            tools.Children.Add(_kind);
            tools.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Додати поле"), Add));
            tools.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Видалити поле"), Remove));
            tools.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Перевірити"), Refresh));
            tools.Children.Add(ModernWorkspaceUi.Text(_template.Name + " · " + _template.WidthMm.ToString("0.#") + " × " + _template.HeightMm.ToString("0.#") + LocalizationService.T(" мм"), 12, false, "MutedBrush"));

            var left = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            left.Children.Add(tools);
            left.Children.Add(_grid);
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            body.Children.Add(left);
            var preview = LabelPreview.PreviewPanel(_preview, _error);
            Grid.SetColumn(preview, 1);
            body.Children.Add(preview);

            var ok = ReplenishmentUi.Button(LocalizationService.T("Зберегти макет"), Accept, true);
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(this, "Конструктор цінника", body, 1180, 660, cancel, ok);
            Loaded += (s, e) => Refresh();
        }

        private LabelTemplate Build()
        {
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            var t = _template.Clone();
            t.Version = 2;
            t.Elements = _elements.Select(x => x.Clone()).ToList();
            return t;
        }

        private void Add()
        {
            var kind = _kind.SelectedValue is LabelElementKind k ? k : LabelElementKind.Text;
            var element = new LabelLayoutElement
            {
                Kind = kind,
                XMm = 1,
                YMm = 1,
                WidthMm = Math.Max(5, Math.Min(30, _template.WidthMm - 2)),
                HeightMm = kind == LabelElementKind.Barcode ? LabelLayoutService.MinimumBarcodeBarsMm + LabelLayoutService.LineMm(8) : kind == LabelElementKind.Line ? 0.3 : 5,
                Text = kind == LabelElementKind.Text ? LocalizationService.T("Текст") : string.Empty
            };
            _elements.Add(element);
            _grid.SelectedItem = element;
            Refresh();
        }

        private void Remove()
        {
            if (_grid.SelectedItem is LabelLayoutElement element) { _elements.Remove(element); Refresh(); }
        }

        private void Refresh()
        {
            if (!IsLoaded) return;
            LabelPreview.Show(_preview, _error, Build(), _sample);
        }

        private void Accept()
        {
            try
            {
                var t = Build();
                LabelTemplateService.Validate(t, true);
                LabelPrintService.BuildLabel(_sample, t);
                SelectedTemplate = t;
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }

        private sealed class KindCaption : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is LabelElementKind k ? LabelLayoutService.Caption(k) : string.Empty;
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
        }
    }

    /// <summary>
    /// Ready-made layouts and the templates saved in the library folder; the current template can
    /// be saved as a copy. SelectedTemplate holds the chosen one after OK.
    /// </summary>
    public sealed class LabelTemplateLibraryWindow : Window
    {
        private readonly LabelTemplateLibrary _library = new LabelTemplateLibrary();
        private readonly LabelTemplate _current;
        private readonly LabelPrintItem _sample;
        private readonly ListBox _list = new ListBox { MinHeight = 260 };
        private readonly ContentControl _preview = new ContentControl();
        private readonly TextBlock _error = new TextBlock();

        public LabelTemplate SelectedTemplate { get; private set; }

        public LabelTemplateLibraryWindow(LabelTemplate current, LabelPrintItem sample)
        {
            _current = (current ?? new LabelTemplate()).Clone();
            _sample = LabelPreview.Sample(sample);
            _list.DisplayMemberPath = "Caption";
            _list.SelectionChanged += (s, e) => ShowSelected();
            var tools = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            tools.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Зберегти поточний як копію"), SaveCopy));
            tools.Children.Add(ReplenishmentUi.Button(LocalizationService.T("Оновити"), Reload));
            var left = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            left.Children.Add(tools);
            left.Children.Add(_list);
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            body.Children.Add(left);
            var preview = LabelPreview.PreviewPanel(_preview, _error);
            Grid.SetColumn(preview, 1);
            body.Children.Add(preview);
            var ok = ReplenishmentUi.Button(LocalizationService.T("Використати"), Accept, true);
            var cancel = ReplenishmentUi.Button(LocalizationService.T("Скасувати"), () => DialogResult = false);
            cancel.IsCancel = true;
            CatalogDialog.Setup(this, "Бібліотека шаблонів цінників", body, 900, 600, cancel, ok);
            Loaded += (s, e) => Reload();
        }

        private sealed class Choice
        {
            public string Caption { get; set; }
            public LabelTemplate Template { get; set; }
            public LabelTemplateEntry Entry { get; set; }
        }

        private void Reload()
        {
            try
            {
                var items = LabelTemplateLibrary.Presets().Select(t => new Choice { Caption = LocalizationService.T("Готовий: ") + t.Name, Template = t }).ToList();
                items.AddRange(_library.List().Select(e => new Choice { Caption = e.Display, Entry = e }));
                _list.ItemsSource = items;
                if (items.Count > 0) _list.SelectedIndex = 0;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }

        private LabelTemplate Selected()
        {
            var choice = _list.SelectedItem as Choice ?? throw new InvalidOperationException(LocalizationService.T("Оберіть шаблон."));
            if (choice.Template != null) return choice.Template.Clone();
            if (!choice.Entry.IsValid) throw new InvalidOperationException(choice.Entry.Error ?? LocalizationService.T("Файл шаблону пошкоджено."));
            return _library.Read(choice.Entry);
        }

        private void ShowSelected()
        {
            try { LabelPreview.Show(_preview, _error, Selected(), _sample); }
            catch (Exception ex) { _preview.Content = null; _error.Text = ex.Message; }
        }

        private void SaveCopy()
        {
            try { _library.SaveCopy(_current); Reload(); }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }

        private void Accept()
        {
            try
            {
                var t = Selected();
                LabelTemplateService.Validate(t, true);
                SelectedTemplate = t;
                DialogResult = true;
            }
            catch (Exception ex) { ReplenishmentUi.Error(this, ex); }
        }
    }
}
