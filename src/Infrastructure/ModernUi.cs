/*
 * WPF helpers for the code-built "Modern" screens. They make icon button content, compact existing
 * controls, and build text, buttons, fields, surfaces and read-only grids whose colours and styles
 * come from application resources. ModernSplitWorkspace is a two-pane grid whose split ratio is
 * kept in a static dictionary shared by all instances for the life of the process, keyed by
 * workspace and user. UiReadLoader runs a read on the thread pool and lets the result through only
 * if neither Deactivate, Activate nor a newer read with the same key happened while it ran. All of
 * the helpers accept null inputs without throwing, except ReadAsync with a null read delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Small code-built pieces of the "Modern" interface shared by the views.
    /// </summary>
    public static class ModernUi
    {
        /// <summary>
        /// Button content made of a Segoe MDL2 glyph followed by a caption. Both follow the
        /// button's foreground.
        /// </summary>
        public static object IconContent(string glyph, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // A null or empty glyph adds no icon. The 8-pixel gap after the icon appears only when
            // a caption follows it.
            if (!string.IsNullOrEmpty(glyph))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, string.IsNullOrEmpty(text) ? 0 : 8, 0)
                });
            }
            if (!string.IsNullOrEmpty(text))
                panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return panel;
        }
    }

    /// <summary>
    /// Makes toolbar buttons, inputs, date pickers, status lines and KPI cards of the Modern
    /// screens more compact.
    /// </summary>
    public static class ModernCompactUi
    {
        public static void Buttons(params Button[] buttons)
        {
            // A null array returns at once, and null entries are skipped. Each button gets the
            // same fixed font size, height, padding and right margin.
            if (buttons == null) return;
            foreach (var button in buttons)
            {
                if (button == null) continue;
                button.FontSize = 12;
                button.MinHeight = 30;
                button.Padding = new Thickness(10, 4, 10, 4);
                button.Margin = new Thickness(0, 0, 6, 0);
                button.VerticalAlignment = VerticalAlignment.Center;
            }
        }

        public static void Input(TextBox box)
        {
            // Sets a fixed size and vertical centring on the box, and does nothing for null.
            if (box == null) return;
            box.FontSize = 12;
            box.MinHeight = 30;
            box.Padding = new Thickness(6, 3, 6, 3);
            box.VerticalContentAlignment = VerticalAlignment.Center;
        }

        public static void Date(DatePicker picker)
        {
            // Same compact metrics as Input, with smaller padding, applied to a date picker.
            if (picker == null) return;
            picker.FontSize = 12;
            picker.MinHeight = 30;
            picker.Padding = new Thickness(4, 2, 4, 2);
            picker.VerticalContentAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// One line with an ellipsis; the full text stays available as the tooltip.
        /// </summary>
        public static void SingleLine(TextBlock text)
        {
            if (text == null) return;
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip is bound to the block's own Text, so it keeps showing the full text
            // after Text changes later.
            text.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Text") { Source = text });
        }

        public static void CustomerCard(Border card) => Card(card);

        public static void ProductCard(Border card) => Card(card);

        private static void Card(Border card)
        {
            // Both public card methods come here. The card's minimum size is reset to 0 so it can
            // shrink to its content.
            if (card == null) return;
            card.Padding = new Thickness(10, 6, 10, 6);
            card.MinHeight = 0;
            card.MinWidth = 0;
            card.Margin = new Thickness(0, 0, 6, 6);
            // Only text blocks that sit directly in a Panel child are changed. A card whose child
            // is not a Panel keeps its text styling.
            if (card.Child is Panel panel)
            {
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    if (panel.Children[i] is TextBlock text)
                    {
                        // The index counts every child, not only text blocks. Only a text block at
                        // position 0 gets 11 pt as a caption, and every later one gets 16 pt as
                        // the value.
                        text.FontSize = i == 0 ? 11 : 16;
                        SingleLine(text);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builders for the code-built workspaces (transfers, batches, replenishment, payroll...).
    /// Colours come from the theme brushes as dynamic references.
    /// </summary>
    public static class ModernWorkspaceUi
    {
        public static Brush Brush(string key)
        {
            // A one-time lookup, not a dynamic reference. It gives null when there is no
            // Application, the key is blank, or the resource is not a Brush.
            if (string.IsNullOrWhiteSpace(key) || Application.Current == null) return null;
            return Application.Current.TryFindResource(key) as Brush;
        }

        public static TextBlock Text(string text, double size = 13, bool bold = false, string brush = "TextBrush", bool wrap = true)
        {
            var block = new TextBlock
            {
                Text = text ?? string.Empty,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A dynamic resource reference, so the foreground follows later theme changes. A blank
            // brush key falls back to "TextBrush".
            block.SetResourceReference(TextBlock.ForegroundProperty, string.IsNullOrWhiteSpace(brush) ? "TextBrush" : brush);
            return block;
        }

        public static Button Button(string label, Action action, bool primary = false)
        {
            var button = new Button
            {
                Content = label ?? string.Empty,
                MinHeight = 34,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // If the style resource cannot be found, the default button look is kept.
            var style = Application.Current?.TryFindResource(primary ? "ModernButtonStyle" : "ModernSecondaryButtonStyle") as Style;
            if (style != null) button.Style = style;
            // With a null action the button is built but does nothing when clicked.
            if (action != null) button.Click += (s, e) => action();
            return button;
        }

        /// <summary>
        /// Adds a "label: value" row to the panel.
        /// </summary>
        public static FrameworkElement Field(Panel parent, string label, string value)
        {
            // The label takes the star column, and the value sits in the auto column aligned
            // right, so values line up on the right edge.
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var caption = Text(label, 12, false, "MutedBrush");
            var content = Text(value, 13, true, "TextBrush");
            content.Margin = new Thickness(12, 0, 0, 0);
            content.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(content, 1);
            row.Children.Add(caption);
            row.Children.Add(content);
            // A null parent still gets a row back, but it is not attached to anything.
            parent?.Children.Add(row);
            return row;
        }

        public static ScrollViewer Scroll(UIElement content)
        {
            return new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        public static Border Surface(UIElement child, double padding = 14)
        {
            var border = new Border
            {
                Child = child,
                Padding = new Thickness(padding),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            border.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            return border;
        }

        /// <summary>
        /// A read-only grid from triples: header, binding path (optionally "Path|format") and
        /// width ("*" for star, otherwise pixels).
        /// </summary>
        public static DataGrid Table(params string[] columns)
        {
            // The grid is read-only, and users cannot add or delete rows. Extended selection still
            // allows several rows to be selected.
            var grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                SelectionMode = DataGridSelectionMode.Extended,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                BorderThickness = new Thickness(0)
            };
            ApplyGridStyles(grid);
            AddColumns(grid, columns);
            return grid;
        }

        internal static void ApplyGridStyles(DataGrid grid)
        {
            if (Application.Current == null) return;
            // Each of the four styles is applied only if its resource exists, so a partial theme
            // leaves the other parts at their defaults.
            if (Application.Current.TryFindResource("ModernDataGridStyle") is Style style) grid.Style = style;
            if (Application.Current.TryFindResource("ModernDataGridCellStyle") is Style cell) grid.CellStyle = cell;
            if (Application.Current.TryFindResource("ModernDataGridColumnHeaderStyle") is Style header) grid.ColumnHeaderStyle = header;
            if (Application.Current.TryFindResource("ModernDataGridRowStyle") is Style row) grid.RowStyle = row;
        }

        internal static void AddColumns(DataGrid grid, IList<string> columns)
        {
            if (columns == null) return;
            // Reads the columns as triples. A leftover of one or two strings is ignored, so 7
            // strings give 2 columns.
            for (int i = 0; i + 2 < columns.Count; i += 3)
            {
                string header = columns[i];
                string path = columns[i + 1] ?? string.Empty;
                string width = columns[i + 2];
                string format = null;
                // Splits "Total|N2" into path "Total" and StringFormat "{0:N2}". Only the first
                // bar splits, so any later bars stay in the format.
                int bar = path.IndexOf('|');
                if (bar >= 0)
                {
                    format = path.Substring(bar + 1);
                    path = path.Substring(0, bar);
                }
                var binding = new Binding(path) { Mode = BindingMode.OneWay };
                if (!string.IsNullOrEmpty(format)) binding.StringFormat = "{0:" + format + "}";
                var column = new DataGridTextColumn
                {
                    Header = header,
                    Binding = binding,
                    SortMemberPath = path.StartsWith("[", StringComparison.Ordinal) ? null : path
                };
                // Blank width or "*" gives 1 star, "2*" gives 2 stars, and "120" gives 120 pixels.
                // An unparseable value such as "wide" leaves the column at its default width.
                if (string.IsNullOrWhiteSpace(width) || width.Trim() == "*")
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                else if (width.EndsWith("*", StringComparison.Ordinal)
                    && double.TryParse(width.TrimEnd('*'), NumberStyles.Float, CultureInfo.InvariantCulture, out double star))
                    column.Width = new DataGridLength(star, DataGridLengthUnitType.Star);
                else if (double.TryParse(width, NumberStyles.Float, CultureInfo.InvariantCulture, out double pixels))
                    column.Width = new DataGridLength(pixels);
                // Columns are appended, so calling this again adds to the existing ones.
                grid.Columns.Add(column);
            }
        }
    }

    /// <summary>
    /// A list on the left and a details pane on the right with a movable splitter. The split
    /// is remembered per workspace and user for the running session.
    /// </summary>
    public sealed class ModernSplitWorkspace : Grid
    {
        /// <summary>
        /// Static and shared across all instances, which is why access is locked. Entries live
        /// until the process ends.
        /// </summary>
        private static readonly Dictionary<string, double> Ratios = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly string _key;
        private readonly ColumnDefinition _leftColumn;
        private readonly ColumnDefinition _rightColumn;

        public ModernSplitWorkspace(UIElement left, UIElement right, string key, long userId, double ratio)
        {
            // For key "orders" and user 42 this gives "orders|42". A null key becomes
            // "workspace|42".
            _key = (key ?? "workspace") + "|" + userId.ToString(CultureInfo.InvariantCulture);
            double saved;
            lock (Ratios)
                if (Ratios.TryGetValue(_key, out saved)) ratio = saved;
            // Both a saved ratio and the ratio passed in go through Clamp.
            ratio = Clamp(ratio);

            _leftColumn = new ColumnDefinition { Width = new GridLength(ratio, GridUnitType.Star), MinWidth = 240 };
            // Star weights ratio and 1 − ratio. For 0.6 that is 0.6* : 0.4*, and the pixel
            // minimums still apply on top.
            _rightColumn = new ColumnDefinition { Width = new GridLength(1 - ratio, GridUnitType.Star), MinWidth = 220 };
            ColumnDefinitions.Add(_leftColumn);
            // Auto-sized middle column that holds only the splitter.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(_rightColumn);

            if (left != null) { SetColumn(left, 0); Children.Add(left); }
            var splitter = new GridSplitter
            {
                Width = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                Background = Brushes.Transparent,
                Focusable = false
            };
            // The ratio is stored only when a drag ends, not while the splitter is moving.
            splitter.DragCompleted += (s, e) => Remember();
            SetColumn(splitter, 1);
            Children.Add(splitter);
            // If left is null, the splitter becomes the first child.
            if (right != null) { SetColumn(right, 2); Children.Add(right); }
        }

        /// <summary>
        /// Returns the first child. When no left element was given, that child is the splitter.
        /// </summary>
        public UIElement Left => Children.Count > 0 ? Children[0] : null;

        private void Remember()
        {
            double left = _leftColumn.ActualWidth;
            double right = _rightColumn.ActualWidth;
            // Before layout both widths are 0, which would mean dividing by zero, so nothing is
            // stored.
            if (left + right <= 0) return;
            lock (Ratios) Ratios[_key] = Clamp(left / (left + right));
        }

        private static double Clamp(double ratio)
        {
            // NaN or a value outside (0, 1) falls back to 0.6. Anything else is limited to
            // 0.25–0.8, so 0.9 becomes 0.8 and 0.1 becomes 0.25.
            if (double.IsNaN(ratio) || ratio <= 0 || ratio >= 1) return 0.6;
            return Math.Max(0.25, Math.Min(0.8, ratio));
        }
    }

    /// <summary>
    /// Runs reads off the UI thread and delivers a result only while the owner is still
    /// active and no Deactivate happened since the read began.
    /// </summary>
    public sealed class UiReadLoader
    {
        /// <summary>
        /// Per-key count of reads started. Only a read holding the latest number may deliver its
        /// result.
        /// </summary>
        private readonly Dictionary<string, int> _versions = new Dictionary<string, int>(StringComparer.Ordinal);
        private bool _active = true;

        public int Generation { get; private set; }

        public bool IsActive => _active;

        public void Deactivate()
        {
            _active = false;
            // Bumping the generation makes every read already running fail IsCurrent, even after a
            // later Activate.
            Generation++;
        }

        /// <summary>Lets reads deliver again after Deactivate, as a new generation.</summary>
        public void Activate()
        {
            _active = true;
            Generation++;
        }

        /// <summary>
        /// True when the read succeeded and its result was delivered. A newer read with the same
        /// key, or a Deactivate, makes an older read deliver nothing.
        /// </summary>
        public async Task<bool> ReadAsync<T>(string key, Func<T> read, Action<T> onSuccess, Action<Exception> onError = null)
        {
            if (read == null) throw new ArgumentNullException(nameof(read));
            // While inactive the read delegate is never run, and no callback fires.
            if (!_active) return false;
            key = key ?? string.Empty;
            int generation = Generation;
            int version;
            // A key not seen before starts at 0, so the first read gets version 1. A null key
            // shares the empty-string slot.
            _versions.TryGetValue(key, out version);
            version++;
            _versions[key] = version;

            T result;
            try
            {
                // Runs read on the thread pool. The code after await resumes on the caller's
                // captured synchronization context, if there is one.
                result = await Task.Run(read);
            }
            catch (Exception ex)
            {
                // A failure from a read that is no longer current is dropped without calling
                // onError, and false is still returned.
                if (IsCurrent(key, version, generation)) onError?.Invoke(ex);
                return false;
            }

            // Example: two reads with key "list" get versions 1 and 2. When version 1 finishes,
            // the latest is 2, so its result is dropped and it returns false.
            if (!IsCurrent(key, version, generation)) return false;
            onSuccess?.Invoke(result);
            return true;
        }

        private bool IsCurrent(string key, int version, int generation)
        {
            int latest;
            // A read counts as current only if the loader is still active, the generation has not
            // changed, and its version is still the latest for the key.
            return _active && generation == Generation && _versions.TryGetValue(key, out latest) && latest == version;
        }
    }
}
