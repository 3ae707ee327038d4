/*
 * Keeps which optional modules are switched on and describes them for a settings screen.
 * ModuleSettings holds one flag per module and maps kebab-case keys to those flags, so code that
 * only has a key string can read or change a flag. ModuleDefinition carries a module's key,
 * display texts and dependency. ModuleOption pairs a definition with an Enabled flag that raises
 * change notifications for data binding.
 */
namespace OutPOSt.Models;

public sealed class ModuleSettings
{
    public bool PurchaseOrders { get; set; }
    public bool AutoReplenishment { get; set; }
    public bool MultiLocationTransfers { get; set; }
    public bool PromotionsLoyalty { get; set; }
    public bool LabelsPrinting { get; set; }
    public bool BatchExpiry { get; set; }
    public bool AdvancedAnalytics { get; set; }
    public bool DirectorNetwork { get; set; }
    public bool EExcise { get; set; }
    public bool NativePrro { get; set; }

    /// <summary>
    /// Matching is exact and case-sensitive, and unknown or null keys fall to the default arm and
    /// read as disabled rather than failing, e.g. "Purchase-Orders" gives false.
    /// </summary>
    public bool IsEnabled(string key) => key switch
    {
        "purchase-orders" => PurchaseOrders,
        "auto-replenishment" => AutoReplenishment,
        "multi-location-transfers" => MultiLocationTransfers,
        "promotions-loyalty" => PromotionsLoyalty,
        "labels-printing" => LabelsPrinting,
        "batch-expiry" => BatchExpiry,
        "advanced-analytics" => AdvancedAnalytics,
        "director-network" => DirectorNetwork,
        "e-excise" => EExcise,
        "native-prro" => NativePrro,
        _ => false
    };

    /// <summary>
    /// Unlike IsEnabled, an unknown key here throws ArgumentOutOfRangeException. Adding a module
    /// therefore means adding its key to IsEnabled, SetEnabled and Clone alike.
    /// </summary>
    public void SetEnabled(string key, bool value)
    {
        switch (key)
        {
            case "purchase-orders": PurchaseOrders = value; break;
            case "auto-replenishment": AutoReplenishment = value; break;
            case "multi-location-transfers": MultiLocationTransfers = value; break;
            case "promotions-loyalty": PromotionsLoyalty = value; break;
            case "labels-printing": LabelsPrinting = value; break;
            case "batch-expiry": BatchExpiry = value; break;
            case "advanced-analytics": AdvancedAnalytics = value; break;
            case "director-network": DirectorNetwork = value; break;
            case "e-excise": EExcise = value; break;
            case "native-prro": NativePrro = value; break;
            default: throw new ArgumentOutOfRangeException(nameof(key), key, "Невідомий модуль.");
        }
    }

    /// <summary>
    /// Returns a separate instance whose flags can be edited without touching this one. A flag left
    /// out of this list would come back false in the copy.
    /// </summary>
    public ModuleSettings Clone() => new()
    {
        PurchaseOrders = PurchaseOrders,
        AutoReplenishment = AutoReplenishment,
        MultiLocationTransfers = MultiLocationTransfers,
        PromotionsLoyalty = PromotionsLoyalty,
        LabelsPrinting = LabelsPrinting,
        BatchExpiry = BatchExpiry,
        AdvancedAnalytics = AdvancedAnalytics,
        DirectorNetwork = DirectorNetwork,
        EExcise = EExcise,
        NativePrro = NativePrro,
    };
}

public sealed class ModuleDefinition
{
    /// <summary>
    /// Raw values are kept here and run through LocalizationService.T on each get, not once on set.
    /// </summary>
    private string _name;
    private string _summary;
    private string _dependencyName;

    public string Key { get; set; }
    public string Name
    {
        get => Infrastructure.LocalizationService.T(_name);
        set => _name = value;
    }
    public string Summary
    {
        get => Infrastructure.LocalizationService.T(_summary);
        set => _summary = value;
    }
    /// <summary>
    /// Nullable; DependencyName holds the text shown for that dependency.
    /// </summary>
    public string? DependencyKey { get; set; }
    public string DependencyName
    {
        get => Infrastructure.LocalizationService.T(_dependencyName);
        set => _dependencyName = value;
    }
    /// <summary>
    /// Defaults to true, so a definition that never sets it counts as needing a restart.
    /// </summary>
    public bool RestartRequired { get; set; } = true;
}

public sealed class ModuleOption : System.ComponentModel.INotifyPropertyChanged
{
    private bool _enabled;
    public ModuleDefinition Definition { get; set; }
    /// <summary>
    /// These forward through Definition with the null-conditional operator, so they return null
    /// instead of throwing while Definition is unset.
    /// </summary>
    public string Key => Definition?.Key;
    public string Name => Definition?.Name;
    public string Summary => Definition?.Summary;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Returning early on an equal value keeps PropertyChanged from firing when nothing
            // changed.
            if (_enabled == value) return;
            _enabled = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// Only Enabled raises notifications; changing IsAvailable, AvailabilityMessage or Definition
    /// after binding does not notify the view.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
    public string AvailabilityMessage { get; set; } = string.Empty;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
