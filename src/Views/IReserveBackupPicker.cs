/*
 * Two methods, Save and Open, each return a nullable string, so every caller must handle a null
 * result.
 */
namespace OutPOSt.Views
{
    public interface IReserveBackupPicker
    {
        string? Save();
        string? Open();
    }
}
