/*
 * Resolves the MINI-T400ME pending document queue from a UI action. When a specific document is
 * named and its stored status is NeedsReview, that document is first inspected. The operator then
 * either confirms its payments, or it is put back in the queue, or a message explains why neither
 * is possible. The recovery summary is then read, the operator is optionally asked to confirm, and
 * up to 20 pending documents are processed. Any note from the reconciliation step is prefixed to
 * whichever final message box appears, so both outcomes show in one dialog.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using OutPOSt.Data;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    internal static class MiniT400PendingQueueAction
    {
        /// <summary>
        /// preferredDocumentType selects RETURN case-insensitively; any other value, including
        /// null, is treated as SALE, and the type is ignored entirely when preferredLocalId is
        /// null.
        /// </summary>
        internal static async Task RunAsync(Window owner, User user, MiniT400Service service, bool askConfirmation, string preferredDocumentType = null, long? preferredLocalId = null)
        {
            // The permission check runs before any repository lookup, service call or dialog.
            PermissionService.Demand(user, "rro.minit400.manage", "завершення очікуючих чеків MINI-T400ME");
            // Set only by the NeedsReview branch below and prepended to the closing message box,
            // whichever one is shown.
            string reconciliationMessage = string.Empty;
            if (preferredLocalId.HasValue)
            {
                bool isReturn = string.Equals(preferredDocumentType, "RETURN", StringComparison.OrdinalIgnoreCase);
                MiniT400Repository repository = new MiniT400Repository();
                // A missing record gives null through ?., so the Status comparison is false and
                // the document is treated as not needing review.
                bool needsReview = isReturn
                    ? string.Equals(repository.GetForReturn(preferredLocalId.Value)?.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase)
                    : string.Equals(repository.GetForSale(preferredLocalId.Value)?.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);
                if (needsReview)
                {
                    // Inspection runs on a thread-pool task, and its result chooses among payment
                    // verification, a reset to pending, or an explanatory message.
                    MiniT400ReconcileResult inspection = await Task.Run(() => service.InspectNeedsReview(isReturn ? "RETURN" : "SALE", preferredLocalId.Value));
                    if (inspection.RequiresPaymentVerification)
                    {
                        MiniT400ReceiptPaymentVerification payments = MiniT400PaymentReviewWindow.Review(owner, inspection);
                        // Null means the operator cancelled the review window, so nothing is
                        // confirmed and the queue is not processed.
                        if (payments == null)
                        {
                            return;
                        }
                        await Task.Run(() => service.ConfirmNeedsReviewAsDone(isReturn ? "RETURN" : "SALE", preferredLocalId.Value, user.Id, payments));
                        reconciliationMessage = "Фактичні оплати поточного документа звірено з чеком; запис підтверджено без повторного друку.\n";
                    }
                    else if (inspection.SafeToRetry)
                    {
                        // Because the summary is read after this reset, the returned document is
                        // counted below and may be processed in this same run.
                        await Task.Run(() => service.ResetNeedsReviewToPending(isReturn ? "RETURN" : "SALE", preferredLocalId.Value));
                        reconciliationMessage = "Поточний документ безпечно повернуто в чергу для реального повтору.\n";
                    }
                    else
                    {
                        reconciliationMessage = "Поточний документ не можна повторити автоматично: " + inspection.Message + "\n";
                    }
                }
            }

            MiniT400RecoverySummary summary = service.GetRecoverySummary();
            // With nothing pending, only the information box is shown and processing is skipped,
            // whatever askConfirmation is.
            if (summary.PendingTotal <= 0)
            {
                MessageBox.Show(owner,
                    reconciliationMessage + "Очікуючих документів MINI-T400ME немає.\n\nЯкщо документ потребує перевірки, відкрийте MINI-T400 → Історія → Звірити. Невизначені результати не повторюються автоматично.",
                    "MINI-T400ME",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            // No is the default result, so anything but an explicit Yes cancels processing.
            if (askConfirmation && MessageBox.Show(
                owner,
                "Завершити очікуючі документи MINI-T400ME?\n\nУ черзі: " + summary.PendingTotal.ToString() +
                ". Буде послідовно оброблено до 20 документів. Документи з невизначеним результатом (NeedsReview) не повторюються.",
                "MINI-T400ME",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // The batch is capped at 20: with 35 pending, 20 are requested, and the remaining
            // count is re-read from a fresh summary afterwards rather than computed as 15.
            var results = await Task.Run(() => service.ProcessPendingDocuments(Math.Min(20, summary.PendingTotal)));
            // Success, NeedsReview and Blocked are tallied separately; the message of every
            // unsuccessful result is listed and switches the icon to Warning.
            MessageBox.Show(owner,
                reconciliationMessage + "Обробку черги MINI-T400ME завершено.\n\nОброблено: " + results.Count.ToString() +
                ". Успішно: " + results.Count(x => x.Success).ToString() +
                ". Потрібна перевірка: " + results.Count(x => x.NeedsReview).ToString() +
                ". Заблоковано: " + results.Count(x => x.Blocked).ToString() +
                ".\nЗалишилось очікуючих: " + service.GetRecoverySummary().PendingTotal.ToString() +
                (results.Any(x => !x.Success) ? "\n\n" + string.Join("\n", results.Where(x => !x.Success).Select(x => x.Message)) : string.Empty),
                "MINI-T400ME",
                MessageBoxButton.OK,
                results.Any(x => !x.Success) ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
