/*
 * Stands in for System.Windows.MessageBox for code in the NorvaFen namespace and keeps its Show
 * overloads. Every overload funnels into one method that builds a RetailMessageBoxWindow with
 * localized text and caption and shows it modally. Without an explicit owner it picks the active
 * window or the application's main window. A dialog closed without a choice yields the default for
 * its button set.
 */
using System.Linq;
using System.Windows;
using NorvaFen.Infrastructure;
using NorvaFen.Views;

namespace NorvaFen
{
    /// <summary>
    /// Application-level message box facade. Calls without an explicit owner keep the
    /// MessageBox.Show shape while showing the application's own modal dialog.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(null, messageBoxText, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(null, messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Show(null, messageBoxText, caption, button, MessageBoxImage.None, DefaultFor(button));
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(null, messageBoxText, caption, button, icon, DefaultFor(button));
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return Show(null, messageBoxText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(owner, messageBoxText, caption, button, icon, DefaultFor(button));
        }

        /// <summary>
        /// Both text and caption go through LocalizationService.T before the dialog is built.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            var window = new RetailMessageBoxWindow(LocalizationService.T(messageBoxText), LocalizationService.T(caption), button, icon, defaultResult);
            Window actualOwner = owner ?? FindOwner();
            // Owner is set only for a visible window other than the dialog itself; otherwise the
            // dialog centres on screen, for example during startup before the login window
            // appears.
            if (actualOwner != null && actualOwner.IsVisible && !ReferenceEquals(actualOwner, window))
            {
                window.Owner = actualOwner;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            window.ShowDialog();
            // None maps to No for YesNo and to OK otherwise; defaultResult plays no part in this
            // fallback.
            return window.Result == MessageBoxResult.None ? DefaultFor(button) : window.Result;
        }

        /// <summary>
        /// For YesNo, closing the dialog never counts as agreement; every other button set falls
        /// back to OK.
        /// </summary>
        private static MessageBoxResult DefaultFor(MessageBoxButton button)
        {
            return button == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
        }

        private static Window FindOwner()
        {
            if (System.Windows.Application.Current == null) return null;
            // Prefers the currently active window, then MainWindow, which may be null or hidden;
            // Show checks visibility before using it.
            return System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ?? System.Windows.Application.Current.MainWindow;
        }
    }
}
