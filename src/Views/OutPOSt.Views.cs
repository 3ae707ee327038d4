/*
 * Shows progress for a background database check in a small window anchored to the bottom-right
 * corner of the work area. A one-second DispatcherTimer updates the elapsed-seconds label from
 * construction until one of the outcome methods or closing stops it. SetStage may be called from
 * any thread because it marshals itself onto the dispatcher. SetCompleted, SetWarning and
 * SetFailure touch controls directly, so they must be called on the UI thread. Each of them fixes
 * the title, stage text and progress bar to a final state. The owner closes the window through
 * CloseFromOwner; only the warning state also offers the user a close button.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using System.Xml.Serialization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfDataGrid = System.Windows.Controls.DataGrid;
using WpfDataGridCell = System.Windows.Controls.DataGridCell;
using WpfDataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using WpfDataGridRow = System.Windows.Controls.DataGridRow;
using WpfDataGridSelectionUnit = System.Windows.Controls.DataGridSelectionUnit;
using WpfDatePicker = System.Windows.Controls.DatePicker;
using WpfHyperlink = System.Windows.Documents.Hyperlink;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRow = System.Windows.Controls.RowDefinition;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfStyle = System.Windows.Style;
using WpfSetter = System.Windows.Setter;
using WpfSeparator = System.Windows.Controls.Separator;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfToolTip = System.Windows.Controls.ToolTip;
using WpfTrigger = System.Windows.Trigger;
using WpfVisibility = System.Windows.Visibility;
using WinFormsButton = System.Windows.Forms.Button;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using WinFormsComboBox = System.Windows.Forms.ComboBox;
using WinFormsComboBoxStyle = System.Windows.Forms.ComboBoxStyle;
using WinFormsContainerControl = System.Windows.Forms.ContainerControl;
using WinFormsDataGridView = System.Windows.Forms.DataGridView;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsDock = System.Windows.Forms.DockStyle;
using WinFormsGroupBox = System.Windows.Forms.GroupBox;
using WinFormsListBox = System.Windows.Forms.ListBox;
using WinFormsListBoxSelectionMode = System.Windows.Forms.SelectionMode;
using WinFormsPanel = System.Windows.Forms.Panel;
using WinFormsPictureBox = System.Windows.Forms.PictureBox;
using WinFormsRadioButton = System.Windows.Forms.RadioButton;
using WinFormsFileDialog = System.Windows.Forms.FileDialog;
using WinFormsSelectedCellCollection = System.Windows.Forms.DataGridViewSelectedCellCollection;
using WpfKey = System.Windows.Input.Key;
using WinFormsTableLayout = System.Windows.Forms.TableLayoutPanel;
using WinFormsTextBox = System.Windows.Forms.TextBox;
using WinFormsToolTip = System.Windows.Forms.ToolTip;

namespace OutPOSt.Views
{
    /// <summary>Progress window for the background database verification, placed in the corner of the work area.</summary>
    public partial class BackgroundDatabaseVerificationWindow : Window, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// Set by the field initializer, so elapsed time counts from construction, not from Loaded.
        /// UTC keeps local clock changes out of the count.
        /// </summary>
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Read once, so changing the appearance setting while the window is open has no effect on
        /// it.
        /// </summary>
        private readonly bool _modernInterface;
        public BackgroundDatabaseVerificationWindow() {
            // Must run first, because ApplyInterfaceMode uses the named XAML elements it connects.
            InitializeComponent();
            _modernInterface=OutPOSt.Infrastructure.AppearanceSettingsService.IsModernInterfaceActive;
            ApplyInterfaceMode();
            // Deferred to Loaded because ActualWidth and ActualHeight are still zero before the
            // first layout pass.
            Loaded += delegate { PlaceNearWorkArea(); };
            // The handler reads _timer only when Closed fires, so subscribing before the timer is
            // assigned is fine.
            Closed += delegate { _timer.Stop(); };
            _timer = new DispatcherTimer { Interval=TimeSpan.FromSeconds(1) };
            // The cast truncates, so 75.9 seconds shows as 75. Math.Max keeps the label from ever
            // showing a negative count.
            _timer.Tick += delegate { int seconds=Math.Max(0,(int)(DateTime.UtcNow-_started).TotalSeconds); ElapsedText.Text="Минуло: "+seconds+" с"; };
            _timer.Start();
        }

        private void ApplyInterfaceMode() {
            // In classic mode the XAML styles stay as they are.
            if(!_modernInterface) return;
            // FindResource throws if a key is missing; the as-cast yields null if the resource has
            // a different type.
            Background=FindResource("BgBrush") as System.Windows.Media.Brush;
            VerificationCard.Style=FindResource("ModernSurfaceStyle") as System.Windows.Style;
            VerificationCard.Padding=new Thickness(20);
            TitleText.Style=FindResource("ModernSectionTitleTextStyle") as System.Windows.Style;
            StageText.FontSize=14;
            DetailText.Style=FindResource("ModernCaptionTextStyle") as System.Windows.Style;
            ElapsedText.Style=FindResource("ModernCaptionTextStyle") as System.Windows.Style;
            CloseButton.Style=FindResource("ModernSecondaryButtonStyle") as System.Windows.Style;
        }

        public void SetStage(string title, string details) {
            // BeginInvoke does not wait, so the caller returns before the text changes; calls
            // queued at the same priority run in order.
            if(!Dispatcher.CheckAccess()){ Dispatcher.BeginInvoke(new Action(delegate { SetStage(title, details); })); return; }
            // A blank argument keeps the previous text, so a caller can update only the title or
            // only the details.
            if(!string.IsNullOrWhiteSpace(title)) StageText.Text=title;
            if(!string.IsNullOrWhiteSpace(details)) DetailText.Text=details;
        }
        public void SetCompleted(string details) {
            // Stopping the timer freezes the elapsed label at its last tick.
            _timer.Stop();
            TitleText.Text="Базу перевірено";
            StageText.Text="Помилок цілісності не знайдено";
            DetailText.Text=details;
            // Turns off the indeterminate animation so the fixed value is shown.
            Progress.IsIndeterminate=false;
            Progress.Value=100;
        }
        public void SetWarning(string details) {
            _timer.Stop();
            TitleText.Text="Базу перевірено — потрібна увага";
            StageText.Text="Цілісність підтверджено, але страховочну копію не створено";
            DetailText.Text=details;
            Progress.IsIndeterminate=false;
            Progress.Value=100;
            // Of the three outcome methods, only this one makes CloseButton visible.
            CloseButton.Visibility=WpfVisibility.Visible;
        }
        public void SetFailure(string details) {
            _timer.Stop();
            TitleText.Text="Перевірка бази виявила проблему";
            StageText.Text="Роботу потрібно зупинити";
            DetailText.Text=details;
            Progress.IsIndeterminate=false;
            // A value of 0 shows failure, against 100 for the completed and warning states.
            Progress.Value=0;
        }
        /// <summary>
        /// Close raises Closed, which stops the timer again; that is harmless if it is already
        /// stopped.
        /// </summary>
        public void CloseFromOwner() { Close(); }
        private void CloseButton_OnClick(object s, RoutedEventArgs e){ CloseFromOwner(); }
        /// <summary>
        /// With a work area spanning 0 to 1920 and a 400-wide window, Left = 1920 − 400 − 18 =
        /// 1502. Math.Max pins a window wider than the area to its left or top edge.
        /// </summary>
        private void PlaceNearWorkArea() { var area=SystemParameters.WorkArea; Left=Math.Max(area.Left, area.Right-ActualWidth-18); Top=Math.Max(area.Top, area.Bottom-ActualHeight-18); }
    }
}
