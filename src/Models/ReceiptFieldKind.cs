/*
 * Sixteen field kinds numbered explicitly from 0 to 15, so a stored integer keeps its meaning even
 * if members are reordered.
 */
namespace OutPOSt.Models
{
    public enum ReceiptFieldKind
    {
        Text = 0,
        Number = 1,
        Date = 2,
        Cashier = 3,
        Customer = 4,
        Name = 5,
        Code = 6,
        Sku = 7,
        Unit = 8,
        Quantity = 9,
        Price = 10,
        ItemTotal = 11,
        ItemDiscount = 12,
        Line = 13,
        Rectangle = 14,
        Logo = 15
    }
}
