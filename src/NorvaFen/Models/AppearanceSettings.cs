/*
 * Carries the appearance choices for the application as plain data: a named theme and accent, a
 * font size and a bold-text flag, each with a default, plus a set of color strings for individual
 * surfaces such as background, panels, fields, grid, sidebar, selection and the error, success,
 * warning and info tones. Nothing here computes anything, so the object is only filled and read.
 */
namespace NorvaFen.Models
{
    public sealed class AppearanceSettings
    {
        public string Theme { get; set; } = "Light";
        public string Accent { get; set; } = "Blue";
        public double FontSize { get; set; } = 13.0;
        public bool BoldText { get; set; }

        /// <summary>
        /// None of the color strings has a default and none is checked here, so each one starts as
        /// null and may hold any text; any reader must cope with both.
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
}
