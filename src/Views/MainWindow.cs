using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    /// <summary>
    /// The Lite shell: a button for each route that LiteEdition allows and a content area for the
    /// chosen view. Each view is built once and kept, so an open cart survives a switch of route.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private static readonly string[][] Routes =
        {
            new[] { "Dashboard", "Головна" }, new[] { "Sales", "Продаж" }, new[] { "Purchases", "Закупівлі" },
            new[] { "Products", "Товари" }, new[] { "Settings", "Налаштування" }
        };
        private readonly User _user;
        private readonly Dictionary<string, UIElement> _views = new Dictionary<string, UIElement>();
        private readonly ContentControl _content = new ContentControl();
        private readonly StackPanel _menu = new StackPanel { Width = 210, Margin = new Thickness(12) };
        private bool _quiesced;

        public MainWindow(User user)
        {
            _user = user ?? throw new ArgumentNullException("user");
            Title = LiteEdition.ProductName;
            Width = 1280;
            Height = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var root = new DockPanel();
            DockPanel.SetDock(_menu, Dock.Left);
            root.Children.Add(_menu);
            root.Children.Add(_content);
            Content = root;
            foreach (var route in Routes)
            {
                if (!LiteEdition.AllowsNavigation(route[0])) continue;
                var button = new Button { Content = LocalizationService.T(route[1]), MinHeight = 40, Margin = new Thickness(0, 0, 0, 8) };
                if (TryFindResource("ModernSecondaryButtonStyle") is Style style) button.Style = style;
                var target = route[0];
                button.Click += (s, e) => Navigate(target);
                _menu.Children.Add(button);
            }
            Navigate("Dashboard");
        }

        private void Navigate(string route)
        {
            if (_quiesced || !LiteEdition.AllowsNavigation(route)) return;
            if (!_views.TryGetValue(route, out var view))
            {
                switch (route)
                {
                    case "Sales": view = new SalesView(_user); break;
                    case "Purchases": view = new PurchasesView(_user); break;
                    case "Products": view = new LiteProductsView(_user); break;
                    case "Settings": view = new LiteSettingsView(_user); break;
                    default: view = new LiteHomeView(_user); break;
                }
                _views[route] = view;
            }
            _content.Content = view;
        }

        /// <summary>
        /// A restore replaces the database, so it is allowed only while no sale is being posted,
        /// no receipt waits and the background database check has finished.
        /// </summary>
        public bool CanRestoreLiteDatabase()
        {
            if (_quiesced) return false;
            if (Application.Current is App app && app.BackgroundDatabaseVerificationPending) return false;
            return !(_views.TryGetValue("Sales", out var view) && view is SalesView sales && (sales.IsPostingSale || sales.HasPendingReceipts));
        }

        /// <summary>
        /// Stops navigation and drops every view but the one on screen, so no view starts new work
        /// while the database is replaced.
        /// </summary>
        public void QuiesceLiteUi()
        {
            _quiesced = true;
            _menu.IsEnabled = false;
            foreach (var route in new List<string>(_views.Keys))
                if (!ReferenceEquals(_views[route], _content.Content)) _views.Remove(route);
        }

        /// <summary>
        /// The restored database is opened only by a new start, so the program ends here.
        /// </summary>
        public void CloseAfterLiteRestore()
        {
            _quiesced = true;
            Close();
            Application.Current?.Shutdown();
        }
    }
}
