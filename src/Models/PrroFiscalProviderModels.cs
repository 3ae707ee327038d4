/*
 * Data carriers for fiscal jobs, provider requests and results, and the routing of returns onto
 * fiscal legs of the original sale. Job records, provider requests with their lines and payments,
 * and send or reconcile results describe an exchange with a fiscal provider, and both result types
 * offer a NotConfigured factory. Return routing is modelled as a plan of legs, each with its items
 * and payment allocations, and the plan's validity is derived from its error and leg lists. The
 * evidence snapshot counts its rows the same way as the execution plan snapshot, with blocked as
 * the remainder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutPOSt.Models;

public sealed class PrroExecutionEvidenceSnapshot
{
    public long StoreId { get; set; }
    public PrroProtocolContractSnapshot Contract { get; set; } = new();
    public List<PrroExecutionEvidenceRow> Jobs { get; set; } = new();

    public int DryRunReady => Jobs.Count(x => x.IsDryRunReady);
    public int ExecutionReady => Jobs.Count(x => x.IsExecutionReady);
    public int Review => Jobs.Count(x => x.NeedsReview);
    /// <summary>
    /// Blocked is whatever is left after the three recognised states, so rows with unknown or null
    /// states land here.
    /// </summary>
    public int Blocked => Jobs.Count - DryRunReady - ExecutionReady - Review;
    public string Summary => $"evidence: {Jobs.Count} · dry-run ready: {DryRunReady} · execution ready: {ExecutionReady} · blocked: {Blocked} · review: {Review}";
}

/// <summary>
/// Holds a mutable copy of one fiscal job's status, attempt count, provider results and timestamps.
/// SaleLegId and ReturnLegId are both nullable, so either may be absent.
/// </summary>
public sealed class PrroFiscalJobRecord
{
    public long Id { get; set; }
    public string OperationType { get; set; }
    public long FiscalProfileId { get; set; }
    public long LegalEntityId { get; set; }
    public string ProviderType { get; set; }
    public string ProviderConfigKey { get; set; }
    public string FiscalNumber { get; set; }
    public long? SaleLegId { get; set; }
    public long? ReturnLegId { get; set; }
    public string IdempotencyKey { get; set; }
    public string Status { get; set; }
    public int AttemptCount { get; set; }
    public string ExternalRequestId { get; set; }
    public string FiscalCode { get; set; }
    public string FiscalReceiptNumber { get; set; }
    public string LastError { get; set; }
    public string LastTransitionNote { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? PreparingAt { get; set; }
    public DateTime? SendStartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}

public sealed class PrroFiscalLine
{
    public long SourceItemId { get; set; }
    public long SaleItemId { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineTotal { get; set; }
}

public sealed class PrroFiscalPayment
{
    public string PaymentType { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// TotalAmount is stored separately and is not computed from Items or Payments. The Original*
/// fields are empty unless a caller sets them.
/// </summary>
public sealed class PrroProviderRequest
{
    public long JobId { get; set; }
    public string OperationType { get; set; }
    public string IdempotencyKey { get; set; }
    public long FiscalProfileId { get; set; }
    public long LegalEntityId { get; set; }
    public string ProviderConfigKey { get; set; }
    public string FiscalNumber { get; set; }
    public long SourceDocumentId { get; set; }
    public long SourceLegId { get; set; }
    public long? OriginalSaleLegId { get; set; }
    public string OriginalExternalRequestId { get; set; }
    public string OriginalFiscalCode { get; set; }
    public string OriginalFiscalReceiptNumber { get; set; }
    public decimal TotalAmount { get; set; }
    public List<PrroFiscalLine> Items { get; set; } = new();
    public List<PrroFiscalPayment> Payments { get; set; } = new();
}

public sealed class PrroProviderSendResult
{
    public string ResultKind { get; set; }
    public string ExternalRequestId { get; set; }
    public string FiscalCode { get; set; }
    public string FiscalReceiptNumber { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// The factory fills only ResultKind and Error, so the external id, fiscal code and receipt
    /// number stay null.
    /// </summary>
    public static PrroProviderSendResult NotConfigured(string message) => new()
    {
        ResultKind = "NotConfigured",
        Error = message
    };
}

public sealed class PrroProviderReconcileResult
{
    public string ResultKind { get; set; }
    public string ExternalRequestId { get; set; }
    public string FiscalCode { get; set; }
    public string FiscalReceiptNumber { get; set; }
    public string Error { get; set; }

    /// <summary>
    /// Same shape as the send result's factory: only ResultKind and Error are set.
    /// </summary>
    public static PrroProviderReconcileResult NotConfigured(string message) => new()
    {
        ResultKind = "NotConfigured",
        Error = message
    };
}

public sealed class FiscalReturnLegItemPlan
{
    public long SaleReturnItemId { get; set; }
    public long SaleItemId { get; set; }
    public long OriginalSaleLegItemId { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; }
    public string UnitName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Items and Payments start as empty lists, and TotalAmount is a stored value rather than a sum
/// over Items.
/// </summary>
public sealed class FiscalReturnLegPlan
{
    public long OriginalSaleLegId { get; set; }
    public long FiscalProfileId { get; set; }
    public string FiscalProfileName { get; set; }
    public long LegalEntityId { get; set; }
    public string LegalEntityName { get; set; }
    public string ProviderType { get; set; }
    public string ProviderConfigKey { get; set; }
    public string FiscalNumber { get; set; }
    public int Ordinal { get; set; }
    public decimal TotalAmount { get; set; }
    public List<FiscalReturnLegItemPlan> Items { get; set; } = new();
    public List<FiscalPaymentAllocation> Payments { get; set; } = new();
}

public sealed class FiscalReturnRoutingPlan
{
    public long ReturnId { get; set; }
    public long OriginalSaleId { get; set; }
    public decimal ReturnTotal { get; set; }
    /// <summary>
    /// A plan is valid only with no errors and at least one leg, and warnings never affect
    /// validity. For example, one leg with a warning is valid and not split, two legs with no
    /// errors is valid and split, and zero legs is invalid.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Legs.Count > 0;
    public bool IsSplit => Legs.Count > 1;
    public List<FiscalReturnLegPlan> Legs { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Links an original sale leg item to its fiscal profile, legal entity and provider settings, with
/// flags for whether the profile is enabled and the entity is active.
/// </summary>
public sealed class OriginalFiscalLegLookup
{
    public long OriginalSaleLegId { get; set; }
    public long OriginalSaleLegItemId { get; set; }
    public long FiscalProfileId { get; set; }
    public string FiscalProfileName { get; set; }
    public long LegalEntityId { get; set; }
    public string LegalEntityName { get; set; }
    public string ProviderType { get; set; }
    public string ProviderConfigKey { get; set; }
    public string FiscalNumber { get; set; }
    public bool ProfileIsEnabled { get; set; }
    public bool LegalEntityIsActive { get; set; }
}

public sealed class PrroRecoverySummary
{
    public int PreparingReturnedToPending { get; set; }
    public int SendingMovedToNeedsReview { get; set; }
}
