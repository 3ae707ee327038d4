using System;
using System.Threading;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Owns the cloud synchronisation work of this process, so the application can end it on exit.
    /// The Lite start runs no online service (App.StartAccountOnlineServices is empty), so the only
    /// work left to end is the cancellation source itself.
    /// </summary>
    public sealed class CloudSyncCoordinator : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public void Dispose()
        {
            _stop.Cancel();
            _stop.Dispose();
        }
    }
}
