/*
 * Makes Ctrl+Enter press the default button in dialog windows. Initialize registers one
 * class-level preview key-down handler for every Window, and repeat calls do nothing. The handler
 * checks the key and the Control modifier and skips the main, login and retail message box
 * windows. It then searches the window's visual tree for the first default button that is enabled
 * and visible, and raises that button's Click event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorvaFen.Views;

namespace NorvaFen.Infrastructure;

internal static class DialogKeyboardBehavior
{
    /// <summary>
    /// Guards against registering the class handler twice, which would raise Click twice for a
    /// single key press.
    /// </summary>
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        // The final true means the handler still runs when a control has already marked the key
        // event handled.
        EventManager.RegisterClassHandler(
            typeof(Window),
            Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(OnWindowPreviewKeyDown),
            true);
    }

    private static void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Return)
        {
            return;
        }

        // Only the Control bit is tested, so the shortcut still fires if Shift or Alt is held as
        // well.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
        {
            return;
        }

        if (sender is not Window window
            || window is MainWindow
            || window is LoginWindow
            || window is RetailMessageBoxWindow)
        {
            return;
        }

        Button? button = FindVisualChildren<Button>(window)
            .FirstOrDefault(x => x.IsDefault && x.IsEnabled && x.IsVisible);
        if (button is null)
        {
            return;
        }

        // Marking the event handled stops the Enter from also reaching the focused control.
        e.Handled = true;
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
    }

    /// <summary>
    /// Walks the tree depth-first and yields each child before its descendants, so the first match
    /// in tree order wins; a null root yields nothing.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null)
        {
            yield break;
        }

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (T descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}
