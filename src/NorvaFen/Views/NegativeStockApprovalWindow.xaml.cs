/*
 * Modal dialog through which a user holding the "sales.negative_stock_override" permission
 * approves a sale that would take stock below zero by entering their PIN. The constructor fills
 * the approver list and a summary of the affected rows. Enter or the button runs Approve, which
 * throttles attempts per login, checks the PIN and the permission again, and sets ApprovedUser and
 * a true DialogResult on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorvaFen.Data;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views
{
    public partial class NegativeStockApprovalWindow : Window
    {
        /// <summary>
        /// Null until Approve succeeds; holds the user returned by PIN verification, not the list
        /// item.
        /// </summary>
        public User ApprovedUser { get; private set; }

        private readonly AuthRepository _auth = new AuthRepository();

        public NegativeStockApprovalWindow(NegativeStockEvaluation evaluation)
        {
            InitializeComponent();

            var repository = new UserRepository();
            // Keeps active users that reload by id and hold the override permission. The first is
            // preselected, so an empty list leaves nothing selected and Approve reports it.
            var approvers = repository.GetAll()
                .Where(x => x.IsActive)
                .Select(x => repository.GetById(x.Id))
                .Where(x => x != null && PermissionService.Has(x, "sales.negative_stock_override"))
                .ToList();

            ApproverBox.ItemsSource = approvers;
            ApproverBox.SelectedItem = approvers.FirstOrDefault();
            // One bullet line per restricted row. For example, stock 5 and sale 7 give "5 − 7 =
            // -2" followed by the unit name. A null evaluation yields empty text.
            DetailsBox.Text = string.Join(Environment.NewLine, (evaluation?.RestrictedRows ?? new List<NegativeStockEvaluationRow>()).Select(x =>
                "• " + x.ProductName + ": " + x.CurrentStock.ToString("0.###") + " − " + x.SaleQuantity.ToString("0.###") + " = " +
                x.ProjectedStock.ToString("0.###") + " " + x.UnitName));

            Loaded += (s, e) => PinBox.Focus();
        }

        private void ApproverBox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Guards against the event firing before PinBox is assigned.
            if (PinBox == null) return;
            ErrorText.Text = string.Empty;
            PinBox.Clear();
            PinBox.Focus();
        }

        private void PinBox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects the whole input chunk if any character is not a digit.
            if ((e.Text ?? string.Empty).Any(ch => !Char.IsDigit(ch)))
                e.Handled = true;
        }

        private void PinBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            Approve();
        }

        private void ApproveButton_OnClick(object sender, RoutedEventArgs e) => Approve();

        private void Approve()
        {
            ErrorText.Text = string.Empty;
            var approver = ApproverBox.SelectedItem as User;
            if (approver == null)
            {
                ErrorText.Text = "Немає активного користувача з правом підтвердження.";
                return;
            }

            if (!LoginAttemptGuard.CanAttempt(approver.Login, out var wait))
            {
                // The remaining wait is rounded up to whole seconds with a minimum of 1, so 2.1 s
                // shows as 3.
                ErrorText.Text = $"Забагато невдалих спроб. Спробуйте через {Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds))} с.";
                return;
            }

            var verified = _auth.VerifyPin(approver.Login, PinBox.Password);
            // A wrong PIN and a missing permission both count as failures against the selected
            // login.
            if (verified == null || !PermissionService.Has(verified, "sales.negative_stock_override"))
            {
                LoginAttemptGuard.RecordFailure(approver.Login);
                ErrorText.Text = "Невірний PIN або недостатньо прав.";
                PinBox.Clear();
                PinBox.Focus();
                return;
            }

            // Success clears that login's failure count before the dialog closes with a true
            // result.
            LoginAttemptGuard.Reset(approver.Login);
            ApprovedUser = verified;
            DialogResult = true;
            Close();
        }
    }
}
