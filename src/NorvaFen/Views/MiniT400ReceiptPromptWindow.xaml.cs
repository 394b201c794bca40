/*
 * Asks whether a sale that was just saved should be sent to the MINI-T400ME for fiscal printing,
 * with No focused by default. The answer is returned once through DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorvaFen.Views
{
    public partial class MiniT400ReceiptPromptWindow
    {
        private bool _dialogCompletionStarted;

        public MiniT400ReceiptPromptWindow(string saleNumber)
        {
            InitializeComponent();
            // A null or blank number is left out; otherwise it is trimmed, so " 42 " becomes " 42"
            // in the text.
            var suffix = string.IsNullOrWhiteSpace(saleNumber) ? string.Empty : " " + saleNumber.Trim();
            SaleDetailsText.Text =
                "Продаж" + suffix + " успішно збережено. Передати його у MINI-T400ME для друку фіскального чека?";
            Loaded += MiniT400ReceiptPromptWindow_OnLoaded;
        }

        private void MiniT400ReceiptPromptWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus moves at Input priority after loading, so it lands on No once the window is
            // ready.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                NoButton.Focus();
                Keyboard.Focus(NoButton);
            }), DispatcherPriority.Input);
        }

        private void YesButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(true);
        }

        private void NoButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }

        private void CompleteDialog(bool result)
        {
            // Only the first Yes or No click counts, and any later click, such as one from a fast
            // double click, is ignored.
            if (_dialogCompletionStarted)
            {
                return;
            }

            _dialogCompletionStarted = true;
            try
            {
                // Setting DialogResult closes a window shown with ShowDialog. If it cannot be set,
                // the catch closes the window instead.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Keeps the single-shot request safe if the window is already closing.
                Close();
            }
        }
    }
}
