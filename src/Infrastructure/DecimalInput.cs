/*
 * Parses user-typed decimals, accepting '.' or ',' as the separator and spaces, including no-break
 * ones, only between groups of three digits.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace OutPOSt.Infrastructure
{
    public static class DecimalInput
    {
        public static bool TryParse(string text, out decimal value)
        {
            value = 0;
            text = (text ?? string.Empty)
                .Trim()
                .Replace('\u00A0', ' ')
                .Replace('\u202F', ' ');
            if (text.IndexOf(' ') >= 0)
            {
                // For example, "1 234,5" gives 1234.5 while "12 34" is rejected; ".5" and "5."
                // also pass the next check.
                if (!Regex.IsMatch(text, @"^[+-]?\d{1,3}(?: \d{3})+(?:[.,]\d+)?$"))
                    return false;
                text = text.Replace(" ", string.Empty);
            }
            if (!Regex.IsMatch(text, @"^[+-]?(?:\d+(?:[.,]\d*)?|[.,]\d+)$"))
                return false;
            return decimal.TryParse(text.Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out value);
        }
    }
}
