/*
 * A disposable remote for a reserve catalog that asynchronously reads its manifest and publishes
 * pending changes against the previous manifest.
 */
using System;
using System.Threading.Tasks;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public interface IReserveCatalogRemote : IDisposable
    {
        Task<ReserveCatalogManifest> Manifest(System.Threading.CancellationToken cancellation);
        Task<ReserveCatalogTransfer> Publish(ReserveCatalogPending pending, ReserveCatalogManifest previous, System.Threading.CancellationToken cancellation);
    }
}
