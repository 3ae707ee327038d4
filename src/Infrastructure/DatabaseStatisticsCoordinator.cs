using System;
using System.Threading;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Runs the bounded SQLite statistics maintenance (DatabaseStatisticsMaintenance) in the
    /// background while the program is idle. Start and Stop may be called repeatedly; Stop waits
    /// for a run in progress to end, so a restore, update or shutdown never races with it.
    /// </summary>
    public sealed class DatabaseStatisticsCoordinator
    {
        private static readonly TimeSpan FirstAttempt = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(60);
        private readonly object _gate = new object();
        private readonly ManualResetEventSlim _idle = new ManualResetEventSlim(true);
        private Timer _timer;
        private volatile bool _active;
        private int _running;

        public void Start()
        {
            lock (_gate)
            {
                if (_active) return;
                _active = true;
                _timer = new Timer(Tick, null, FirstAttempt, Interval);
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                _active = false;
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
            // The run notices the flag through its shouldStop callback within its time budget.
            _idle.Wait(TimeSpan.FromSeconds(12));
        }

        private void Tick(object state)
        {
            if (!_active || !DatabaseStatisticsMaintenance.IsQuietFor(QuietPeriod)) return;
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            _idle.Reset();
            try
            {
                if (!_active) return;
                StatisticsMaintenanceResult result = DatabaseStatisticsMaintenance.Run(
                    AppPaths.DatabasePath, () => _active, () => !_active, 5000);
                if (result.State == "SqliteError" || result.State == "Unavailable")
                    Log("Statistics maintenance: " + result.State + " (" + result.NativeError + ")");
            }
            catch (Exception ex)
            {
                Log("Statistics maintenance failed: " + ex.Message);
            }
            finally
            {
                _idle.Set();
                Volatile.Write(ref _running, 0);
            }
        }

        private static void Log(string message)
        {
            try
            {
                System.IO.File.AppendAllText(AppPaths.RecoveryLogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine);
            }
            catch { }
        }
    }
}
