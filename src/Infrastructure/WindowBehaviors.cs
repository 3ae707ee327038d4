/*
 * Keyboard and window-placement helpers for WPF windows. EscapeCloseBehavior and
 * DialogKeyboardBehavior each register one KeyDown class handler on every Window: Escape closes an
 * owned dialog, and Enter moves focus to the next field. Each Initialize is guarded by a flag, so
 * repeated calls add no second handler. WindowPlacementBehavior is attached per window. It loads
 * the placement file once into a static dictionary and applies a saved rectangle on Attach. On
 * Closing it stores the window's rectangle and rewrites the whole file. That dictionary is shared
 * by all windows and used only under a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Escape closes a dialog (an owned window) when nothing inside it handled the key, e.g. an
    /// open drop-down or a window with its own Escape logic. The main window never closes on
    /// Escape.
    /// </summary>
    public static class EscapeCloseBehavior
    {
        /// <summary>
        /// Set by the first Initialize; class handlers cannot be unregistered, so a second
        /// registration would run OnKeyDown twice for each key.
        /// </summary>
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown));
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Escape that is not already handled; Shift+Escape or Ctrl+Escape pass
            // through.
            if (e.Handled || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None) return;
            var window = sender as Window;
            // Unowned windows stay open, and the main window is excluded even if it has an Owner.
            if (window == null || window.Owner == null || ReferenceEquals(window, Application.Current?.MainWindow)) return;
            // When Escape comes from an open ComboBox or DatePicker drop-down, the key is left to
            // close the drop-down instead of the dialog.
            if (e.OriginalSource is ComboBox combo && combo.IsDropDownOpen) return;
            if (e.OriginalSource is DatePicker picker && picker.IsDropDownOpen) return;
            // Marked handled so later handlers do not act on the same key.
            e.Handled = true;
            window.Close();
        }
    }

    /// <summary>
    /// In a dialog without a default button, Enter in a one-line field moves the focus to the
    /// next field, so forms can be filled from the keyboard.
    /// </summary>
    public static class DialogKeyboardBehavior
    {
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown));
        }

        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter only; Shift+Enter and Ctrl+Enter are left alone.
            if (e.Handled || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
            var window = sender as Window;
            if (window == null || window.Owner == null) return;
            // Uses the keyboard focus, not e.OriginalSource, and requires it to sit in this same
            // window.
            var source = Keyboard.FocusedElement as FrameworkElement;
            if (source == null || Window.GetWindow(source) != window) return;
            // Multi-line text boxes keep Enter for new lines; only single-line text boxes,
            // password boxes and combo boxes advance focus.
            bool singleLineText = source is TextBox box && !box.AcceptsReturn;
            if (!singleLineText && !(source is PasswordBox) && !(source is ComboBox)) return;
            // A visible, enabled default button keeps Enter, so the form is submitted instead of
            // advancing.
            if (HasDefaultButton(window)) return;
            // MoveFocus returns false when no next focusable element exists; the event then stays
            // unhandled.
            e.Handled = source.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private static bool HasDefaultButton(DependencyObject root)
        {
            // Searches the whole logical tree and stops at the first match, because
            // LogicalChildren yields lazily.
            return LogicalChildren(root).OfType<Button>().Any(x => x.IsDefault && x.IsVisible && x.IsEnabled);
        }

        private static IEnumerable<DependencyObject> LogicalChildren(DependencyObject root)
        {
            // Depth-first, each element before its descendants; children that are not
            // DependencyObjects, such as plain string content, are skipped.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                var element = child as DependencyObject;
                if (element == null) continue;
                yield return element;
                foreach (var nested in LogicalChildren(element)) yield return nested;
            }
        }
    }

    /// <summary>
    /// Remembers size, position and the maximized state of each resizable window type (in
    /// window-placement.ini of the data folder) and restores them the next time a window of that
    /// type opens, as long as the saved place is still on the screen.
    /// </summary>
    public static class WindowPlacementBehavior
    {
        /// <summary>
        /// Keyed by the window type's full name, so all windows of one type share one saved
        /// placement.
        /// </summary>
        private static readonly Dictionary<string, Placement> Placements = new Dictionary<string, Placement>(StringComparer.Ordinal);
        private static bool _loaded;
        /// <summary>
        /// Per-window marker that makes Attach act at most once for each window instance.
        /// </summary>
        private static readonly DependencyProperty AttachedProperty =
            DependencyProperty.RegisterAttached("PlacementAttached", typeof(bool), typeof(WindowPlacementBehavior), new PropertyMetadata(false));

        private sealed class Placement
        {
            public double Left;
            public double Top;
            public double Width;
            public double Height;
            public bool Maximized;
        }

        public static void Attach(Window window)
        {
            if (window == null || (bool)window.GetValue(AttachedProperty)) return;
            // Set before the resize checks, so a window that does not qualify is not examined
            // again either.
            window.SetValue(AttachedProperty, true);
            // Fixed-size and size-to-content windows get no Closing handler, so they are never
            // restored or remembered.
            if (window.ResizeMode == ResizeMode.NoResize || window.SizeToContent != SizeToContent.Manual) return;

            string key = window.GetType().FullName;
            Placement saved;
            lock (Placements)
            {
                EnsureLoaded();
                Placements.TryGetValue(key, out saved);
            }
            if (saved != null) Restore(window, saved);
            // Runs on every Closing, including one that another handler later cancels.
            window.Closing += (s, e) => Remember(key, window);
        }

        private static void Restore(Window window, Placement placement)
        {
            Rect screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var bounds = new Rect(placement.Left, placement.Top, placement.Width, placement.Height);
            // The whole saved rectangle must lie inside the virtual screen and meet the minimum
            // size; e.g. Left −50 on a desktop starting at 0 fails Contains, and the window opens
            // at its default place.
            if (placement.Width < window.MinWidth || placement.Height < window.MinHeight || !screen.Contains(bounds)) return;
            // Manual startup location makes Left and Top take effect instead of the window's own
            // positioning.
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            window.Width = placement.Width;
            window.Height = placement.Height;
            // Maximized last, so the rectangle set above is the size the window returns to when
            // restored.
            if (placement.Maximized) window.WindowState = WindowState.Maximized;
        }

        private static void Remember(string key, Window window)
        {
            // A minimized window is not recorded, so its previous entry stays.
            if (window.WindowState == WindowState.Minimized) return;
            // For a maximized window RestoreBounds gives the normal rectangle, which Restore
            // applies before maximizing again.
            Rect bounds = window.WindowState == WindowState.Maximized ? window.RestoreBounds : new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
            // Rejects empty or degenerate bounds so they never reach the file.
            if (bounds.IsEmpty || double.IsNaN(bounds.Left) || bounds.Width <= 0 || bounds.Height <= 0) return;
            lock (Placements)
            {
                Placements[key] = new Placement
                {
                    Left = bounds.Left,
                    Top = bounds.Top,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Maximized = window.WindowState == WindowState.Maximized
                };
                // Written inside the lock so the dictionary cannot change during the write.
                Save();
            }
        }

        private static string FilePath => Path.Combine(AppPaths.DataDirectory, "window-placement.ini");

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before reading, so a missing or unreadable file is tried only once and the
            // dictionary stays empty.
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int index = line.IndexOf('=');
                    // Skips lines without '=' and lines whose key is empty.
                    if (index <= 0) continue;
                    string[] parts = line.Substring(index + 1).Split(';');
                    double left, top, width, height;
                    // Expects exactly left;top;width;height;flag with invariant-culture numbers,
                    // e.g. "Ns.EditWindow=120;80;900.5;600;1"; a malformed line is dropped, and a
                    // later line with the same key replaces an earlier one.
                    if (parts.Length != 5
                        || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out top)
                        || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                        || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out height)) continue;
                    // Only the text "1" means maximized.
                    Placements[line.Substring(0, index)] = new Placement { Left = left, Top = top, Width = width, Height = height, Maximized = parts[4] == "1" };
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // One line per window type, in the format EnsureLoaded reads; "0.##" keeps at most
                // two decimals, e.g. 900.456 is written as 900.46. Write errors are swallowed, so
                // a failed save leaves only the in-memory entry.
                File.WriteAllLines(FilePath, Placements.Select(x => x.Key + "=" + string.Join(";",
                    x.Value.Left.ToString("0.##", CultureInfo.InvariantCulture), x.Value.Top.ToString("0.##", CultureInfo.InvariantCulture),
                    x.Value.Width.ToString("0.##", CultureInfo.InvariantCulture), x.Value.Height.ToString("0.##", CultureInfo.InvariantCulture),
                    x.Value.Maximized ? "1" : "0")));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
