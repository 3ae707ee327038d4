/*
 * Translates fixed UI texts when windows, user controls, context menus and tooltips load. Register
 * hooks Loaded for those types, and each handler walks the element's logical tree and then its
 * visual children, passing string titles, texts, headers, contents and tooltips through
 * LocalizationService.T. NoTranslate stops the walk at a node and its whole subtree. IsDataText
 * skips only the node's own texts, and its children are still walked. A value is written back only
 * when it is a local, unbound string that the translation changes.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Translates the fixed texts of every loaded element (written in Ukrainian) into the current
    /// language. Texts bound to data, texts set through SetDataText or ProtectDataText, and whole
    /// subtrees marked with SetNoTranslate stay as they are.
    /// </summary>
    public static class UiLocalizationBehavior
    {
        public static readonly DependencyProperty NoTranslateProperty = DependencyProperty.RegisterAttached(
            "NoTranslate", typeof(bool), typeof(UiLocalizationBehavior), new PropertyMetadata(false));

        public static readonly DependencyProperty IsDataTextProperty = DependencyProperty.RegisterAttached(
            "IsDataText", typeof(bool), typeof(UiLocalizationBehavior), new PropertyMetadata(false));

        /// <summary>
        /// Without this guard, a second Register would add a second class handler, and every load
        /// would be translated twice.
        /// </summary>
        private static bool _registered;

        public static void SetNoTranslate(DependencyObject element, bool value) { if (element != null) element.SetValue(NoTranslateProperty, value); }
        public static bool GetNoTranslate(DependencyObject element) { return element != null && (bool)element.GetValue(NoTranslateProperty); }
        public static void SetIsDataText(DependencyObject element, bool value) { if (element != null) element.SetValue(IsDataTextProperty, value); }
        public static bool GetIsDataText(DependencyObject element) { return element != null && (bool)element.GetValue(IsDataTextProperty); }

        /// <summary>Registers the Loaded handler once for every window and control of the process.</summary>
        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            // Class handlers run for every instance of these types and their subclasses, including
            // ones created after registration.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(ContextMenu), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
            EventManager.RegisterClassHandler(typeof(ToolTip), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            if (element != null) LocalizeElement(element);
        }

        /// <summary>Marks the element as showing data and sets its text, which is never translated.</summary>
        public static void SetDataText(DependencyObject element, string text)
        {
            if (element == null) return;
            SetIsDataText(element, true);
            // Text properties get an empty string instead of null, while ContentControl content
            // takes the value as given.
            if (element is TextBlock) ((TextBlock)element).Text = text ?? string.Empty;
            else if (element is TextBox) ((TextBox)element).Text = text ?? string.Empty;
            else if (element is ContentControl) ((ContentControl)element).Content = text;
            else if (element is Run) ((Run)element).Text = text ?? string.Empty;
        }

        /// <summary>Marks an element whose text holds data; returns it so it can be added inline.</summary>
        public static T ProtectDataText<T>(T element) where T : DependencyObject
        {
            SetIsDataText(element, true);
            return element;
        }

        public static void LocalizeElement(FrameworkElement root)
        {
            // && binds before ||: Ukrainian UI is skipped only when the currency token also stays
            // "грн", because the source texts are already Ukrainian.
            if (root == null || LocalizationService.CurrentLanguage == "uk" && !CurrencyChanges()) return;
            Walk(root, 0);
        }

        private static bool CurrencyChanges()
        {
            // Ukrainian texts change only when the accounting currency rewrites "грн".
            return !string.Equals(LocalizationService.T("грн"), "грн", StringComparison.Ordinal);
        }

        private static void Walk(DependencyObject node, int depth)
        {
            // The depth limit of 200 keeps the recursion bounded on very deep trees.
            if (node == null || depth > 200 || GetNoTranslate(node)) return;
            if (!GetIsDataText(node)) LocalizeOwn(node);

            foreach (object child in LogicalTreeHelper.GetChildren(node))
            {
                var d = child as DependencyObject;
                if (d != null) Walk(d, depth + 1);
            }
            // Visual children reach template parts that are not in the logical tree.
            if (node is Visual || node is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    // Children that are also logical children were already visited.
                    if (LogicalTreeHelper.GetParent(child) != node) Walk(child, depth + 1);
                }
            }
            // Column headers are handled here, and only plain string headers are translated; a
            // column flagged IsDataText keeps its header.
            var grid = node as DataGrid;
            if (grid != null)
            {
                foreach (var column in grid.Columns)
                {
                    if (column.Header is string && !GetIsDataText(column))
                        column.Header = LocalizationService.T((string)column.Header);
                }
            }
        }

        private static void LocalizeOwn(DependencyObject node)
        {
            var window = node as Window;
            if (window != null) TranslateProperty(window, Window.TitleProperty);

            var text = node as TextBlock;
            if (text != null)
            {
                // A bound Text leaves the whole TextBlock as it is, inlines included.
                if (BindingOperations.IsDataBound(text, TextBlock.TextProperty)) return;
                // With no inlines or a single inline that is not a UI container, the whole Text is
                // translated. Otherwise each inline is translated separately, which keeps the
                // formatting of separate runs.
                if (text.Inlines.Count <= 1 && !(text.Inlines.FirstInline is InlineUIContainer)) TranslateProperty(text, TextBlock.TextProperty);
                else foreach (var inline in text.Inlines) TranslateInline(inline);
            }
            var run = node as Run;
            if (run != null) TranslateProperty(run, Run.TextProperty);

            var headered = node as HeaderedContentControl;
            if (headered != null) TranslateProperty(headered, HeaderedContentControl.HeaderProperty);
            var headeredItems = node as HeaderedItemsControl;
            if (headeredItems != null) TranslateProperty(headeredItems, HeaderedItemsControl.HeaderProperty);

            var content = node as ContentControl;
            // The window's own Title was handled above, so its Content is skipped.
            if (content != null && !(content is Window)) TranslateProperty(content, ContentControl.ContentProperty);

            var element = node as FrameworkElement;
            // Only a string tooltip is translated here; a ToolTip element is handled by its own
            // Loaded handler.
            if (element != null) TranslateProperty(element, FrameworkElement.ToolTipProperty);
        }

        private static void TranslateInline(Inline inline)
        {
            if (inline == null || GetIsDataText(inline)) return;
            var run = inline as Run;
            // A Run is translated, a Span is walked into, and other inline kinds are left alone.
            if (run != null) { TranslateProperty(run, Run.TextProperty); return; }
            var span = inline as Span;
            if (span != null) foreach (var child in span.Inlines) TranslateInline(child);
        }

        private static void TranslateProperty(DependencyObject target, DependencyProperty property)
        {
            // Bound values belong to data and are never overwritten.
            if (BindingOperations.IsDataBound(target, property)) return;
            // ReadLocalValue returns only locally set values, so values from styles, templates or
            // defaults are never translated, and non-strings become null and are skipped.
            var value = target.ReadLocalValue(property) as string;
            if (string.IsNullOrWhiteSpace(value)) return;
            string translated = LocalizationService.T(value);
            // The value is written back only when the translation differs, so unchanged texts are
            // not set again.
            if (!string.Equals(value, translated, StringComparison.Ordinal)) target.SetValue(property, translated);
        }
    }
}
