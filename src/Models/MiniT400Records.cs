/*
 * Plain records of the MINI-T400ME work. They hold one queue row per sale and per return with
 * status, receipt numbers and error, and one job per product card of a posted purchase session.
 * They also hold a count summary of those jobs and the event data behind the status shown to the
 * cashier. Only MiniT400ProductJob and MiniT400ProductQueueSummary compute anything: localized
 * state text and a summary message.
 */
using System;

namespace OutPOSt.Models
{
    /// <summary>Durable MINI-T400ME queue row of one sale (mini_t400_receipts).</summary>
    public sealed class MiniT400ReceiptRecord
    {
        public long Id { get; set; }
        public long SaleId { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>Durable MINI-T400ME queue row of one return (mini_t400_return_receipts).</summary>
    public sealed class MiniT400ReturnReceiptRecord
    {
        public long Id { get; set; }
        public long ReturnId { get; set; }
        public long SaleId { get; set; }
        public string Status { get; set; }
        public long? ReceiptBefore { get; set; }
        public long? ReceiptAfter { get; set; }
        public string Error { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>One product card transfer of a posted purchase session (mini_t400_product_jobs).</summary>
    public sealed class MiniT400ProductJob
    {
        public long Id { get; set; }
        public long SessionId { get; set; }
        public string SessionNumber { get; set; }
        public long ProductId { get; set; }
        public string ProductName { get; set; }
        public string Generation { get; set; }
        public string RunDay { get; set; }
        public string DeviceKey { get; set; }
        public long? UserId { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// Kept in UTC.
        /// </summary>
        public DateTime NextAttemptUtc { get; set; }
        public string LastError { get; set; }

        /// <summary>
        /// Read-only aliases of the fields above; changes go through SessionNumber, ProductName,
        /// Attempts and LastError.
        /// </summary>
        public string Session => SessionNumber;
        public string Product => ProductName;
        public int TryCount => Attempts;
        public string Reason => LastError;
        /// <summary>
        /// Maps the four known statuses to localized text; any other status is shown as stored, and
        /// a null one as "—".
        /// </summary>
        public string State => Status switch
        {
            "Pending" => OutPOSt.Infrastructure.LocalizationService.T("Очікує"),
            "Confirmed" => OutPOSt.Infrastructure.LocalizationService.T("Підтверджено"),
            "Attention" => OutPOSt.Infrastructure.LocalizationService.T("Потрібна перевірка"),
            "Cancelled" => OutPOSt.Infrastructure.LocalizationService.T("Скасовано"),
            _ => Status ?? "—"
        };
    }

    /// <summary>
    /// Counts of product jobs in three groups, with a one-line text built from them.
    /// </summary>
    public sealed class MiniT400ProductQueueSummary
    {
        /// <summary>Today's unconfirmed jobs that the background worker retries.</summary>
        public int Pending { get; set; }
        /// <summary>Jobs that wait for an operator.</summary>
        public int Attention { get; set; }
        /// <summary>Unconfirmed jobs of earlier days; they resume only after an explicit retry.</summary>
        public int Older { get; set; }
        /// <summary>
        /// In UTC; Message converts it to local time and shows it only while Pending is above zero.
        /// </summary>
        public DateTime? NextAttemptUtc { get; set; }

        public string Message
        {
            get
            {
                // With all three counts at zero, only the all-transferred message is returned.
                if (Pending == 0 && Attention == 0 && Older == 0)
                    return OutPOSt.Infrastructure.LocalizationService.T("Усі товари передано в MINI.");
                // Otherwise all three counts are listed, zeros included; e.g. Pending 2, Attention
                // 0, Older 1 with a next attempt set gives 2, 0 and 1 followed by the local time
                // as HH:mm.
                return OutPOSt.Infrastructure.LocalizationService.T("Очікують: ") + Pending
                    + OutPOSt.Infrastructure.LocalizationService.T("; потребують перевірки: ") + Attention
                    + OutPOSt.Infrastructure.LocalizationService.T("; попередніх днів: ") + Older
                    + (Pending > 0 && NextAttemptUtc.HasValue
                        ? OutPOSt.Infrastructure.LocalizationService.T("; наступна спроба: ") + NextAttemptUtc.Value.ToLocalTime().ToString("HH:mm")
                        : string.Empty);
            }
        }
    }

    /// <summary>State of the background MINI-T400ME fiscal work shown to the cashier.</summary>
    public sealed class MiniT400BackgroundStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Nullable, so a status message need not refer to a sale.
        /// </summary>
        public long? SaleId { get; set; }
        public string Message { get; set; }
        public bool WaitingForDevice { get; set; }
        public bool RequiresAttention { get; set; }
    }
}
