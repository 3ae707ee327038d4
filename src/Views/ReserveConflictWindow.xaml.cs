/*
 * Shows one stored reserve conflict case for a shop and ID: the original record, and its stored
 * variants in pages of 50, each compared field by field against the original. A user with review
 * permission can mark a variant as inspected and add a note. Loads and saves run through the store
 * on a background task. The `_busy` flag blocks overlapping work, and SetButtons recomputes every
 * enabled state from `_busy`, the page position, the permission and the selected variant. Unsaved
 * notes for variants not yet inspected are kept per digest while the selection changes. A
 * successful inspection reloads the page with the same variant selected, then raises
 * InspectionSaved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OutPOSt.Infrastructure;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views;
public partial class ReserveConflictWindow : Window
{
    private readonly ReserveQueueStore _store;
    private readonly User _user;
    private readonly string _shop, _id;
    private ReserveConflictCase? _case;
    /// <summary>
    /// Unsaved note text for variants not yet inspected, keyed by Digest. It lives only as long as
    /// this window.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = new();
    private bool _busy;
    /// <summary>
    /// Start of the requested page. After each successful load it is replaced by the Offset the
    /// store returns.
    /// </summary>
    private int _offset;
    public event EventHandler? InspectionSaved;
    private ReserveConflictVariant? Selected => VariantsGrid.SelectedItem as ReserveConflictVariant;
    public ReserveConflictWindow(User user, ReserveQueueStore store, string shop, string id)
    {
        // Permission is checked before any field is set or the UI is built.
        PermissionService.Demand(user, "reserve.view", "Перегляд розбіжностей");
        _user = user; _store = store; _shop = shop; _id = id; InitializeComponent(); Tag = "ReserveConflictWindow";
        IdentityText.Text = "Магазин: " + shop + " · ID: " + id;
        // Loading waits for Loaded, so the IsLoaded checks after each await can tell whether the
        // window has since closed.
        Loaded += async (_, _) => await LoadCase();
        SetButtons();
    }
    private void SetButtons()
    {
        RefreshButton.IsEnabled = !_busy; VariantsGrid.IsEnabled = !_busy;
        PreviousVariantButton.IsEnabled = !_busy && _case is not null && _case.Offset > 0;
        // For example, with Offset 50, PageSize 50 and TotalVariants 120, 100 < 120 enables Next.
        // At Offset 100, 150 is not below 120, so Next is disabled.
        NextVariantButton.IsEnabled = !_busy && _case is not null && _case.Offset + _case.PageSize < _case.TotalVariants;
        var reviewAllowed = PermissionService.Has(_user, "reserve.review");
        InspectButton.IsEnabled = !_busy && reviewAllowed && Selected is { Inspected: false };
        // A note is editable only with review permission and while the selected variant, if any,
        // is not yet inspected.
        InspectionNoteText.IsReadOnly = _busy || !reviewAllowed || Selected is { Inspected: true };
    }
    private async Task LoadCase(string? preferred = null)
    {
        // A call made while busy returns at once, so any preferred digest passed in that call is
        // dropped.
        if (_busy) return; _busy = true; SetButtons(); InspectionStateText.Text = "Завантажується…";
        // On failure, InvalidOperationException and InvalidDataException show their own message
        // and other errors a generic one. The case and both variant grids are cleared so no stale
        // variant stays visible.
        try
        {
            // If the window closed during the read, the result is discarded; finally still clears
            // `_busy`.
            var loaded = await Task.Run(() => _store.ConflictCase(_shop,_id,_offset,50)); if (!IsLoaded) return; _case=loaded; _offset=loaded.Offset;
            OriginalText.Text = loaded.Original.total + LocalizationService.T(" грн · ") + DateTimeOffset.Parse(loaded.Original.createdAt, System.Globalization.CultureInfo.InvariantCulture).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + " · " + ReserveConflictDifference.Payment(loaded.Original.paymentMethod);
            // For example, offset 50 with 20 variants on the page shows the range 51–70.
            PageText.Text = "Варіанти " + (_offset+1) + "–" + (_offset+loaded.Variants.Count) + " із " + loaded.TotalVariants + " · переглянуто: " + loaded.InspectedVariants + ".";
            OriginalLinesGrid.ItemsSource = loaded.Original.lines; InspectionHistoryGrid.ItemsSource = loaded.History; VariantsGrid.ItemsSource = loaded.Variants;
            // Reselects the preferred digest if it is on this page, otherwise the first variant.
            // ShowVariant is also called directly so the panes refresh even if no selection event
            // fires.
            VariantsGrid.SelectedItem = loaded.Variants.FirstOrDefault(x=>x.Digest==preferred) ?? loaded.Variants.FirstOrDefault(); ShowVariant();
        }
        catch (Exception exception) { if (IsLoaded) InspectionStateText.Text = exception is InvalidOperationException or InvalidDataException ? exception.Message : "Не вдалося прочитати розбіжності. Оригінал збережено; повторіть перегляд."; _case=null; DifferencesGrid.ItemsSource=null; VariantLinesGrid.ItemsSource=null; }
        finally { _busy=false; SetButtons(); }
    }
    private void ShowVariant()
    {
        var variant = Selected;
        // Differences are recomputed from the original and the variant record each time a variant
        // is shown.
        DifferencesGrid.ItemsSource = _case is null || variant is null ? null : ReserveConflictDifference.Compare(_case.Original, variant.Record);
        VariantLinesGrid.ItemsSource = variant?.Record.lines;
        InspectionStateText.Text = variant is not null ? variant.Inspected ? "Переглянуто: " + variant.Inspector + " · " + DateTimeOffset.Parse(variant.InspectedAt, System.Globalization.CultureInfo.InvariantCulture).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss") + (string.IsNullOrEmpty(variant.InspectionNote)?"":" · "+variant.InspectionNote) : "Цей варіант потребує перегляду. Позначка фіксується лише на цьому ПК." : "Оберіть збережений варіант.";
        SetButtons(); }
    private void Variant_OnSelectionChanged(object sender, SelectionChangedEventArgs event_args)
    {
        // Runs before the next line overwrites the note box, so text typed for a variant that is
        // being left is not lost.
        foreach (var removed in event_args.RemovedItems.OfType<ReserveConflictVariant>()) if (!removed.Inspected) _drafts[removed.Digest] = InspectionNoteText.Text;
        // An inspected variant shows its saved note; otherwise the saved draft or an empty box is
        // shown.
        if (Selected is not null) InspectionNoteText.Text = Selected.Inspected ? Selected.InspectionNote ?? "" : _drafts.TryGetValue(Selected.Digest,out var draft)?draft:"";
        if (_case is not null) ShowVariant(); }
    /// <summary>
    /// Passing the current digest keeps the same variant selected if it is still on the reloaded
    /// page.
    /// </summary>
    private async void Refresh_OnClick(object sender,RoutedEventArgs event_args)=>await LoadCase(Selected?.Digest);
    private async void Previous_OnClick(object sender,RoutedEventArgs event_args)
    {
        if(!_busy)
        {
            _offset=Math.Max(0,_offset-50);
            await LoadCase();
        }
    }
    private async void Next_OnClick(object sender,RoutedEventArgs event_args)
    {
        if(!_busy)
        {
            // No upper bound is applied here; the store's returned Offset replaces this value on a
            // successful load.
            _offset+=50;
            await LoadCase();
        }
    }
    private async void Inspect_OnClick(object sender, RoutedEventArgs event_args)
    {
        if (_busy) return;
        // UnauthorizedAccessException, InvalidOperationException and ArgumentException show their
        // own message; anything else gets a generic retry text.
        try
        {
            // Permission is checked again at click time, not only when the buttons were enabled.
            PermissionService.Demand(_user, "reserve.review", "Позначка перегляду розбіжностей");
            if (_case is null || Selected is null || Selected.Inspected) return;
            // The case's SetDigest from the last load is sent along with the variant digest. The
            // actor is "id:login", or the display name when the login is null, cut to 200
            // characters.
            var digest = Selected.Digest; var expected = _case.SetDigest; var note = InspectionNoteText.Text; var actor = (_user.Id+":"+(_user.Login??_user.DisplayName)); actor=actor.Substring(0,Math.Min(200,actor.Length));
            // `_busy` is cleared before LoadCase, because LoadCase returns immediately while
            // `_busy` is true.
            _busy=true; SetButtons(); await Task.Run(()=>_store.InspectConflict(_shop,_id,expected,digest,actor,note)); _busy=false; if(!IsLoaded) return;
            // InspectionSaved is raised only after the reload has finished.
            await LoadCase(digest); InspectionSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception) { _busy=false;SetButtons();InspectionStateText.Text = exception is UnauthorizedAccessException or InvalidOperationException or ArgumentException ? exception.Message : "Позначку не збережено. Оновіть перегляд і повторіть."; }
    }
    private void Close_OnClick(object sender, RoutedEventArgs event_args) => Close();
}
