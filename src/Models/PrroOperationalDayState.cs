/*
 * Models the operational-day view of fiscal profiles in a store. Each PrroDayProfileRow carries a
 * shift status string, fiscal-queue and preparation counters, an optional active service job and
 * preparation permissions, and derives flags and display strings from them.
 * PrroDayOperationsSnapshot aggregates a list of rows into counts, totals and a day-close check,
 * and PrroDayBulkPreparationResult tallies a bulk preparation pass. Status and day-state strings
 * are matched exactly and case-sensitively, so unrecognized values fall through to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models
{
    public sealed class PrroDayProfileRow
    {
        public long StoreId { get; set; }
        public long FiscalProfileId { get; set; }
        public string FiscalProfileName { get; set; }
        public string FiscalNumber { get; set; }
        public long LegalEntityId { get; set; }
        public string LegalEntityName { get; set; }
        public string ShiftStatus { get; set; }
        public DateTime? OpenedAt { get; set; }
        public DateTime? LastXReportAt { get; set; }

        /// <summary>
        /// The counters are plain values set from outside. Nothing here checks that they agree with
        /// each other, for example that RunnableFiscalJobs does not exceed UnfinishedFiscalJobs.
        /// </summary>
        public int RunnableFiscalJobs { get; set; }
        public int UnfinishedFiscalJobs { get; set; }
        public int PendingWithoutFrozenPayload { get; set; }
        public int PendingWithoutReadyEnvelope { get; set; }
        public int SendingFiscalJobs { get; set; }
        public int ErrorFiscalJobs { get; set; }
        public int NeedsReviewFiscalJobs { get; set; }
        public int OpenSagas { get; set; }
        public int PreparationWaiting { get; set; }
        public int PreparationBlocked { get; set; }
        public int PreparationNeedsReview { get; set; }
        public int AcquiringAttention { get; set; }
        public long? ActiveServiceJobId { get; set; }
        public string ActiveServiceOperation { get; set; }
        public string ActiveServiceStatus { get; set; }

        public bool CanPrepareOpenShift { get; set; }
        public bool CanPrepareXReport { get; set; }
        public bool CanPrepareZReport { get; set; }
        public string DayState { get; set; }
        public string BlockReason { get; set; }

        public bool IsShiftOpen
        {
            get { return string.Equals(ShiftStatus, "Open", StringComparison.Ordinal); }
        }
        public bool IsShiftClosed
        {
            get { return string.Equals(ShiftStatus, "Closed", StringComparison.Ordinal); }
        }
        public bool HasActiveService
        {
            get { return ActiveServiceJobId.HasValue; }
        }
        /// <summary>
        /// Only the listed counters count as unfinished work. RunnableFiscalJobs,
        /// SendingFiscalJobs, ErrorFiscalJobs, NeedsReviewFiscalJobs and the PendingWithout
        /// counters are not read, so a row with only ErrorFiscalJobs at 2 and the rest at zero
        /// reports no unfinished work.
        /// </summary>
        public bool HasUnfinishedWork
        {
            get
            {
                return UnfinishedFiscalJobs > 0
                    || OpenSagas > 0
                    || PreparationWaiting > 0
                    || PreparationBlocked > 0
                    || PreparationNeedsReview > 0
                    || AcquiringAttention > 0;
            }
        }
        public bool HasAttention
        {
            get { return string.Equals(DayState, "Attention", StringComparison.Ordinal); }
        }
        /// <summary>
        /// All three conditions must hold. A row whose status is "Opening" is neither open nor
        /// closed, so it never needs opening by this rule.
        /// </summary>
        public bool NeedsOpenToProcess
        {
            get { return IsShiftClosed && HasUnfinishedWork && CanPrepareOpenShift; }
        }
        public string ShiftDisplay
        {
            get
            {
                // "Closed", null and any unrecognized status all reach the default closed label. A
                // status such as "Unknown" therefore displays as closed even though IsShiftClosed
                // is false for it.
                switch (ShiftStatus)
                {
                    case "Open":
                        return Infrastructure.LocalizationService.T("Відкрита");
                    case "Opening":
                        return Infrastructure.LocalizationService.T("Відкривається");
                    case "Closing":
                        return Infrastructure.LocalizationService.T("Закривається");
                    case "NeedsReview":
                        return Infrastructure.LocalizationService.T("Потрібна звірка");
                    default:
                        return Infrastructure.LocalizationService.T("Закрита");
                }
            }
        }
        public string FiscalQueueDisplay
        {
            get
            {
                // Runnable 2, unfinished 5, envelope 1 and payload 0 give "ready 2 / unfinished 5
                // / envelope 1". The envelope and payload parts appear only when their counts are
                // positive.
                return "ready " + RunnableFiscalJobs.ToString() +
                    " / unfinished " + UnfinishedFiscalJobs.ToString() +
                    (PendingWithoutReadyEnvelope > 0 ? " / envelope " + PendingWithoutReadyEnvelope.ToString() : string.Empty) +
                    (PendingWithoutFrozenPayload > 0 ? " / payload " + PendingWithoutFrozenPayload.ToString() : string.Empty);
            }
        }
        public string SagaDisplay
        {
            get { return "saga " + OpenSagas.ToString() + (AcquiringAttention > 0 ? " / acquiring " + AcquiringAttention.ToString() : string.Empty); }
        }
        public string PreparationDisplay
        {
            get
            {
                return "wait " + PreparationWaiting.ToString() +
                    " / blocked " + PreparationBlocked.ToString() +
                    " / review " + PreparationNeedsReview.ToString();
            }
        }
        public string ServiceDisplay
        {
            get
            {
                // Shows a dash when there is no active service job. Otherwise a missing operation
                // or status falls back to "Service" or "?".
                if (!HasActiveService)
                    return "—";
                return (ActiveServiceOperation ?? "Service") + " / " + (ActiveServiceStatus ?? "?");
            }
        }
        public string DayStateDisplay
        {
            get
            {
                // A null or unrecognized DayState reaches the default label, so a row with no day
                // state displays as closed and clean.
                switch (DayState)
                {
                    case "Attention":
                        return Infrastructure.LocalizationService.T("Потрібна увага");
                    case "Transition":
                        return Infrastructure.LocalizationService.T("Перехід зміни");
                    case "ReadyForZ":
                        return Infrastructure.LocalizationService.T("Готово до Z");
                    case "OpenWorking":
                        return Infrastructure.LocalizationService.T("В роботі");
                    case "ClosedWithWork":
                        return Infrastructure.LocalizationService.T("Закрито · є робота");
                    default:
                        return Infrastructure.LocalizationService.T("Закрито · чисто");
                }
            }
        }
    }

    public sealed class PrroDayOperationsSnapshot
    {
        public long StoreId { get; set; }
        public List<PrroDayProfileRow> Profiles { get; set; } = new List<PrroDayProfileRow>();
        /// <summary>
        /// Each count is recomputed over Profiles on every read. Open and closed profiles can add
        /// up to fewer than the total, because transitional statuses count in neither.
        /// </summary>
        public int OpenProfiles { get { return Profiles.Count(x => x.IsShiftOpen); } }
        public int ClosedProfiles { get { return Profiles.Count(x => x.IsShiftClosed); } }
        public int AttentionProfiles { get { return Profiles.Count(x => x.HasAttention); } }
        public int ProfilesReadyForZ { get { return Profiles.Count(x => x.CanPrepareZReport); } }
        public int ProfilesNeedingOpen { get { return Profiles.Count(x => x.NeedsOpenToProcess); } }
        public int UnfinishedFiscalJobs { get { return Profiles.Sum(x => x.UnfinishedFiscalJobs); } }
        public int OpenSagas { get { return Profiles.Sum(x => x.OpenSagas); } }
        public bool DayCloseClean
        {
            // An empty list is never clean, because the Count check fails before All, which would
            // otherwise return true. Every profile must be exactly "Closed", have no unfinished
            // work, not be in the "Attention" state and have no active service job.
            get { return Profiles.Count > 0 && Profiles.All(x => x.IsShiftClosed && !x.HasUnfinishedWork && !x.HasAttention && !x.HasActiveService); }
        }
        public string Summary
        {
            get
            {
                return Infrastructure.LocalizationService.T("ПРРО ") + Profiles.Count.ToString() +
                    Infrastructure.LocalizationService.T(" · відкрито ") + OpenProfiles.ToString() +
                    Infrastructure.LocalizationService.T(" · увага ") + AttentionProfiles.ToString() +
                    " · fiscal unfinished " + UnfinishedFiscalJobs.ToString() +
                    " · saga " + OpenSagas.ToString();
            }
        }
        public string DayCloseSummary
        {
            get
            {
                // Chooses between the two localized messages solely by DayCloseClean.
                if (!DayCloseClean)
                    return Infrastructure.LocalizationService.T("Закриття дня ще не завершене: Z можна готувати лише для повністю чистих відкритих профілів.");
                return Infrastructure.LocalizationService.T("Операційний день локально чистий: усі Native ПРРО закриті, незавершених документів немає.");
            }
        }
    }

    /// <summary>
    /// Considered, Prepared and Skipped are set independently. Nothing checks that Prepared plus
    /// Skipped equals Considered, and Summary prints whatever they hold.
    /// </summary>
    public sealed class PrroDayBulkPreparationResult
    {
        public int Considered { get; set; }
        public int Prepared { get; set; }
        public int Skipped { get; set; }
        public List<string> Messages { get; set; } = new List<string>();
        public string Summary
        {
            get
            {
                return Infrastructure.LocalizationService.T("Підготовлено ") + Prepared.ToString() +
                    Infrastructure.LocalizationService.T(" · пропущено ") + Skipped.ToString() +
                    Infrastructure.LocalizationService.T(" · перевірено ") + Considered.ToString();
            }
        }
    }
}
