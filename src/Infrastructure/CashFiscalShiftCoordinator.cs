/*
 * In both public methods, linked mode is checked first, and when it is off the cash repository
 * does the work with no CheckBox call. In linked mode, each call loads settings and secrets again
 * and builds a new CheckBox API service from them. It awaits the fiscal operation, then stores the
 * returned status against the local shift id through the fiscal repository. The caller gets a
 * ShiftCoordinationResult with the local shift, the fiscal status, a localized message and an
 * optional warning. Refusals raise InvalidOperationException, while a failure to store the fiscal
 * link only fills Warning.
 */
using System;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Opens and closes the local cash shift, and in linked mode (CheckBox on with "link cash and
    /// fiscal shifts") the CheckBox fiscal shift together with it: the fiscal shift is opened
    /// first and the local one only after CheckBox confirms; on closing, the shift's fiscal queue
    /// must be empty, CheckBox is closed first and the local shift after it.
    /// </summary>
    public sealed class CashFiscalShiftCoordinator
    {
        private readonly CashRepository _cash = new CashRepository();
        private readonly CheckBoxSettingsService _settingsService = new CheckBoxSettingsService();
        private readonly FiscalRepository _fiscal = new FiscalRepository();

        /// <summary>
        /// True only when settings load, CheckBox is enabled and linking is on. A load exception is
        /// logged and counts as unlinked, so both methods fall back to local-only work.
        /// </summary>
        public bool IsLinkedModeEnabled()
        {
            try
            {
                CheckBoxSettings settings = _settingsService.Load();
                return settings != null && settings.Enabled && settings.LinkCashAndFiscalShifts;
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("cash-fiscal-shift-mode", ex);
                return false;
            }
        }

        public async Task<ShiftCoordinationResult> OpenAsync(long registerId, decimal openingBalance, long userId)
        {
            if (!IsLinkedModeEnabled())
            {
                // The result's LocalShift is read again from the repository after the shift is
                // opened.
                _cash.OpenShift(registerId, openingBalance, userId);
                return new ShiftCoordinationResult
                {
                    LocalShift = _cash.GetOpenShift(registerId),
                    LinkedMode = false,
                    Message = LocalizationService.T("Касову зміну відкрито.")
                };
            }
            // This check runs before CheckBox is called, so an already open local shift never
            // causes a fiscal shift to be opened.
            if (_cash.GetOpenShift(registerId) != null)
                throw new InvalidOperationException("Касова зміна вже відкрита.");

            CheckBoxSettings settings = _settingsService.Load();
            var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
            CheckBoxConnectionStatus status = await api.OpenShiftAsync();
            // A null status or one without an open shift stops here, before any local change.
            // CheckBox's own message, if any, is added after a blank line.
            if (status == null || !status.HasOpenShift)
                throw new InvalidOperationException("CheckBox не підтвердив відкриття фіскальної зміни. Локальну зміну не відкрито."
                    + (string.IsNullOrWhiteSpace(status?.Message) ? string.Empty : "\n\n" + status.Message));

            // The new local shift id is the key that UpsertShift uses to link the fiscal shift
            // record.
            long localId = _cash.OpenShift(registerId, openingBalance, userId);
            string warning = null;
            try
            {
                // If this fails, both shifts stay open and only the warning below reports the
                // missing link.
                _fiscal.UpsertShift(status, localId);
            }
            catch (Exception ex)
            {
                // Both shifts are open at this point; a failed link is reported, not rolled back.
                DiagnosticsService.WriteOperationalLog("cash-fiscal-shift-link", ex);
                warning = LocalizationService.T("Обидві зміни відкрито, але зв’язок фіскальної зміни з локальною не збережено: ") + ex.Message;
            }
            return new ShiftCoordinationResult
            {
                LocalShift = _cash.GetOpenShift(registerId),
                FiscalStatus = status,
                LinkedMode = true,
                Warning = warning,
                Message = LocalizationService.T("Фіскальну зміну CheckBox і локальну касову зміну відкрито.")
            };
        }

        public async Task<ShiftCoordinationResult> CloseAsync(long registerId, decimal actualBalance, long userId)
        {
            if (!IsLinkedModeEnabled())
            {
                return new ShiftCoordinationResult
                {
                    LocalShift = _cash.CloseShift(registerId, actualBalance, userId),
                    LinkedMode = false,
                    Message = LocalizationService.T("Касову зміну закрито.")
                };
            }
            CashShift shift = _cash.GetOpenShift(registerId);
            if (shift == null) throw new InvalidOperationException("Відкритої касової зміни немає.");
            // The queue is matched by this shift's id, register and opening time. Any nonzero
            // Total, such as one pending receipt, stops the close before CheckBox is contacted.
            FiscalShiftBlockingSummary blocking = _fiscal.GetBlockingSummaryForLocalShift(shift.Id, registerId, shift.OpenedAt);
            if (blocking.Total > 0)
                throw new InvalidOperationException("Зміну не закрито: у фіскальній черзі цієї зміни є " + blocking.Display
                    + ". Завершіть їх у центрі ПРРО, а потім закрийте зміну.");

            CheckBoxSettings settings = _settingsService.Load();
            var api = new CheckBoxApiService(settings, _settingsService.LoadSecrets());
            // If CloseShiftAsync throws, the exception leaves this method and the local shift
            // stays open.
            CheckBoxConnectionStatus status = await api.CloseShiftAsync();
            string warning = null;
            try
            {
                _fiscal.UpsertShift(status, shift.Id);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("cash-fiscal-shift-link", ex);
                // A failure to store the status gives only a warning, and the local close below
                // still runs.
                warning = LocalizationService.T("Стан фіскальної зміни не збережено локально: ") + ex.Message;
            }
            // The local close comes last, so it happens only after the CheckBox call has returned.
            CashShift closed = _cash.CloseShift(registerId, actualBalance, userId);
            return new ShiftCoordinationResult
            {
                LocalShift = closed,
                FiscalStatus = status,
                LinkedMode = true,
                Warning = warning,
                Message = LocalizationService.T("Фіскальну зміну CheckBox закрито, локальну касову зміну закрито.")
                    + (string.IsNullOrWhiteSpace(status?.Message) ? string.Empty : "\n" + status.Message)
            };
        }
    }
}
