/*
 * Manages phones linked to the reserve cloud for the configured store: it lists devices, creates a
 * time-limited pairing code, copies that code and revokes an enabled phone. Every server action
 * goes through Run, which checks permission again, creates a client from the factory for that
 * action alone, disposes it, and shows a status or error text. `_busy` blocks overlapping actions.
 * A one-second timer clears the shown code once it expires. Closing the window stops the timer,
 * cancels the token shared by all calls and clears the code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OutPOSt.Infrastructure.ReserveCash;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views;

public partial class ReservePhonesWindow : Window
{
    private readonly User _user;
    private readonly ReserveCloudSettings _settings;
    /// <summary>
    /// Supplied by the caller or, by default, a client built from the settings; called once per
    /// action.
    /// </summary>
    private readonly Func<ReserveCloudClient> _clientFactory;
    /// <summary>
    /// Cancelled on Closed, so requests still running get a cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _expiryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTimeOffset _expires;
    private bool _busy;

    public ReservePhonesWindow(User user, ReserveCloudSettings settings, Func<ReserveCloudClient>? clientFactory = null)
    {
        PermissionService.Demand(user, "reserve.configure", "Підключення телефонів");
        // Settings are validated before any field is stored or the UI is built.
        settings.Validate(); _user = user; _settings = settings; _clientFactory = clientFactory ?? (() => new ReserveCloudClient(_settings, null)); InitializeComponent();
        MobileAddressText.Text = settings.Origin + "/"; StoreLabelText.Text = "Магазин: " + settings.StoreId; PhoneNameText.Text = "iPhone продавця";
        _expiryTimer.Tick += (_, _) => RefreshExpiry();
        Loaded += async (_, _) => { _expiryTimer.Start(); await Run(async client => { await Refresh(client); return "Список телефонів оновлено."; }); };
        Closed += (_, _) => { _expiryTimer.Stop(); _lifetime.Cancel(); PairingCodeText.Clear(); };
    }
    private void SetButtons()
    {
        // Revoke needs a selected phone that is still Enabled. The closing RefreshExpiry keeps the
        // copy button in step with the code.
        CreateCodeButton.IsEnabled=RefreshPhonesButton.IsEnabled=!_busy;RevokePhoneButton.IsEnabled=!_busy&&PhonesGrid.SelectedItem is ReservePhone phone&&phone.Enabled;RefreshExpiry();
    }
    private void RefreshExpiry()
    {
        // A code counts as active only while it is shown and its expiry is still in the future.
        // For example, a code expiring at 12:00:30 is cleared by the first tick after that moment.
        var active=PairingCodeText.Text.Length>0&&_expires>DateTimeOffset.UtcNow;
        if(!active&&PairingCodeText.Text.Length>0){PairingCodeText.Clear();ExpiryText.Text="Код прострочений. Створіть новий код.";}
        else if(active)ExpiryText.Text="Код дійсний до "+_expires.ToLocalTime().ToString("HH:mm:ss")+". Передайте його лише власнику телефона.";
        CopyCodeButton.IsEnabled=active;
    }
    private async Task<string> Refresh(ReserveCloudClient client)
    {
        // Used both as its own action and after a revoke, with the same client.
        var devices=await client.Devices(_lifetime.Token);PhonesGrid.ItemsSource=devices;SetButtons();return "Список телефонів оновлено.";
    }
    private async Task Run(Func<ReserveCloudClient,Task<string>> action)
    {
        if(_busy)return;_busy=true;SetButtons();PhoneStatusText.Text="Виконується…";
        // Cancellation gets its own message. Argument, InvalidOperation, InvalidData and Format
        // exceptions show their message; others get a generic text.
        try{PermissionService.Demand(_user,"reserve.configure","Керування телефонами");using var client=_clientFactory();PhoneStatusText.Text=await action(client);} catch(OperationCanceledException){PhoneStatusText.Text="З’єднання перервано. Оновіть список перед повторною спробою.";} catch(Exception exception){PhoneStatusText.Text=exception is ArgumentException or InvalidOperationException or InvalidDataException or FormatException?exception.Message:"Не вдалося виконати дію. Перевірте підключення й повторіть.";} finally{_busy=false;SetButtons();}
    }
    private async void RefreshPhones_OnClick(object sender,RoutedEventArgs event_args)=>await Run(Refresh);
    private async void CreateCode_OnClick(object sender,RoutedEventArgs event_args)=>await Run(async client=>
    {
        // The old code is cleared first so it is not left showing if the request fails. A code
        // returned after the window closed is never displayed.
        PairingCodeText.Clear();var pairing=await client.CreatePairing(PhoneNameText.Text,_lifetime.Token);if(_lifetime.IsCancellationRequested)return "Вікно закрито.";
        _expires=pairing.ExpiresAt;PairingCodeText.Text=pairing.Code;return "Код створено. Після прив’язки телефона оновіть список.";
    });
    private void CopyCode_OnClick(object sender,RoutedEventArgs event_args)
    {
        // Expiry is checked again right before copying so an expired code is not copied. Clipboard
        // errors fall back to manual copying.
        RefreshExpiry();if(!CopyCodeButton.IsEnabled)return;try{Clipboard.SetText(PairingCodeText.Text);PhoneStatusText.Text="Код скопійовано.";}catch{PhoneStatusText.Text="Не вдалося скопіювати. Виділіть і скопіюйте код у полі.";}
    }
    /// <summary>
    /// Selection changes are ignored until the window has loaded.
    /// </summary>
    private void Phones_OnSelectionChanged(object sender,SelectionChangedEventArgs event_args){if(IsLoaded)SetButtons();}
    private async void RevokePhone_OnClick(object sender,RoutedEventArgs event_args)
    {
        // The button state is checked again here, since the handler can still run when the state
        // has changed.
        if(_busy||PhonesGrid.SelectedItem is not ReservePhone phone||!phone.Enabled)return;
        if(MessageBox.Show("Відкликати доступ телефона «"+phone.Label+"»?\n\nВін втратить доступ до сервера. Непередані записи на телефоні потрібно зберегти або передати до відключення.","Відключення телефона",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;
        // After revoking, the list is reloaded with the same client so the phone's new state
        // shows.
        await Run(async client=>{await client.RevokeDevice(phone.Id,_lifetime.Token);await Refresh(client);return "Доступ телефона відкликано.";});
    }
}
