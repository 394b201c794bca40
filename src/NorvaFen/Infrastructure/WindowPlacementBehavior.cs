/*
 * Keeps a WPF window inside the primary screen's work area. For manually sized, resizable windows
 * it also remembers size, position and maximized state across sessions in a key=value text file.
 * Attach restores a saved layout first, hooks Closing to save it, then clamps the window. Save and
 * Restore both go through Load, which parses the whole file. Save rewrites the whole file under a
 * lock, so entries for other windows are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace NorvaFen.Infrastructure;

/// <summary>
/// Тримає вікна в межах видимої робочої області екрана: вікно, що виходить за край або більше за екран,
/// зменшується та зсувається всередину. Розміри та позиції вікон, що змінюють розмір, зберігаються
/// у window-layout.ini (AppPaths.WindowLayoutPath) при закритті й відновлюються при наступному відкритті.
/// </summary>
internal static class WindowPlacementBehavior
{
    /// <summary>
    /// Serializes the read-modify-write of the layout file in Save.
    /// </summary>
    private static readonly object Sync = new object();

    public static void Attach(Window? window)
    {
        if (window == null)
        {
            return;
        }

        // Only resizable windows without SizeToContent get a stored layout; all other windows are
        // just clamped.
        if (window.SizeToContent == SizeToContent.Manual
            && (window.ResizeMode == ResizeMode.CanResize || window.ResizeMode == ResizeMode.CanResizeWithGrip))
        {
            // Вікно-обгортка без власного класу (new Window { Content = … }) зберігається під типом свого вмісту.
            Type type = window.GetType() == typeof(Window) && window.Content != null ? window.Content.GetType() : window.GetType();
            string key = type.FullName ?? type.Name;
            // Restoring happens before the clamping below, so a layout saved on a larger screen is
            // still pulled into the current work area.
            Restore(window, key);
            window.Closing += (_, _) => Save(window, key);
        }

        // A maximized or minimized window is not clamped, including one just maximized by Restore.
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        // Forces a layout pass so ActualWidth and ActualHeight are valid before the size checks.
        window.UpdateLayout();

        Rect area = SystemParameters.WorkArea;
        if (area.Width <= 0 || area.Height <= 0)
        {
            return;
        }

        if (window.ActualWidth > area.Width)
        {
            window.Width = area.Width;
        }

        if (window.ActualHeight > area.Height)
        {
            window.Height = area.Height;
        }

        double width = Math.Min(window.ActualWidth, area.Width);
        double height = Math.Min(window.ActualHeight, area.Height);
        // An unset (NaN) or overflowing position is moved so the right edge meets the work area's
        // right edge. For example, a 1000-wide window at Left 1500 in a 1920-wide area starting at
        // 0 moves to Left 920.
        if (double.IsNaN(window.Left) || window.Left + width > area.Right)
        {
            window.Left = Math.Max(area.Left, area.Right - width);
        }

        if (double.IsNaN(window.Top) || window.Top + height > area.Bottom)
        {
            window.Top = Math.Max(area.Top, area.Bottom - height);
        }

        // Covers windows placed left of or above the work area, which the right and bottom checks
        // above do not move.
        if (window.Left < area.Left)
        {
            window.Left = area.Left;
        }

        if (window.Top < area.Top)
        {
            window.Top = area.Top;
        }
    }

    private static void Restore(Window window, string key)
    {
        if (!Load().TryGetValue(key, out string? value))
        {
            return;
        }

        string[] parts = value.Split(';');
        // Needs at least five fields plus positive width and height; any malformed entry is
        // ignored and the window keeps its own defaults.
        if (parts.Length < 5
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double left)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double top)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
            || !double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
            || width <= 0 || height <= 0)
        {
            return;
        }

        window.Left = left;
        window.Top = top;
        window.Width = width;
        window.Height = height;
        // Only the exact value "1" restores the maximized state; the normal bounds set above
        // become the bounds the window returns to.
        if (parts[4] == "1")
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    private static void Save(Window window, string key)
    {
        // For a maximized or minimized window, RestoreBounds supplies the normal-state rectangle,
        // so the stored size is not the full-screen one.
        Rect bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        if (bounds.IsEmpty || double.IsNaN(bounds.Left) || double.IsNaN(bounds.Top) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        try
        {
            lock (Sync)
            {
                Dictionary<string, string> values = Load();
                // Values are written with invariant culture and at most two decimals. For example,
                // Left 120.456 becomes "120.46", giving a line like Key=120.46;80;1000;700;0.
                values[key] = string.Join(";", new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height }.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)))
                              + ";" + (window.WindowState == WindowState.Maximized ? "1" : "0");
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllLines(AppPaths.WindowLayoutPath, new[] { "# NorvaFen window sizes and positions. No business data is stored here." }
                    .Concat(values.Select(pair => pair.Key + "=" + pair.Value)));
            }
        }
        catch
        {
            // The window layout is a convenience value and must not stop a window from closing.
        }
    }

    private static Dictionary<string, string> Load()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(AppPaths.WindowLayoutPath))
            {
                return values;
            }

            foreach (string line in File.ReadAllLines(AppPaths.WindowLayoutPath))
            {
                string trimmed = (line ?? string.Empty).Trim();
                int separator = trimmed.IndexOf('=');
                if (trimmed.StartsWith("#", StringComparison.Ordinal) || separator <= 0)
                {
                    continue;
                }

                // The split is at the first '=' so the value may itself contain '='; a repeated
                // key keeps its last value.
                values[trimmed.Substring(0, separator).Trim()] = trimmed.Substring(separator + 1).Trim();
            }
        }
        catch
        {
        }

        // Any read error returns the entries collected so far, which may be none.
        return values;
    }
}
