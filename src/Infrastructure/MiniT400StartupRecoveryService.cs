/*
 * Runs crash recovery once at startup through MiniT400Repository, then writes a one-line summary
 * to the fiscal log when anything was recovered, pending or awaiting review.
 */
using System;
using System.IO;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public sealed class MiniT400StartupRecoveryService
    {
        private readonly MiniT400Repository _repository = new MiniT400Repository();

        public MiniT400RecoverySummary Run()
        {
            // The repository does the recovery; this class only decides whether the result is
            // worth a log line.
            MiniT400RecoverySummary result = _repository.RecoverAfterProcessRestart();
            if (result.InterruptedSales > 0 ||
                result.InterruptedReturns > 0 ||
                result.RecoveredPreflightSales > 0 ||
                result.RecoveredPreflightReturns > 0 ||
                result.PendingTotal > 0 ||
                result.NeedsReviewTotal > 0)
            {
                // The totals decide whether to log, while the line itself lists sales and returns
                // separately.
                Log("startup-recovery", "interrupted-sales=" + result.InterruptedSales + "; interrupted-returns=" + result.InterruptedReturns + "; recovered-preflight-sales=" + result.RecoveredPreflightSales + "; recovered-preflight-returns=" + result.RecoveredPreflightReturns + "; pending-sales=" + result.PendingSales + "; pending-returns=" + result.PendingReturns + "; review-sales=" + result.NeedsReviewSales + "; review-returns=" + result.NeedsReviewReturns);
            }
            return result;
        }
        private static void Log(string eventName, string message)
        {
            // Any failure to write the log is ignored, so a locked or missing log file never stops
            // startup recovery.
            try
            {
                File.AppendAllText(AppPaths.MiniT400LogPath, DateTime.Now.ToString("O") + " [" + eventName + "] " + message + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
