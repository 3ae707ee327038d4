using System;

namespace OutPOSt.Infrastructure
{
    public static class StockQuantityMath
    {
        // Round back to three decimal places when the value differs from that
        // only by floating-point noise of at most 0.000000001.
        public static decimal WithoutFloatingPointNoise(decimal quantity)
        {
            var rounded = decimal.Round(quantity, 3, MidpointRounding.AwayFromZero);
            return Math.Abs(quantity - rounded) <= 0.000000001m ? rounded : quantity;
        }

        /// <summary>
        /// Positive when actual exceeds book, e.g. book 10, actual 9.999999999999 gives -0.001
        /// after noise removal.
        /// </summary>
        public static decimal Difference(decimal book, decimal actual)
        {
            return WithoutFloatingPointNoise(actual - book);
        }
    }
}
