/*
 * Opens and closes a local cash shift together with a Checkbox fiscal shift when the CheckBox
 * settings have both the integration and shift linking switched on; otherwise it only opens or
 * closes the local shift. OpenAsync and CloseAsync pass through one static gate and then run their
 * core methods, which reload settings on each call. Opening makes sure a fiscal shift is OPENED,
 * rejects one already tied to a local shift, then opens the local shift and records the link.
 * Closing processes pending receipts, refuses while fiscal documents are blocking, closes the
 * linked fiscal shift and only then closes the local one. Failures after Checkbox has changed
 * state ask for a retry, and the retry path picks up that state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Coordinates the local cash shift with the mandatory fiscal shift.
    /// Once the linked mode is enabled, the cashier opens/closes one shift and
    /// NorvaFen owns the matching Checkbox shift lifecycle.
    /// </summary>
    public sealed class CashFiscalShiftCoordinator
    {
        /// <summary>
        /// Static with a count of one, so it is shared by every coordinator instance and only one
        /// open or close runs at a time. Two concurrent opens therefore cannot both pass the "no
        /// local shift" check.
        /// </summary>
        private static readonly SemaphoreSlim ShiftGate = new SemaphoreSlim(1, 1);
        private readonly CashRepository _cash = new CashRepository();
        private readonly FiscalRepository _fiscal = new FiscalRepository();
        private readonly FiscalReceiptProcessor _processor = new FiscalReceiptProcessor();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();

        /// <summary>
        /// Uses the same condition as the core methods, read from freshly loaded settings.
        /// </summary>
        public bool IsLinkedModeEnabled()
        {
            CheckBoxSettings settings = _settingsService.Load();
            return settings.Enabled && settings.LinkCashAndFiscalShifts;
        }

        public async Task<ShiftCoordinationResult> OpenAsync(long cashRegisterId, decimal openingBalance, long userId)
        {
            // No cancellation token is passed, so a caller waits until any running open or close
            // finishes; the finally releases the gate even when the core method throws.
            await ShiftGate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await OpenCoreAsync(cashRegisterId, openingBalance, userId).ConfigureAwait(false);
            }
            finally
            {
                ShiftGate.Release();
            }
        }

        private async Task<ShiftCoordinationResult> OpenCoreAsync(long cashRegisterId, decimal openingBalance, long userId)
        {
            // Settings are read inside the gate, so a change in settings between calls takes
            // effect on the next call.
            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled || !settings.LinkCashAndFiscalShifts)
            {
                // No pre-check for an already open shift on this path; that case is left to
                // OpenShift.
                _cash.OpenShift(cashRegisterId, openingBalance, userId);
                return new ShiftCoordinationResult
                {
                    LinkedMode = false,
                    LocalShift = _cash.GetOpenShift(cashRegisterId),
                    Message = "Касову зміну NorvaFen відкрито."
                };
            }

            // Checked before any provider call, so an existing local shift never leads to a fiscal
            // shift being opened.
            if (_cash.GetOpenShift(cashRegisterId) != null)
            {
                throw new InvalidOperationException("Локальна касова зміна вже відкрита.");
            }

            var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
            CheckBoxConnectionStatus status;
            try
            {
                // An existing provider shift with a ShiftId is reused; a new one is requested only
                // when none is reported. This is what lets a retry after a failed local open
                // continue without opening a second fiscal shift.
                status = await api.GetStatusAsync().ConfigureAwait(false);
                if (status == null || string.IsNullOrWhiteSpace(status.ShiftId))
                {
                    status = await api.OpenShiftAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any provider error is wrapped here, and at this point nothing local has been
                // written.
                throw new InvalidOperationException(
                    "Локальну зміну не відкрито, тому що NorvaFen не зміг підтвердити фіскальну зміну Checkbox.\n\n" + ex.Message,
                    ex);
            }

            // A reported ShiftId is not enough; the state must be OPENED, ignoring case. For
            // example, a state of "OPENING" throws and shows "OPENING", while a null or blank
            // state is shown as "UNKNOWN".
            if (status == null || !string.Equals(status.ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Checkbox ще не підтвердив відкриття фіскальної зміни (стан: " +
                    (status == null || string.IsNullOrWhiteSpace(status.ShiftStatus) ? "UNKNOWN" : status.ShiftStatus) +
                    "). Локальну зміну не відкрито. Зачекайте кілька секунд і повторіть.");
            }

            FiscalShiftLinkRecord existingLink = _fiscal.GetShiftByProviderId(status.ShiftId);
            // A stored link record without a LocalCashShiftId does not block; UpsertShift below
            // attaches it to the new local shift.
            if (existingLink != null && existingLink.LocalCashShiftId.HasValue)
            {
                throw new InvalidOperationException(
                    "Активна зміна Checkbox уже прив'язана до локальної зміни NorvaFen #" +
                    existingLink.LocalCashShiftId.Value + ".\n\nНе створюю другий локальний зв'язок. Перевірте стан попередньої зміни у Фінансах / ПРРО.");
            }

            long localShiftId;
            try
            {
                // The fiscal shift is already open here, so a failure leaves it open, and the
                // message steers the cashier to retry rather than close it in Checkbox.
                localShiftId = _cash.OpenShift(cashRegisterId, openingBalance, userId);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Фіскальна зміна Checkbox уже відкрита, але локальну зміну NorvaFen відкрити не вдалося.\n\n" +
                    "Не закривайте Checkbox вручну: виправте локальну помилку і повторіть «Відкрити зміну» — NorvaFen повторно використає вже відкриту фіскальну зміну.\n\n" + ex.Message,
                    ex);
            }

            string warning = null;
            try
            {
                // Both shifts are open, so a failure to save the link only becomes a warning;
                // CloseCoreAsync can rebuild a missing link from the active Checkbox shift.
                _fiscal.UpsertShift(status, localShiftId);
            }
            catch (Exception ex)
            {
                warning = "Не вдалося записати локальний зв'язок зміни: " + ex.Message;
            }

            try
            {
                _fiscal.Audit(userId, "PRRO_LINKED_SHIFT_OPEN", status, "localCashShift=" + localShiftId);
            }
            catch
            {
                // The local and Checkbox finance source documents remain authoritative.
            }

            // The local shift is read again from the repository instead of being built from
            // localShiftId.
            return new ShiftCoordinationResult
            {
                LinkedMode = true,
                LocalShift = _cash.GetOpenShift(cashRegisterId),
                FiscalStatus = status,
                Warning = warning,
                Message = "Касову та фіскальну зміни відкрито і зв'язано."
            };
        }

        public async Task<ShiftCoordinationResult> CloseAsync(long cashRegisterId, decimal actualClosingBalance, long userId)
        {
            await ShiftGate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await CloseCoreAsync(cashRegisterId, actualClosingBalance, userId).ConfigureAwait(false);
            }
            finally
            {
                ShiftGate.Release();
            }
        }

        private async Task<ShiftCoordinationResult> CloseCoreAsync(long cashRegisterId, decimal actualClosingBalance, long userId)
        {
            // An open local shift is required in both modes and is checked before the settings are
            // loaded.
            CashShift localShift = _cash.GetOpenShift(cashRegisterId);
            if (localShift == null)
            {
                throw new InvalidOperationException("На цій касі немає відкритої локальної зміни.");
            }

            CheckBoxSettings settings = _settingsService.Load();
            if (!settings.Enabled || !settings.LinkCashAndFiscalShifts)
            {
                CashShift closedLocal = _cash.CloseShift(cashRegisterId, actualClosingBalance, userId);
                return new ShiftCoordinationResult
                {
                    LinkedMode = false,
                    LocalShift = closedLocal,
                    Message = "Касову зміну NorvaFen закрито."
                };
            }

            try
            {
                // Processes up to 50 pending receipts with force set. Its errors are swallowed so
                // the blocking check still runs against whatever state the queue is in.
                await _processor.ProcessPendingReceiptsAsync(50, force: true).ConfigureAwait(false);
            }
            catch
            {
                // The blocking summary is evaluated below even if the provider is temporarily unavailable.
            }

            // The summary is scoped to this shift by its id, register and opening time. Any
            // nonzero total stops the close before the fiscal shift is touched.
            FiscalShiftBlockingSummary blocking = _fiscal.GetBlockingSummaryForLocalShift(
                localShift.Id,
                localShift.CashRegisterId,
                localShift.OpenedAt);
            if (blocking.Total > 0)
            {
                throw new InvalidOperationException(
                    "Зміну не закрито: для неї є " + blocking.Display + ".\n\n" +
                    "Відкрийте Налаштування → ПРРО / CheckBox → Recovery Center, дозвірте документи й повторіть закриття. " +
                    "NorvaFen навмисно не формує Z-звіт, доки фіскальна черга не узгоджена.");
            }

            var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
            FiscalShiftLinkRecord link = _fiscal.GetShiftForLocalCashShift(localShift.Id);
            CheckBoxConnectionStatus status = null;
            // Recovery for a missing link: only the currently active Checkbox shift in state
            // OPENED is adopted. It is saved against this local shift and then read back.
            if (link == null)
            {
                CheckBoxConnectionStatus activeStatus = await api.GetStatusAsync().ConfigureAwait(false);
                if (activeStatus == null || string.IsNullOrWhiteSpace(activeStatus.ShiftId))
                {
                    throw new InvalidOperationException(
                        "Локальна зміна відкрита, але для неї немає збереженого зв'язку з Checkbox і активної фіскальної зміни не знайдено.\n\n" +
                        "NorvaFen не буде відкривати нову фіскальну зміну заднім числом. Перевірте ПРРО у Налаштуваннях перед закриттям.");
                }

                if (!string.Equals(activeStatus.ShiftStatus, "OPENED", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Активна зміна Checkbox має стан " + (activeStatus.ShiftStatus ?? "UNKNOWN") +
                        ". Дочекайтеся OPENED і повторіть.");
                }

                _fiscal.UpsertShift(activeStatus, localShift.Id);
                link = _fiscal.GetShiftForLocalCashShift(localShift.Id);
            }

            // This also covers an upsert that produced no readable link, or a link without a
            // provider shift id.
            if (link == null || string.IsNullOrWhiteSpace(link.ProviderShiftId))
            {
                throw new InvalidOperationException(
                    "Не вдалося визначити фіскальну зміну, пов'язану з локальною зміною #" + localShift.Id + ".");
            }

            // Queries the linked shift by its id, which may differ from the shift Checkbox
            // currently treats as active.
            status = await api.GetShiftStatusAsync(link.ProviderShiftId).ConfigureAwait(false);
            if (status == null)
            {
                throw new InvalidOperationException(
                    "Checkbox не повернув стан пов'язаної фіскальної зміни " + link.ProviderShiftId + ".");
            }

            // Nulls become an empty string, then the value is trimmed and upper-cased, so "
            // closing " compares as "CLOSING".
            string normalizedStatus = (status.ShiftStatus ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedStatus == "CLOSING")
            {
                // Waits for a close that is already in progress. A null result normalizes to empty
                // and falls through to the UNKNOWN error below.
                status = await api.WaitForShiftStatusAsync(link.ProviderShiftId, "CLOSED").ConfigureAwait(false);
                normalizedStatus = (status?.ShiftStatus ?? string.Empty).Trim().ToUpperInvariant();
            }

            if (normalizedStatus == "OPENED")
            {
                // CloseShiftAsync takes no shift id, so the active shift is first checked,
                // ignoring case, to be the linked one; otherwise a different fiscal shift could be
                // closed.
                CheckBoxConnectionStatus activeStatus = await api.GetStatusAsync().ConfigureAwait(false);
                if (activeStatus == null || !string.Equals(activeStatus.ShiftId, link.ProviderShiftId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Стан зміни розійшовся: локальна зміна #" + localShift.Id + " прив'язана до Checkbox " + link.ProviderShiftId +
                        ", але активною є інша або жодна зміна. Автоматичне закриття заблоковано.");
                }

                status = await api.CloseShiftAsync().ConfigureAwait(false);
                normalizedStatus = (status?.ShiftStatus ?? string.Empty).Trim().ToUpperInvariant();
            }

            // A shift that is already CLOSED skips straight past the close call. This is the retry
            // path after a failed local close, so no second close request is sent.
            if (normalizedStatus != "CLOSED")
            {
                throw new InvalidOperationException(
                    "Checkbox ще не підтвердив закриття фіскальної зміни (стан: " +
                    (string.IsNullOrWhiteSpace(normalizedStatus) ? "UNKNOWN" : normalizedStatus) +
                    "). Локальна зміна залишилась відкритою. Повторіть закриття після завершення операції ПРРО.");
            }

            string warning = null;
            try
            {
                // The fiscal shift is closed by now, so a failed mirror update is reported as a
                // warning and does not throw.
                _fiscal.UpsertShift(status, localShift.Id);
            }
            catch (Exception ex)
            {
                warning = "Фіскальну зміну закрито, але локальний mirror ПРРО не оновився: " + ex.Message;
            }

            CashShift closedLocalShift;
            try
            {
                // A failure here leaves the fiscal shift closed; a retry finds it CLOSED and only
                // repeats this local step.
                closedLocalShift = _cash.CloseShift(cashRegisterId, actualClosingBalance, userId);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Фіскальна зміна Checkbox уже закрита, але локальну зміну NorvaFen закрити не вдалося.\n\n" +
                    "Повторіть «Закрити зміну»: NorvaFen побачить уже закриту фіскальну зміну і завершить локальне закриття без повторного Z-звіту.\n\n" + ex.Message,
                    ex);
            }

            try
            {
                // Audit errors are ignored because both shifts are already closed.
                _fiscal.Audit(userId, "PRRO_LINKED_SHIFT_CLOSE", status, "localCashShift=" + localShift.Id);
            }
            catch
            {
                // Audit visibility only.
            }

            // The returned LocalShift is the value CloseShift returned, not a fresh read.
            return new ShiftCoordinationResult
            {
                LinkedMode = true,
                LocalShift = closedLocalShift,
                FiscalStatus = status,
                Warning = warning,
                Message = "Фіскальну та касову зміни коректно закрито."
            };
        }
    }
}
