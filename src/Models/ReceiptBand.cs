/*
 * Three band values with explicit numbers: Header is 0, Item 1 and Footer 2.
 */
namespace OutPOSt.Models
{
    public enum ReceiptBand
    {
        Header = 0,
        Item = 1,
        Footer = 2
    }
}
