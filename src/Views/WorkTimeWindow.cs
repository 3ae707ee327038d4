/*
 * Lets the signed-in user mark the start and pause or end of their own working time, and lists
 * their recorded intervals. The window is built in code, without XAML. The start and end buttons
 * both go through `Punch` into `WorkTimeRepository`, and each punch is followed by `Refresh`.
 * `Refresh` asks whether a session is running, sets the buttons accordingly, and rebinds the grid
 * from the user's own report. Any error is shown in the note line instead of a dialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;

namespace OutPOSt.Views
{
    public sealed class WorkTimeWindow : Window
    {
        private readonly User actor;
        private readonly TextBlock state = ModernWorkspaceUi.Text("", 14, true);
        private readonly TextBlock note = ModernWorkspaceUi.Text("", 12);
        private readonly Button start = new Button { Content = "Почати / продовжити роботу", Margin = new Thickness(0,0,8,0) };
        private readonly Button end = new Button { Content = "Пауза / завершити роботу" };
        /// <summary>
        /// Columns bind with indexer paths such as `[startedAt]`, because the rows are dictionaries
        /// built in `Refresh` rather than typed objects.
        /// </summary>
        private readonly DataGrid grid = ReplenishmentUi.Table("OwnWorkTime",
            "Початок", "[startedAt]", "180", "Завершення", "[endedAt]", "180",
            "Годин за період", "[workedHours]", "140", "Стан", "[status]", "130");
        public WorkTimeWindow(User user)
        {
            actor = user; Title = "Мій робочий час"; Width = 820; Height = 480; MinWidth = 650; MinHeight = 350;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var root = new DockPanel { Margin = new Thickness(20) };
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            header.Children.Add(state);
            header.Children.Add(ModernWorkspaceUi.Text("Позначайте фактичний початок роботи та перерву/завершення. Зміна касира або закриття програми не завершує робочий час автоматично.", 12));
            var actions = new WrapPanel { Margin = new Thickness(0,14,0,14) };
            actions.Children.Add(start); actions.Children.Add(end);
            header.Children.Add(actions); header.Children.Add(note);
            root.Children.Add(header); root.Children.Add(grid); Content = root;
            start.Click += (s,e)=>Punch(true); end.Click += (s,e)=>Punch(false); Loaded += (s,e)=>Refresh();
        }
        /// <summary>
        /// Every click passes a fresh `Guid` to the repository, so each punch goes out as a
        /// distinct request. On failure the message goes to the note line and the view is not
        /// refreshed.
        /// </summary>
        private void Punch(bool begin){try{WorkTimeRepository.Punch(actor,begin,Guid.NewGuid());Refresh();}catch(Exception ex){note.Text=ex.Message;}}
        private void Refresh()
        {
            try
            {
                var working=WorkTimeRepository.IsWorking(actor); state.Text=working?"Робочий час триває":"Зараз робочий час не рахується";
                // Starting work also requires the `director-network` module to be enabled. Ending
                // is possible only while a session is running.
                start.IsEnabled=!working && ModuleRuntime.IsEnabled("director-network"); end.IsEnabled=working;
                // Serialising the report and reading it back turns it into nested dictionaries,
                // whatever its concrete type.
                var ser=OutPOSt.Infrastructure.RemotePurchases.RemotePurchaseFiles.Json();var result=ser.Deserialize<System.Collections.Generic.Dictionary<string,object>>(ser.Serialize(WorkTimeRepository.OwnReport(actor)));
                var items=result["intervals"] as System.Collections.IEnumerable;
                // Each interval's timestamps are parsed with their stored kind kept, then
                // converted to local time. A null `endedAt`, such as for an interval that is still
                // open, becomes a dash. If any row is not a dictionary, the cast throws and the
                // catch below takes over.
                foreach(System.Collections.Generic.Dictionary<string,object> row in items)foreach(var key in new[]{"startedAt","endedAt"})row[key]=row[key]==null?"—":DateTime.Parse(Convert.ToString(row[key]),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
                // The note shown on success replaces any earlier error text.
                grid.ItemsSource=items; note.Text="Ваші інтервали за останні 30 днів. У кабінеті директор бачить підсумки та позначки.";
            }catch(Exception ex){note.Text=ex.Message;start.IsEnabled=end.IsEnabled=false;}
        }
    }
}
