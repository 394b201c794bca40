/*
 * Stores, restores and applies the app's colours, font size and bold-text setting. Load reads a
 * key=value text file, builds a preset from Theme and Accent, then lays font and per-colour
 * overrides on top; Save writes the same keys back. Apply runs the settings through Sanitize into
 * the shared static _current, copies each colour into brushes in the application resources, and
 * sets the font on every open window. Sanitize always starts again from a preset, so a missing or
 * unparseable colour falls back to that preset's value. Colour properties are reached by name
 * through reflection, driven by ColorPropertyNames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class AppearanceSettingsService
    {
        /// <summary>
        /// Shared by every instance and starts as the Light/Blue preset until Apply replaces it.
        /// ApplyToWindow reads it directly, while Current hands out copies.
        /// </summary>
        private static AppearanceSettings _current = CreatePreset("Light", "Blue");
        /// <summary>
        /// Sanitize, ApplyColorOverrides and Clone loop over these names through reflection. A
        /// colour property left out of this list is never copied by Clone or overridden from the
        /// file, and Sanitize keeps the preset value for it.
        /// </summary>
        public static readonly string[] ColorPropertyNames =
        {
            nameof(AppearanceSettings.BgColor), nameof(AppearanceSettings.PanelColor), nameof(AppearanceSettings.SubtlePanelColor),
            nameof(AppearanceSettings.FieldColor), nameof(AppearanceSettings.ReadOnlyColor), nameof(AppearanceSettings.SecondaryColor),
            nameof(AppearanceSettings.TextColor), nameof(AppearanceSettings.MutedColor), nameof(AppearanceSettings.BorderColor),
            nameof(AppearanceSettings.GridLineColor), nameof(AppearanceSettings.GridAltColor), nameof(AppearanceSettings.SidebarColor),
            nameof(AppearanceSettings.SidebarPanelColor), nameof(AppearanceSettings.SidebarHoverColor), nameof(AppearanceSettings.SidebarTextColor),
            nameof(AppearanceSettings.MenuTextColor), nameof(AppearanceSettings.SidebarMutedColor), nameof(AppearanceSettings.AccentColor),
            nameof(AppearanceSettings.AccentTextColor), nameof(AppearanceSettings.SelectionColor), nameof(AppearanceSettings.SelectionTextColor),
            nameof(AppearanceSettings.ErrorColor), nameof(AppearanceSettings.ErrorTextColor), nameof(AppearanceSettings.SuccessColor),
            nameof(AppearanceSettings.SuccessTextColor), nameof(AppearanceSettings.WarningColor), nameof(AppearanceSettings.WarningTextColor),
            nameof(AppearanceSettings.InfoColor), nameof(AppearanceSettings.InfoTextColor)
        };

        public AppearanceSettings Load()
        {
            // Any read or parse exception discards the whole file and returns the Light/Blue
            // preset.
            try
            {
                // A missing file yields the default preset, and no file is created here.
                if (!File.Exists(AppPaths.AppearanceSettingsPath)) return CreatePreset("Light", "Blue");
                // The case-insensitive comparer lets "theme=Dark" match the Theme key.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in File.ReadAllLines(AppPaths.AppearanceSettingsPath))
                {
                    string value = (line ?? string.Empty).Trim();
                    // Skips blank lines and lines starting with '#', such as the header line that
                    // Save writes.
                    if (value.Length == 0 || value.StartsWith("#")) continue;
                    int index = value.IndexOf('=');
                    // index > 0 rejects lines with an empty key. The split happens at the first
                    // '=', so a value may itself contain '='. A later duplicate key overwrites an
                    // earlier one.
                    if (index > 0) values[value.Substring(0, index).Trim()] = value.Substring(index + 1).Trim();
                }
                // An unrecognised theme name normalises to "Light", and an unknown accent to
                // "Blue".
                string theme = values.TryGetValue(nameof(AppearanceSettings.Theme), out string? t) ? NormalizeTheme(t) : "Light";
                string accent = values.TryGetValue(nameof(AppearanceSettings.Accent), out string? a) ? NormalizeAccent(a) : "Blue";
                // The preset is built first, so any key absent from the file keeps the preset's
                // value.
                AppearanceSettings result = CreatePreset(theme, accent);
                // Invariant culture makes "14.5" parse the same under any OS locale; 25 is clamped
                // to 18. An unparseable value leaves the preset size of 13.
                if (values.TryGetValue(nameof(AppearanceSettings.FontSize), out string? font) && double.TryParse(font, NumberStyles.Float, CultureInfo.InvariantCulture, out double size)) result.FontSize = ClampFontSize(size);
                // bool.TryParse ignores case, so it reads back the "True"/"False" that Save
                // writes.
                if (values.TryGetValue(nameof(AppearanceSettings.BoldText), out string? bold) && bool.TryParse(bold, out bool boldValue)) result.BoldText = boldValue;
                ApplyColorOverrides(result, values);
                return Sanitize(result);
            }
            catch { return CreatePreset("Light", "Blue"); }
        }

        public void Save(AppearanceSettings settings)
        {
            // Sanitising first means the file gets a normalised theme and accent, a clamped size
            // and hex colours, with invalid colours replaced by preset values.
            settings = Sanitize(settings);
            // Unlike Load, IO failures here are not caught and reach the caller.
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The key text must match the property names for Load and ApplyColorOverrides to read
            // it back. "0.##" writes 13 as "13" and 13.456 as "13.46".
            File.WriteAllLines(AppPaths.AppearanceSettingsPath, new[]
            {
                "# NorvaFen appearance settings. No business data is stored here.",
                "Theme=" + settings.Theme,
                "Accent=" + settings.Accent,
                "FontSize=" + settings.FontSize.ToString("0.##", CultureInfo.InvariantCulture),
                "BoldText=" + settings.BoldText,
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

        /// <summary>
        /// Returns a copy, so a caller's edits do not reach _current until they pass it to Apply.
        /// </summary>
        public static AppearanceSettings Current => Clone(_current);
        public void Apply(AppearanceSettings settings)
        {
            // Stored before the Application check, so Current and ApplyToWindow see the new values
            // even when no WPF application is running.
            _current = Sanitize(settings);
            if (Application.Current == null) return;
            ResourceDictionary r = Application.Current.Resources;
            // Each call recolours the brush under that key in place, or puts in a new one.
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
            // A second set of resource keys is fed from the same colours, so both key names stay
            // in step. BorderColor feeds both Border and InputBorder.
            SetBrush(r, "AppBackground", _current.BgColor);
            SetBrush(r, "CardBackground", _current.PanelColor);
            SetBrush(r, "SubtlePanel", _current.SubtlePanelColor);
            SetBrush(r, "FieldBackground", _current.FieldColor);
            SetBrush(r, "TextPrimary", _current.TextColor);
            SetBrush(r, "TextSecondary", _current.MutedColor);
            SetBrush(r, "Border", _current.BorderColor);
            SetBrush(r, "InputBorder", _current.BorderColor);
            // ToList snapshots the window collection before ApplyToWindow runs on each window.
            foreach (Window window in Application.Current.Windows.Cast<Window>().ToList()) ApplyToWindow(window);
        }

        /// <summary>
        /// Static, so it can also be called for windows opened after Apply; it uses whatever
        /// _current holds at that moment.
        /// </summary>
        public static void ApplyToWindow(Window window)
        {
            if (window == null) return;
            window.FontSize = _current.FontSize;
            window.FontWeight = _current.BoldText ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>
        /// Both inputs are normalised, so any unknown string gives Light/Blue. Every preset sets
        /// FontSize 13. Contrast keeps the accent name but uses fixed yellow accent and selection
        /// colours.
        /// </summary>
        public static AppearanceSettings CreatePreset(string theme, string accent)
        {
            theme = NormalizeTheme(theme); accent = NormalizeAccent(accent);
            // Only the Dark and Light presets use acc; with contrast true it is the same yellow
            // the Contrast preset hard-codes.
            string acc = AccentColor(accent, theme == "Contrast");
            if (theme == "Contrast") return new AppearanceSettings { Theme = theme, Accent = accent, FontSize = 13, BgColor = "#000000", PanelColor = "#050505", SubtlePanelColor = "#101010", FieldColor = "#000000", ReadOnlyColor = "#181818", SecondaryColor = "#242424", TextColor = "#FFFFFF", MutedColor = "#E6E6E6", BorderColor = "#FFFFFF", GridLineColor = "#5B5B5B", GridAltColor = "#121212", SidebarColor = "#000000", SidebarPanelColor = "#111111", SidebarHoverColor = "#292929", SidebarTextColor = "#FFFFFF", MenuTextColor = "#FFFFFF", SidebarMutedColor = "#E0E0E0", AccentColor = "#FFD400", AccentTextColor = "#000000", SelectionColor = "#FFD400", SelectionTextColor = "#000000", ErrorColor = "#FF5A5A", ErrorTextColor = "#000000", SuccessColor = "#39E66F", SuccessTextColor = "#000000", WarningColor = "#FFD400", WarningTextColor = "#000000", InfoColor = "#00C8FF", InfoTextColor = "#000000" };
            if (theme == "Dark") return new AppearanceSettings { Theme = theme, Accent = accent, FontSize = 13, BgColor = "#0F1720", PanelColor = "#182330", SubtlePanelColor = "#141E2A", FieldColor = "#101923", ReadOnlyColor = "#263342", SecondaryColor = "#2C3948", TextColor = "#F3F6F9", MutedColor = "#AAB6C4", BorderColor = "#3B495A", GridLineColor = "#2C3948", GridAltColor = "#111C27", SidebarColor = "#0A111C", SidebarPanelColor = "#172335", SidebarHoverColor = "#26364B", SidebarTextColor = "#F1F5F9", MenuTextColor = "#F7FAFC", SidebarMutedColor = "#A7B5C7", AccentColor = acc, AccentTextColor = "#FFFFFF", SelectionColor = acc, SelectionTextColor = "#FFFFFF", ErrorColor = "#FF6B6B", ErrorTextColor = "#FFFFFF", SuccessColor = "#2F9E5F", SuccessTextColor = "#FFFFFF", WarningColor = "#D7A928", WarningTextColor = "#101010", InfoColor = "#2E6FAE", InfoTextColor = "#FFFFFF" };
            return new AppearanceSettings { Theme = theme, Accent = accent, FontSize = 13, BgColor = "#F4F6F8", PanelColor = "#FFFFFF", SubtlePanelColor = "#F7F9FC", FieldColor = "#FFFFFF", ReadOnlyColor = "#EEF1F5", SecondaryColor = "#E9EEF4", TextColor = "#1E2933", MutedColor = "#66717E", BorderColor = "#DDE3E9", GridLineColor = "#EEF2F5", GridAltColor = "#FAFBFC", SidebarColor = "#17212B", SidebarPanelColor = "#202E3A", SidebarHoverColor = "#263846", SidebarTextColor = "#F3F6F8", MenuTextColor = "#F7FAFC", SidebarMutedColor = "#A7B4C0", AccentColor = acc, AccentTextColor = "#FFFFFF", SelectionColor = acc, SelectionTextColor = "#FFFFFF", ErrorColor = "#C62828", ErrorTextColor = "#FFFFFF", SuccessColor = "#2E7D32", SuccessTextColor = "#FFFFFF", WarningColor = "#FFD54F", WarningTextColor = "#3D3100", InfoColor = "#E8F2FF", InfoTextColor = "#245A92" };
        }

        /// <summary>
        /// Accepts anything the WPF ColorConverter parses, e.g. "#F00", "#80FF0000" or a named
        /// colour like "Red"; null, whitespace or a parse exception give false.
        /// </summary>
        public static bool IsValidColor(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            try { System.Windows.Media.ColorConverter.ConvertFromString(value.Trim()); return true; } catch { return false; }
        }

        /// <summary>
        /// Builds a new object and does not change the input; a null input yields Light/Blue.
        /// </summary>
        private static AppearanceSettings Sanitize(AppearanceSettings? settings)
        {
            settings = settings ?? CreatePreset("Light", "Blue");
            AppearanceSettings result = CreatePreset(settings.Theme, settings.Accent);
            // The font size is clamped to the 11–18 range and BoldText is copied as is.
            result.FontSize = ClampFontSize(settings.FontSize); result.BoldText = settings.BoldText;
            foreach (string name in ColorPropertyNames)
            {
                string? value = GetColor(settings, name);
                // An invalid colour leaves the preset value for that property; a valid one is
                // stored in its normalised hex form.
                if (IsValidColor(value)) SetColor(result, name, NormalizeColor(value!));
            }
            return result;
        }
        private static void ApplyColorOverrides(AppearanceSettings settings, IDictionary<string, string> values)
        {
            // Only the known colour names are looked up, so other keys in the file are ignored
            // here.
            foreach (string name in ColorPropertyNames)
                if (values.TryGetValue(name, out string? value) && IsValidColor(value)) SetColor(settings, name, NormalizeColor(value));
        }
        public static string? GetColor(AppearanceSettings settings, string propertyName)
        {
            // An unknown property name returns null instead of throwing.
            var p = typeof(AppearanceSettings).GetProperty(propertyName); return p == null ? null : Convert.ToString(p.GetValue(settings, null));
        }
        public static void SetColor(AppearanceSettings settings, string propertyName, string? value)
        {
            // A missing or read-only property is silently skipped.
            var p = typeof(AppearanceSettings).GetProperty(propertyName); if (p != null && p.CanWrite) p.SetValue(settings, value, null);
        }
        /// <summary>
        /// A field-by-field copy with no validation, used to hand out _current without exposing it.
        /// </summary>
        private static AppearanceSettings Clone(AppearanceSettings value)
        {
            AppearanceSettings result = new AppearanceSettings { Theme = value.Theme, Accent = value.Accent, FontSize = value.FontSize, BoldText = value.BoldText };
            foreach (string name in ColorPropertyNames) SetColor(result, name, GetColor(value, name));
            return result;
        }
        /// <summary>
        /// Matching ignores case; any other value, including null, becomes "Light".
        /// </summary>
        private static string NormalizeTheme(string value) => string.Equals(value, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : string.Equals(value, "Contrast", StringComparison.OrdinalIgnoreCase) ? "Contrast" : "Light";
        private static string NormalizeAccent(string value) => string.Equals(value, "Green", StringComparison.OrdinalIgnoreCase) ? "Green" : string.Equals(value, "Purple", StringComparison.OrdinalIgnoreCase) ? "Purple" : string.Equals(value, "Orange", StringComparison.OrdinalIgnoreCase) ? "Orange" : "Blue";
        /// <summary>
        /// For example, 9 becomes 11, 20 becomes 18, and 14.5 is kept.
        /// </summary>
        private static double ClampFontSize(double value) => value < 11 ? 11 : (value > 18 ? 18 : value);
        /// <summary>
        /// Contrast always returns the yellow accent whatever the accent name; the other themes map
        /// the normalised name, with unknown names getting the Blue value.
        /// </summary>
        private static string AccentColor(string accent, bool contrast) { if (contrast) return "#FFD400"; return NormalizeAccent(accent) switch { "Green" => "#168A57", "Purple" => "#7656D6", "Orange" => "#D96A18", _ => "#2E7DFF" }; }
        /// <summary>
        /// Opaque colours drop the alpha byte and translucent ones keep it: "Red" and "#F00" both
        /// become "#FF0000", while "#80FF0000" stays "#80FF0000".
        /// </summary>
        private static string NormalizeColor(string value) { Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(value.Trim()); return c.A == 255 ? "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2") : "#" + c.A.ToString("X2") + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
        private static void SetBrush(ResourceDictionary resources, string key, string hex)
        {
            // The hex is parsed without a guard; Apply only passes sanitised values, and the
            // preset values are fixed literals.
            SolidColorBrush? b = resources[key] as SolidColorBrush; Color c = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            // Recolouring an unfrozen brush updates everything already holding that brush. A
            // frozen brush cannot be changed, and a key with no brush has nothing to recolour, so
            // both cases get a new brush under the key.
            if (b != null && !b.IsFrozen) b.Color = c; else resources[key] = new SolidColorBrush(c);
        }
    }
}
