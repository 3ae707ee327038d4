/*
 * Defines the data used for multi-store sync and stock transfers between stores.
 * NetworkIdentitySnapshot reports a device's company, store and sync status with outbox and inbox
 * counters, while DeviceIdentity and SyncRunResult describe the device and one sync run. The
 * lower-case transfer types hold every quantity, cost and date as a string. A proposal lists what
 * to send, an envelope carries dispatched lines with costs, barcodes and batches, and a receipt
 * reports what was accepted per line and batch, each keyed by its own lineId or batchId. The local
 * row and review line types hold transfers in typed form for screens.
 */
using System.Collections.Generic;

namespace OutPOSt.Models;

public sealed class NetworkIdentitySnapshot
{
    public string CompanyName { get; set; }
    public long CompanyLocalId { get; set; }
    /// <summary>
    /// Company and store each carry both a local numeric id and a global string id.
    /// </summary>
    public string CompanyGlobalId { get; set; }
    public string StoreName { get; set; }
    public long StoreLocalId { get; set; }
    public string StoreGlobalId { get; set; }
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public bool SyncEnabled { get; set; }
    public string SyncMode { get; set; }
    public string SchemaVersion { get; set; }
    public int ProtocolVersion { get; set; }
    public string PayloadContract { get; set; }
    public bool OutboxCaptureEnabled { get; set; }
    public int IdentityCount { get; set; }
    /// <summary>
    /// These are separate counters; nothing here makes pending, retry, sent and failed add up to
    /// OutboxTotalCount.
    /// </summary>
    public int OutboxTotalCount { get; set; }
    public int PendingOutboxCount { get; set; }
    public int RetryOutboxCount { get; set; }
    public int SentOutboxCount { get; set; }
    public int FailedOutboxCount { get; set; }
    public int InboxCount { get; set; }
    /// <summary>
    /// Null means no push or pull time is recorded.
    /// </summary>
    public DateTime? LastPushAtUtc { get; set; }
    public DateTime? LastPullAtUtc { get; set; }
    public string LastError { get; set; }
}

public sealed class DeviceIdentity
{
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class SyncRunResult
{
    public bool Performed { get; set; }
    public int Pushed { get; set; }
    public int Pulled { get; set; }
    public string Message { get; set; }
}

public sealed class NetworkTransferProposal
{
    /// <summary>
    /// Names are lower-case, unlike the other models here, and all values are strings, so quantity
    /// must be parsed before any arithmetic.
    /// </summary>
    public string id { get; set; }
    public string sourceStoreId { get; set; }
    public string targetStoreId { get; set; }
    public string sourceName { get; set; }
    public string targetName { get; set; }
    public string sourceWarehouseId { get; set; }
    public string targetWarehouseId { get; set; }
    public string comment { get; set; }
    public List<NetworkTransferProposalLine> lines { get; set; } = [];
}

public sealed class NetworkTransferProposalLine
{
    public string lineId { get; set; }
    public string productId { get; set; }
    public string productRevision { get; set; }
    public string quantity { get; set; }
    public string code { get; set; }
    public string name { get; set; }
    public string unit { get; set; }
}

public sealed class NetworkTransferEnvelope
{
    /// <summary>
    /// Repeats the proposal's header fields and adds dispatchedAt and dispatchedBy, both as text.
    /// </summary>
    public string id { get; set; }
    public string sourceStoreId { get; set; }
    public string targetStoreId { get; set; }
    public string sourceName { get; set; }
    public string targetName { get; set; }
    public string sourceWarehouseId { get; set; }
    public string targetWarehouseId { get; set; }
    public string comment { get; set; }
    public string dispatchedAt { get; set; }
    public string dispatchedBy { get; set; }
    public List<NetworkTransferEnvelopeLine> lines { get; set; } = [];
}

public sealed class NetworkTransferEnvelopeLine
{
    public string lineId { get; set; }
    public string sourceProductId { get; set; }
    public string code { get; set; }
    public string name { get; set; }
    public string unit { get; set; }
    public string quantity { get; set; }
    public string cost { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<string> barcodes { get; set; } = [];
    public List<NetworkTransferEnvelopeBatch> batches { get; set; } = [];
}

public sealed class NetworkTransferEnvelopeBatch
{
    public string batchId { get; set; }
    public string number { get; set; }
    public string expiry { get; set; }
    public string quantity { get; set; }
    public string cost { get; set; }
    public string supplierName { get; set; }
}

public sealed class NetworkTransferReceipt
{
    public string at { get; set; }
    public string acceptedBy { get; set; }
    public string warehouseId { get; set; }
    public string warehouseName { get; set; }
    public List<NetworkTransferReceiptLine> lines { get; set; } = [];
}

public sealed class NetworkTransferReceiptLine
{
    public string lineId { get; set; }
    public string productId { get; set; }
    public string productCode { get; set; }
    public string received { get; set; }
    public List<NetworkTransferReceiptBatch> batches { get; set; } = [];
}

public sealed class NetworkTransferReceiptBatch
{
    public string batchId { get; set; }
    public string received { get; set; }
}

public sealed class NetworkTransferRemoteReceipt
{
    public string id { get; set; }
    public string state { get; set; }
    /// <summary>
    /// revision is the only numeric field among the lower-case transfer types.
    /// </summary>
    public int revision { get; set; }
    public NetworkTransferReceipt receipt { get; set; }
}

public sealed class NetworkTransferLocalRow
{
    public long Id { get; set; }
    public string TransferId { get; set; }
    public string Direction { get; set; }
    public string OtherStore { get; set; }
    public string State { get; set; }
    public string CreatedAt { get; set; }
    public int Revision { get; set; }
    /// <summary>
    /// Known states map to localized texts; an unknown value is shown as stored, and a null State
    /// stays null.
    /// </summary>
    public string StateDisplay => State switch
    {
        "Draft" => Infrastructure.LocalizationService.T("Чернетка"),
        "InTransit" => Infrastructure.LocalizationService.T("У дорозі"),
        "PartiallyReceived" => Infrastructure.LocalizationService.T("Частково прийнято"),
        "Received" => Infrastructure.LocalizationService.T("Прийнято"),
        "Cancelled" => Infrastructure.LocalizationService.T("Скасовано"),
        _ => State
    };
}

/// <summary>
/// Typed counterpart of a transfer line: quantities are decimal and ProductId is a local long id,
/// not the string ids of the lower-case types.
/// </summary>
public sealed class NetworkTransferReviewLine
{
    public string LineId { get; set; }
    public long ProductId { get; set; }
    public string ProductRevision { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Unit { get; set; }
    public string Match { get; set; }
    public decimal Requested { get; set; }
    public decimal Received { get; set; }
    public decimal QuantityNow { get; set; }
    /// <summary>
    /// Both lists start empty, so code can add to them without a null check.
    /// </summary>
    public List<TransferBatchAllocation> SendBatches { get; set; } = [];
    public List<TransferBatchReceiveLine> ReceiveBatches { get; set; } = [];
}
