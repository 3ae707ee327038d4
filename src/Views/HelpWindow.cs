using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// The built-in help: a search box and the topic list on the left, the selected topic on the
    /// right. The constructor text, when given, starts as the search query.
    /// </summary>
    public sealed class HelpWindow : Window
    {
        private readonly IReadOnlyList<HelpTopic> _topics;
        private readonly TextBox _search = new TextBox { MinHeight = 32, Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
        private readonly ListBox _list = new ListBox { DisplayMemberPath = "Title", BorderThickness = new Thickness(0) };
        private readonly FlowDocumentScrollViewer _viewer = new FlowDocumentScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public HelpWindow(string query)
        {
            Title = LocalizationService.T("Довідка OutPOSt");
            Width = 980;
            Height = 680;
            MinWidth = 640;
            MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "BgBrush");
            _topics = new HelpContentService().GetTopics();

            var root = new Grid { Margin = new Thickness(14) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            root.ColumnDefinitions.Add(new ColumnDefinition());

            var left = new DockPanel();
            var caption = ModernWorkspaceUi.Text(LocalizationService.T("Пошук у довідці"), 12, false, "MutedBrush");
            caption.Margin = new Thickness(0, 0, 0, 4);
            DockPanel.SetDock(caption, Dock.Top);
            DockPanel.SetDock(_search, Dock.Top);
            _search.Margin = new Thickness(0, 0, 0, 8);
            left.Children.Add(caption);
            left.Children.Add(_search);
            left.Children.Add(ModernWorkspaceUi.Surface(_list, 4));
            root.Children.Add(left);

            var right = ModernWorkspaceUi.Surface(_viewer, 8);
            Grid.SetColumn(right, 2);
            root.Children.Add(right);
            Content = root;

            _search.TextChanged += (s, e) => Filter();
            _list.SelectionChanged += (s, e) => Show(_list.SelectedItem as HelpTopic);
            _search.Text = query ?? string.Empty;
            Filter();
            Loaded += (s, e) => _search.Focus();
        }

        /// <summary>
        /// Shows the topic with this id, clearing the search so the topic is in the list.
        /// </summary>
        public void SelectTopic(string topicId)
        {
            HelpTopic topic = _topics.FirstOrDefault(x => string.Equals(x.Id, topicId, StringComparison.OrdinalIgnoreCase));
            if (topic == null) return;
            if (!_list.Items.Contains(topic))
            {
                _search.Text = string.Empty;
                Filter();
            }
            _list.SelectedItem = topic;
            _list.ScrollIntoView(topic);
        }

        private void Filter()
        {
            string[] words = (_search.Text ?? string.Empty)
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var selected = _list.SelectedItem as HelpTopic;
            List<HelpTopic> visible = _topics
                .Where(topic => words.All(word => topic.SearchText.IndexOf(word, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .ToList();
            _list.ItemsSource = visible;
            _list.SelectedItem = selected != null && visible.Contains(selected) ? selected : visible.FirstOrDefault();
            if (_list.SelectedItem == null) Show(null);
        }

        private void Show(HelpTopic topic)
        {
            var document = new FlowDocument { PagePadding = new Thickness(8), FontSize = 14, FontFamily = FontFamily };
            document.SetResourceReference(FlowDocument.ForegroundProperty, "TextBrush");
            if (topic == null)
            {
                document.Blocks.Add(new Paragraph(new Run(LocalizationService.T("Нічого не знайдено. Змініть запит пошуку."))));
                _viewer.Document = document;
                return;
            }

            document.Blocks.Add(new Paragraph(new Run(topic.Title)) { FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
            document.Blocks.Add(new Paragraph(new Run(topic.Category + (string.IsNullOrWhiteSpace(topic.Audience) ? string.Empty : " · " + topic.Audience))) { FontSize = 12, Margin = new Thickness(0, 0, 0, 10) });
            if (!string.IsNullOrWhiteSpace(topic.Summary)) document.Blocks.Add(new Paragraph(new Run(topic.Summary)));
            foreach (HelpSection section in topic.Sections ?? Array.Empty<HelpSection>())
            {
                document.Blocks.Add(new Paragraph(new Run(section.Title)) { FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
                var list = new List { MarkerStyle = TextMarkerStyle.Disc };
                foreach (string item in section.Items ?? Array.Empty<string>())
                    list.ListItems.Add(new ListItem(new Paragraph(new Run(item))));
                document.Blocks.Add(list);
            }
            if (topic.Important != null && topic.Important.Count > 0)
            {
                var important = new Section { Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(1) };
                important.SetResourceReference(Section.BackgroundProperty, "WarningBrush");
                important.SetResourceReference(Section.BorderBrushProperty, "BorderBrush");
                important.SetResourceReference(Section.ForegroundProperty, "WarningTextBrush");
                important.Blocks.Add(new Paragraph(new Run(LocalizationService.T("Важливо"))) { FontWeight = FontWeights.SemiBold });
                foreach (string note in topic.Important)
                    important.Blocks.Add(new Paragraph(new Run(note)));
                document.Blocks.Add(important);
            }
            _viewer.Document = document;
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
