/*
 * Asks the user to confirm an underpayment shown as a debt amount, and reports yes or cancel
 * through DialogResult.
 */
using System;
using System.Windows;

namespace NorvaFen.Views
{
    public partial class UnderpaymentDebtPromptWindow : Window
    {
        private bool _dialogCompletionStarted;

        public UnderpaymentDebtPromptWindow(decimal debtAmount)
        {
            InitializeComponent();
            // N2 formats the amount with two decimals and group separators in the current culture.
            DebtAmountText.Text = "Не вистачає " + debtAmount.ToString("N2") + " грн.";
        }

        private void YesButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(true);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }

        /// <summary>
        /// The flag lets only the first click count. Setting DialogResult throws
        /// InvalidOperationException when the window was not opened with ShowDialog, and Close is
        /// used in that case.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
                return;
            _dialogCompletionStarted = true;
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }
    }
}
