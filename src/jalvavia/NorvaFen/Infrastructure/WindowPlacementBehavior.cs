using System;
using System.Windows;

namespace NorvaFen.Infrastructure;

/// <summary>
/// Тримає вікна в межах видимої робочої області екрана: вікно, що виходить за край або більше за екран,
/// зменшується та зсувається всередину.
/// </summary>
internal static class WindowPlacementBehavior
{
    public static void Attach(Window? window)
    {
        if (window == null || window.WindowState != WindowState.Normal)
        {
            return;
        }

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
        if (double.IsNaN(window.Left) || window.Left + width > area.Right)
        {
            window.Left = Math.Max(area.Left, area.Right - width);
        }

        if (double.IsNaN(window.Top) || window.Top + height > area.Bottom)
        {
            window.Top = Math.Max(area.Top, area.Bottom - height);
        }

        if (window.Left < area.Left)
        {
            window.Left = area.Left;
        }

        if (window.Top < area.Top)
        {
            window.Top = area.Top;
        }
    }
}
