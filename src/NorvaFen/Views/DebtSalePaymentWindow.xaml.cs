/*
 * Takes the part of a sale's total that is paid now in cash and by card, and books the rest as
 * debt for a customer, checking it against the customer's credit permission and limit. As the user
 * types, UpdateStatus recomputes the unpaid remainder and the debt the customer would carry
 * afterwards. Confirm checks the amounts again, then builds a Payment list of Cash, Card and Debt
 * entries and reads the due date. The caller reads Payments, DebtAmount and DueDate once the
 * dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Models;

namespace NorvaFen.Views
{
    public partial class DebtSalePaymentWindow : Window
    {
        private readonly decimal _total;
        private readonly Customer _customer;
        /// <summary>
        /// Set when the dialog starts to finish, so a second confirm or cancel click does nothing.
        /// </summary>
        private bool _dialogCompletionStarted;

        public DateTime? DueDate { get; private set; }
        public decimal DebtAmount { get; private set; }
        /// <summary>
        /// Stays empty unless a confirm succeeds, so a cancelled dialog leaves the caller with no
        /// payments.
        /// </summary>
        public List<Payment> Payments { get; private set; } = new List<Payment>();

        public DebtSalePaymentWindow(decimal total, Customer customer)
        {
            _total = total;
            _customer = customer;

            InitializeComponent();

            CustomerText.Text = customer.Name;
            TotalText.Text = total.ToString("N2") + " грн";
            CurrentDebtText.Text = customer.CurrentDebt.ToString("N2") + " грн";
            LimitText.Text = "Ліміт: " + customer.CreditLimitDisplay;
            // The default due date is 30 days from today. If the user clears the picker, DueDate
            // ends up null.
            DueDatePicker.SelectedDate = DateTime.Today.AddDays(30);

            // The first status update and focus wait for Loaded, because the text-changed handler
            // does nothing before then.
            Loaded += delegate
            {
                UpdateStatus();
                CashBox.Focus();
                CashBox.SelectAll();
            };
        }

        private void PaymentBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Text can change while the XAML is loading, before the window is loaded and other
            // controls are set. The Loaded handler runs the first update instead.
            if (IsLoaded)
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// Live preview only: text that fails to parse counts as zero, so nothing is flagged here.
        /// With a total of 1000, cash 300 and card 200, the debt shown is 500, and a current debt
        /// of 1200 shows 1700 afterwards. When the entry overpays, the debt shown is negative, but
        /// Math.Max keeps it from lowering the after-sale figure.
        /// </summary>
        private void UpdateStatus()
        {
            decimal cash;
            decimal card;
            if (!TryParseMoney(CashBox.Text, out cash))
            {
                cash = 0;
            }
            if (!TryParseMoney(CardBox.Text, out card))
            {
                card = 0;
            }

            DebtAmount = Decimal.Round(_total - cash - card, 2);
            DebtAmountText.Text = DebtAmount.ToString("N2") + " грн";
            decimal debtAfter = _customer.CurrentDebt + Math.Max(0m, DebtAmount);
            AfterDebtText.Text = "Борг після продажу: " + debtAfter.ToString("N2") + " грн" +
                (_customer.CreditLimit.HasValue ? " із ліміту " + _customer.CreditLimit.Value.ToString("N2") + " грн" : string.Empty);
        }

        private void ConfirmButton_OnClick(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;
            decimal cash;
            decimal card;

            if (!TryParseMoney(CashBox.Text, out cash))
            {
                ErrorText.Text = "Введіть коректну суму готівки.";
                CashBox.Focus();
                CashBox.SelectAll();
                return;
            }
            if (!TryParseMoney(CardBox.Text, out card))
            {
                ErrorText.Text = "Введіть коректну суму картки.";
                CardBox.Focus();
                CardBox.SelectAll();
                return;
            }
            // Negative values can get here because NumberStyles.Number accepts a leading sign.
            // Focus moves to the cash box first when both boxes are negative.
            if (cash < 0 || card < 0)
            {
                ErrorText.Text = "Суми не можуть бути від'ємними.";
                if (cash < 0)
                {
                    CashBox.Focus();
                    CashBox.SelectAll();
                }
                else
                {
                    CardBox.Focus();
                    CardBox.SelectAll();
                }
                return;
            }

            // The remainder is rounded to two decimals and must be above zero. A sale paid in full
            // now is rejected, because it is not a debt sale.
            decimal debt = Decimal.Round(_total - cash - card, 2);
            if (debt <= 0)
            {
                ErrorText.Text = "Для продажу в борг неоплачений залишок повинен бути більшим за 0 грн.";
                return;
            }
            if ((cash + card) > (_total + 0.004m))
            {
                ErrorText.Text = "Оплата зараз не може перевищувати суму чека.";
                CardBox.Focus();
                CardBox.SelectAll();
                return;
            }
            if (!_customer.CreditAllowed)
            {
                ErrorText.Text = "Для цього клієнта продаж у борг заборонено.";
                return;
            }
            // The limit check allows 0.004 of leeway. With a limit of 2000 and a current debt of
            // 1500, a debt of 500 passes and 500.01 fails. When no limit is set, any amount is
            // accepted.
            if (_customer.CreditLimit.HasValue && (_customer.CurrentDebt + debt) > (_customer.CreditLimit.Value + 0.004m))
            {
                ErrorText.Text = "Ліміт боргу буде перевищено.";
                return;
            }

            // A new list is built, and zero cash or card amounts are left out. The Debt entry is
            // always added, using the rounded remainder.
            Payments = new List<Payment>();
            if (cash > 0)
            {
                Payments.Add(new Payment { PaymentType = "Cash", Amount = cash });
            }
            if (card > 0)
            {
                Payments.Add(new Payment { PaymentType = "Card", Amount = card });
            }
            Payments.Add(new Payment { PaymentType = "Debt", Amount = debt });

            DebtAmount = debt;
            DueDate = DueDatePicker.SelectedDate;
            CompleteDialog(true);
        }

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not opened
        /// with ShowDialog. In that case Close is called so the window still shuts.
        /// </summary>
        private void CompleteDialog(bool result)
        {
            if (_dialogCompletionStarted)
            {
                return;
            }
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

        private static bool TryParseMoney(string text, out decimal value)
        {
            // Spaces are removed and commas become dots, so "1 250,50" and "1250.50" both parse as
            // 1250.50 under the invariant culture.
            string normalized = (text ?? string.Empty).Trim().Replace(" ", string.Empty).Replace(',', '.');
            return Decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            CompleteDialog(false);
        }
    }
}
