/*
 * Declares contracts for two kinds of fiscal provider, OutPOSt PRRO and acquiring. Each has a
 * configuration check, an async send and an async reconcile that all take the same request type.
 * Acquiring providers are reached by a string key through a registry.
 */
using System.Threading;
using System.Threading.Tasks;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    public interface IOutPostPrroProvider
    {
        string ProviderType { get; }

        /// <summary>
        /// IsConfigured is synchronous and takes the same request that SendAsync and ReconcileAsync
        /// receive, so readiness can be checked per request before any async call.
        /// </summary>
        bool IsConfigured(PrroProviderRequest request);
        Task<PrroProviderSendResult> SendAsync(PrroProviderRequest request, CancellationToken cancellationToken);
        Task<PrroProviderReconcileResult> ReconcileAsync(PrroProviderRequest request, CancellationToken cancellationToken);
    }

    public interface IPrroAcquiringProvider
    {
        bool IsConfigured(PrroAcquiringProviderRequest request);
        Task<PrroAcquiringProviderSendResult> SendAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken);
        Task<PrroAcquiringProviderReconcileResult> ReconcileAsync(PrroAcquiringProviderRequest request, CancellationToken cancellationToken);
    }

    public interface IPrroAcquiringProviderRegistry
    {
        IPrroAcquiringProvider Resolve(string providerKey);
    }
}
