/*
 * Three alignment values with explicit numbers: Left is 0, Center 1 and Right 2.
 */
namespace OutPOSt.Models
{
    public enum ReceiptAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
}
