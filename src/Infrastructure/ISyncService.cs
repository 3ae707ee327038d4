/*
 * Defines a sync service that reports whether it is enabled and its mode, and runs one pass
 * asynchronously with cancellation.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public interface ISyncService
    {
        bool IsEnabled { get; }
        string Mode { get; }
        Task<SyncRunResult> RunOnceAsync(CancellationToken cancellationToken);
    }
}
