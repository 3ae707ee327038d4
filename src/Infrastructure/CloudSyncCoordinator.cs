using System;
using System.Threading;
using System.Threading.Tasks;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Background sender of the director's cloud snapshots: every ten minutes, when the cloud
    /// service is enabled (signed-in account, entitlement, module, settings and device token),
    /// one run of CloudSyncService is made. The Lite edition has no cloud exchange, so there the
    /// coordinator stays idle. Dispose stops the timer and cancels a run in progress.
    /// </summary>
    public sealed class CloudSyncCoordinator : IDisposable
    {
        private static readonly TimeSpan FirstRun = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly Timer _timer;
        private int _running;
        private bool _disposed;

        public CloudSyncCoordinator()
        {
            if (LiteEdition.Enabled) return;
            _timer = new Timer(Tick, null, FirstRun, Interval);
        }

        private async void Tick(object state)
        {
            if (_cancellation.IsCancellationRequested || Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            try
            {
                var service = new CloudSyncService();
                if (!service.IsEnabled) return;
                await service.RunOnceAsync(_cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                try { DiagnosticsService.WriteOperationalLog("cloud-sync-background", ex); } catch { }
            }
            finally
            {
                Volatile.Write(ref _running, 0);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _cancellation.Cancel();
            _timer?.Dispose();
        }
    }
}
