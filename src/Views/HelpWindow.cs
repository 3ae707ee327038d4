using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// Help reader: topics of HelpContentService on the left, filtered by the search box, and the
    /// chosen topic's sections and notes on the right.
    /// </summary>
    public sealed class HelpWindow : Window
    {
        private readonly IReadOnlyList<HelpTopic> _topics;
        private readonly TextBox _search = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly ListBox _list = new ListBox { DisplayMemberPath = "Title" };
        private readonly StackPanel _body = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };

        public HelpWindow(string searchText)
        {
            Title = LocalizationService.T("Довідка OutPOSt");
            Width = 980;
            Height = 680;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _topics = new HelpContentService().GetTopics();

            var left = new DockPanel { Width = 300 };
            DockPanel.SetDock(_search, Dock.Top);
            left.Children.Add(_search);
            left.Children.Add(_list);
            var root = new DockPanel { Margin = new Thickness(16) };
            DockPanel.SetDock(left, Dock.Left);
            root.Children.Add(left);
            root.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            _search.TextChanged += (s, e) => Filter();
            _list.SelectionChanged += (s, e) => Show(_list.SelectedItem as HelpTopic);
            _search.Text = searchText ?? string.Empty;
            Filter();
            if (_list.SelectedItem == null && _list.Items.Count > 0) _list.SelectedIndex = 0;
        }

        /// <summary>Shows the topic with this id; an unknown id leaves the selection as it is.</summary>
        public void SelectTopic(string topicId)
        {
            var topic = _topics.FirstOrDefault(x => string.Equals(x.Id, topicId, StringComparison.OrdinalIgnoreCase));
            if (topic == null) return;
            if (!_list.Items.Contains(topic)) _search.Text = string.Empty;
            _list.SelectedItem = topic;
            _list.ScrollIntoView(topic);
        }

        private void Filter()
        {
            var words = (_search.Text ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var selected = _list.SelectedItem;
            _list.ItemsSource = _topics
                .Where(t => words.All(w => t.SearchText.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .ToList();
            if (selected != null && _list.Items.Contains(selected)) _list.SelectedItem = selected;
            else if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            else Show(null);
        }

        private void Show(HelpTopic topic)
        {
            _body.Children.Clear();
            if (topic == null)
            {
                _body.Children.Add(Paragraph(LocalizationService.T("Нічого не знайдено."), 14, false));
                return;
            }
            _body.Children.Add(Paragraph(topic.Title, 22, true));
            _body.Children.Add(Paragraph(topic.Category + " · " + topic.Audience, 12, false));
            _body.Children.Add(Paragraph(topic.Summary, 14, false));
            foreach (var section in topic.Sections ?? Array.Empty<HelpSection>())
            {
                var heading = Paragraph(section.Title, 16, true);
                heading.Margin = new Thickness(0, 14, 0, 4);
                _body.Children.Add(heading);
                foreach (var item in section.Items ?? Array.Empty<string>())
                    _body.Children.Add(Paragraph("• " + item, 14, false));
            }
            foreach (var note in topic.Important ?? Array.Empty<string>())
            {
                var box = new Border { Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0), Child = Paragraph("⚠ " + note, 14, true) };
                box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                _body.Children.Add(box);
            }
        }

        private static TextBlock Paragraph(string text, double size, bool bold)
        {
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = size,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // Topic texts are already translated by HelpContentService.
            UiLocalizationBehavior.SetDataText(block, text ?? string.Empty);
            return block;
        }
    }

    /// <summary>Help of an optional module: a "Довідка" button or the help window opened at the module's topic.</summary>
    public static class ModuleHelp
    {
        private static readonly Dictionary<string, string> Topics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "purchase-orders", "supplier-orders" },
            { "module-orders", "supplier-orders" },
            { "auto-replenishment", "auto-replenishment" },
            { "multi-location-transfers", "stock-transfers" },
            { "module-transfers", "stock-transfers" },
            { "promotions-loyalty", "promotions-loyalty" },
            { "labels-printing", "labels" },
            { "batch-expiry", "batches-expiry" },
            { "advanced-analytics", "analytics-director" },
            { "director-network", "analytics-director" },
            { "e-excise", "eexcise-xtrace" },
            { "native-prro", "native-prro-setup" }
        };

        public static Button Button(FrameworkElement owner, string moduleKey)
        {
            var button = new Button { Content = LocalizationService.T("Довідка"), MinHeight = 34, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            button.SetResourceReference(FrameworkElement.StyleProperty, "ModernSecondaryButtonStyle");
            button.Click += (s, e) => Open(owner, moduleKey);
            return button;
        }

        public static void Open(DependencyObject owner, string moduleKey)
        {
            string topic;
            if (moduleKey == null || !Topics.TryGetValue(moduleKey, out topic)) topic = "module-overview";
            var window = new HelpWindow(null) { Owner = owner as Window ?? Window.GetWindow(owner) };
            window.SelectTopic(topic);
            window.ShowDialog();
        }
    }
}
