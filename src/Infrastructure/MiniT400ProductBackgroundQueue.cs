/*
 * Runs a single background loop that sends due MINI T400 product jobs from the SQLite queue to the
 * device and publishes a queue summary. Signal starts the loop on first use, or wakes it through a
 * one-slot semaphore, so several signals that arrive close together cause only one extra pass.
 * Each pass reloads settings, recovers today's jobs once per device key, processes up to 20 due
 * jobs in order, and then sleeps until the next attempt, a signal or cancellation. StatusChanged
 * is raised from the worker thread, not the UI thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Data;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    // One app-owned pump, not a UI thread. The serial service already
    // serializes each physical device; this loop preserves order too.
    internal sealed class MiniT400ProductBackgroundQueue : IDisposable
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Its maximum count is 1, so pending wake-ups collapse into one.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0, 1);
        private CancellationTokenSource _stop;
        private Task _loop;
        internal static MiniT400ProductBackgroundQueue Shared { get; } = new MiniT400ProductBackgroundQueue();
        internal MiniT400ProductQueueSummary Current { get; private set; } = new MiniT400ProductQueueSummary();
        internal event EventHandler StatusChanged;
        internal bool Enabled { get; private set; }
        internal bool PausedForEntitlement { get; private set; }

        internal void Start()
        {
            // Database-path overrides, automated tests and QA data directories never start the
            // worker.
            if (Database.IsDatabasePathOverridden || Database.IsAutomatedTestContext || AppPaths.IsQaDataDirectoryOverridden) return;
            lock (_sync)
            {
                // Start does nothing while a loop is still running. A finished or cancelled loop
                // gets a new token source and a new task.
                if (_loop != null && !_loop.IsCompleted) return;
                _stop?.Dispose();
                _stop = new CancellationTokenSource();
                _loop = Task.Run(() => Run(_stop.Token));
            }
            // Wakes the new loop, which is needed because Signal may have called Start instead of
            // releasing the semaphore.
            Signal();
        }

        internal void Signal()
        {
            if (Database.IsDatabasePathOverridden || Database.IsAutomatedTestContext || AppPaths.IsQaDataDirectoryOverridden) return;
            // No timer thread wakes an idle no-MINI install. Immediate work
            // starts its worker here; already scheduled jobs already exist in
            // SQLite and resume on the next launch before the first loop sleep.
            bool start;
            lock (_sync) { start = _loop == null || _loop.IsCompleted; }
            if (start) { Start(); return; }
            // When the semaphore is already released, the extra wake is dropped, since the pending
            // pass will see the new work anyway.
            try { _signal.Release(); }
            catch (SemaphoreFullException) { }
        }

        private async Task Run(CancellationToken cancel)
        {
            // Holds the device key for which today's recovery has already run, so RecoverToday
            // runs again only after a device change or after the worker was disabled.
            string recoveredKey = null;
            while (!cancel.IsCancellationRequested)
            {
                TimeSpan wait = Timeout.InfiniteTimeSpan;
                try
                {
                    MiniT400Settings settings = new MiniT400SettingsService().Load();
                    Enabled = settings.Enabled && settings.AutoSyncPurchaseProducts;
                    PausedForEntitlement = Enabled && !DesktopEntitlement.CanBusinessWrite();
                    MiniT400ProductQueueRepository repository = new MiniT400ProductQueueRepository();
                    if (Enabled && !PausedForEntitlement)
                    {
                        string key = MiniT400ProductQueueRepository.DeviceKey(settings);
                        if (recoveredKey != key)
                        {
                            repository.RecoverToday(settings, DateTime.Now);
                            recoveredKey = key;
                        }
                        // Jobs are processed one at a time on this thread, up to 20 per pass.
                        // Cancellation is checked between jobs, not during a job.
                        foreach (MiniT400ProductJob job in repository.Due(DateTime.Now, DateTime.UtcNow, 20))
                        {
                            cancel.ThrowIfCancellationRequested();
                            new MiniT400Service().ProcessProductJob(job, DateTime.Now, DateTime.UtcNow);
                        }
                        Current = repository.Summary(DateTime.Now);
                        // With no pending job or no next attempt time, the wait stays infinite and
                        // only a signal or cancellation wakes the loop.
                        if (Current.Pending > 0 && Current.NextAttemptUtc.HasValue)
                        {
                            wait = Current.NextAttemptUtc.Value - DateTime.UtcNow;
                            // Example: a job due in 0.3 s waits 1 s. If it is 23:00 locally and
                            // the job is due tomorrow at 10:00, the wait is cut to local midnight,
                            // so the loop wakes for the new run day.
                            if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                            TimeSpan untilDay = DateTime.Today.AddDays(1).ToUniversalTime() - DateTime.UtcNow;
                            if (untilDay > TimeSpan.Zero && wait > untilDay) wait = untilDay;
                        }
                    }
                    else
                    {
                        // Clearing the key makes recovery run again when the worker is enabled
                        // again.
                        recoveredKey = null;
                        Current = Enabled ? repository.Summary(DateTime.Now) : new MiniT400ProductQueueSummary();
                    }
                    Raise();
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    DiagnosticsService.WriteOperationalLog("mini-product-worker", ex);
                    // After any failure the loop waits five minutes before retrying, unless a
                    // signal wakes it earlier.
                    wait = TimeSpan.FromMinutes(5);
                }
                try { await _signal.WaitAsync(wait, cancel).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private void Raise()
        {
            // An exception thrown by a handler is logged and cannot stop the loop.
            try { StatusChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { DiagnosticsService.WriteOperationalLog("mini-product-status", ex); }
        }

        public void Dispose()
        {
            // Only cancels the loop; the task finishes on its own at its next cancellation check.
            lock (_sync) { var cancel = _stop; if (cancel == null) return; cancel.Cancel(); }
        }
    }
}
