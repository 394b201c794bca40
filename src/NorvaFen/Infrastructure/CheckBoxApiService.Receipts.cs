/*
 * Fiscalizes one receipt through Checkbox by signing in, reconciling or creating the receipt,
 * polling it to a final status and always signing out. A lookup by the given ID runs before any
 * POST, so a repeated call with the same ID reuses the existing receipt. The kind argument only
 * labels the log lines; any failure is logged in sanitized form and rethrown.
 */
using System;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed partial class CheckBoxApiService
    {
        private async Task<CheckBoxReceiptStatus> FiscalizeReceiptAsync(string receiptId, object payload, string kind)
        {
            ValidateConfiguration(requireCredentials: true);
            if (string.IsNullOrWhiteSpace(receiptId))
                throw new ArgumentException("Не вказано ID фіскального чека.", nameof(receiptId));

            string token = null;
            try
            {
                // The token stays null if sign-in throws, which keeps the finally block from
                // signing out a session that never opened.
                token = await SignInAsync().ConfigureAwait(false);
                // Повтор із тим самим request_id спершу дозвіряє чек у Checkbox, щоб не створити дублікат.
                var status = await TryGetReceiptAsync(token, receiptId.Trim()).ConfigureAwait(false);
                if (status == null)
                {
                    var created = await PostJsonAsync("receipts/sell", payload, token, licenseHeader: true).ConfigureAwait(false);
                    status = BuildReceiptStatus(created);
                }

                // Polls by the ID Checkbox reported, falling back to the trimmed caller ID when
                // that is blank.
                var finalStatus = await PollReceiptAsync(token, string.IsNullOrWhiteSpace(status.Id) ? receiptId.Trim() : status.Id, status).ConfigureAwait(false);
                Log("Receipt " + kind + ": status=" + (finalStatus.Status ?? string.Empty) + ", id=" + (finalStatus.Id ?? string.Empty) + ", fiscal_code=" + (finalStatus.FiscalCode ?? string.Empty));
                return finalStatus;
            }
            catch (Exception ex)
            {
                Log("Receipt " + kind + " failed: " + Sanitize(ex.Message));
                throw;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(token))
                    await TrySignOutAsync(token).ConfigureAwait(false);
            }
        }
    }
}
