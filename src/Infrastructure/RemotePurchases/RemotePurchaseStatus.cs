namespace OutPOSt.Infrastructure.RemotePurchases;

/// <summary>
/// Last exchange outcome, kept as status.json beside the settings; times are UTC round-trip
/// ("o") strings, empty until the first success or directory publish.
/// </summary>
public sealed class RemotePurchaseStatus
{
    public string? Message { get; set; }
    public string? LastSuccessUtc { get; set; }
    public string? LastDirectoryUtc { get; set; }
}
