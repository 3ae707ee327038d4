/*
 * Plain settings holder for the interface look: mode, theme, accent, font size, bold text and
 * button size with defaults, followed by individual color overrides stored as strings.
 */
namespace OutPOSt.Models;

public sealed class AppearanceSettings
{
    /// <summary>
    /// A new instance starts as Modern, Light, Blue, font size 13 and Normal buttons, and the bold
    /// flag defaults to false.
    /// </summary>
    public string InterfaceMode { get; set; } = "Modern";
    public string Theme { get; set; } = "Light";
    public string Accent { get; set; } = "Blue";
    public double FontSize { get; set; } = 13d;
    public bool BoldText { get; set; }
    public string ButtonSize { get; set; } = "Normal";

    /// <summary>
    /// The color entries have no default, so each stays null until assigned. Nothing here checks
    /// their format.
    /// </summary>
    public string BgColor { get; set; }
    public string PanelColor { get; set; }
    public string SubtlePanelColor { get; set; }
    public string FieldColor { get; set; }
    public string ReadOnlyColor { get; set; }
    public string SecondaryColor { get; set; }
    public string TextColor { get; set; }
    public string MutedColor { get; set; }
    public string BorderColor { get; set; }
    public string GridLineColor { get; set; }
    public string GridAltColor { get; set; }
    public string SidebarColor { get; set; }
    public string SidebarPanelColor { get; set; }
    public string SidebarHoverColor { get; set; }
    public string SidebarTextColor { get; set; }
    public string MenuTextColor { get; set; }
    public string SidebarMutedColor { get; set; }
    public string AccentColor { get; set; }
    public string AccentTextColor { get; set; }
    public string SelectionColor { get; set; }
    public string SelectionTextColor { get; set; }
    public string ErrorColor { get; set; }
    public string ErrorTextColor { get; set; }
    public string SuccessColor { get; set; }
    public string SuccessTextColor { get; set; }
    public string WarningColor { get; set; }
    public string WarningTextColor { get; set; }
    public string InfoColor { get; set; }
    public string InfoTextColor { get; set; }
}
