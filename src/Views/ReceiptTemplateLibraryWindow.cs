/*
 * Shows a list of receipt templates kept in a ReceiptTemplateLibrary and lets an administrator
 * create, edit, copy, rename, import, export, archive and restore them. Every toolbar button runs
 * its action through Safe, so an exception such as "no template selected" becomes a status line
 * message instead of crashing the window. Each action that changes the library then calls Refresh
 * with the affected id, which reloads the list and reselects that template. When the user confirms
 * a choice, SelectedTemplateId is set and DialogResult becomes true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using Microsoft.Win32;
namespace OutPOSt.Views;
/// <summary>
/// Modal picker. Callers read SelectedTemplateId only after ShowDialog returns true.
/// </summary>
public sealed class ReceiptTemplateLibraryWindow:Window{
 private readonly ReceiptTemplateLibrary _library=new ReceiptTemplateLibrary();
 private readonly ListBox _list=new ListBox();
 /// <summary>
 /// Toggling this checkbox switches the list between active and archived templates through Refresh.
 /// </summary>
 private readonly ComboBox _preset=new ComboBox{MinWidth=130};private readonly CheckBox _archive=new CheckBox{Margin=new Thickness(8),Content=T("Архів")};
 private readonly TextBlock _status=new TextBlock{TextWrapping=TextWrapping.Wrap};private readonly User _user;
 public string SelectedTemplateId{get;private set;}
 /// <summary>
 /// The admin check runs before any field is assigned or control is built, so a refused user gets
 /// an exception from the constructor and no window.
 /// </summary>
 public ReceiptTemplateLibraryWindow(User user,string selectedId=null){ReceiptTemplateLibrary.DemandAdmin(user);_user=user;Title=T("Шаблони товарних чеків");
  // Math.Max keeps each maximum at or above its minimum on small screens. For example, with a
  // 600-wide work area, 600-30=570 is below 630, so MaxWidth becomes 630 and Width becomes
  // Math.Min(840,630)=630.
  MinWidth=630d;MinHeight=350d;MaxWidth=Math.Max(MinWidth,SystemParameters.WorkArea.Width-30d);MaxHeight=Math.Max(350d,SystemParameters.WorkArea.Height-30d);Width=Math.Min(840d,MaxWidth);Height=Math.Min(570d,MaxHeight);
  WindowStartupLocation=WindowStartupLocation.CenterOwner;SetResourceReference(BackgroundProperty,"PanelBrush");SetResourceReference(ForegroundProperty,"TextBrush");
  var root=new DockPanel{Margin=new Thickness(12)};
  var toolbarHost=new StackPanel();DockPanel.SetDock(toolbarHost,Dock.Top);
  root.Children.Add(toolbarHost);
  var info=new TextBlock{Text=T("Окрема бібліотека нефіскальних чеків. Імпорт і експорт містять лише макет та логотип, без продажів і ключів."),TextWrapping=TextWrapping.Wrap};info.SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");
  toolbarHost.Children.Add(info);var bar=new WrapPanel{};
  toolbarHost.Children.Add(bar);
  _preset.ItemsSource=new[]{T("Компактний 58 мм"),T("Стандартний 80 мм"),T("Аркуш 210 мм")};_preset.SelectedIndex=1;bar.Children.Add(_preset);
  Add(bar,"Створити шаблон",Create);Add(bar,"Редагувати",Edit);Add(bar,"Копіювати",Copy);Add(bar,"Перейменувати",Rename);
  Add(bar,"Імпорт JSON",Import);Add(bar,"Експорт JSON",Export);Add(bar,"Історія шаблону",History);Add(bar,"В архів",Archive);bar.Children.Add(_archive);
  _archive.Checked+=(_,__)=>Refresh();_archive.Unchecked+=(_,__)=>Refresh();
  var foot=new DockPanel();DockPanel.SetDock(foot,Dock.Bottom);root.Children.Add(foot);
  var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};DockPanel.SetDock(actions,Dock.Right);foot.Children.Add(actions);
  // Load throws when nothing is selected, and Safe catches it. SelectedTemplateId is then left
  // unset and the dialog stays open.
  Add(actions,"Закрити",Close);Add(actions,"Використати шаблон",()=>{var t=Load();SelectedTemplateId=t.Id;DialogResult=true;},true);
  _status.SetResourceReference(TextBlock.ForegroundProperty,"TextBrush");foot.Children.Add(_status);
  _list.Margin=new Thickness(0,8,0,8);root.Children.Add(_list);Content=root;
  _list.MouseDoubleClick+=(_,__)=>Safe(Edit);Refresh(selectedId);}
 /// <summary>
 /// Every action that needs a template calls this. With no selection it throws, and the message
 /// ends up in _status through Safe.
 /// </summary>
 private ReceiptTemplateEntry Selected()=>_list.SelectedItem as ReceiptTemplateEntry??throw new InvalidOperationException("Оберіть шаблон.");
 private ReceiptTemplate Load()=>_library.Load(Selected().Id);
 /// <summary>
 /// The list is rebuilt from the library on each call. Which templates it shows depends on the
 /// archive checkbox.
 /// </summary>
 private void Refresh(string id=null){var entries=_library.List(_archive.IsChecked==true);_list.ItemsSource=entries;
  // If the requested id is missing or null, the first entry is selected. If the list is empty, the
  // selection is null.
  _list.SelectedItem=entries.FirstOrDefault(e=>e.Id==id)??entries.FirstOrDefault();
  _status.Text=entries.Count==0?T("Створіть шаблон із пресету або імпортуйте JSON."):T("Шаблонів")+": "+entries.Count;}
 /// <summary>
 /// Preset index 0 gives 58 and index 1 gives 80. Any other index, including -1 when nothing is
 /// selected, gives 210.
 /// </summary>
 private void Create(){var template=ReceiptTemplateSchema.Preset(_preset.SelectedIndex==0?58:_preset.SelectedIndex==1?80:210);
  // The list reloads only if the designer reports a save, and it selects the id the designer
  // returns.
  var dialog=new ReceiptDesignerWindow(_user,template){Owner=this};if(dialog.ShowDialog()==true)Refresh(dialog.SavedTemplateId);}
 private void Edit(){var dialog=new ReceiptDesignerWindow(_user,Load()){Owner=this};if(dialog.ShowDialog()==true)Refresh(dialog.SavedTemplateId);}
 /// <summary>
 /// The copy gets a fresh id, so saving adds a new entry. The name is cut to 90 characters before
 /// the suffix is added. A 120-character name keeps its first 90 characters followed by " · " and
 /// the copy label.
 /// </summary>
 private void Copy(){var t=Load();t.Id=Guid.NewGuid().ToString("N");t.Name=t.Name.Substring(0,Math.Min(90,t.Name.Length))+" · "+T("Копія");_library.Save(t,_user);Refresh(t.Id);}
 private void Rename(){var t=Load();var dialog=new Window{Title=T("Перейменувати шаблон"),Width=400,SizeToContent=SizeToContent.Height,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  dialog.SetResourceReference(BackgroundProperty,"PanelBrush");var panel=new StackPanel{Margin=new Thickness(14)};var name=new TextBox{Text=t.Name,MaxLength=100,Margin=new Thickness(0,0,0,8)};
  // OK closes the dialog only when the text is not blank. A whitespace-only name leaves it open.
  panel.Children.Add(name);var ok=ReceiptWindowUi.Button("Зберегти",true);ok.Click+=(_,__)=>{if(!string.IsNullOrWhiteSpace(name.Text))dialog.DialogResult=true;};panel.Children.Add(ok);dialog.Content=panel;
  // The name is trimmed before saving, and the template keeps its id, so the existing entry is
  // overwritten.
  if(dialog.ShowDialog()!=true)return;t.Name=name.Text.Trim();_library.Save(t,_user);Refresh(t.Id);}
 /// <summary>
 /// The list selects whatever id the library returns for the imported template.
 /// </summary>
 private void Import(){var d=new OpenFileDialog{Filter="OutPOSt JSON|*.json",CheckFileExists=true};if(d.ShowDialog(this)==true){var imported=_library.Import(d.FileName,_user);Refresh(imported.Id);}}
 private void Export(){var t=Load();var d=new SaveFileDialog{Filter="OutPOSt JSON|*.json",FileName="receipt-template.json",AddExtension=true,OverwritePrompt=true};
  if(d.ShowDialog(this)==true)_library.Export(t.Id,d.FileName,_user);}
 /// <summary>
 /// Refresh is called without an id because the archived template usually leaves the visible list,
 /// so the first remaining entry gets selected.
 /// </summary>
 private void Archive(){var t=Selected();if(MessageBox.Show(T("Перенести шаблон в архів? Історія залишиться доступною."),Title,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;_library.Archive(t.Id,_user);Refresh();}
 private void History(){var id=Selected().Id;var choices=_library.History(id);var dialog=new Window{Title=T("Історія шаблону"),Width=650,Height=400,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  dialog.SetResourceReference(BackgroundProperty,"PanelBrush");
  // If a history file cannot be loaded, the caption keeps its fallback text and the error is
  // ignored.
  var items=choices.Select(name=>{string caption=T("Пошкоджений шаблон");try{caption=_library.LoadHistory(id,name).Name;}catch{}
   // A timestamp is read from characters 33 to 49 of the file name. A length of at least 50
   // guarantees Substring(33,17) stays in range. The stamp is parsed as UTC and shown in local
   // time in front of the caption.
   if(name.Length>=50&&DateTime.TryParseExact(name.Substring(33,17),"yyyyMMddHHmmssfff",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var saved))caption=saved.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")+" · "+caption;
   return new HistoryChoice{FileName=name,Caption=caption};}).ToArray();
  var root=new DockPanel{Margin=new Thickness(10)};
  var list=new ListBox{ItemsSource=items};
  var panel=new WrapPanel{};DockPanel.SetDock(panel,Dock.Bottom);
  root.Children.Add(panel);root.Children.Add(list);dialog.Content=root;
  // This button is not wrapped by Safe, so it catches its own errors and shows them in a message
  // box. On success the chosen version is saved as the current template.
  var restore=ReceiptWindowUi.Button("Відновити версію",true);restore.Click+=(_,__)=>{try{if(!(list.SelectedItem is HistoryChoice selectedChoice))return;var selected=_library.LoadHistory(id,selectedChoice.FileName);if(MessageBox.Show(T("Відновити вибрану версію шаблону?"),dialog.Title,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;_library.Save(selected,_user);dialog.DialogResult=true;}catch(Exception ex){MessageBox.Show(T(ex.Message),dialog.Title,MessageBoxButton.OK,MessageBoxImage.Warning);}};panel.Children.Add(restore);
  // The list is refreshed whether or not a version was restored.
  dialog.ShowDialog();Refresh(id);}
 /// <summary>
 /// Each button is wired through Safe, so exceptions from any action become status text.
 /// </summary>
 private void Add(Panel panel,string text,Action action,bool primary=false){var button=ReceiptWindowUi.Button(text,primary);panel.Children.Add(button);button.Click+=(_,__)=>Safe(action);}
 /// <summary>
 /// The exception is written to the operational log as well as shown, so the cause is kept after
 /// the status text changes.
 /// </summary>
 private void Safe(Action action){try{action();}catch(Exception ex){_status.Text=T(ex.Message);DiagnosticsService.WriteOperationalLog("receipt-library-ui",ex);}}
 private static string T(string text)=>LocalizationService.T(text);
 /// <summary>
 /// ToString returns Caption, so the ListBox displays the caption while FileName is kept for
 /// LoadHistory.
 /// </summary>
 private sealed class HistoryChoice{public string FileName;public string Caption;public override string ToString()=>Caption;}}
