/*
 * Builds the price-tag and label printing workspace. The constructor checks the module switch and
 * permission, loads printable rows from the product catalogue or from a purchase print snapshot,
 * then loads the saved template; a failed template load falls back to a default and blocks
 * printing. Filtering rebuilds the grid from the shared _rows list, and selection drives the
 * single-label preview. Row edits trigger summary updates unless _bulkChange is set. When the
 * modern interface is active, the XAML-declared controls are detached and re-parented into a
 * layout built in code. That layout switches between wide and compact arrangements; a non-null
 * _labelRoot marks modern mode for every guard that checks it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OutPOSt.Infrastructure;
using OutPOSt.Data;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    public partial class LabelWorkspaceView : UserControl
    {
        /// <summary>
        /// Thin wrapper so the modern layout code has one text factory. The brush argument is a
        /// resource key handed to ModernWorkspaceUi.Text, not a colour value.
        /// </summary>
        private static TextBlock LabelText(string text, double size = 13, bool bold = false, string brush = "TextBrush")
        {
            return ModernWorkspaceUi.Text(text, size, bold, brush);
        }

        /// <summary>
        /// Every modern button sends its action through Try. An exception thrown by a handler then
        /// shows as a warning box instead of escaping the click event.
        /// </summary>
        private Button LabelAction(string label, Action action, bool primary = false, string icon = null)
        {
            return StockTransferWorkspaceView.ActionButton(label, () => Try(action), primary, icon);
        }

        /// <summary>
        /// Sets the attached Grid column and row, then adds the child. Row defaults to 0, so
        /// single-row grids only need the column.
        /// </summary>
        private static void LabelPut(Grid parent, UIElement child, int column, int row = 0)
        {
            Grid.SetColumn(child, column); Grid.SetRow(child, row); parent.Children.Add(child);
        }

        /// <summary>
        /// A WPF element can have only one logical parent, so a control declared in XAML must leave
        /// its current container before it is added elsewhere. Only Panel, Decorator and
        /// ContentControl parents are handled; an element with any other parent type, or with no
        /// parent, is left where it is.
        /// </summary>
        private static void LabelDetach(FrameworkElement child)
        {
            if (child.Parent is Panel panel) panel.Children.Remove(child);
            else if (child.Parent is Decorator decorator) decorator.Child = null;
            else if (child.Parent is ContentControl content) content.Content = null;
        }

        /// <summary>
        /// Stacks a caption above the input and returns the stack. Callers place or move this
        /// returned panel, so when a field is moved into the filter popup its caption moves with
        /// it.
        /// </summary>
        private static FrameworkElement LabelField(string title, UIElement input)
        {
            var panel = new StackPanel();
            var label = LabelText(title, 12, false, "TextBrush");
            label.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(label);
            panel.Children.Add(input);
            return panel;
        }

        /// <summary>
        /// Appends a two-column title/value row to parent and returns the value TextBlock so
        /// callers can fill it in later; it starts with a dash. The tooltip is bound to the block's
        /// own Text, so a long value stays readable when the column is narrow.
        /// </summary>
        private static TextBlock LabelFact(Panel parent, string title)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var label = LabelText(title, 12, false, "MutedBrush");
            label.Margin = new Thickness(0, 0, 10, 0);
            grid.Children.Add(label);
            var value = LabelText("—", 12, true, "TextBrush");
            value.SetBinding(ToolTipProperty, new Binding("Text") { Source = value });
            LabelPut(grid, value, 1);
            parent.Children.Add(grid);
            return value;
        }

        /// <summary>
        /// Replaces the XAML arrangement with a layout built in code, but keeps the same named
        /// control instances instead of creating new ones. It ends by hooking SizeChanged and
        /// applying the first layout pass, so it must run after InitializeComponent and after the
        /// constructor has set SourceText.
        /// </summary>
        private void BuildModernLabelLayout()
        {
            // Each of these controls must be detached before it is re-added under a new parent
            // below. WPF refuses to add an element that still has a logical parent.
            foreach (var child in new FrameworkElement[] { SearchText, CategoryCombo,
                BasketOnlyCheck, PriceSourceCombo, LabelsGrid, CopiesText, TemplateButton,
                PreviewButton, RefreshButton, SourceText, TemplateText, LabelPreviewHost,
                LabelPreviewError, SummaryText, PreviewCard, WorkspaceGrid }) LabelDetach(child);
            // WorkspaceGrid itself is reused as the root's third row. Clearing its children and
            // columns removes the XAML arrangement before the new register/gap/preview columns are
            // added.
            WorkspaceGrid.Children.Clear(); WorkspaceGrid.ColumnDefinitions.Clear();
            PreviewCard.Child = null; PreviewCard.Style = null;
            FontWeight = FontWeights.Normal;
            // Aligns the control's language with the application's current culture, so
            // culture-aware formatting inside the view follows it.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(
                LocalizationService.CurrentCulture.IetfLanguageTag);
            // The root has four rows: heading, filter bar, a star-sized workspace and the footer.
            // Only the workspace row stretches with the window.
            _labelRoot = new Grid { Background = ModernWorkspaceUi.Brush("BgBrush"),
                Margin = new Thickness(20, 20, 20, 12), UseLayoutRounding=true,
                SnapsToDevicePixels=true };
            foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto,
                new GridLength(1, GridUnitType.Star), GridLength.Auto })
                _labelRoot.RowDefinitions.Add(new RowDefinition { Height = height });

            _labelHeading = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            // These buttons reuse the classic click handlers with null sender and args, which
            // those handlers never read. The icon strings are passed to the shared button factory
            // as they are.
            _labelLibrary = LabelAction("Шаблони", () => Library_OnClick(null, null),
                false, "\uE8F1"); _labelDesigner = LabelAction("Редактор макета",
                () => Designer_OnClick(null, null), false, "\uE70F");
            // RefreshButton keeps its existing instance, and so its Refresh_OnClick wiring; only
            // its look is changed here.
            RefreshButton.Style = (Style)Application.Current.FindResource("ModernSecondaryButtonStyle");
            RefreshButton.Content = "Оновити товари";
            RefreshButton.FontSize = 13; RefreshButton.MinHeight = 44;
            RefreshButton.Padding = new Thickness(14, 9, 14, 9); RefreshButton.Margin = new Thickness(0, 0, 8, 0);
            // The overflow button gets an empty action here. Its real behaviour, opening the
            // context menu, is attached at the end of this method once the menu exists.
            _labelMore = LabelAction("⋯", () => { });
            foreach (var button in new Button[] { _labelLibrary, _labelDesigner, TemplateButton, RefreshButton, _labelMore })
                actions.Children.Add(button);
            _labelHeading.Children.Add(actions);
            var titles = new StackPanel();
            titles.Children.Add(LabelText("Цінники та етикетки", 28, true, "TextBrush"));
            SourceText.FontSize = 14; SourceText.FontWeight = FontWeights.Normal;
            SourceText.Margin = new Thickness(0, 5, 0, 0);
            // The constructor has already written SourceText when a session was opened or the
            // template failed to load. This neutral text is only used when neither message is
            // there, so those messages survive the layout rebuild.
            if (!_fromSession && !_templateFailed)
                SourceText.Text = "Підготовка цінників з актуальними цінами магазину";
            titles.Children.Add(SourceText); _labelHeading.Children.Add(titles);
            _labelRoot.Children.Add(_labelHeading);

            _labelFilterGrid = new Grid();
            // Five filter columns: search 1.6*, category 1*, price source 1.25*, then the basket
            // checkbox and the filters button at auto width. In compact mode
            // UpdateModernLabelLayout zeroes the category and price columns.
            foreach (var width in new GridLength[] { new GridLength(1.6, GridUnitType.Star), new GridLength(1, GridUnitType.Star),
                new GridLength(1.25, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
                _labelFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            _labelSearchGrid = new Grid();
            _labelSearchGrid.ColumnDefinitions.Add(new ColumnDefinition());
            _labelSearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SearchText.Width = double.NaN; SearchText.MinHeight = 42; SearchText.FontSize = 13;
            SearchText.Padding = new Thickness(10, 7, 10, 7); SearchText.Margin = new Thickness(0);
            // The placeholder TextBlock sits over the TextBox in the same grid cell.
            // IsHitTestVisible false lets clicks pass through it to the box.
            var searchFrame = new Grid();
            searchFrame.Children.Add(SearchText);
            var searchPlaceholder = LabelText("⌕  Назва, код, артикул або штрихкод…", 13,
                false, "MutedBrush");
            searchPlaceholder.Margin = new Thickness(10, 0, 6, 0);
            searchPlaceholder.TextWrapping = TextWrapping.NoWrap;
            searchPlaceholder.TextTrimming = TextTrimming.CharacterEllipsis;
            searchPlaceholder.IsHitTestVisible = false;
            searchFrame.Children.Add(searchPlaceholder);
            // The placeholder hides as soon as the search text is non-empty and shows again when
            // the text is cleared. It only reacts to changes.
            SearchText.TextChanged += (s, e) => searchPlaceholder.Visibility =
                string.IsNullOrEmpty(SearchText.Text) ? Visibility.Visible :
                Visibility.Collapsed;
            _labelSearchGrid.Children.Add(searchFrame);
            _labelFind = LabelAction("Знайти", () => Search_OnClick(null, null));
            _labelFind.Margin = new Thickness(8, 0, 0, 0);
            LabelPut(_labelSearchGrid, _labelFind, 1, 0);
            var search = LabelField("Пошук товарів", _labelSearchGrid);
            // This search field must stay the first child of _labelFilterGrid.
            // UpdateModernLabelLayout reaches its caption through Children[0] of that grid and
            // casts it to StackPanel.
            search.Name = "ModernLabelSearchField";
            search.Margin = new Thickness(0, 0, 12, 0);
            _labelFilterGrid.Children.Add(search);
            // Both combos share one style, and NaN width lets them fill their grid column instead
            // of keeping a fixed XAML width.
            foreach (var combo in new ComboBox[] { CategoryCombo, PriceSourceCombo })
            {
                combo.Style = (Style)Application.Current.FindResource("ModernTransferComboStyle");
                combo.Width = double.NaN; combo.MinHeight = 42; combo.FontSize = 13;
            }
            _labelCategoryField = LabelField("Категорія", CategoryCombo);
            _labelPriceField = LabelField("Джерело ціни", PriceSourceCombo);
            _labelCategoryField.Margin = _labelPriceField.Margin = new Thickness(0, 0, 12, 0);
            LabelPut(_labelFilterGrid, _labelCategoryField, 1);
            LabelPut(_labelFilterGrid, _labelPriceField, 2);
            BasketOnlyCheck.Margin = new Thickness(0, 16, 8, 0);
            BasketOnlyCheck.Foreground = ModernWorkspaceUi.Brush("TextBrush");
            BasketOnlyCheck.Style = LabelSelectionStyle();
            LabelPut(_labelFilterGrid, BasketOnlyCheck, 3);
            // The filters button has an empty action; its click only toggles the popup below. It
            // is visible only in compact mode, when category, price source and the basket checkbox
            // have been moved into that popup.
            _labelFilterButton = LabelAction("Фільтри ▾", () => { });
            _labelFilterButton.VerticalAlignment = VerticalAlignment.Bottom;
            LabelPut(_labelFilterGrid, _labelFilterButton, 4);
            _labelPopupFields = new StackPanel { Width = 300 };
            // StaysOpen=false closes the popup on any click outside it. Its content,
            // _labelPopupFields, is empty until compact mode moves the filter fields into it.
            var filterPopup = new System.Windows.Controls.Primitives.Popup
            { Placement=System.Windows.Controls.Primitives.PlacementMode.Bottom,
              PlacementTarget=_labelFilterButton, StaysOpen=false,
              AllowsTransparency=true,Child=ModernWorkspaceUi.Surface(_labelPopupFields,12) };
            _labelFilterButton.Click += (s,e)=>filterPopup.IsOpen=!filterPopup.IsOpen;
            _labelFilters = ModernWorkspaceUi.Surface(_labelFilterGrid, 12);
            _labelFilters.Margin = new Thickness(0, 0, 0, 12); Grid.SetRow(_labelFilters, 1);
            _labelRoot.Children.Add(_labelFilters);

            // Workspace columns: the product register at 1.6*, a fixed 14px gap, and the
            // XAML-declared PreviewColumn reset to 1*. With MinWidth 0 the preview column can
            // shrink freely.
            WorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
            WorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            WorkspaceGrid.ColumnDefinitions.Add(PreviewColumn);
            PreviewColumn.Width = new GridLength(1, GridUnitType.Star); PreviewColumn.MinWidth = 0;
            // Register rows: heading, bulk command bar, and the table filling the rest of the
            // height.
            var register = new Grid();
            register.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            register.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            register.RowDefinitions.Add(new RowDefinition());
            _labelRegisterHeading = new DockPanel { Margin = new Thickness(14, 14, 14, 10) };
            _labelRegisterTitle = LabelText("Товари", 22, true, "TextBrush");
            _labelRegisterHeading.Children.Add(_labelRegisterTitle);
            register.Children.Add(_labelRegisterHeading);
            // The WrapPanel must remain the register grid's second child. UpdateModernLabelLayout
            // casts Children[1] of this grid to WrapPanel to change its margin.
            var filters = new WrapPanel { Margin = new Thickness(12, 0, 12, 12),
                Name = "ModernLabelBulkCommands" };
            _labelAddSelected = LabelAction("Додати виділені", () => IncludeSelected_OnClick(null, null));
            _labelAddVisible = LabelAction("Додати показані", () => IncludeVisible_OnClick(null, null));
            _labelClear = LabelAction("Очистити вибір", () => Clear_OnClick(null, null));
            foreach (var command in new Button[] { _labelAddSelected, _labelAddVisible, _labelClear })
            { command.MinHeight = 34; command.FontSize = 12;
              command.Padding = new Thickness(8, 5, 8, 5); filters.Children.Add(command); }
            Grid.SetRow(filters, 1); register.Children.Add(filters);
            // The table's columns and styles are configured before it is placed in row 2 of the
            // register.
            ConfigureModernLabelTable();
            Grid.SetRow(LabelsGrid, 2); register.Children.Add(LabelsGrid);
            _labelRegister = ModernWorkspaceUi.Surface(register, 0);
            WorkspaceGrid.Children.Add(_labelRegister);
            // The inspector fills PreviewCard. The card is then put into workspace column 2, next
            // to the register in wide mode.
            BuildModernLabelInspector();
            LabelPut(WorkspaceGrid, PreviewCard, 2); Grid.SetRow(WorkspaceGrid, 2);
            _labelRoot.Children.Add(WorkspaceGrid);

            var footer = new DockPanel();
            var footerActions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(footerActions, Dock.Right);
            // Only shown in compact mode. It switches the single visible pane from the list to the
            // preview; the back button in the inspector switches it back.
            _labelShowPreview = LabelAction("Макет →", () =>
            { _labelShowingPreview = true; UpdateModernLabelLayout(); });
            footerActions.Children.Add(_labelShowPreview);
            PreviewButton.Style = (Style)Application.Current.FindResource("ModernButtonStyle");
            PreviewButton.Content = "Перегляд і друк…"; PreviewButton.FontSize = 14;
            PreviewButton.MinHeight = 44; PreviewButton.Padding = new Thickness(16, 9, 16, 9);
            PreviewButton.Margin = new Thickness(8, 0, 0, 0); footerActions.Children.Add(PreviewButton);
            footer.Children.Add(footerActions);
            SummaryText.FontSize = 13; SummaryText.TextWrapping = TextWrapping.NoWrap;
            SummaryText.TextTrimming = TextTrimming.CharacterEllipsis;
            SummaryText.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(SummaryText);
            _labelFooter = ModernWorkspaceUi.Surface(footer, 12);
            _labelFooter.Margin = new Thickness(0, 12, 0, 0); Grid.SetRow(_labelFooter, 3);
            _labelRoot.Children.Add(_labelFooter);

            // The menu items repeat the heading buttons. Passing a source button binds each item's
            // IsEnabled to it, so the permission state set in UpdateModernLabelSummary carries
            // over to the menu.
            var menu = new ContextMenu();
            LabelMenu(menu, "Бібліотека шаблонів", () => Library_OnClick(null, null), _labelLibrary);
            LabelMenu(menu, "Редактор макета", () => Designer_OnClick(null, null), _labelDesigner);
            LabelMenu(menu, "Параметри цінника", () => Template_OnClick(null, null), TemplateButton);
            LabelMenu(menu, "Довідка", () => ModuleHelp.Open(this, "labels-printing"));
            _labelMore.Click += (s, e) => { menu.PlacementTarget = _labelMore; menu.IsOpen = true; };
            // After this the XAML content is no longer shown. _labelRoot is now non-null, which
            // enables every modern-only update method.
            Content = _labelRoot;
            // Each resize re-checks the compact threshold. The constructor's own SizeChanged
            // handler does nothing once _labelRoot is set.
            SizeChanged += (s, e) => UpdateModernLabelLayout();
            // Before the first layout pass ActualWidth is 0, which counts as wide. No fields move
            // until a real size arrives.
            UpdateModernLabelLayout();
        }

        /// <summary>
        /// Adds one context-menu item that runs action. An item without a source button has no
        /// IsEnabled binding and stays enabled.
        /// </summary>
        private static void LabelMenu(ContextMenu menu, string title,
            Action action, Button source = null)
        {
            var item = new MenuItem { Header = title };
            if (source != null) item.SetBinding(IsEnabledProperty,
                new Binding("IsEnabled") { Source = source });
            item.Click += (s, e) => action();
            menu.Items.Add(item);
        }

        /// <summary>
        /// Builds the preview-and-details panel inside PreviewCard: the scaled label preview, its
        /// error text, the selected product's identity, the copies editor, the manufacturer barcode
        /// picker and a list of facts. The stored TextBlocks and the combo are filled later by
        /// UpdateModernLabelSelection and UpdateModernLabelSummary.
        /// </summary>
        private void BuildModernLabelInspector()
        {
            var inspector = new StackPanel { Margin = new Thickness(14) };
            var controls = new DockPanel();
            _labelBack = LabelAction("← Товари", () =>
            { _labelShowingPreview = false; UpdateModernLabelLayout(); });
            DockPanel.SetDock(_labelBack, Dock.Left);
            controls.Children.Add(_labelBack);
            controls.Children.Add(LabelText("Попередній перегляд", 20, true, "TextBrush"));
            inspector.Children.Add(controls);
            TemplateText.FontSize = 12; TemplateText.Margin = new Thickness(0, 8, 0, 12);
            inspector.Children.Add(TemplateText);
            var preview = new Grid { MinHeight = 150, Background = ModernWorkspaceUi.Brush("SubtlePanelBrush") };
            // The Viewbox scales the rendered label uniformly to fit at most 160px high, whatever
            // its real size in millimetres.
            _labelViewbox = new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 160,
                Margin = new Thickness(10) }; _labelViewbox.Child = LabelPreviewHost;
            preview.Children.Add(_labelViewbox);
            // Overlaid in the same cell as the viewbox. UpdateModernLabelSelection shows it only
            // while LabelPreviewHost has no child.
            _labelEmpty = LabelText("Оберіть товар для попереднього перегляду", 13, false, "MutedBrush");
            _labelEmpty.HorizontalAlignment = HorizontalAlignment.Center;
            _labelEmpty.Margin = new Thickness(12);
            preview.Children.Add(_labelEmpty);
            var previewFrame = ModernWorkspaceUi.Surface(preview, 0); previewFrame.Margin = new Thickness(0, 0, 0, 10);
            inspector.Children.Add(previewFrame);
            LabelPreviewError.Margin = new Thickness(0, 0, 0, 8);
            // A style trigger collapses the error text when it equals the empty string.
            // UpdatePreview writes "" after a successful build, so the error line only takes space
            // while it holds a message.
            var errorVisibility = new Style(typeof(TextBlock));
            var emptyErrorTrigger = new Trigger { Property = TextBlock.TextProperty, Value = "" };
            emptyErrorTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
            errorVisibility.Triggers.Add(emptyErrorTrigger);
            LabelPreviewError.Style = errorVisibility;
            inspector.Children.Add(LabelPreviewError);
            _labelSelectedTitle = LabelText("", 15, true, "TextBrush");
            inspector.Children.Add(_labelSelectedTitle);
            _labelSelectedIdentity = LabelText("", 12, false, "MutedBrush");
            _labelSelectedIdentity.Margin = new Thickness(0, 4, 0, 12);
            inspector.Children.Add(_labelSelectedIdentity);
            var copies = new Grid();
            copies.ColumnDefinitions.Add(new ColumnDefinition());
            copies.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            CopiesText.Width = double.NaN; CopiesText.MinHeight = 38; CopiesText.FontSize = 14;
            CopiesText.Padding = new Thickness(10, 6, 10, 6);
            // The tooltip states the same 1–1000 range that Copies_OnClick enforces.
            CopiesText.ToolTip = "Ціле число 1–1000. Застосовується до виділених рядків, а не до всього завдання.";
            copies.Children.Add(CopiesText);
            _labelApplyCopies = LabelAction("Застосувати", () => Copies_OnClick(null, null), true);
            _labelApplyCopies.MinHeight = 38; _labelApplyCopies.Padding = new Thickness(10, 6, 10, 6);
            _labelApplyCopies.Margin = new Thickness(8, 0, 0, 0); LabelPut(copies, _labelApplyCopies, 1);
            var copiesField = LabelField("Копій для виділених товарів", copies);
            copiesField.Margin = new Thickness(0, 0, 0, 12); inspector.Children.Add(copiesField);
            _labelManufacturer = new ComboBox { Style = (Style)Application.Current.FindResource("ModernTransferComboStyle"),
                MinHeight = 38, FontSize = 12 };
            // UpdateModernLabelSelection swaps ItemsSource and SelectedItem in code, which raises
            // SelectionChanged. The _syncingLabelSelection guard makes sure only a user's pick is
            // written back into the selected row's ManufacturerBarcode, not the value shown during
            // that swap.
            _labelManufacturer.SelectionChanged += (s, e) =>
            { if (!_syncingLabelSelection && LabelsGrid.SelectedItem is LabelPrintItem selected &&
                _labelManufacturer.SelectedItem is string barcode)
                    selected.ManufacturerBarcode = barcode; };
            var barcodeField = LabelField("Штрихкод виробника для обраного товару",
                _labelManufacturer);
            barcodeField.Margin = new Thickness(0, 0, 0, 12); inspector.Children.Add(barcodeField);
            // The facts are appended in this order, and each returned value block is kept for
            // UpdateModernLabelSelection or UpdateModernLabelSummary to fill.
            _labelBarcodeValue = LabelFact(inspector, "Штрихкод на ціннику");
            _labelSize = LabelFact(inspector, "Розмір на папері");
            _labelPaper = LabelFact(inspector, "Носій");
            _labelPageCapacity = LabelFact(inspector, "Цінників на сторінці");
            _labelPages = LabelFact(inspector, "Сторінок у завданні");
            // TemplateButton was already added to the heading actions. Only its look is set here.
            TemplateButton.Style = (Style)Application.Current.FindResource("ModernSecondaryButtonStyle");
            TemplateButton.Content = "Параметри цінника…"; TemplateButton.MinHeight = 36;
            TemplateButton.Padding = new Thickness(10, 6, 10, 6);
            TemplateButton.Margin = new Thickness(0, 0, 8, 0);
            // This caption is not added to the visual tree; its text is reused as the table's
            // tooltip on the next line.
            _labelCopiesCaption = LabelText("Ctrl / Shift — виділити кілька товарів. Фільтр не скидає завдання друку.", 11, false, "MutedBrush");
            _labelCopiesCaption.Margin = new Thickness(0, 10, 0, 0);
            LabelsGrid.ToolTip = _labelCopiesCaption.Text;
            PreviewCard.Padding = new Thickness(0); PreviewCard.Margin = new Thickness(0);
            PreviewCard.BorderBrush = ModernWorkspaceUi.Brush("BorderBrush");
            PreviewCard.Background = ModernWorkspaceUi.Brush("PanelBrush");
            PreviewCard.CornerRadius = new CornerRadius(8);
            // The inspector is wrapped in a scroll container, so the fact list can scroll inside
            // the card when the window is short.
            PreviewCard.Child = ModernWorkspaceUi.Scroll(inspector);
        }

        /// <summary>
        /// Creates a new CheckBox style on each call, with a template of a 20×20 rounded box named
        /// MarkBox holding a hidden check glyph named MarkText, followed by the content. The
        /// triggers refer to those names: IsChecked true fills and borders the box with the accent
        /// brush and shows the glyph, and keyboard focus colours the border. Any other IsChecked
        /// value, including null, matches no trigger and looks unchecked. Because the template is
        /// replaced, these triggers are the only visual feedback the checkbox gives.
        /// </summary>
        private static Style LabelSelectionStyle()
        {
            var style = new Style(typeof(CheckBox));
            style.Setters.Add(new Setter(CheckBox.ForegroundProperty,
                ModernWorkspaceUi.Brush("TextBrush")));
            style.Setters.Add(new Setter(CheckBox.VerticalContentAlignmentProperty,
                VerticalAlignment.Center));
            var dock = new FrameworkElementFactory(typeof(DockPanel));
            var markFactory = new FrameworkElementFactory(typeof(Border), "MarkBox");
            markFactory.SetValue(DockPanel.DockProperty, Dock.Left);
            markFactory.SetValue(WidthProperty, 20.0);
            markFactory.SetValue(HeightProperty, 20.0);
            markFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            markFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            markFactory.SetValue(Border.BorderBrushProperty,
                ModernWorkspaceUi.Brush("BorderBrush"));
            markFactory.SetValue(Border.BackgroundProperty,
                ModernWorkspaceUi.Brush("FieldBrush"));
            markFactory.SetValue(VerticalAlignmentProperty,
                VerticalAlignment.Center);
            var checkFactory = new FrameworkElementFactory(typeof(TextBlock), "MarkText");
            checkFactory.SetValue(TextBlock.TextProperty, "✓");
            checkFactory.SetValue(TextBlock.FontSizeProperty, 15.0);
            checkFactory.SetValue(TextBlock.ForegroundProperty,
                Brushes.White);
            checkFactory.SetValue(HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            checkFactory.SetValue(VerticalAlignmentProperty,
                VerticalAlignment.Center);
            checkFactory.SetValue(VisibilityProperty, Visibility.Collapsed);
            markFactory.AppendChild(checkFactory);
            dock.AppendChild(markFactory);
            var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
            contentFactory.SetValue(VerticalAlignmentProperty,
                VerticalAlignment.Center);
            contentFactory.SetBinding(ContentPresenter.ContentProperty,
                new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
            dock.AppendChild(contentFactory);
            var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = dock };
            var checkedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty,
                Value = true };
            checkedTrigger.Setters.Add(new Setter(Border.BackgroundProperty,
                ModernWorkspaceUi.Brush("AccentBrush"), "MarkBox"));
            checkedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty,
                ModernWorkspaceUi.Brush("AccentBrush"), "MarkBox"));
            checkedTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible,
                "MarkText"));
            template.Triggers.Add(checkedTrigger);
            var focusedTrigger = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focusedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty,
                ModernWorkspaceUi.Brush("AccentBrush"), "MarkBox"));
            template.Triggers.Add(focusedTrigger);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));
            return style;
        }

        /// <summary>
        /// Reworks the XAML-defined LabelsGrid columns by index, so the grid must already have at
        /// least seven columns in the expected order. Indexes 0 and 2 are replaced with template
        /// columns, indexes 1, 3 and 6 are hidden, and a category column is appended.
        /// </summary>
        private void ConfigureModernLabelTable()
        {
            // The grid name includes the user's id, so each user's grid gets a distinct name.
            // Column layout remembering is switched on just below.
            LabelsGrid.Name = "LabelsGridModernV1_" + _user.Id;
            DataGridColumnLayoutBehavior.SetRememberLayout(LabelsGrid, true);
            DataGridColumnLayoutBehavior.SetPreserveStarSizing(LabelsGrid, true);
            LabelsGrid.Style = (Style)Application.Current.FindResource("ModernDataGridStyle");
            // RowHeight and the row style both use 62 so the two-line product cell fits.
            LabelsGrid.IsReadOnly = false; LabelsGrid.RowHeight = 62;
            LabelsGrid.RowStyle = StockTransferWorkspaceView.TransferRowStyle(62);
            LabelsGrid.CellStyle = StockTransferWorkspaceView.TransferCellStyle();
            var header = StockTransferWorkspaceView.TransferHeaderStyle();
            header.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
            header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
            header.Setters.Add(new Setter(MinHeightProperty, 42.0));
            LabelsGrid.ColumnHeaderStyle = header; LabelsGrid.RowHeaderWidth = 0;
            LabelsGrid.BorderThickness = new Thickness(0);

            // The print checkbox binds TwoWay to Included with
            // UpdateSourceTrigger.PropertyChanged. A click reaches the row immediately instead of
            // waiting for a cell commit, so the summary refreshes through the row's
            // PropertyChanged handler.
            var toggle = new FrameworkElementFactory(typeof(CheckBox));
            toggle.SetValue(StyleProperty, LabelSelectionStyle());
            toggle.SetBinding(ToggleButton.IsCheckedProperty,
                new Binding("Included") { Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            toggle.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            toggle.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            LabelsGrid.Columns[0] = new DataGridTemplateColumn { Header = "Друк", Width = 48,
                MinWidth = 45, CellTemplate = new DataTemplate { VisualTree = toggle } };
            // Columns 1 and 3 are hidden rather than removed, so the later columns keep the
            // indexes this method assigns to.
            LabelsGrid.Columns[1].Visibility = Visibility.Collapsed;
            LabelsGrid.Columns[3].Visibility = Visibility.Collapsed;

            var productFactory = new FrameworkElementFactory(typeof(StackPanel));
            var nameFactory = new FrameworkElementFactory(typeof(TextBlock));
            nameFactory.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            nameFactory.SetBinding(ToolTipProperty, new Binding("Name"));
            nameFactory.SetValue(TextBlock.FontSizeProperty, 14.0);
            nameFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            nameFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            productFactory.AppendChild(nameFactory);
            var codeFactory = new FrameworkElementFactory(typeof(TextBlock));
            // The second line joins code and unit, e.g. InternalCode "1042" and UnitName "pcs"
            // give "1042 · pcs".
            var code = new MultiBinding { StringFormat = "{0} · {1}" };
            code.Bindings.Add(new Binding("InternalCode"));
            code.Bindings.Add(new Binding("UnitName"));
            codeFactory.SetBinding(TextBlock.TextProperty, code);
            codeFactory.SetValue(TextBlock.FontSizeProperty, 12.0);
            codeFactory.SetValue(TextBlock.ForegroundProperty, ModernWorkspaceUi.Brush("MutedBrush"));
            codeFactory.SetValue(MarginProperty, new Thickness(0, 5, 0, 0));
            productFactory.AppendChild(codeFactory);
            // A template column has no binding of its own. SortMemberPath and
            // ClipboardContentBinding on Name keep sorting and copying working for this product
            // column.
            LabelsGrid.Columns[2] = new DataGridTemplateColumn { Header = "Товар / код",
                Width = new DataGridLength(1, DataGridLengthUnitType.Star), MinWidth = 200,
                CellTemplate = new DataTemplate { VisualTree = productFactory },
                IsReadOnly = true, SortMemberPath = "Name",
                CellStyle = StockTransferWorkspaceView.TransferFirstCellStyle(),
                ClipboardContentBinding = new Binding("Name") };
            LabelsGrid.Columns[4].Header = LocalizationService.T("Ціна, ₴"); LabelsGrid.Columns[4].Width = 110.0;
            LabelsGrid.Columns[4].MinWidth = 100.0; LabelsGrid.Columns[5].Width = 85.0;
            LabelsGrid.Columns[5].MinWidth = 70.0;
            LabelsGrid.Columns[6].Visibility = Visibility.Collapsed;
            // The category column is appended at the end of Columns, but DisplayIndex 3 shows it
            // in the fourth visual position.
            var category = new DataGridTextColumn { Header = "Категорія",
                Binding = new Binding("CategoryName"), IsReadOnly = true, Width = 145,
                MinWidth = 110 };
            LabelsGrid.Columns.Add(category); category.DisplayIndex = 3;
            // Gives every text column, the XAML ones and the new category column alike, the same
            // text style. The tooltip binds to the TextBlock's own Text, so values cut off with an
            // ellipsis can still be read.
            foreach (var column in LabelsGrid.Columns.OfType<DataGridTextColumn>())
            { var text = new Style(typeof(TextBlock));
              text.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13.0));
              text.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.Normal));
              text.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
              text.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,
                  TextTrimming.CharacterEllipsis));
              text.Setters.Add(new Setter(ToolTipProperty, new Binding("Text")
              { RelativeSource=new RelativeSource(RelativeSourceMode.Self) }));
              column.ElementStyle = text; }
        }

        /// <summary>
        /// Refreshes the inspector from the grid's current SelectedItem. UpdatePreview calls it
        /// last, after the preview host has been rebuilt, so the empty-state overlay matches the
        /// preview that now exists.
        /// </summary>
        private void UpdateModernLabelSelection()
        {
            if (_labelRoot == null) return;
            var selected = LabelsGrid.SelectedItem as LabelPrintItem;
            _labelSelectedTitle.Text = selected?.Name ?? "Товар не обрано";
            // E.g. InternalCode "1042", UnitName "pcs", Sku "AB-7" gives "1042 · pcs · AB-7". A
            // blank Sku drops the last segment.
            UiLocalizationBehavior.SetDataText(_labelSelectedIdentity, selected == null ? "" :
                selected.InternalCode + " · " + selected.UnitName + (string.IsNullOrWhiteSpace(selected.Sku) ? "" : " · " + selected.Sku));
            _labelEmpty.Visibility = LabelPreviewHost.Child == null ? Visibility.Visible :
                Visibility.Collapsed;
            // The guard covers both assignments so the combo's SelectionChanged handler does not
            // write back. finally clears it even if an assignment throws.
            _syncingLabelSelection = true;
            try { _labelManufacturer.ItemsSource = selected?.Barcodes;
                _labelManufacturer.SelectedItem = selected?.ManufacturerBarcode; }
            finally { _syncingLabelSelection = false; }
            // With no selection the lifted comparison null > 0 is false, so the combo is disabled.
            // It is also disabled when the row has no barcodes.
            _labelManufacturer.IsEnabled = selected?.Barcodes.Count > 0;
            // Applying copies needs at least one highlighted row (multi-select via SelectedItems),
            // whether or not that row is included for printing.
            _labelApplyCopies.IsEnabled = LabelsGrid.SelectedItems.Count > 0;
            // Version 2 templates are element-based: a barcode prints if any element is of Barcode
            // kind. Other versions use the ShowBarcode flag. A null template counts as no barcode.
            bool showsBarcode = _template != null && (_template.Version == 2 ?
                _template.Elements.Any(e => e.Kind == LabelElementKind.Barcode) :
                _template.ShowBarcode);
            // Resolved in order: barcode not printed gives the "not printed" text; printed with no
            // selection gives a dash; an InternalCode source shows the row's internal code;
            // otherwise the chosen manufacturer barcode, or the "not chosen" text when it is null.
            UiLocalizationBehavior.SetDataText(_labelBarcodeValue, showsBarcode ?
                selected == null ? "—" : _template.BarcodeSource == LabelBarcodeSource.InternalCode ?
                selected.InternalCode : selected.ManufacturerBarcode ??
                LocalizationService.T("Не обрано") :
                LocalizationService.T("Не друкується"));
            UpdateModernLabelSummary();
        }

        /// <summary>
        /// Fills the modern-only summary parts: the register count, the print button state, editor
        /// permissions and the template facts. It is only called from UpdateSummary, so it is
        /// skipped during bulk changes as well.
        /// </summary>
        private void UpdateModernLabelSummary()
        {
            if (_labelRoot == null) return;
            var selected = _rows.Where(r => r.Included).ToList();
            long copies = selected.Sum(r => r.Copies);
            _labelRegisterTitle.Text = "Товари (" + LabelsGrid.Items.Count + ")";
            SummaryText.ToolTip = SummaryText.Text;
            // In compact mode this shorter text replaces what UpdateSummary has just written. In
            // wide mode UpdateSummary's longer text stays.
            if (_labelCompact)
                SummaryText.Text = "До друку: " + selected.Count +
                    " товарів · " + copies + " цінників";
            // Printing needs a template that loaded or was saved again, and at least one included
            // row. The tooltip names whichever condition is blocking it.
            PreviewButton.IsEnabled = !_templateFailed && selected.Count > 0;
            PreviewButton.ToolTip = _templateFailed ? "Виправте та збережіть налаштування цінника" :
                selected.Count == 0 ? "Додайте товари до завдання друку" :
                "Відкрити перевірку всього завдання перед друком";
            // The template, designer and library buttons follow the products.edit permission, and
            // the context menu follows through its bindings. Their handlers still demand the
            // permission themselves.
            bool editor = PermissionService.Has(_user, "products.edit");
            _labelDesigner.IsEnabled = TemplateButton.IsEnabled = _labelLibrary.IsEnabled = editor;
            // Without a template the facts keep their previous text.
            if (_template == null) return;
            _labelSize.Text = _templateFailed ? "Потрібне налаштування" :
                _template.WidthMm.ToString("0.###") + " × " + _template.HeightMm.ToString("0.###") + " мм";
            _labelPaper.Text = _template.PaperMode == LabelPaperMode.A4 ? "Аркуші A4" : "Рулонні етикетки";
            // Pages = ceiling(copies / PerPage) using decimal division, e.g. 25 copies at 12 per
            // page gives ceiling(2.083) = 3. Any exception, from Calculate or from a zero PerPage
            // divisor, leaves both facts at a dash.
            try { var sheet = LabelSheetLayout.Calculate(_template);
                _labelPageCapacity.Text = sheet.PerPage.ToString();
                _labelPages.Text = copies > 0 ? Math.Ceiling((decimal)copies / sheet.PerPage).ToString("0") : "0"; }
            catch { _labelPageCapacity.Text = _labelPages.Text = "—"; }
        }

        /// <summary>
        /// Applies the wide or compact arrangement. The three filter fields only move between the
        /// filter bar and the popup when the mode actually flips; every margin, size and visibility
        /// below is re-applied on each call. In compact mode only one pane, list or preview, is
        /// visible, as chosen by _labelShowingPreview.
        /// </summary>
        private void UpdateModernLabelLayout()
        {
            if (_labelRoot == null) return;
            // Widths under 1180 are compact. A width of 0, before the first layout pass, counts as
            // wide.
            bool compact = ActualWidth > 0 && ActualWidth < 1180;
            if (compact != _labelCompact)
            {
                _labelCompact = compact;
                // Compact mode stacks category, price source and the basket check in the filter
                // popup. Wide mode puts them back into filter-grid columns 1, 2 and 3 in that
                // fixed order.
                foreach (var field in new FrameworkElement[] { _labelCategoryField,
                    _labelPriceField, BasketOnlyCheck })
                {
                    LabelDetach(field);
                    if (compact)
                    {
                        field.Margin = new Thickness(0, 0, 0, 10);
                        _labelPopupFields.Children.Add(field);
                    }
                    else
                    {
                        field.Margin = new Thickness(0, 0, 12, 0);
                        LabelPut(_labelFilterGrid, field, field == _labelCategoryField ? 1 :
                            field == _labelPriceField ? 2 : 3);
                    }
                }
                // The emptied category and price columns are set to zero width in compact mode, so
                // the search field and the auto-width columns share the row.
                _labelFilterGrid.ColumnDefinitions[1].Width = compact ? new GridLength(0) :
                    new GridLength(1, GridUnitType.Star);
                _labelFilterGrid.ColumnDefinitions[2].Width = compact ? new GridLength(0) :
                    new GridLength(1.25, GridUnitType.Star);
            }
            _labelRoot.Margin = compact ? new Thickness(4) : new Thickness(20, 20, 20, 12);
            _labelHeading.Margin = new Thickness(0, 0, 0, compact ? 4 : 18);
            // While the compact preview pane is shown, the heading, filters and register are
            // collapsed to give it the whole screen.
            _labelHeading.Visibility = compact && _labelShowingPreview ? Visibility.Collapsed : Visibility.Visible;
            ((TextBlock)((StackPanel)_labelHeading.Children[1]).Children[0]).FontSize = compact ? 20 : 28;
            // In compact mode the source line is hidden unless the template failed to load, so the
            // load error message stays visible.
            SourceText.Visibility = compact && !_templateFailed ? Visibility.Collapsed : Visibility.Visible;
            _labelLibrary.Visibility = _labelDesigner.Visibility = TemplateButton.Visibility = compact ?
                Visibility.Collapsed : Visibility.Visible;
            foreach (var button in new Button[] { RefreshButton, _labelMore, TemplateButton })
            { button.VerticalAlignment=VerticalAlignment.Center; button.FontSize=13;
              button.MinHeight = compact ? 32 : 44;
              button.Padding = compact ? new Thickness(8, 4, 8, 4) :
                  new Thickness(14, 9, 14, 9); }
            _labelFilters.Padding = new Thickness(compact ? 4 : 12);
            _labelFilters.Margin = new Thickness(0, 0, 0, compact ? 6 : 12);
            _labelFilters.Visibility = compact && _labelShowingPreview ? Visibility.Collapsed : Visibility.Visible;
            ((StackPanel)_labelFilterGrid.Children[0]).Children[0].Visibility = compact ?
                Visibility.Collapsed : Visibility.Visible;
            _labelFilterButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            _labelFilterButton.MinHeight = _labelFind.MinHeight = compact ? 32 : 42;
            _labelFilterButton.Padding = _labelFind.Padding = new Thickness(8, 4, 8, 4);
            SearchText.MinHeight = compact ? 32 : 42;
            SearchText.Padding = compact ? new Thickness(6, 5, 6, 5) : new Thickness(10, 7, 10, 7);
            _labelRegisterHeading.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            ((WrapPanel)((Grid)_labelRegister.Child).Children[1]).Margin = compact ?
                new Thickness(4, 4, 4, 6) : new Thickness(12, 0, 12, 12);
            foreach (var button in new Button[] { _labelAddSelected, _labelAddVisible, _labelClear })
            { button.MinHeight = compact ? 30 : 34;
              button.Padding = new Thickness(8, 4, 8, 4); }
            // Both buttons start out visible only in compact mode. The next line narrows the
            // show-preview button further, to the compact list pane only.
            _labelBack.Visibility = _labelShowPreview.Visibility = compact ?
                Visibility.Visible : Visibility.Collapsed;
            _labelShowPreview.Visibility = compact && !_labelShowingPreview ? Visibility.Visible : Visibility.Collapsed;
            PreviewButton.MinHeight = _labelShowPreview.MinHeight = compact ? 32 : 44;
            PreviewButton.Padding = _labelShowPreview.Padding = compact ?
                new Thickness(8, 4, 8, 4) : new Thickness(14, 9, 14, 9);
            _labelFooter.Padding = new Thickness(compact ? 4 : 12);
            _labelFooter.Margin = new Thickness(0, compact ? 6 : 12, 0, 0);
            _labelRegister.Visibility = compact && _labelShowingPreview ? Visibility.Collapsed : Visibility.Visible;
            PreviewCard.Visibility = compact && !_labelShowingPreview ? Visibility.Collapsed :
                Visibility.Visible;
            // In compact mode the register and the preview card both span all three columns, with
            // the card moved to column 0, so whichever one is visible takes the full width.
            if (compact)
            { Grid.SetColumn(PreviewCard, 0); Grid.SetColumnSpan(_labelRegister, 3);
              Grid.SetColumnSpan(PreviewCard, 3); }
            else
            { Grid.SetColumn(PreviewCard, 2); Grid.SetColumnSpan(_labelRegister, 1);
              Grid.SetColumnSpan(PreviewCard, 1); }
            // Calls UpdateSummary rather than the modern summary alone, so the footer text is
            // rebuilt for the new mode.
            UpdateSummary();
        }

        private Grid _labelRoot;
        private Grid _labelFilterGrid;
        private Grid _labelSearchGrid;
        private DockPanel _labelHeading;
        private DockPanel _labelRegisterHeading;
        private Border _labelFilters;
        private Border _labelRegister;
        private Border _labelFooter;
        private StackPanel _labelPopupFields;
        private FrameworkElement _labelCategoryField;
        private FrameworkElement _labelPriceField;
        private Button _labelLibrary;
        private Button _labelDesigner;
        private Button _labelMore;
        private Button _labelFind;
        private Button _labelFilterButton;
        private Button _labelShowPreview;
        private Button _labelBack;
        private Button _labelAddSelected;
        private Button _labelAddVisible;
        private Button _labelClear;
        private Button _labelApplyCopies;
        private TextBlock _labelRegisterTitle;
        private TextBlock _labelSelectedTitle;
        private TextBlock _labelSelectedIdentity;
        private TextBlock _labelSize;
        private TextBlock _labelPaper;
        private TextBlock _labelPageCapacity;
        private TextBlock _labelPages;
        private TextBlock _labelBarcodeValue;
        private TextBlock _labelCopiesCaption;
        private TextBlock _labelEmpty;
        private ComboBox _labelManufacturer;
        private Viewbox _labelViewbox;
        /// <summary>
        /// _labelCompact holds the mode last applied, so fields only move on a change.
        /// _labelShowingPreview picks the visible pane in compact mode.
        /// </summary>
        private bool _labelCompact, _labelShowingPreview;
        /// <summary>
        /// Set while UpdateModernLabelSelection rebinds the manufacturer combo, so its
        /// SelectionChanged handler ignores those changes.
        /// </summary>
        private bool _syncingLabelSelection;
        private readonly User _user;
        private readonly LabelTemplateService _templates = new LabelTemplateService(null);
        /// <summary>
        /// Every printable row. The grid shows a filtered list built from it, and RefreshProducts
        /// replaces its contents in place.
        /// </summary>
        private readonly List<LabelPrintItem> _rows;
        private LabelTemplate _template;
        /// <summary>
        /// True after the template failed to load. It blocks printing and keeps the error visible
        /// until a template dialog saves successfully.
        /// </summary>
        private bool _templateFailed;
        /// <summary>
        /// While set, the row PropertyChanged handlers skip summary and preview work; Bulk clears
        /// it and refreshes once.
        /// </summary>
        private bool _bulkChange;
        /// <summary>
        /// True when the rows came from a purchase print snapshot. Catalogue refresh is then
        /// disabled.
        /// </summary>
        private readonly bool _fromSession;

        /// <summary>
        /// Demand runs before any rows are loaded, so a disabled module or a missing products.view
        /// permission throws before the repository is queried. Rows come either from every product
        /// in the catalogue or from the session snapshot's labels.
        /// </summary>
        public LabelWorkspaceView(User user, PurchasePrintSnapshot session = null)
        {
            _user = user;
            _fromSession = session != null;
            Demand();
            _rows = session == null
                ? new ProductRepository().SearchAll("").Select(LabelPrintItem.FromProduct).ToList()
                : session.Labels();
            InitializeComponent();
            PrintUiTheme.Apply(this);
            // A load failure does not stop the view from opening. A default template is used and
            // _templateFailed blocks printing until one of the template dialogs saves a
            // replacement.
            try { _template = _templates.Load(); }
            catch (Exception exception)
            {
                _template = new LabelTemplate();
                _templateFailed = true;
                SourceText.Text = exception.Message + " Відкрийте налаштування та явно збережіть виправлений макет.";
            }
            // E.g. a session with 8 rows covering 6 distinct products reports 8 rows and 6
            // products, since _rows holds one entry per product.
            if (session != null && !_templateFailed)
                SourceText.Text = "Сесія " + session.Session.Number + ": " + session.Rows.Count +
                    " рядків, " + _rows.Count +
                    " товарів. Якщо товар повторюється, ціна із сесії береться з його останнього рядка.";
            // PriceSource_OnChanged sets UseSessionPrice on every row when index 1 is chosen. That
            // item is only enabled when a session was given.
            PriceSourceCombo.SelectedIndex = 0;
            // Disabled for sessions to match RefreshProducts, which returns early when
            // _fromSession is set.
            RefreshButton.IsEnabled=!_fromSession;
            ((ComboBoxItem)PriceSourceCombo.Items[1]).IsEnabled=session!=null;
            // The "all categories" entry sits at index 0, followed by distinct names sorted, with
            // null mapped to "". E.g. categories Milk, null, Bread, Milk give [all, "", Bread,
            // Milk]. FilterRows treats index 0 or below as no category filter.
            CategoryCombo.ItemsSource = (new[] { "Усі категорії" }).Concat(
                _rows.Select(row => row.CategoryName ?? "").Distinct().OrderBy(name => name)).ToList();
            CategoryCombo.SelectedIndex = 0;
            // Row handlers are attached before the modern layout is built. The modern layout is
            // built only when that interface setting is active; otherwise the XAML layout stays.
            SubscribeRows(); if(OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive)BuildModernLabelLayout();
            // Responsive rule for the classic layout: the preview column collapses below 950px.
            // Once _labelRoot exists this handler does nothing.
            SizeChanged += (sender, args) => { if(_labelRoot==null)PreviewColumn.Width = ActualWidth < 950 ? new GridLength(0) : new GridLength(270); };
            // FilterRows fills the grid and selects the first row, so UpdateTemplate can then
            // render a preview for it.
            FilterRows(); UpdateTemplate(); UpdateSummary();
        }

        /// <summary>
        /// Checked again before refresh, template edits and printing, not only on construction, so
        /// the module switch and the permission are re-tested each time.
        /// </summary>
        private void Demand()
        {
            if (!OutPOSt.Infrastructure.ModuleRuntime.IsEnabled("labels-printing"))
                throw new InvalidOperationException(
                    "Увімкніть модуль «Цінники та етикетки» у налаштуваннях.");
            PermissionService.Demand(_user, "products.view", "друк цінників");
        }

        /// <summary>
        /// Forces any pending grid edit to commit, cell first and then row. If validation rejects
        /// it, the exception stops the calling action inside Try before any row values are read.
        /// </summary>
        private void Commit()
        {
            if (!LabelsGrid.CommitEdit(DataGridEditingUnit.Cell, true) ||
                !LabelsGrid.CommitEdit(DataGridEditingUnit.Row, true))
                throw new InvalidOperationException("Виправте значення кількості копій у таблиці.");
        }

        /// <summary>
        /// Rebuilds the grid's ItemsSource as a new filtered list and keeps the previously selected
        /// product selected when it is still visible. A row matches when the category matches, when
        /// it is included (if basket-only is ticked), and when the query is found in Name,
        /// InternalCode, Sku or any barcode. Because the result is a snapshot, later Included
        /// changes do not re-filter until FilterRows runs again.
        /// </summary>
        private void FilterRows()
        {
            if (LabelsGrid == null || _rows == null) return;
            string query = SearchText.Text;
            string category = CategoryCombo.SelectedIndex <= 0 ? null :
                CategoryCombo.SelectedItem as string;
            // Null when nothing is selected. A null id matches no row, so selection falls back to
            // the first visible row.
            long? selectedId = (LabelsGrid.SelectedItem as LabelPrintItem)?.ProductId;
            LabelsGrid.ItemsSource = _rows.Where(row =>
                (category == null || (row.CategoryName ?? "") == category) &&
                (BasketOnlyCheck.IsChecked != true || row.Included) &&
                (OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(row.Name, query) ||
                 OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(row.InternalCode, query) ||
                 OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(row.Sku, query) ||
                 row.Barcodes.Any(code =>
                    OutPOSt.Infrastructure.SearchTextMatcher.NormalizedContains(code, query)))).ToList();
            // The grid's Items are read back rather than the filtered list, so the fallback is the
            // first row in the grid's current sort order.
            var visibleRows = LabelsGrid.Items.Cast<LabelPrintItem>().ToList();
            LabelsGrid.SelectedItem = visibleRows.FirstOrDefault(row => row.ProductId == selectedId) ??
                visibleRows.FirstOrDefault();
            UpdateSummary();
            UpdatePreview();
        }

        /// <summary>
        /// Writes the shown/total and include counts, e.g. 12 rows shown out of 340, with 3
        /// products and 7 labels to print. It returns early during bulk changes; Bulk calls it once
        /// when finished.
        /// </summary>
        private void UpdateSummary()
        {
            if (SummaryText == null || _bulkChange) return;
            var selected = _rows.Where(r => r.Included).ToList();
            SummaryText.Text = "Показано: " + LabelsGrid.Items.Count + " / " + _rows.Count +
                " · До друку: " + selected.Count + " товарів, " + selected.Sum(r => r.Copies) +
                " цінників";
            UpdateModernLabelSummary();
        }

        /// <summary>
        /// Shows the template as name and size on the first line, then media type and barcode
        /// source on the second. In the modern layout only the name is shown, because the fact list
        /// already shows size and paper. It then rebuilds the preview for the new template.
        /// </summary>
        private void UpdateTemplate()
        {
            UiLocalizationBehavior.SetDataText(TemplateText, _template.Name + " · " +
                _template.WidthMm + " × " + _template.HeightMm + LocalizationService.T(" мм\n") +
                (_template.PaperMode == LabelPaperMode.A4 ?
                    LocalizationService.T("Аркуш A4") : LocalizationService.T("Рулонний принтер")) +
                " · " + (_template.BarcodeSource == LabelBarcodeSource.InternalCode ?
                    LocalizationService.T("Штрихкод: внутрішній Код") :
                    LocalizationService.T("Штрихкод: обраний виробника")));
            if(_labelRoot!=null)UiLocalizationBehavior.SetDataText(TemplateText,_template.Name);
            UpdatePreview();
        }

        /// <summary>
        /// The host is cleared first, so if building the label throws, the error message is shown
        /// and no stale label from the previous row remains.
        /// </summary>
        private void UpdatePreview()
        {
            if (_template == null) return;
            LabelPreviewHost.Child = null;
            try
            {
                var item = LabelsGrid.SelectedItem as LabelPrintItem;
                if (item != null)
                    LabelPreviewHost.Child = LabelPrintService.BuildLabel(item, _template);
                LabelPreviewError.Text = "";
            }
            catch (Exception exception) { LabelPreviewError.Text = exception.Message; }
            UpdateModernLabelSelection();
        }

        /// <summary>
        /// Commits pending grid edits before filtering, so a half-typed copies value is validated
        /// first.
        /// </summary>
        private void Search_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => { Commit(); FilterRows(); });
        }

        /// <summary>
        /// Adds a PropertyChanged handler to each current row. Every change refreshes the summary,
        /// which is a no-op during bulk changes, and only a change on the selected row, outside a
        /// bulk change, rebuilds the preview.
        /// </summary>
        private void SubscribeRows()
        {
            foreach (var row in _rows)
                row.PropertyChanged += (sender, args) =>
                {
                    UpdateSummary();
                    if (!_bulkChange && sender == LabelsGrid.SelectedItem)
                        UpdatePreview();
                };
        }

        private void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            Try(RefreshProducts);
        }

        /// <summary>
        /// Reloads the catalogue and copies Included and Copies over to the fresh rows by
        /// ProductId. The manufacturer barcode choice is kept only if the product still has that
        /// barcode. The category list and the selection are then rebuilt.
        /// </summary>
        private void RefreshProducts()
        {
            Demand(); Commit();
            // A purchase-session registry is a fixed print job; only the ordinary
            // label catalogue may be rebuilt from current products and prices.
            if (_fromSession) return;
            // ToDictionary needs unique ProductIds. A duplicate throws here, before _rows is
            // touched, and Try reports it.
            var previous = _rows.ToDictionary(row => row.ProductId);
            var fresh = new ProductRepository().SearchAll("").Select(LabelPrintItem.FromProduct).ToList();
            foreach (var row in fresh)
                if (previous.TryGetValue(row.ProductId, out var old))
                {
                    row.Included = old.Included;
                    row.Copies = old.Copies;
                    if (row.Barcodes.Contains(old.ManufacturerBarcode)) row.ManufacturerBarcode = old.ManufacturerBarcode;
                }
            // Cleared and refilled in place because the field is readonly. Handlers are attached
            // only to the fresh rows.
            _rows.Clear(); _rows.AddRange(fresh); SubscribeRows();
            var categories = (new[] { "Усі категорії" }).Concat(
                _rows.Select(row => row.CategoryName ?? "").Distinct().OrderBy(name => name)).ToList();
            // The previous category stays selected if it still exists; otherwise the "all" entry
            // is selected.
            var selectedCategory = CategoryCombo.SelectedItem;
            CategoryCombo.ItemsSource = categories;
            CategoryCombo.SelectedItem = categories.Contains(selectedCategory as string) ? selectedCategory : categories[0];
            FilterRows();
            UpdatePreview();
            SourceText.Text = "Товари та актуальні ціни оновлено " + DateTime.Now.ToString("HH:mm:ss") +
                ". Вибір і кількість копій збережено.";
        }

        /// <summary>
        /// Enter in the search box acts like the Find button and is marked handled.
        /// </summary>
        private void Search_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) { Search_OnClick(sender, e); e.Handled = true; }
        }

        /// <summary>
        /// _template is only null before the constructor loads it, so filter events raised during
        /// initialisation are ignored.
        /// </summary>
        private void Filter_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_template != null) Try(() => { Commit(); FilterRows(); });
        }

        private void LabelsGrid_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>
        /// Commit and the loop run inside Bulk, so the per-row handlers skip their work and the
        /// summary is refreshed once at the end.
        /// </summary>
        private void IncludeSelected_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => { Bulk(() => { Commit(); foreach (LabelPrintItem row in LabelsGrid.SelectedItems) row.Included = true; }); });
        }

        /// <summary>
        /// Items holds only the rows that pass the current filter, so hidden rows are not included.
        /// </summary>
        private void IncludeVisible_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() => { Bulk(() => { Commit(); foreach (LabelPrintItem row in LabelsGrid.Items) row.Included = true; }); });
        }

        private void Clear_OnClick(object sender, RoutedEventArgs e)
        {
            // Clears Included on every row, including filtered-out ones. FilterRows then runs so a
            // basket-only view empties at once.
            Try(() => { Bulk(() => { Commit(); foreach (var row in _rows) row.Included = false; }); FilterRows(); });
        }

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and thousands separators: "5" and "1000" pass,
        /// while "+5", " 5", "1,000", "0" and "1001" fail. The value applies only to highlighted
        /// rows.
        /// </summary>
        private void Copies_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Commit();
                if (!int.TryParse(CopiesText.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int copies) ||
                    copies < 1 || copies > 1000)
                    throw new InvalidOperationException("Кількість копій: ціле число від 1 до 1000.");
                if (LabelsGrid.SelectedItems.Count == 0)
                    throw new InvalidOperationException("Виділіть товари через Ctrl / Shift.");
                Bulk(() => { foreach (LabelPrintItem row in LabelsGrid.SelectedItems) row.Copies = copies; });
            });
        }

        /// <summary>
        /// Index 1 switches every row to the session price. The preview is rebuilt afterwards
        /// because Bulk suppresses the row handlers that would otherwise do it.
        /// </summary>
        private void PriceSource_OnChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_rows == null) return;
            Bulk(() => { foreach (var row in _rows) row.UseSessionPrice = PriceSourceCombo.SelectedIndex == 1; });
            UpdatePreview();
        }

        /// <summary>
        /// finally clears the flag and refreshes the summary even when the action throws, so a
        /// failed bulk edit cannot leave updates switched off.
        /// </summary>
        private void Bulk(Action action)
        {
            _bulkChange = true;
            try { action(); }
            finally { _bulkChange = false; UpdateSummary(); }
        }

        /// <summary>
        /// The three template dialog handlers follow one pattern: re-check the module and
        /// products.edit, open the dialog modally with the current template and a sample row (the
        /// selected one, else the first row, else null), and on OK save, then store a clone and
        /// clear the failure flag. Save comes before the assignment, so a failed save leaves
        /// _template unchanged.
        /// </summary>
        private void Template_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                PermissionService.Demand(_user, "products.edit", "налаштування шаблону цінника");
                var candidate = new LabelTemplateWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem ?? _rows.FirstOrDefault())
                { Owner = Window.GetWindow(this) };
                if (candidate.ShowDialog() != true) return;
                _templates.Save(candidate.SelectedTemplate);
                _template = candidate.SelectedTemplate.Clone(); _templateFailed = false;
                UpdateTemplate();
            });
        }

        private void Designer_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand();
                PermissionService.Demand(_user, "products.edit",
                    "редагування макета цінника");
                var candidate = new LabelDesignerWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem ?? _rows.FirstOrDefault())
                { Owner = Window.GetWindow(this) };
                if (candidate.ShowDialog() != true) return;
                _templates.Save(candidate.SelectedTemplate);
                _template = candidate.SelectedTemplate.Clone(); _templateFailed = false;
                UpdateTemplate();
            });
        }

        private void Library_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand(); PermissionService.Demand(_user, "products.edit", "бібліотека шаблонів цінників");
                var candidate = new LabelTemplateLibraryWindow(_template,
                    LabelsGrid.SelectedItem as LabelPrintItem ?? _rows.FirstOrDefault())
                { Owner = Window.GetWindow(this) };
                if (candidate.ShowDialog() != true) return;
                _templates.Save(candidate.SelectedTemplate);
                _template = candidate.SelectedTemplate.Clone(); _templateFailed = false; UpdateTemplate();
            });
        }

        /// <summary>
        /// Builds the print document from clones of the included rows and of the template, so edits
        /// made in the workspace while the preview is open do not change the document or what is
        /// logged. The callback passed to the preview window logs one entry per row with its
        /// copies, price and a design key, e.g. name "Std", 58 × 40 and source InternalCode give
        /// "Std-58x40-Code128-InternalCode".
        /// </summary>
        private void Preview_OnClick(object sender, RoutedEventArgs e)
        {
            Try(() =>
            {
                Demand(); Commit();
                if (_templateFailed) throw new InvalidOperationException("Спочатку виправте й збережіть налаштування цінника.");
                var selected = _rows.Where(row => row.Included).Select(row => row.Clone()).ToList();
                var template = _template.Clone();
                var document = new LabelPrintService().CreateDocument(selected, template);
                var window = new PrintPreviewWindow(document, "Цінники OutPOSt", () =>
                {
                    var repository = new OptionalModulesRepository();
                    string design = template.Name + "-" + template.WidthMm + "x" +
                        template.HeightMm + "-Code128-" + template.BarcodeSource;
                    foreach (var row in selected)
                        repository.LogLabelPrint(row.ProductId, row.Copies, row.Price,
                            design, _user.Id);
                })
                { Owner = Window.GetWindow(this) };
                window.ShowDialog();
            });
        }

        /// <summary>
        /// Shared error boundary for every button action. The exception message appears in a
        /// warning box owned by the containing window, and the action simply stops.
        /// </summary>
        private void Try(Action action)
        {
            try { action(); }
            catch (Exception exception) { MessageBox.Show(Window.GetWindow(this), exception.Message, "Цінники",
                MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
