/*
 * Collects how a receipt total is paid: cash, card, or a mixed cash-and-card split, switched with
 * F2/F3/F4 or the mode buttons. The constructor stores the total and an optional received-amount
 * text, and SetMode applies the starting mode once the window has loaded. While the user types,
 * the window updates either the change or a status line for the mixed split. Confirm checks the
 * active mode, fills Payments, ChangeAmount and OutstandingAmount, then closes through
 * CompleteDialog, which runs at most once. When the received text parses, the amount paid is
 * capped at min(received, total) and the rest stays outstanding.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class PaymentWindow : Window
    {
        private readonly decimal _total;
        /// <summary>
        /// Received-amount text from the caller. When it is non-blank but does not parse, Card and
        /// Mixed confirmation refuse to proceed and the mixed status line shows an error.
        /// </summary>
        private readonly string _initialReceivedText;
        /// <summary>
        /// Cash box is prefilled only on the first entry into Cash mode, so switching modes and
        /// back keeps whatever the user typed.
        /// </summary>
        private bool _cashWasInitialized;
        /// <summary>
        /// Set by the first CompleteDialog call, so a second confirm or cancel does nothing.
        /// </summary>
        private bool _dialogCompletionStarted;

        /// <summary>
        /// Replaced on every confirm attempt; holds only entries whose rounded amount is above
        /// zero, at most one per payment type.
        /// </summary>
        public List<Payment> Payments { get; private set; } = new List<Payment>();
        public decimal ChangeAmount { get; private set; }
        public decimal OutstandingAmount { get; private set; }

        /// <summary>
        /// ConfirmButton_OnClick treats any value other than "Cash" or "Card" as Mixed, and SetMode
        /// hides every panel for an unknown value.
        /// </summary>
        private string _mode = "Cash";

        public PaymentWindow(decimal total, string initialMode = "Cash", string initialReceivedText = null)
        {
            _total = total;
            _initialReceivedText = initialReceivedText;
            InitializeComponent();
            TotalText.Text = total.ToString("N2") + " грн";

            // Mode setup waits for Loaded so that focus and panel changes act on a built visual
            // tree; the text-change handler also ignores edits made before this point.
            this.Loaded += (s, e) =>
            {
                SetMode(initialMode);
            };
        }

        /// <summary>
        /// Preview routing lets the F-keys switch mode even while a text box has focus; marking
        /// them handled stops further processing of the key.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                SetMode("Cash");
            }
            else if (e.Key == Key.F3)
            {
                e.Handled = true;
                SetMode("Card");
            }
            else if (e.Key == Key.F4)
            {
                e.Handled = true;
                SetMode("Mixed");
            }
        }

        private void CashModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Cash");
        }

        private void CardModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Card");
        }

        private void MixedModeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetMode("Mixed");
        }

        private void SetMode(string mode)
        {
            _mode = mode;

            CashPanel.Visibility = mode == "Cash" ? Visibility.Visible : Visibility.Collapsed;
            CardPanel.Visibility = mode == "Card" ? Visibility.Visible : Visibility.Collapsed;
            MixedPanel.Visibility = mode == "Mixed" ? Visibility.Visible : Visibility.Collapsed;

            // The active mode button gets the default Button style and the others get
            // SecondaryButton; FindResource throws if either resource is missing.
            CashModeButton.Style = mode == "Cash"
                ? (Style)this.FindResource(typeof(Button))
                : (Style)this.FindResource("SecondaryButton");

            CardModeButton.Style = mode == "Card"
                ? (Style)this.FindResource(typeof(Button))
                : (Style)this.FindResource("SecondaryButton");

            MixedModeButton.Style = mode == "Mixed"
                ? (Style)this.FindResource(typeof(Button))
                : (Style)this.FindResource("SecondaryButton");

            ErrorText.Text = string.Empty;

            if (mode == "Cash")
            {
                if (!_cashWasInitialized)
                {
                    // With no received text the box shows the total in the current culture, e.g.
                    // 125.5 becomes "125.50" or "125,50"; TryParseMoney accepts both because it
                    // turns commas into dots.
                    CashReceivedBox.Text = string.IsNullOrWhiteSpace(_initialReceivedText)
                        ? _total.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                        : _initialReceivedText.Trim();
                    _cashWasInitialized = true;
                }

                ConfirmButton.Focus();
            }
            else if (mode == "Card")
            {
                ConfirmButton.Focus();
            }
            else if (mode == "Mixed")
            {
                // Selecting all lets the first keystroke replace the cash amount; the status is
                // refreshed because the boxes may already hold values.
                MixedCashBox.Focus();
                MixedCashBox.SelectAll();
                UpdateMixedStatus();
            }
        }

        /// <summary>
        /// Pressing Return in the cash box fills the card box with what is left: target =
        /// min(received, total), or the total, minus cash, floored at zero. Example: total 300, no
        /// received text, cash 120 gives card 180.00; cash 350 gives 0.00.
        /// </summary>
        private void MixedCashBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than Return leaves the event alone.
            if (e.Key != Key.Return && e.Key != Key.Return)
                return;
            if (!TryParseMoney(MixedCashBox.Text, out decimal cash) || cash < 0)
            {
                ErrorText.Text = "Введіть коректну суму готівкою.";
                MixedCashBox.SelectAll();
                e.Handled = true;
                return;
            }
            decimal received = TryGetExplicitReceived(out decimal r)
                ? Math.Min(r, _total)
                : _total;
            decimal needCard = Math.Max(0m, received - cash);
            MixedCardBox.Text = Math.Round(needCard, 2).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
            ConfirmButton.Focus();
            e.Handled = true;
        }

        private void PaymentField_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!this.IsLoaded) return;
            if (_mode == "Cash")
            {
                if (TryParseMoney(CashReceivedBox.Text, out decimal received) && received >= 0)
                {
                    // Change is only the excess over the total, e.g. received 500 for a total of
                    // 432.10 gives 67.90; an underpayment shows 0.00, not a negative value.
                    ChangeAmount = received > _total ? Math.Round(received - _total, 2) : 0m;
                    ChangeText.Text = ChangeAmount.ToString("N2") + " грн";
                }
                else
                {
                    ChangeAmount = 0m;
                    ChangeText.Text = "—";
                }
            }
            else if (_mode == "Mixed")
            {
                UpdateMixedStatus();
            }
        }

        /// <summary>
        /// Compares cash + card with the target min(received, total), or the total when there is no
        /// received text. A difference under 0.005 counts as a match, and then any part of the
        /// total above the target is reported as unpaid. Example: total 500, received 300, cash
        /// 100, card 200 reports 300 paid now and 200 unpaid.
        /// </summary>
        private void UpdateMixedStatus()
        {
            if (!TryParseMoney(MixedCashBox.Text, out decimal cash)
                || !TryParseMoney(MixedCardBox.Text, out decimal card)
                || cash < 0 || card < 0)
            {
                MixedStatusText.Text = "Введіть суми готівкою та карткою.";
                return;
            }

            bool hasExplicitReceived = TryGetExplicitReceived(out decimal explicitReceived);
            if (!hasExplicitReceived && !string.IsNullOrWhiteSpace(_initialReceivedText))
            {
                MixedStatusText.Text = "Некоректна сума в полі «Отримано» на екрані продажу.";
                return;
            }

            decimal paidTotal = hasExplicitReceived
                ? Math.Min(explicitReceived, _total)
                : _total;

            decimal mixedEntered = Math.Round(cash + card, 2);
            decimal remaining = Math.Round(paidTotal - mixedEntered, 2);

            if (Math.Abs(remaining) < 0.005m)
            {
                decimal unpaid = Math.Round(_total - paidTotal, 2);
                MixedStatusText.Text = unpaid > 0.004m
                    ? "Оплачено зараз: " + paidTotal.ToString("N2") + " грн; неоплачено: " + unpaid.ToString("N2") + " грн."
                    : "Сума збігається.";
            }
            else
            {
                MixedStatusText.Text = "Залишилось розподілити: " + remaining.ToString("N2") + " грн";
            }
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            // Outputs are reset before validation, so a rejected attempt leaves an empty Payments
            // list and zero amounts.
            Payments = new List<Payment>();
            ChangeAmount = 0m;
            OutstandingAmount = 0m;

            if (_mode == "Cash")
            {
                if (!TryParseMoney(CashReceivedBox.Text, out decimal cashReceived) || cashReceived < 0)
                {
                    ErrorText.Text = "Введіть коректну суму готівки.";
                    CashReceivedBox.Focus();
                    CashReceivedBox.SelectAll();
                    return;
                }

                // Cash counts toward the total up to the total itself; the excess becomes change
                // and any shortfall is outstanding. Example: total 200, cash 150 gives a payment
                // of 150 and 50 outstanding.
                decimal cashApplied = Math.Min(cashReceived, _total);
                // The 0.004 threshold skips amounts that would round to 0.00, so no zero payment
                // is recorded.
                if (cashApplied > 0.004m)
                {
                    Payments.Add(new Payment
                    {
                        PaymentType = "Cash",
                        Amount = Math.Round(cashApplied, 2)
                    });
                }

                OutstandingAmount = Math.Round(_total - cashApplied, 2);
                ChangeAmount = cashReceived > _total ? Math.Round(cashReceived - _total, 2) : 0m;
            }
            else if (_mode == "Card")
            {
                decimal cardReceived;
                // Card takes min(received, total), or the full total when no received text was
                // given; card payments never produce change.
                if (TryGetExplicitReceived(out decimal explicitReceived))
                {
                    if (explicitReceived < 0)
                    {
                        ErrorText.Text = "Сума «Отримано» не може бути від'ємною.";
                        return;
                    }
                    cardReceived = Math.Min(explicitReceived, _total);
                }
                else if (!string.IsNullOrWhiteSpace(_initialReceivedText))
                {
                    ErrorText.Text = "Введіть коректну суму в полі «Отримано» на екрані продажу.";
                    return;
                }
                else
                {
                    cardReceived = _total;
                }

                if (cardReceived > 0.004m)
                {
                    Payments.Add(new Payment
                    {
                        PaymentType = "Card",
                        Amount = Math.Round(cardReceived, 2)
                    });
                }

                OutstandingAmount = Math.Round(_total - cardReceived, 2);
            }
            else
            {
                if (!TryParseMoney(MixedCashBox.Text, out decimal mixedCash)
                    || !TryParseMoney(MixedCardBox.Text, out decimal mixedCard))
                {
                    ErrorText.Text = "Введіть коректні суми готівки та картки.";
                    MixedCashBox.Focus();
                    MixedCashBox.SelectAll();
                    return;
                }

                if (mixedCash < 0 || mixedCard < 0)
                {
                    ErrorText.Text = "Суми оплат не можуть бути від'ємними.";
                    return;
                }

                decimal mixedEntered = Math.Round(mixedCash + mixedCard, 2);
                decimal paymentSum;
                if (TryGetExplicitReceived(out decimal mixedReceived))
                {
                    if (mixedReceived < 0)
                    {
                        ErrorText.Text = "Сума «Отримано» не може бути від'ємною.";
                        return;
                    }
                    paymentSum = Math.Round(Math.Min(mixedReceived, _total), 2);
                    // Rounded sums must match exactly, so even a 0.01 difference is rejected. In
                    // mixed mode cash is not capped and no change is computed.
                    if (mixedEntered != paymentSum)
                    {
                        ErrorText.Text = "Готівка + картка повинні дорівнювати сумі «Отримано»: " + paymentSum.ToString("N2") + " грн.";
                        return;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_initialReceivedText))
                {
                    ErrorText.Text = "Введіть коректну суму в полі «Отримано» на екрані продажу.";
                    return;
                }
                else if (mixedEntered != Math.Round(_total, 2))
                {
                    ErrorText.Text = "Готівка + картка повинні дорівнювати сумі чека.";
                    return;
                }

                if (mixedCash > 0.004m)
                {
                    Payments.Add(new Payment
                    {
                        PaymentType = "Cash",
                        Amount = Math.Round(mixedCash, 2)
                    });
                }

                if (mixedCard > 0.004m)
                {
                    Payments.Add(new Payment
                    {
                        PaymentType = "Card",
                        Amount = Math.Round(mixedCard, 2)
                    });
                }

                // Non-zero only when the received amount was below the total, since the entered
                // sum must equal either the capped received amount or the total.
                OutstandingAmount = Math.Round(_total - mixedEntered, 2);
            }

            CompleteDialog(true);
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not opened
        /// with ShowDialog; in that case the window is simply closed.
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

        /// <summary>
        /// Returns false both for blank text and for text that does not parse; callers tell these
        /// apart by checking _initialReceivedText again.
        /// </summary>
        private bool TryGetExplicitReceived(out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(_initialReceivedText))
                return false;
            return TryParseMoney(_initialReceivedText, out value);
        }

        /// <summary>
        /// Removes spaces and turns commas into dots, then parses with the invariant culture.
        /// Example: "1 234,50" becomes "1234.50", which parses to 1234.50, while "1,234.50" becomes
        /// "1.234.50" and fails.
        /// </summary>
        private static bool TryParseMoney(string text, out decimal value)
        {
            string normalized = (text ?? string.Empty)
                .Trim()
                .Replace(" ", string.Empty)
                .Replace(',', '.');

            return decimal.TryParse(
                normalized,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
