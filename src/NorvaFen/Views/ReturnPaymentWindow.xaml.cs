/*
 * Collects how a sale return amount is split between cash, card and debt reduction, and hands that
 * split back to the caller as Payments when the dialog closes with a true result. The constructor
 * prefills the whole total as cash. UpdateStatus shows the running sum and the remaining
 * difference as the boxes change, and OkButton_OnClick checks every amount before it builds the
 * payment list. All three boxes are parsed by the same TryAmount, so the live status and the final
 * check read numbers the same way.
 */
using NorvaFen.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace NorvaFen.Views
{
    public partial class ReturnPaymentWindow : Window
    {
        private readonly decimal _total;
        private readonly bool _hasCustomer;
        /// <summary>
        /// Upper bound for the Debt part, taken from the currentDebt constructor argument and
        /// checked in OkButton_OnClick with a 0.004 tolerance.
        /// </summary>
        private readonly decimal _debtLimit;

        /// <summary>
        /// Filled only on a successful OK, with one entry for each non-zero method in the order
        /// Cash, Card, Debt, and left empty after Cancel.
        /// </summary>
        public List<ReturnPayment> Payments { get; } = new List<ReturnPayment>();

        public ReturnPaymentWindow(decimal total, bool hasCustomer, decimal currentDebt)
        {
            _total = total;
            _hasCustomer = hasCustomer;
            _debtLimit = currentDebt;
            InitializeComponent();

            TotalText.Text = "До повернення: " + total.ToString("N2") + " грн";
            CashBox.Text = total.ToString("0.00");
            CardBox.Text = "0";
            DebtBox.Text = "0";
            DebtBox.IsEnabled = hasCustomer;
            DebtHintText.Text = hasCustomer
                ? "Максимально доступне зменшення боргу за цим чеком: " + currentDebt.ToString("N2") + " грн."
                : "Продаж не прив'язаний до клієнта — зменшення боргу недоступне.";
            UpdateStatus();
            Loaded += delegate { CashBox.Focus(); CashBox.SelectAll(); };
        }

        private void AmountBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            decimal cash;
            decimal card;
            decimal debt;
            // The null checks cover calls made before the text boxes and StatusText exist.
            // Example: with a total of 500, cash 300, card 150 and debt 0, the status shows 450
            // entered and a difference of 50.
            if (!TryAmount(CashBox == null ? null : CashBox.Text, out cash) || !TryAmount(CardBox == null ? null : CardBox.Text, out card) || !TryAmount(DebtBox == null ? null : DebtBox.Text, out debt))
            {
                if (StatusText != null) StatusText.Text = "Перевірте введені суми.";
                return;
            }
            decimal entered = cash + card + debt;
            if (StatusText != null) StatusText.Text = "Вказано: " + entered.ToString("N2") + " грн · різниця: " + (_total - entered).ToString("N2") + " грн";
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            decimal cash;
            if (!TryAmount(CashBox.Text, out cash) || cash < 0m)
            {
                MessageBox.Show("Перевірте суму готівки.");
                CashBox.Focus();
                CashBox.SelectAll();
                return;
            }

            decimal card;
            if (!TryAmount(CardBox.Text, out card) || card < 0m)
            {
                MessageBox.Show("Перевірте суму картки.");
                CardBox.Focus();
                CardBox.SelectAll();
                return;
            }

            decimal debt;
            if (!TryAmount(DebtBox.Text, out debt) || debt < 0m)
            {
                MessageBox.Show("Перевірте суму зменшення боргу.");
                DebtBox.Focus();
                DebtBox.SelectAll();
                return;
            }

            if (!_hasCustomer && debt > 0m)
            {
                MessageBox.Show("Зменшення боргу недоступне без клієнта.");
                return;
            }

            // Example: with a limit of 250.00, a debt of 250.003 is accepted but 250.01 is
            // rejected.
            if (debt > _debtLimit + 0.004m)
            {
                MessageBox.Show("Для цього чека можна зменшити борг максимум на " + _debtLimit.ToString("N2") + " грн.");
                return;
            }

            // Both sides are rounded to cents, so 60.004 cash plus 40 card passes for a 100.00
            // total.
            if (Math.Round(cash + card + debt, 2) != Math.Round(_total, 2))
            {
                MessageBox.Show("Сума способів повернення повинна дорівнювати " + _total.ToString("N2") + " грн.");
                return;
            }

            if (cash > 0m) Payments.Add(new ReturnPayment { PaymentType = "Cash", Amount = cash });
            if (card > 0m) Payments.Add(new ReturnPayment { PaymentType = "Card", Amount = card });
            if (debt > 0m) Payments.Add(new ReturnPayment { PaymentType = "Debt", Amount = debt });
            // Setting DialogResult closes the dialog and tells the caller it can read Payments.
            DialogResult = true;
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static bool TryAmount(string text, out decimal value)
        {
            // Spaces are removed and a comma becomes a dot before an invariant parse, so "1
            // 234,50" reads as 1234.50, while null becomes empty text and fails to parse.
            text = (text ?? "").Trim().Replace(" ", "").Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }
}
