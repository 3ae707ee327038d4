/*
 * Lists label options: barcode source, element alignment, element kinds from text fields to
 * shapes, and paper mode. The zero members InternalCode, Left, Name and A4 are the defaults.
 */
namespace OutPOSt.Models
{
    public enum LabelBarcodeSource
    {
        InternalCode = 0,
        Manufacturer = 1
    }

    public enum LabelElementAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum LabelElementKind
    {
        Name = 0,
        Price = 1,
        Code = 2,
        Sku = 3,
        Unit = 4,
        Barcode = 5,
        Text = 6,
        Rectangle = 7,
        Line = 8
    }

    public enum LabelPaperMode
    {
        A4 = 0,
        Roll = 1
    }
}
