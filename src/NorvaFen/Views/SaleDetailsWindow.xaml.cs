/*
 * Shows one sale's header, items and payments, and for a narrow set of sales lets a user with the
 * sales.change_payment right swap its single payment between Cash and Card. Render builds the
 * whole view from _sale and decides whether the swap button appears. ChangePaymentButton_OnClick
 * checks the right again, asks for confirmation and saves through SaleRepository. It then reloads
 * the sale by Id and calls Render again, so the button text and visibility follow the new payment.
 */
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;
using System;
using System.Windows;

namespace NorvaFen.Views
{
    public partial class SaleDetailsWindow : Window
    {
        private readonly SaleRepository _repository = new SaleRepository();
        private readonly User _currentUser;
        /// <summary>
        /// Replaced by a fresh copy from the repository after a successful payment change.
        /// </summary>
        private Sale _sale;

        public SaleDetailsWindow(Sale sale, User currentUser = null)
        {
            _sale = sale;
            _currentUser = currentUser;
            InitializeComponent();
            Render();
        }

        private void Render()
        {
            var sale = _sale;
            NumberText.Text = sale.Number;
            // The optional parts (customer, return, PRRO and MINI-T400 status) are added only when
            // their text is not blank, each after a " · " separator.
            MetaText.Text = sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + " · " + sale.CreatedByName +
                (string.IsNullOrWhiteSpace(sale.CustomerName) ? "" : " · " + sale.CustomerName) + " · " + sale.Status +
                (string.IsNullOrWhiteSpace(sale.ReturnStatus) ? "" : " · " + sale.ReturnStatus + " " + sale.ReturnedAmount.ToString("N2") + " грн") +
                (string.IsNullOrWhiteSpace(sale.FiscalStatus) ? "" : " · ПРРО: " + sale.FiscalStatusDisplay) +
                (string.IsNullOrWhiteSpace(sale.MiniT400Status)? "" : " · MINI-T400: " + sale.MiniT400StatusDisplay);

            TotalText.Text = sale.TotalAmount.ToString("N2") + " грн";
            ItemsGrid.ItemsSource = sale.Items;
            PaymentsList.ItemsSource = sale.Payments;

            // Окреме адміністративне право. Змінювати можна тільки чек з однією
            // проведеною оплатою Готівка/Картка; борг, повернені чеки, фіскалізовані чеки й складні оплати
            // залишаються у звичайному процесі повернення без змін.
            bool canChange = _currentUser != null
                && PermissionService.Has(_currentUser, "sales.change_payment")
                && sale.ReturnedAmount <= 0.004m
                && sale.Payments.Count == 1
                && string.IsNullOrWhiteSpace(sale.FiscalStatus)
                && string.IsNullOrWhiteSpace(sale.MiniT400Status)
                && (sale.Payments[0].PaymentType == "Cash" || sale.Payments[0].PaymentType == "Card");
            // A ReturnedAmount up to 0.004 is treated as zero, and when no user is passed in, the
            // button always stays collapsed.
            ChangePaymentButton.Visibility = canChange ? Visibility.Visible : Visibility.Collapsed;
            if (canChange)
                ChangePaymentButton.Content = sale.Payments[0].PaymentType == "Cash" ? "Змінити на Картку" : "Змінити на Готівку";
        }

        private void ChangePaymentButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The right is checked again at click time; Demand signals a refusal with
            // UnauthorizedAccessException, which is shown as a warning.
            try { PermissionService.Demand(_currentUser, "sales.change_payment", "зміна типу оплати проведеного продажу"); }
            catch (UnauthorizedAccessException ex)
            { MessageBox.Show(this, ex.Message, "Недостатньо прав", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Only a single payment can be swapped; with any other count the click does nothing.
            if (_sale.Payments.Count != 1) return;

            string current = _sale.Payments[0].PaymentType;
            string target = current == "Cash" ? "Card" : "Cash";
            string currentText = current == "Cash" ? "Готівка" : "Картка";
            string targetText = target == "Cash" ? "Готівка" : "Картка";
            // The confirmation defaults to No, so pressing Enter does not change the payment.
            var answer = MessageBox.Show(this,
                "Змінити тип оплати чека " + _sale.Number + " з «" + currentText + "» на «" + targetText + "»?\n\nТовари та сума продажу не зміняться.",
                "Виправлення типу оплати", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;

            try
            {
                // If the repository call or the reload fails, the error is shown and the window
                // keeps the sale as it was rendered before.
                _repository.ChangeSinglePaymentType(_sale.Id, target, _currentUser.Id);
                _sale = _repository.GetById(_sale.Id);
                Render();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
