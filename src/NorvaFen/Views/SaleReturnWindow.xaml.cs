/*
 * Lets the user choose how much of each line of a past sale to return, shows the refund total, and
 * posts the return. Before posting it works out whether the original sale went through CheckBox or
 * the MINI-T400ME device, and refuses to continue if the fiscal state or settings would let stock,
 * cash and fiscal records drift apart. The refund split comes from ReturnPaymentWindow. The return
 * is then saved locally, and only after that is it fiscalized through the matching channel. Two
 * flags, _postingReturn and _dialogCompletionStarted, are shared by the posting, cancel and close
 * paths to block double posting and double closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorvaFen.Data;
using NorvaFen.Infrastructure;
using NorvaFen.Models;
using NorvaFen.Security;

namespace NorvaFen.Views;

public partial class SaleReturnWindow : Window
{
    /// <summary>
    /// The sale being returned; its Id keys every repository lookup in this window.
    /// </summary>
    private readonly Sale _sale;
    private readonly User _user;
    private readonly ReturnRepository _repo = new();
    private readonly FiscalRepository _fiscalRepo = new();
    private readonly FiscalReceiptProcessor _fiscalProcessor = new();
    private readonly CheckBoxSettingsService _checkBoxSettings = new();
    private readonly MiniT400SettingsService _miniT400Settings = new();
    private readonly MiniT400Repository _miniT400Repository = new();
    private readonly MiniT400Service _miniT400Service = new();
    private readonly CashRepository _cashRepository = new();
    /// <summary>
    /// True from the moment posting starts until the local post fails or the finally block runs
    /// with the window still open; while set, Post and Cancel do nothing.
    /// </summary>
    private bool _postingReturn;
    /// <summary>
    /// Set once by CompleteDialog and never cleared; after that Post is ignored and the finally
    /// block no longer re-enables the buttons.
    /// </summary>
    private bool _dialogCompletionStarted;

    public SaleReturnWindow(Sale sale, User user)
    {
        _sale = sale;
        _user = user;
        // The permission check runs before InitializeComponent and before any returnable items are
        // loaded.
        PermissionService.Demand(_user, "sales.return", "оформлення повернення продажу");

        InitializeComponent();
        TitleText.Text = "Повернення з чека " + sale.Number;
        // The customer name and its " · " separator are appended only when the name is not blank.
        MetaText.Text = sale.CreatedAt.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(sale.CustomerName) ? "" : " · " + sale.CustomerName);
        // The grid edits these SaleReturnItem objects in place; Recalc and PostButton_OnClick read
        // quantities straight from them.
        ItemsGrid.ItemsSource = _repo.GetReturnableItems(sale.Id);
        Recalc();
    }

    private void ItemsGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding fires before the edited value reaches the item, so clamping and
        // recalculating are deferred at Background priority until the binding has committed it.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (e.Row.Item is SaleReturnItem it)
            {
                // Keeps Quantity between 0 and AvailableToReturn; for example, typing 5 when 3 are
                // available leaves 3.
                if (it.Quantity < 0) it.Quantity = 0;
                if (it.Quantity > it.AvailableToReturn) it.Quantity = it.AvailableToReturn;
            }
            Recalc();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void AllButton_OnClick(object sender, RoutedEventArgs e)
    {
        foreach (SaleReturnItem it in ItemsGrid.ItemsSource)
            it.Quantity = System.Math.Max(0m, it.AvailableToReturn);
        Recalc();
    }

    /// <summary>
    /// Adds up each line's refund, each rounded to 2 decimals, writes the total to TotalText and
    /// returns it. The full-return test uses SoldQuantity minus AlreadyReturnedQuantity, not
    /// AvailableToReturn.
    /// </summary>
    private decimal Recalc()
    {
        decimal total = 0m;

        foreach (SaleReturnItem it in ItemsGrid.ItemsSource)
        {
            decimal availableQty = it.SoldQuantity - it.AlreadyReturnedQuantity;
            decimal lineTotal;

            if (it.SoldQuantity <= 0m)
            {
                // Для послуг або позицій без кількості: клієнт повертає грошову суму.
                lineTotal = decimal.Round(it.Quantity * it.UnitPrice, 2);
            }
            else if (System.Math.Abs(it.Quantity - availableQty) < 0.0001m)
            {
                // Якщо це повне повернення того, що ще не повертали, беремо залишок оригінальної суми.
                // Це не дає 0.01 залишитися через округлення кількості/суми по рядку.
                lineTotal = decimal.Round(System.Math.Max(0m, it.OriginalLineTotal - it.AlreadyReturnedAmount), 2);
            }
            else
            {
                // Часткове повернення: пропорція від оригінальної суми рядка.
                lineTotal = decimal.Round(it.OriginalLineTotal / it.SoldQuantity * it.Quantity, 2);
            }

            total += lineTotal;
        }

        // N2 formats with the current culture's separators.
        TotalText.Text = total.ToString("N2") + " грн";
        return decimal.Round(total, 2);
    }

    private async void PostButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Stops a second click while a post is running, or after the dialog has begun closing.
        if (_postingReturn || _dialogCompletionStarted)
        {
            return;
        }

        // Only lines with a positive quantity are returned; zero-quantity rows are dropped here.
        List<SaleReturnItem> items = ItemsGrid.ItemsSource.Cast<SaleReturnItem>().Where(x => x.Quantity > 0m).ToList();
        if (items.Count == 0)
        {
            MessageBox.Show("Вкажіть кількість хоча б одного товару.");
            return;
        }

        // Recomputes the total from the grid so the amount passed to the payment window matches
        // what is posted.
        decimal total = Recalc();
        FiscalReceiptRecord? fiscal = _fiscalRepo.GetForSale(_sale.Id);
        // The original sale's fiscal records decide the channel: a CheckBox record means a
        // CheckBox return, a MINI-T400ME record means a device return, and neither means a
        // local-only return.
        bool mustFiscalizeReturn = fiscal != null;
        MiniT400ReceiptRecord? miniT400Sale = _miniT400Repository.GetForSale(_sale.Id);
        bool mustMiniT400FiscalizeReturn = miniT400Sale != null;

        if (mustFiscalizeReturn && mustMiniT400FiscalizeReturn)
        {
            MessageBox.Show(this,
                "Для цього продажу знайдені одночасно записи CheckBox і MINI-T400ME. NorvaFen не буде вгадувати, через який канал робити повернення, щоб не створити подвійний фіскальний документ.\n\nСпочатку перевірте історію фіскалізації вручну.",
                "Фіскалізація / повернення",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            return;
        }

        // Only a "Done" original receipt (case-insensitive) allows a device return; a null status
        // fails this test and is shown as "?".
        if (mustMiniT400FiscalizeReturn && !string.Equals(miniT400Sale!.Status, "Done", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "Початковий чек MINI-T400ME має стан «" + (miniT400Sale.Status ?? "?") + "».\n\nПовернення через РРО дозволене лише після підтвердженого Done. Якщо попередня спроба має NeedsReview — звірте паперовий/фіскальний чек на самому РРО.",
                "MINI-T400ME / повернення",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            return;
        }

        if (mustMiniT400FiscalizeReturn)
        {
            MiniT400Settings miniT400Settings;
            try
            {
                miniT400Settings = _miniT400Settings.Load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не вдалося прочитати налаштування MINI-T400ME.\n\n" + ex.Message, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!miniT400Settings.Enabled)
            {
                MessageBox.Show(this,
                    "Початковий продаж фіскалізований через MINI-T400ME. Увімкніть інтеграцію РРО, щоб повернення було проведене і локально, і у фіскальній пам’яті апарата.",
                    "MINI-T400ME / повернення",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return;
            }
        }

        // The same "Done" rule applies to the CheckBox original receipt.
        if (mustFiscalizeReturn && !string.Equals(fiscal!.Status, "Done", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "Початковий чек має незавершений стан ПРРО: «" + (fiscal.Status ?? "?") + "».\n\nСпочатку відкрийте Recovery Center і дозвірте початковий продаж. Після цього повторіть повернення.",
                "ПРРО / повернення",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            return;
        }

        CheckBoxSettings checkBoxSettings = _checkBoxSettings.Load();

        if (mustFiscalizeReturn && !checkBoxSettings.Enabled)
        {
            MessageBox.Show(this, "Початковий продаж уже фіскалізований. Щоб склад, каса та ПРРО не розійшлися, для його повернення потрібно увімкнути інтеграцію CheckBox.", "ПРРО / повернення", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        // With linked shifts, a fiscal return needs an open cash shift on the register the sale
        // was made on.
        if (mustFiscalizeReturn && checkBoxSettings.LinkCashAndFiscalShifts && _cashRepository.GetOpenShift(_sale.CashRegisterId) == null)
        {
            MessageBox.Show(this, "Увімкнено зв'язування касової та фіскальної зміни. Перед фіскальним поверненням відкрийте зміну у розділі «Фінанси».\n\nNorvaFen відкриє локальну й фіскальну зміни разом.", "ПРРО / зміна", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            return;
        }

        // The debt-return limit, and whether the sale has a customer, are passed to the payment
        // window to shape the refund options it offers.
        decimal debtLimit = _repo.GetDebtReturnLimit(_sale.Id);

        var window = new ReturnPaymentWindow(total, _sale.CustomerId != null, debtLimit)
        {
            Owner = this
        };

        // If the payment window is closed without confirming, nothing has been saved and the user
        // can adjust and retry.
        if (window.ShowDialog() != true)
        {
            return;
        }

        // This check runs after payments are chosen but before anything is saved, so rejecting a
        // Debt payment leaves no changes behind.
        if (mustMiniT400FiscalizeReturn && window.Payments.Any(x => string.Equals(x.PaymentType, "Debt", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this,
                "Для фіскального повернення MINI-T400ME не можна підміняти виплату покупцю операцією «Зменшення боргу». Оберіть готівку, картку або їх комбінацію.",
                "MINI-T400ME / повернення",
                MessageBoxButton.OK,
                MessageBoxImage.Exclamation);
            return;
        }

        // From here on, Cancel and a second Post are blocked until the local post fails or the
        // method finishes.
        _postingReturn = true;
        PostButton.IsEnabled = false;
        CancelButton.IsEnabled = false;

        // ret's Id, Number and TotalAmount are read only after PostReturn has been called.
        var ret = new SaleReturn
        {
            SaleId = _sale.Id,
            Items = items,
            Payments = window.Payments
        };

        try
        {
            _repo.PostReturn(ret, _user.Id, mustFiscalizeReturn, mustMiniT400FiscalizeReturn);
        }
        catch (Exception ex)
        {
            // The local post failed, so the buttons are restored and the window stays open for
            // another attempt.
            _postingReturn = false;
            PostButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            MessageBox.Show("Не вдалося провести повернення. Жодних змін не повинно бути збережено.\n\n" + ex.Message, "NorvaFen", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            if (mustMiniT400FiscalizeReturn)
            {
                MiniT400FiscalizationResult miniResult;
                try
                {
                    // The device call runs off the UI thread so the window stays responsive while
                    // it waits.
                    miniResult = await Task.Run(() => _miniT400Service.FiscalizeReturn(ret.Id));
                }
                catch (Exception ex)
                {
                    // After an exception, the stored return receipt status decides the message:
                    // NeedsReview forbids an automatic retry, any other state points to the device
                    // section.
                    MiniT400ReturnReceiptRecord? processed = _miniT400Repository.GetForReturn(ret.Id);
                    bool needsReview = processed != null && string.Equals(processed.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
                    miniResult = new MiniT400FiscalizationResult
                    {
                        ReturnId = ret.Id,
                        SaleId = ret.SaleId,
                        NeedsReview = needsReview,
                        Message = "Локальне повернення вже збережено. Не вдалося завершити зв’язок із MINI-T400ME: " + ex.Message + (needsReview
                            ? "\n\nСтан: NeedsReview — автоматичний повтор заборонено."
                            : "\n\nАпаратний документ залишився у безпечному стані для перевірки в розділі «РРО MINI-T400».")
                    };
                }

                string successPrefix = "Повернення " + ret.Number + " проведено локально на " + ret.TotalAmount.ToString("N2") + " грн.\n\n";
                // The icon is Information on success, Warning when review is needed, and
                // Information otherwise.
                MessageBox.Show(this, successPrefix + miniResult.Message, "MINI-T400ME / повернення", MessageBoxButton.OK,
                    miniResult.Success ? MessageBoxImage.Information : miniResult.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
                // The dialog closes with true whatever the device result, because the local return
                // is already saved.
                CompleteDialog(true);
                return;
            }

            if (!mustFiscalizeReturn)
            {
                MessageBox.Show("Повернення " + ret.Number + " проведено на " + ret.TotalAmount.ToString("N2") + " грн.", "NorvaFen");
                CompleteDialog(true);
                return;
            }

            try
            {
                // Exceptions from the CheckBox call are caught below and shown as a warning; they
                // do not undo the saved return.
                FiscalizationResult fiscalResult = await _fiscalProcessor.TryFiscalizeReturnAsync(ret.Id, true);
                string successPrefix = "Повернення " + ret.Number + " проведено локально на " + ret.TotalAmount.ToString("N2") + " грн.\n\n";
                MessageBox.Show(this, successPrefix + fiscalResult.Message, "ПРРО / повернення", MessageBoxButton.OK,
                    fiscalResult.IsFiscalized ? MessageBoxImage.Information : fiscalResult.NeedsReview ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
            catch (Exception fiscalEx)
            {
                MessageBox.Show(this,
                    "Повернення " + ret.Number + " вже проведено локально на " + ret.TotalAmount.ToString("N2") + " грн.\n\nНе вдалося завершити зв’язок із CheckBox: " + fiscalEx.Message + "\n\nПеревірте документ у ПРРО Recovery Center.",
                    "ПРРО / повернення",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // As with the device path, the dialog closes with true after any CheckBox outcome.
            CompleteDialog(true);
        }
        finally
        {
            // This runs only if an exception left the method before CompleteDialog and the window
            // is still loaded; the buttons are re-enabled so the user is not stuck.
            if (!_dialogCompletionStarted && IsLoaded)
            {
                _postingReturn = false;
                PostButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Closes the window at most once. Setting DialogResult throws InvalidOperationException when
    /// the window was not opened with ShowDialog, and Close is used instead.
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

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Cancel is ignored while a return is being posted or fiscalized, so the window cannot
        // close in the middle of that work.
        if (_postingReturn)
        {
            return;
        }

        CompleteDialog(false);
    }
}
