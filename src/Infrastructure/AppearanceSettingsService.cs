/*
 * Loads, saves and applies the application's appearance settings in WPF, stored as a key=value
 * text file. Load parses the file, builds a preset from its theme and accent, and lays the saved
 * values over that preset; Save writes every field back under the same keys. Settings pass through
 * Sanitize before they are saved or applied, so the values that come out are normalized and every
 * color is valid. Apply keeps the sanitized copy in static state shared by all instances, rewrites
 * brush resources and button metrics, and pushes font size and weight to open windows.
 * ApplyForStartup first records the interface mode and swaps the modern resource dictionary in or
 * out, then calls Apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class AppearanceSettingsService
    {
        /// <summary>
        /// Starts as the default preset, so Current and ApplyToWindow have usable values before
        /// Apply has ever run.
        /// </summary>
        private static AppearanceSettings _current = CreateDefaultPreset();
        /// <summary>
        /// Set only by ApplyForStartup. Apply changes _current but not this mode, so
        /// ActiveInterfaceMode keeps the startup value until ApplyForStartup runs again.
        /// </summary>
        private static string _activeInterfaceMode = "Modern";
        /// <summary>
        /// These names are used as file keys in Load and as property names through reflection. A
        /// name with no matching property reads as null and is skipped. Save and Apply list their
        /// keys separately, so a new color must be added there as well.
        /// </summary>
        public static readonly string[] ColorPropertyNames =
        {
            "BgColor", "PanelColor", "SubtlePanelColor", "FieldColor", "ReadOnlyColor",
            "SecondaryColor", "TextColor", "MutedColor", "BorderColor", "GridLineColor",
            "GridAltColor", "SidebarColor", "SidebarPanelColor", "SidebarHoverColor",
            "SidebarTextColor", "MenuTextColor", "SidebarMutedColor", "AccentColor", "AccentTextColor",
            "SelectionColor", "SelectionTextColor", "ErrorColor", "ErrorTextColor",
            "SuccessColor", "SuccessTextColor", "WarningColor", "WarningTextColor",
            "InfoColor", "InfoTextColor"
        };

        /// <summary>
        /// Returns the Light/Blue Modern default when the file is missing or when any read or parse
        /// step throws.
        /// </summary>
        public AppearanceSettings Load()
        {
            try
            {
                if (!File.Exists(AppPaths.AppearanceSettingsPath))
                    return CreateDefaultPreset();
                // Keys are matched without regard to case. If a key appears twice, the later line
                // wins.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in File.ReadAllLines(AppPaths.AppearanceSettingsPath))
                {
                    var line = (raw ?? string.Empty).Trim();
                    // Blank lines and lines starting with # are skipped; Save's header line is one
                    // of these.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var index = line.IndexOf('=');
                    // A line with no '=' or with an empty key such as "=x" is skipped. Only the
                    // first '=' splits the line, so "A=b=c" gives key "A" and value "b=c".
                    if (index <= 0) continue;
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }

                string themeText; string accentText; string fontSizeText; string boldText;
                // Theme and accent are read first because CreatePreset derives every color from
                // them. Unknown values fall back to Light and Blue.
                var theme = values.TryGetValue("Theme", out themeText) ? NormalizeTheme(themeText) : "Light";
                var accent = values.TryGetValue("Accent", out accentText) ? NormalizeAccent(accentText) : "Blue";
                var settings = CreatePreset(theme, accent);
                // A missing key gives Modern, but a key that is present and unrecognized gives
                // Classic through NormalizeInterfaceMode. For example, "InterfaceMode=Retro" loads
                // as Classic.
                settings.InterfaceMode = values.TryGetValue("InterfaceMode", out var interfaceModeText)
                    ? NormalizeInterfaceMode(interfaceModeText)
                    : "Modern";
                double parsedFontSize;
                // Parsing uses the invariant culture, which matches Save's format, so "14.5" reads
                // the same in every locale. An unparseable value keeps the preset's 13. A parsed
                // 25 is clamped to 18.
                if (values.TryGetValue("FontSize", out fontSizeText) &&
                    double.TryParse(fontSizeText, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedFontSize))
                    settings.FontSize = ClampFontSize(parsedFontSize);
                bool parsedBold;
                // bool.TryParse accepts "True" or "false" in any case, which covers what Save
                // writes. Any other text keeps the preset value.
                if (values.TryGetValue("BoldText", out boldText) && bool.TryParse(boldText, out parsedBold))
                    settings.BoldText = parsedBold;
                string buttonSize;
                if (values.TryGetValue("ButtonSize", out buttonSize))
                    settings.ButtonSize = NormalizeButtonSize(buttonSize);
                // Runs after the preset is built so that saved colors replace preset colors.
                // Invalid color strings are ignored and the preset color stays.
                ApplyColorOverrides(settings, values);
                // Sanitize builds a fresh preset and copies the parsed values onto it, so the
                // result passes the same normalization as Save and Apply.
                return Sanitize(settings);
            }
            catch { return CreateDefaultPreset(); }
        }

        /// <summary>
        /// File and directory errors are not caught here; they reach the caller.
        /// </summary>
        public void Save(AppearanceSettings settings)
        {
            // Sanitizing first means the file only ever receives normalized mode, theme, accent
            // and button names, a font size between 11 and 18, and valid hex colors.
            settings = Sanitize(settings);
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // Overwrites the whole file. Each key must match what Load reads back; the color keys
            // match ColorPropertyNames. FontSize uses "0.##", so 13 is written as "13" and 13.456
            // as "13.46".
            File.WriteAllLines(AppPaths.AppearanceSettingsPath, new[]
            {
                "# OutPOSt appearance settings. No business data is stored here.",
                "InterfaceMode=" + settings.InterfaceMode,
                "Theme=" + settings.Theme,
                "Accent=" + settings.Accent,
                "FontSize=" + settings.FontSize.ToString("0.##", CultureInfo.InvariantCulture),
                "BoldText=" + settings.BoldText,
                "ButtonSize=" + settings.ButtonSize,
                "BgColor=" + settings.BgColor,
                "PanelColor=" + settings.PanelColor,
                "SubtlePanelColor=" + settings.SubtlePanelColor,
                "FieldColor=" + settings.FieldColor,
                "ReadOnlyColor=" + settings.ReadOnlyColor,
                "SecondaryColor=" + settings.SecondaryColor,
                "TextColor=" + settings.TextColor,
                "MutedColor=" + settings.MutedColor,
                "BorderColor=" + settings.BorderColor,
                "GridLineColor=" + settings.GridLineColor,
                "GridAltColor=" + settings.GridAltColor,
                "SidebarColor=" + settings.SidebarColor,
                "SidebarPanelColor=" + settings.SidebarPanelColor,
                "SidebarHoverColor=" + settings.SidebarHoverColor,
                "SidebarTextColor=" + settings.SidebarTextColor,
                "MenuTextColor=" + settings.MenuTextColor,
                "SidebarMutedColor=" + settings.SidebarMutedColor,
                "AccentColor=" + settings.AccentColor,
                "AccentTextColor=" + settings.AccentTextColor,
                "SelectionColor=" + settings.SelectionColor,
                "SelectionTextColor=" + settings.SelectionTextColor,
                "ErrorColor=" + settings.ErrorColor,
                "ErrorTextColor=" + settings.ErrorTextColor,
                "SuccessColor=" + settings.SuccessColor,
                "SuccessTextColor=" + settings.SuccessTextColor,
                "WarningColor=" + settings.WarningColor,
                "WarningTextColor=" + settings.WarningTextColor,
                "InfoColor=" + settings.InfoColor,
                "InfoTextColor=" + settings.InfoTextColor
            });
        }

        public void Apply(AppearanceSettings settings)
        {
            // _current is updated before the Application.Current check, so Current and
            // ApplyToWindow reflect these settings even when no application exists.
            _current = Sanitize(settings);
            if (Application.Current == null) return;
            var r = Application.Current.Resources;
            // Resource keys do not always match property names. For example, GridLineColor feeds
            // "DataGridLineBrush".
            SetBrush(r, "BgBrush", _current.BgColor);
            SetBrush(r, "PanelBrush", _current.PanelColor);
            SetBrush(r, "SubtlePanelBrush", _current.SubtlePanelColor);
            SetBrush(r, "FieldBrush", _current.FieldColor);
            SetBrush(r, "ReadOnlyBrush", _current.ReadOnlyColor);
            SetBrush(r, "SecondaryBrush", _current.SecondaryColor);
            SetBrush(r, "TextBrush", _current.TextColor);
            SetBrush(r, "MutedBrush", _current.MutedColor);
            SetBrush(r, "BorderBrush", _current.BorderColor);
            SetBrush(r, "DataGridLineBrush", _current.GridLineColor);
            SetBrush(r, "GridAltBrush", _current.GridAltColor);
            SetBrush(r, "SidebarBrush", _current.SidebarColor);
            SetBrush(r, "SidebarPanelBrush", _current.SidebarPanelColor);
            SetBrush(r, "SidebarHoverBrush", _current.SidebarHoverColor);
            SetBrush(r, "SidebarTextBrush", _current.SidebarTextColor);
            SetBrush(r, "MenuTextBrush", _current.MenuTextColor);
            SetBrush(r, "SidebarMutedBrush", _current.SidebarMutedColor);
            SetBrush(r, "AccentBrush", _current.AccentColor);
            SetBrush(r, "AccentTextBrush", _current.AccentTextColor);
            SetBrush(r, "SelectionBrush", _current.SelectionColor);
            SetBrush(r, "SelectionTextBrush", _current.SelectionTextColor);
            SetBrush(r, "ErrorBrush", _current.ErrorColor);
            SetBrush(r, "ErrorTextBrush", _current.ErrorTextColor);
            SetBrush(r, "SuccessBrush", _current.SuccessColor);
            SetBrush(r, "SuccessTextBrush", _current.SuccessTextColor);
            SetBrush(r, "WarningBrush", _current.WarningColor);
            SetBrush(r, "WarningTextBrush", _current.WarningTextColor);
            SetBrush(r, "InfoBrush", _current.InfoColor);
            SetBrush(r, "InfoTextBrush", _current.InfoTextColor);
            // Button padding and minimum height come from the sanitized button size.
            ApplyButtonMetrics(r, _current.ButtonSize);
            // Loops over a list copied from Application.Current.Windows. Windows opened afterwards
            // are not covered here and get their font through ApplyToWindow.
            foreach (Window window in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<Window>(Application.Current.Windows)))
                ApplyToWindow(window);
        }

        public void ApplyForStartup(AppearanceSettings settings)
        {
            // Sanitizing here normalizes the interface mode before it is recorded. Apply sanitizes
            // again, which gives the same result.
            settings = Sanitize(settings);
            _activeInterfaceMode = settings.InterfaceMode;
            // The dictionary swap and corner radius happen before Apply sets the brushes and
            // button metrics.
            ApplyInterfaceResources(_activeInterfaceMode);
            Apply(settings);
        }

        /// <summary>
        /// Reads the shared _current, so it uses whatever the last Apply stored, or the default
        /// preset. A null window is ignored.
        /// </summary>
        public static void ApplyToWindow(Window window)
        {
            if (window == null) return;
            window.FontSize = _current.FontSize;
            window.FontWeight = _current.BoldText ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Returns a copy so that callers cannot change the shared settings without going through
        /// Apply.
        /// </summary>
        public static AppearanceSettings Current { get { return Clone(_current); } }
        public static string ActiveInterfaceMode { get { return _activeInterfaceMode; } }
        public static bool IsModernInterfaceActive { get { return string.Equals(_activeInterfaceMode, "Modern", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Builds a full settings object from normalized theme and accent. InterfaceMode and
        /// BoldText are not set here, so they keep whatever AppearanceSettings initializes them to.
        /// </summary>
        public static AppearanceSettings CreatePreset(string theme, string accent)
        {
            theme = NormalizeTheme(theme);
            accent = NormalizeAccent(accent);
            // In Contrast the accent name is kept, but AccentColor returns a fixed yellow, so the
            // accent has no visible effect.
            var accentColor = AccentColor(accent, theme == "Contrast");
            if (theme == "Contrast")
            {
                return new AppearanceSettings
                {
                    Theme = theme, Accent = accent, FontSize = 13, ButtonSize = "Normal",
                    BgColor = "#000000", PanelColor = "#050505", SubtlePanelColor = "#101010",
                    FieldColor = "#000000", ReadOnlyColor = "#181818", SecondaryColor = "#242424",
                    TextColor = "#FFFFFF", MutedColor = "#E6E6E6", BorderColor = "#FFFFFF",
                    GridLineColor = "#5B5B5B", GridAltColor = "#121212",
                    SidebarColor = "#000000", SidebarPanelColor = "#111111", SidebarHoverColor = "#292929",
                    SidebarTextColor = "#FFFFFF", MenuTextColor = "#FFFFFF", SidebarMutedColor = "#E0E0E0",
                    AccentColor = "#FFD400", AccentTextColor = "#000000",
                    SelectionColor = "#FFD400", SelectionTextColor = "#000000",
                    ErrorColor = "#FF5A5A", ErrorTextColor = "#000000",
                    SuccessColor = "#39E66F", SuccessTextColor = "#000000",
                    WarningColor = "#FFD400", WarningTextColor = "#000000",
                    InfoColor = "#00C8FF", InfoTextColor = "#000000"
                };
            }
            if (theme == "Dark")
            {
                return new AppearanceSettings
                {
                    Theme = theme, Accent = accent, FontSize = 13, ButtonSize = "Normal",
                    BgColor = "#0F1720", PanelColor = "#182330", SubtlePanelColor = "#141E2A",
                    FieldColor = "#101923", ReadOnlyColor = "#263342", SecondaryColor = "#2C3948",
                    TextColor = "#F3F6F9", MutedColor = "#AAB6C4", BorderColor = "#3B495A",
                    GridLineColor = "#2C3948", GridAltColor = "#111C27",
                    SidebarColor = "#0A111C", SidebarPanelColor = "#172335", SidebarHoverColor = "#26364B",
                    SidebarTextColor = "#F1F5F9", MenuTextColor = "#F7FAFC", SidebarMutedColor = "#A7B5C7",
                    AccentColor = accentColor, AccentTextColor = "#FFFFFF",
                    SelectionColor = accentColor, SelectionTextColor = "#FFFFFF",
                    ErrorColor = "#FF6B6B", ErrorTextColor = "#FFFFFF",
                    SuccessColor = "#2F9E5F", SuccessTextColor = "#FFFFFF",
                    WarningColor = "#D7A928", WarningTextColor = "#101010",
                    InfoColor = "#2E6FAE", InfoTextColor = "#FFFFFF"
                };
            }
            // Light is the fallback for any theme that is not Dark or Contrast. In Light and Dark
            // the accent color fills both AccentColor and SelectionColor.
            return new AppearanceSettings
            {
                Theme = theme, Accent = accent, FontSize = 13, ButtonSize = "Normal",
                BgColor = "#F4F6F8", PanelColor = "#FFFFFF", SubtlePanelColor = "#F7F9FC",
                FieldColor = "#FFFFFF", ReadOnlyColor = "#EEF1F5", SecondaryColor = "#E9EEF4",
                TextColor = "#1E2933", MutedColor = "#66717E", BorderColor = "#DDE3E9",
                GridLineColor = "#EEF2F5", GridAltColor = "#FAFBFC",
                SidebarColor = "#17212B", SidebarPanelColor = "#202E3A", SidebarHoverColor = "#263846",
                SidebarTextColor = "#F3F6F8", MenuTextColor = "#F7FAFC", SidebarMutedColor = "#A7B4C0",
                AccentColor = accentColor, AccentTextColor = "#FFFFFF",
                SelectionColor = accentColor, SelectionTextColor = "#FFFFFF",
                ErrorColor = "#C62828", ErrorTextColor = "#FFFFFF",
                SuccessColor = "#2E7D32", SuccessTextColor = "#FFFFFF",
                WarningColor = "#FFD54F", WarningTextColor = "#3D3100",
                InfoColor = "#E8F2FF", InfoTextColor = "#245A92"
            };
        }

        /// <summary>
        /// CreatePreset leaves InterfaceMode unset, so the default fixes it to Modern here.
        /// </summary>
        public static AppearanceSettings CreateDefaultPreset()
        {
            var settings = CreatePreset("Light", "Blue");
            settings.InterfaceMode = "Modern";
            return settings;
        }

        /// <summary>
        /// Accepts anything ColorConverter parses, such as "#RGB", "#AARRGGBB" or a known color
        /// name like "Red", after trimming. A conversion exception counts as invalid.
        /// </summary>
        public static bool IsValidColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            try { ColorConverter.ConvertFromString(value.Trim()); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Never changes its input. A null input is replaced by a Light/Blue preset first. The
        /// result starts from the preset of the input's theme and accent, and each valid color is
        /// copied over in normalized form. For example, a Dark input whose BgColor is "oops" gets
        /// "#0F1720".
        /// </summary>
        private static AppearanceSettings Sanitize(AppearanceSettings settings)
        {
            settings = settings ?? CreatePreset("Light", "Blue");
            var result = CreatePreset(settings.Theme, settings.Accent);
            result.InterfaceMode = NormalizeInterfaceMode(settings.InterfaceMode);
            // A FontSize of 0 becomes 11.
            result.FontSize = ClampFontSize(settings.FontSize);
            result.BoldText = settings.BoldText;
            result.ButtonSize = NormalizeButtonSize(settings.ButtonSize);
            foreach (var name in ColorPropertyNames)
            {
                var value = GetColor(settings, name);
                if (IsValidColor(value)) SetColor(result, name, NormalizeColor(value));
            }
            return result;
        }

        /// <summary>
        /// Changes settings in place. Unlike Sanitize, it copies only the colors that appear in the
        /// dictionary.
        /// </summary>
        private static void ApplyColorOverrides(AppearanceSettings settings, IDictionary<string, string> values)
        {
            foreach (var name in ColorPropertyNames)
            {
                string value;
                if (values.TryGetValue(name, out value) && IsValidColor(value))
                    SetColor(settings, name, NormalizeColor(value));
            }
        }

        /// <summary>
        /// Looks up the property by name through reflection. An unknown name gives null, and a null
        /// property value gives an empty string; IsValidColor rejects both.
        /// </summary>
        public static string GetColor(AppearanceSettings settings, string propertyName)
        {
            var property = typeof(AppearanceSettings).GetProperty(propertyName);
            return property == null ? null : Convert.ToString(property.GetValue(settings, null));
        }

        public static void SetColor(AppearanceSettings settings, string propertyName, string value)
        {
            var property = typeof(AppearanceSettings).GetProperty(propertyName);
            // An unknown or read-only property is skipped without error.
            if (property != null && property.CanWrite) property.SetValue(settings, value, null);
        }

        /// <summary>
        /// Scalar fields are copied explicitly and colors through ColorPropertyNames. Any other
        /// AppearanceSettings property keeps its initial value in the copy.
        /// </summary>
        private static AppearanceSettings Clone(AppearanceSettings value)
        {
            var result = new AppearanceSettings
            {
                InterfaceMode = value.InterfaceMode,
                Theme = value.Theme,
                Accent = value.Accent,
                FontSize = value.FontSize,
                BoldText = value.BoldText,
                ButtonSize = value.ButtonSize
            };
            foreach (var name in ColorPropertyNames) SetColor(result, name, GetColor(value, name));
            return result;
        }

        /// <summary>
        /// Only "Modern", in any case, maps to Modern. Everything else, including null and empty,
        /// maps to Classic.
        /// </summary>
        public static string NormalizeInterfaceMode(string value)
        {
            return string.Equals(value, "Modern", StringComparison.OrdinalIgnoreCase)
                ? "Modern"
                : "Classic";
        }

        /// <summary>
        /// A null or unknown theme becomes Light.
        /// </summary>
        private static string NormalizeTheme(string value)
        {
            if (string.Equals(value, "Dark", StringComparison.OrdinalIgnoreCase)) return "Dark";
            if (string.Equals(value, "Contrast", StringComparison.OrdinalIgnoreCase)) return "Contrast";
            return "Light";
        }

        /// <summary>
        /// A null or unknown accent becomes Blue.
        /// </summary>
        private static string NormalizeAccent(string value)
        {
            if (string.Equals(value, "Green", StringComparison.OrdinalIgnoreCase)) return "Green";
            if (string.Equals(value, "Purple", StringComparison.OrdinalIgnoreCase)) return "Purple";
            if (string.Equals(value, "Orange", StringComparison.OrdinalIgnoreCase)) return "Orange";
            return "Blue";
        }

        /// <summary>
        /// Limits the font size to the range 11 to 18; for example, 9 becomes 11 and 20 becomes 18.
        /// </summary>
        private static double ClampFontSize(double value)
        {
            if (value < 11) return 11;
            if (value > 18) return 18;
            return value;
        }

        /// <summary>
        /// A null or unknown button size becomes Normal.
        /// </summary>
        private static string NormalizeButtonSize(string value)
        {
            if (string.Equals(value, "Compact", StringComparison.OrdinalIgnoreCase)) return "Compact";
            if (string.Equals(value, "Large", StringComparison.OrdinalIgnoreCase)) return "Large";
            if (string.Equals(value, "ExtraLarge", StringComparison.OrdinalIgnoreCase)) return "ExtraLarge";
            return "Normal";
        }

        private static void ApplyButtonMetrics(ResourceDictionary resources, string size)
        {
            // Thickness values are horizontal and vertical padding. Minimum heights are written as
            // double literals so that the stored resource is a boxed double, not an int.
            switch (NormalizeButtonSize(size))
            {
                case "Compact":
                    resources["ButtonPadding"] = new Thickness(10, 5, 10, 5);
                    resources["ButtonMinHeight"] = 30.0;
                    break;
                case "Large":
                    resources["ButtonPadding"] = new Thickness(18, 11, 18, 11);
                    resources["ButtonMinHeight"] = 44.0;
                    break;
                case "ExtraLarge":
                    resources["ButtonPadding"] = new Thickness(22, 14, 22, 14);
                    resources["ButtonMinHeight"] = 52.0;
                    break;
                default:
                    resources["ButtonPadding"] = new Thickness(14, 8, 14, 8);
                    resources["ButtonMinHeight"] = 36.0;
                    break;
            }
        }

        /// <summary>
        /// A relative component URI. It is compared by its original string in
        /// ApplyInterfaceResources, so the text must match the Source used when the dictionary is
        /// added.
        /// </summary>
        private const string ModernResourcesUri = "/OutPOSt;component/Themes/ModernDesign.xaml";
        private static void ApplyInterfaceResources(string interfaceMode)
        {
            if (Application.Current == null) return;
            // The corner radius is 7 in Modern mode and 0 in Classic mode.
            Application.Current.Resources["ApplicationButtonCornerRadius"] = new CornerRadius(string.Equals(NormalizeInterfaceMode(interfaceMode), "Modern", StringComparison.Ordinal) ? 7 : 0);
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            var modernDictionary = System.Linq.Enumerable.FirstOrDefault(dictionaries, dictionary =>
                dictionary.Source != null && string.Equals(dictionary.Source.OriginalString, ModernResourcesUri, StringComparison.OrdinalIgnoreCase));
            // The first existing modern dictionary is removed before it is conditionally added
            // again, so repeated calls do not stack copies. Classic mode ends with it removed.
            if (modernDictionary != null) dictionaries.Remove(modernDictionary);
            if (!string.Equals(NormalizeInterfaceMode(interfaceMode), "Modern", StringComparison.Ordinal)) return;
            dictionaries.Add(new ResourceDictionary { Source = new Uri(ModernResourcesUri, UriKind.Relative) });
        }

        /// <summary>
        /// The contrast flag overrides the accent; otherwise each normalized accent maps to one
        /// fixed hex value, with Blue as the default.
        /// </summary>
        private static string AccentColor(string accent, bool contrast)
        {
            if (contrast) return "#FFD400";
            switch (NormalizeAccent(accent))
            {
                case "Green": return "#168A57";
                case "Purple": return "#7656D6";
                case "Orange": return "#D96A18";
                default: return "#2E7DFF";
            }
        }

        /// <summary>
        /// Callers check IsValidColor first, because the cast throws on bad input. The output is
        /// uppercase hex, and alpha is dropped when the color is fully opaque. For example, "red"
        /// gives "#FF0000", "#F00" gives "#FF0000", and "#80FF0000" stays "#80FF0000".
        /// </summary>
        private static string NormalizeColor(string value)
        {
            var color = (Color)ColorConverter.ConvertFromString(value.Trim());
            return color.A != 255
                ? "#" + color.A.ToString("X2") + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2")
                : "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static void SetBrush(ResourceDictionary resources, string key, string hex)
        {
            // The indexer yields null for a missing key, and the as-cast yields null for a key
            // holding something other than a SolidColorBrush.
            var brush = resources[key] as SolidColorBrush;
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // An unfrozen brush is recolored in place, so elements already holding it update. A
            // frozen or missing brush is replaced with a new one under the same key.
            if (brush != null && !brush.IsFrozen) { brush.Color = color; return; }
            resources[key] = new SolidColorBrush(color);
        }
    }
}
