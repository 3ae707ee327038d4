using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace OutPOSt.Infrastructure
{
   public static class DataGridColumnLayoutBehavior
   {
      private static readonly object Sync = new object();
      private static bool _initialized;
      /// <summary>
      /// Layouts per key, listed in Columns collection order rather than display order; null until
      /// EnsureLoaded first runs.
      /// </summary>
      private static Dictionary<string, List<ColumnLayout>> _layouts;

      /// <summary>
      /// When true, star-sized columns are saved as negative numbers and restored as star widths
      /// instead of as fixed pixel widths.
      /// </summary>
      public static readonly DependencyProperty PreserveStarSizingProperty =
          DependencyProperty.RegisterAttached(
              "PreserveStarSizing",
              typeof(bool),
              typeof(DataGridColumnLayoutBehavior),
              new PropertyMetadata(false));

      public static bool GetPreserveStarSizing(DependencyObject element) =>
          (bool)element.GetValue(PreserveStarSizingProperty);

      public static void SetPreserveStarSizing(DependencyObject element, bool value) =>
          element.SetValue(PreserveStarSizingProperty, value);

      /// <summary>
      /// Setting this to true on a DataGrid attaches the behavior; setting it back to false does
      /// not detach a grid that is already attached.
      /// </summary>
      public static readonly DependencyProperty RememberLayoutProperty =
          DependencyProperty.RegisterAttached(
              "RememberLayout",
              typeof(bool),
              typeof(DataGridColumnLayoutBehavior),
              new PropertyMetadata(false, RememberLayout_OnChanged));

      /// <summary>
      /// Holds the grid's GridState; Attach checks for it, so each grid is set up at most once.
      /// </summary>
      private static readonly DependencyProperty StateProperty =
          DependencyProperty.RegisterAttached(
              "State",
              typeof(object),
              typeof(DataGridColumnLayoutBehavior),
              new PropertyMetadata(null));

      private sealed class ColumnLayout
      {
         public double Width { get; set; }
         public int DisplayIndex { get; set; }
      }

      private sealed class GridState
      {
         public DataGrid Grid { get; set; }
         public string Key { get; set; }
         /// <summary>
         /// True while ApplySavedLayout is changing columns, so the change notifications it causes
         /// are not saved back.
         /// </summary>
         public bool Applying { get; set; }
         /// <summary>
         /// Debounce timer: every trigger restarts it, and the save happens only on a tick after
         /// 180 ms with no further triggers.
         /// </summary>
         public DispatcherTimer Timer { get; set; }
         /// <summary>
         /// Set on Loaded and cleared on Unloaded; ScheduleSave ignores triggers while it is false.
         /// </summary>
         public bool Loaded { get; set; }
         /// <summary>
         /// Keeps the exact delegate registered for each column so that the same delegate can be
         /// removed later.
         /// </summary>
         public Dictionary<DataGridColumn, EventHandler> WatchedColumns { get; } =
            new Dictionary<DataGridColumn, EventHandler>();
      }

      public static void Initialize()
      {
         if (_initialized)
            return;

         _initialized = true;
         EnsureLoaded();
      }

      public static bool GetRememberLayout(DependencyObject element)
      {
         return element != null && (bool)element.GetValue(RememberLayoutProperty);
      }

      public static void SetRememberLayout(DependencyObject element, bool value)
      {
         if (element != null)
            element.SetValue(RememberLayoutProperty, value);
      }

      /// <summary>
      /// Saves immediately and works even before the grid has loaded, because SaveGrid does not
      /// check Loaded; a key is built only if none is known yet.
      /// </summary>
      public static void SaveNow(DataGrid grid)
      {
         if (grid == null)
            return;

         Attach(grid);
         if (!(grid.GetValue(StateProperty) is GridState state))
            return;
         if (string.IsNullOrWhiteSpace(state.Key))
            state.Key = BuildKey(grid);
         WatchColumns(state);
         SaveGrid(state);
      }

      /// <summary>
      /// Always rebuilds the key, so a grid whose owner, name or headers have changed is looked up
      /// under its current identity.
      /// </summary>
      public static void RestoreNow(DataGrid grid)
      {
         if (grid == null)
            return;

         Attach(grid);
         if (!(grid.GetValue(StateProperty) is GridState state))
            return;
         state.Key = BuildKey(grid);
         WatchColumns(state);
         ApplySavedLayout(state);
      }

      private static void RememberLayout_OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
      {
         if (!(sender is DataGrid grid) || !(bool)e.NewValue)
            return;

         Attach(grid);
      }

      private static void Attach(DataGrid grid)
      {
         if (grid.GetValue(StateProperty) is GridState)
            return;

         var state = new GridState
         {
            Grid = grid,
            Timer = new DispatcherTimer(DispatcherPriority.Background, grid.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(180)
            }
         };

         // The tick stops the timer first, so one burst of changes produces one save.
         state.Timer.Tick += (s, args) =>
         {
            state.Timer.Stop();
            SaveGrid(state);
         };

         grid.SetValue(StateProperty, state);
         grid.Loaded += (s, args) => DataGrid_OnLoaded(state);
         // Saving here writes out changes still waiting on the timer; the width watchers are
         // removed and are added again on the next Loaded.
         grid.Unloaded += (s, args) =>
         {
            state.Timer.Stop();
            SaveGrid(state);
            state.Loaded = false;
            UnwatchColumns(state);
         };
         grid.ColumnReordered += (s, args) => ScheduleSave(state);
         grid.ColumnDisplayIndexChanged += (s, args) => ScheduleSave(state);
         grid.AutoGeneratedColumns += (s, args) =>
         {
            WatchColumns(state);
            ApplySavedLayout(state);
         };

         // The final true makes the handler run even when the header gripper's drag-completed
         // event has already been marked handled.
         grid.AddHandler(
             Thumb.DragCompletedEvent,
             new DragCompletedEventHandler((s, args) => ScheduleSave(state)),
             true);
         grid.PreviewMouseLeftButtonUp += (s, args) => ScheduleSave(state);
         grid.LostKeyboardFocus += (s, args) => ScheduleSave(state);

         // A grid that is already loaded will not raise Loaded again, so the load work runs now.
         if (grid.IsLoaded)
            DataGrid_OnLoaded(state);
      }

      private static void DataGrid_OnLoaded(GridState state)
      {
         DataGrid grid = state?.Grid;
         if (grid == null)
            return;

         state.Loaded = true;
         state.Key = BuildKey(grid);
         grid.CanUserResizeColumns = true;
         grid.CanUserReorderColumns = true;
         WatchColumns(state);
         // Queued at Loaded priority, so the restore runs after the current Loaded handling
         // instead of inside it.
         grid.Dispatcher.BeginInvoke(
             new Action(() => ApplySavedLayout(state)),
             DispatcherPriority.Loaded);
      }

      /// <summary>
      /// Matches the width subscriptions to the current columns: removed columns lose their handler
      /// and new ones gain one. Columns already watched are skipped, so repeated calls never
      /// subscribe a column twice.
      /// </summary>
      private static void WatchColumns(GridState state)
      {
         DependencyPropertyDescriptor widthDescriptor =
             DependencyPropertyDescriptor.FromProperty(
                 DataGridColumn.WidthProperty,
                 typeof(DataGridColumn));

         foreach (DataGridColumn removedColumn in state.WatchedColumns.Keys
             .Where(x => !state.Grid.Columns.Contains(x))
             .ToList())
         {
            if (widthDescriptor != null)
               widthDescriptor.RemoveValueChanged(removedColumn, state.WatchedColumns[removedColumn]);
            state.WatchedColumns.Remove(removedColumn);
         }

         foreach (DataGridColumn column in state.Grid.Columns)
         {
            if (state.WatchedColumns.ContainsKey(column))
               continue;

            EventHandler handler = (s, e) => ScheduleSave(state);
            state.WatchedColumns.Add(column, handler);
            if (widthDescriptor != null)
               widthDescriptor.AddValueChanged(column, handler);
         }
      }

      private static void UnwatchColumns(GridState state)
      {
         DependencyPropertyDescriptor widthDescriptor =
             DependencyPropertyDescriptor.FromProperty(
                 DataGridColumn.WidthProperty,
                 typeof(DataGridColumn));
         foreach (KeyValuePair<DataGridColumn, EventHandler> pair in state.WatchedColumns)
            widthDescriptor?.RemoveValueChanged(pair.Key, pair.Value);
         state.WatchedColumns.Clear();
      }

      private static void ApplySavedLayout(GridState state)
      {
         if (state.Grid == null || state.Grid.Columns.Count == 0 || string.IsNullOrWhiteSpace(state.Key))
            return;

         List<ColumnLayout> saved;
         lock (Sync)
         {
            EnsureLoaded();
            if (!_layouts.TryGetValue(state.Key, out saved))
               return;
            saved = saved.Select(x => new ColumnLayout
            {
                Width = x.Width,
                DisplayIndex = x.DisplayIndex
            }).ToList();
         }

         state.Applying = true;
         try
         {
            int widthCount = Math.Min(saved.Count, state.Grid.Columns.Count);
            for (int i = 0; i < widthCount; i++)
            {
               // Pixel widths from 24 to 5000 are applied. With PreserveStarSizing, a value from
               // -100 up to just below 0 becomes a star width; for example, -2 is restored as 2*.
               // Any other value leaves the column unchanged.
               if (saved[i].Width >= 24 && saved[i].Width <= 5000)
               {
                  state.Grid.Columns[i].Width =
                      new DataGridLength(saved[i].Width, DataGridLengthUnitType.Pixel);
               }
               else if (GetPreserveStarSizing(state.Grid)
                   && saved[i].Width < 0
                   && saved[i].Width >= -100)
               {
                  // Отрицательные значения обозначают пропорциональную (звёздную) ширину.
                  state.Grid.Columns[i].Width =
                      new DataGridLength(-saved[i].Width, DataGridLengthUnitType.Star);
               }
            }

            // Column positions are sorted by saved DisplayIndex, with position as the tie-breaker
            // and as the key for unsaved columns, then numbered 0, 1, 2, which gives a full order
            // despite repeats or gaps. Example: saved indices 2, 0, 1 give [1, 2, 0], so column 1
            // gets DisplayIndex 0 and column 0 gets 2.
            List<int> displayOrder = Enumerable.Range(0, state.Grid.Columns.Count)
                .OrderBy(i => i < saved.Count ? saved[i].DisplayIndex : i)
                .ThenBy(i => i)
                .ToList();
            for (int i = 0; i < displayOrder.Count; i++)
               state.Grid.Columns[displayOrder[i]].DisplayIndex = i;
         }
         catch
         {
            // Не мешаем запуску окна, если схема колонок изменилась.
         }
         finally
         {
            // Cleared in finally so that a failed restore does not leave saving switched off for
            // this grid.
            state.Applying = false;
         }
      }

      private static void ScheduleSave(GridState state)
      {
         if (state == null || state.Applying || !state.Loaded
             || state.Grid == null || !state.Grid.IsLoaded)
         {
            return;
         }

         state.Timer.Stop();
         state.Timer.Start();
      }

      private static void SaveGrid(GridState state)
      {
         if (state == null || state.Applying || state.Grid == null
             || state.Grid.Columns.Count == 0 || string.IsNullOrWhiteSpace(state.Key))
         {
            return;
         }

         try
         {
            // Star columns under PreserveStarSizing are stored as the negated star value (2*
            // becomes -2). Otherwise the stored width is ActualWidth if it is at least 24, else an
            // absolute Width raised to at least 24, else 100. For example, an unmeasured Auto
            // column with ActualWidth 0 is stored as 100.
            var values = state.Grid.Columns.Select(column => new ColumnLayout
            {
                Width = GetPreserveStarSizing(state.Grid) && column.Width.IsStar
                   ? -column.Width.Value
                   : (column.ActualWidth >= 24 ? column.ActualWidth
                      : (column.Width.IsAbsolute ? Math.Max(24, column.Width.Value) : 100)),
                DisplayIndex = column.DisplayIndex
            }).ToList();

            // The dictionary update and the full file rewrite share one lock, so saves from two
            // grids cannot interleave their writes.
            lock (Sync)
            {
               EnsureLoaded();
               _layouts[state.Key] = values;
               SaveAll();
            }
         }
         catch (Exception ex)
         {
            DiagnosticsService.WriteOperationalLog("data-grid-layout-save", ex);
         }
      }

      /// <summary>
      /// The key is the owner's type name, a bar, then the grid name, for example
      /// "Some.Namespace.OrdersView|ItemsGrid". The owner is the nearest UserControl up the visual
      /// tree, else the window's type, else the literal Window.
      /// </summary>
      private static string BuildKey(DataGrid grid)
      {
         DependencyObject current = grid;
         UserControl owner = null;
         while (current != null)
         {
            if (current is UserControl userControl)
            {
               owner = userControl;
               break;
            }
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
         }

         string ownerName = owner != null
             ? owner.GetType().FullName ?? owner.GetType().Name
             : System.Windows.Window.GetWindow(grid)?.GetType().FullName ?? "Window";
         string gridName = string.IsNullOrWhiteSpace(grid.Name)
             ? BuildUnnamedGridKey(grid, owner ?? (DependencyObject)System.Windows.Window.GetWindow(grid))
             : grid.Name;
         return ownerName + "|" + gridName;
      }

      /// <summary>
      /// Builds "Grid-", then the grid's index among the owner's DataGrids in tree order, then its
      /// numbered headers. For the second grid with headers Name and Qty this gives
      /// "Grid-1-0:Name-1:Qty"; an index of -1 becomes 0. Because headers are part of the key,
      /// changing them means no saved layout is found.
      /// </summary>
      private static string BuildUnnamedGridKey(DataGrid grid, DependencyObject owner)
      {
         var grids = new List<DataGrid>();
         CollectDataGrids(owner, grids);
         int index = grids.IndexOf(grid);
         string headers = string.Join("-", grid.Columns.Select((x, i) =>
                 i.ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToString(x.Header)));
         return "Grid-" + Math.Max(0, index).ToString(CultureInfo.InvariantCulture) + "-" + headers;
      }

      /// <summary>
      /// Visits a parent before its children, so indexes follow tree order; a node whose children
      /// cannot be counted ends that branch.
      /// </summary>
      private static void CollectDataGrids(DependencyObject current, ICollection<DataGrid> result)
      {
         if (current == null)
            return;
         if (current is DataGrid grid)
            result.Add(grid);

         int childrenCount;
         try { childrenCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current); }
         catch { return; }

         for (int i = 0; i < childrenCount; i++)
            CollectDataGrids(System.Windows.Media.VisualTreeHelper.GetChild(current, i), result);
      }

      /// <summary>
      /// _layouts is assigned before the file is read, so after a missing or failed file it stays
      /// empty and the file is not read again.
      /// </summary>
      private static void EnsureLoaded()
      {
         if (_layouts != null)
            return;

         _layouts = new Dictionary<string, List<ColumnLayout>>(StringComparer.Ordinal);
         try
         {
            if (!File.Exists(AppPaths.DataGridLayoutPath))
               return;

            foreach (string rawLine in File.ReadAllLines(AppPaths.DataGridLayoutPath, Encoding.UTF8))
            {
               string line = (rawLine ?? string.Empty).Trim();
               if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                  continue;
               // Each line is a base64 UTF-8 key, a separator, then "width,displayIndex" pairs
               // joined by semicolons. If there is no bar, or the bar is the first character, the
               // last equals sign is tried instead.
               int separator = line.IndexOf('|');
               if (separator <= 0)
                  separator = line.LastIndexOf('=');
               if (separator <= 0)
                  continue;

               string key;
               try
               {
                  // A key that is not valid base64 causes only this line to be skipped.
                  key = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(0, separator)));
               }
               catch
               {
                  continue;
               }

               var columns = new List<ColumnLayout>();
               foreach (string part in line.Substring(separator + 1).Split(';'))
               {
                  string[] columnParts = part.Split(',');
                  if (columnParts.Length != 2)
                     continue;
                  double width;
                  int displayIndex;
                  if (double.TryParse(columnParts[0], NumberStyles.Float,
                          CultureInfo.InvariantCulture, out width)
                      && int.TryParse(columnParts[1], NumberStyles.Integer,
                          CultureInfo.InvariantCulture, out displayIndex))
                  {
                     columns.Add(new ColumnLayout { Width = width, DisplayIndex = displayIndex });
                  }
               }
               // Lines with no usable pair are not stored, and a later line with the same key
               // replaces an earlier one.
               if (columns.Count > 0)
                  _layouts[key] = columns;
            }
         }
         catch (Exception ex)
         {
            // Any other failure discards everything read so far, so no grid gets a partly loaded
            // set.
            _layouts.Clear();
            DiagnosticsService.WriteOperationalLog("data-grid-layout-load", ex);
         }
      }

      private static void SaveAll()
      {
         string path = AppPaths.DataGridLayoutPath;
         string tmp = path + ".tmp";
         Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.DataDirectory);

         var lines = new List<string>
         {
             "# OutPOSt shared DataGrid column widths and display order v2"
         };
         // Keys are written in ordinal order, and widths keep at most three decimals; for example,
         // 123.4567 is written as 123.457.
         lines.AddRange(_layouts
             .OrderBy(x => x.Key, StringComparer.Ordinal)
             .Select(pair =>
                 Convert.ToBase64String(Encoding.UTF8.GetBytes(pair.Key)) + "|" +
                 string.Join(";", pair.Value.Select(column =>
                     column.Width.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                     column.DisplayIndex.ToString(CultureInfo.InvariantCulture)))));
         // Written without a BOM to a temporary file first, so if that write fails the previous
         // file is still in place.
         File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
         if (File.Exists(path))
            File.Delete(path);
         File.Move(tmp, path);
      }
   }
}
