/*
 * Lists after-sale receipt modes, receipt dispatch outcomes and release gate severities. Each zero
 * member is its enum's default.
 */
namespace OutPOSt.Infrastructure
{
    public enum ReceiptAfterSaleMode
    {
        Off = 0,
        Ask = 1,
        Automatic = 2
    }

    public enum ReceiptDispatchResult
    {
        Off = 0,
        Declined = 1,
        Printed = 2,
        Cancelled = 3,
        AlreadyHandled = 4
    }

    public enum ReleaseGateSeverity
    {
        Pass = 0,
        Warning = 1,
        Failure = 2
    }
}
