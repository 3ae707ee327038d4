/*
 * Classifies MiniT400 driver states and failure scopes. The zero members ReadyMicrosoftInboxUsbser
 * and None are each enum's default.
 */
namespace OutPOSt.Models
{
    public enum MiniT400DriverState
    {
        ReadyMicrosoftInboxUsbser = 0,
        DeviceDisconnected = 1,
        PnpError = 2,
        NoComPort = 3,
        MetadataUnavailable = 4,
        UnsignedThirdPartyDriver = 5,
        UnsupportedDriver = 6
    }

    public enum MiniT400FailureScope
    {
        None = 0,
        Document = 1,
        DeviceGlobal = 2,
        Uncertain = 3
    }
}
