/*
 * Keeps one user's sidebar width and collapsed flag in a small key=value text file for each user
 * id. Load starts from the defaults (width 220, expanded) and overrides them with each recognised
 * line. Save writes a temporary file and then swaps it into place. Both directions pass the width
 * through Clamp, so the value stays within 150–340. Failures are logged and swallowed: Load then
 * returns whatever it had built, and Save returns without telling the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NorvaFen.Infrastructure
{
    public sealed class SidebarLayoutSettings
    {
        public bool IsCollapsed { get; set; }
        /// <summary>
        /// Starts at DefaultWidth, so a missing file or a missing width line still yields 220.
        /// </summary>
        public double Width { get; set; } = SidebarLayoutSettingsService.DefaultWidth;
    }

    /// <summary>
    /// Per-user sidebar preferences, kept in a separate file for each user id.
    /// </summary>
    public sealed class SidebarLayoutSettingsService
    {
        public const double MinimumWidth = 150;
        public const double MaximumWidth = 340;
        public const double DefaultWidth = 220;

        /// <summary>
        /// Lines are applied in file order, so when a key appears twice the later line wins.
        /// </summary>
        public SidebarLayoutSettings Load(long userId)
        {
            var result = new SidebarLayoutSettings();
            var path = AppPaths.SidebarLayoutPath(userId);
            if (!File.Exists(path)) return result;
            try
            {
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = (raw ?? string.Empty).Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    var index = line.IndexOf('=');
                    // An index of -1 means the line has no '=', and 0 means the key is empty; both
                    // kinds of line are skipped.
                    if (index <= 0) continue;
                    var key = line.Substring(0, index).Trim();
                    var value = line.Substring(index + 1).Trim();
                    // Keys match case-insensitively. Collapsed is assigned, not OR-ed, so only "1"
                    // or "true" give true, and any other value (for example "0" or "yes") sets it
                    // back to false.
                    if (key.Equals("width", StringComparison.OrdinalIgnoreCase))
                    {
                        // The invariant culture makes "180.5" parse the same under every locale.
                        // An out-of-range value such as 500 is stored as 340.
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
                            result.Width = Clamp(width);
                    }
                    else if (key.Equals("collapsed", StringComparison.OrdinalIgnoreCase))
                        result.IsCollapsed = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("sidebar-layout-load", ex);
            }
            return result;
        }

        public void Save(long userId, double width, bool isCollapsed)
        {
            try
            {
                var path = AppPaths.SidebarLayoutPath(userId);
                var tempPath = path + ".tmp";
                // The "0.###" format keeps at most three decimals, so 200.12345 is written as
                // "200.123". A .tmp file left over from an earlier failed save is simply
                // overwritten.
                File.WriteAllLines(tempPath, new[]
                {
                    "# NorvaFen per-user sidebar layout",
                    "width=" + Clamp(width).ToString("0.###", CultureInfo.InvariantCulture),
                    "collapsed=" + (isCollapsed ? "1" : "0")
                }, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save for a user moves
                // the temp file into place instead.
                if (File.Exists(path)) File.Replace(tempPath, path, null);
                else File.Move(tempPath, path);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("sidebar-layout-save", ex);
            }
        }

        /// <summary>
        /// Limits the width to the allowed range: 100 becomes 150, 400 becomes 340, and 220 is
        /// unchanged.
        /// </summary>
        public static double Clamp(double width)
        {
            return Math.Max(MinimumWidth, Math.Min(MaximumWidth, width));
        }
    }
}
