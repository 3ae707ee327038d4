/*
 * Offers to print an X report after a cash shift opens, or a Z report when it closes, on the
 * MINI-T400ME. The offer depends on the settings and on two permissions. On a Yes, printing starts
 * on a thread-pool task and the shift flow continues without waiting for it. A fire-and-forget
 * observer later logs the outcome and shows a warning if the print fails or throws. Errors raised
 * while offering are logged and shown the same way, and the notice routine catches and logs its
 * own errors.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using OutPOSt.Infrastructure;
using OutPOSt.Models;
using OutPOSt.Security;

namespace OutPOSt.Views
{
    internal static class MiniT400ShiftReportPrompt
    {
        internal static bool ShouldOffer(MiniT400Settings settings, User user, bool closing)
        {
            // closing selects the Z-report setting, otherwise the X-report setting; null settings
            // or a disabled device yield false before any permission is checked.
            return settings != null
                && settings.Enabled
                && (closing ? settings.AskZReportOnShiftClose : settings.AskXReportOnShiftOpen)
                && PermissionService.Has(user, "cash.shift")
                && PermissionService.Has(user, "rro.minit400.manage");
        }

        internal static bool ShouldPrintFromChoice(MiniT400Settings settings, User user, bool closing, MessageBoxResult choice)
        {
            // Printing needs both the offer conditions and an explicit Yes; No or any other result
            // prints nothing.
            return ShouldOffer(settings, user, closing) && choice == MessageBoxResult.Yes;
        }

        internal static void Offer(User user, Window owner, bool closing)
        {
            try
            {
                var settings = new MiniT400SettingsService().Load();
                if (!ShouldOffer(settings, user, closing))
                {
                    return;
                }
                string question = closing ? "Роздрукувати Z-звіт?" : "Роздрукувати X-звіт?";
                string details = closing
                        ? "\n\n«Так» запускає друк у фоні; касова зміна OutPOSt закривається без очікування апарата. Z-звіт закриває фіскальну зміну MINI-T400ME. Якщо друк не вдасться, перевірте й завершіть його вручну на апараті."
                        : "\n\nКасову зміну OutPOSt уже відкрито. «Так» запускає друк у фоні. X-звіт не закриває зміну апарата.";
                // No is the default button, so a hurried Enter does not start a print.
                MessageBoxResult choice = MessageBox.Show(owner, question + details, "MINI-T400ME", MessageBoxButton.YesNo,
                    closing ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No);
                if (!ShouldPrintFromChoice(settings, user, closing, choice))
                {
                    return;
                }
                // The manage permission is demanded once more right before the print is started.
                PermissionService.Demand(user, "rro.minit400.manage", question);
                // The print task starts here and is handed to the observer without being awaited,
                // so Offer returns while the report is still printing.
                ObserveBackgroundReportAsync(
                    PrintInBackgroundAsync(() => new MiniT400Service().PrintReport(closing)),
                    owner,
                    closing);
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("mini-shift-report", ex);
                ShowFailureNotice(owner, ex.Message, closing);
            }
        }

        internal static Task<MiniT400ReportResult> PrintInBackgroundAsync(Func<MiniT400ReportResult> printReport)
        {
            return Task.Run(printReport);
        }

        /// <summary>
        /// Being async void, this cannot be awaited by Offer; Task.Yield makes the rest run later,
        /// so Offer returns first.
        /// </summary>
        private static async void ObserveBackgroundReportAsync(Task<MiniT400ReportResult> printing, Window owner, bool closing)
        {
            await Task.Yield();
            try
            {
                MiniT400ReportResult result = await printing;
                if (!result.Success)
                {
                    // A failed result is wrapped in an exception so it goes to the same log
                    // channel as thrown errors.
                    DiagnosticsService.WriteOperationalLog("mini-shift-report", new InvalidOperationException(result.Message));
                    ShowFailureNotice(owner, result.Message, closing);
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("mini-shift-report", ex);
                ShowFailureNotice(owner, ex.Message, closing);
            }
        }

        /// <summary>
        /// Catches and logs its own errors because it is called from catch blocks and from the
        /// async void observer, where another throw would escape to the caller or the
        /// synchronization context.
        /// </summary>
        private static void ShowFailureNotice(Window owner, string message, bool closing)
        {
            try
            {
                Application current = Application.Current;
                // No notice is shown while the application is shutting down or after it has shut
                // down.
                if (current == null || current.Dispatcher.HasShutdownStarted || current.Dispatcher.HasShutdownFinished)
                {
                    return;
                }
                string reportName = closing ? "Z" : "X";
                string text = message + "\n\nДрук " + reportName + "-звіту не блокує "
                    + (closing ? "закриття" : "відкриття") + " касової зміни OutPOSt. Перевірте папір і стан MINI-T400ME; за потреби завершіть звіт вручну на апараті. Не запускайте повторний звіт до звірки.";
                // Prefers the given owner while it is still visible, else the main window; if
                // neither is visible, the box is shown without an owner.
                Window notificationOwner = owner != null && owner.IsVisible ? owner : current.MainWindow;
                if (notificationOwner != null && notificationOwner.IsVisible)
                {
                    MessageBox.Show(notificationOwner, text, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(text, "MINI-T400ME", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.WriteOperationalLog("mini-shift-report-notice", ex);
            }
        }
    }
}
