/*
 * A single payment route type string, Card, whose value equals its name.
 */
namespace OutPOSt.Models
{
    public static class PrroPaymentRouteTypes
    {
        public const string Card = "Card";
    }
}
