namespace OutPOSt.Infrastructure.RemotePurchases;

using System.Collections.Generic;

/// <summary>
/// Reply of the "poll" call: the store and epoch the cloud answered for and at most ten queued
/// commands; the coordinator refuses the whole batch when any of these does not match.
/// </summary>
public sealed class RemotePurchasePoll
{
    public bool ok { get; set; }
    public string? storeId { get; set; }
    public string? epoch { get; set; }
    public List<RemotePurchaseCommand>? commands { get; set; }
}
