/*
 * String and integer helpers: a digit-only check, a range test and punctuation removal.
 */
using System.Linq;

namespace PDV.Core.Infrastructure.External.Integrations.Tef.Sitef
{
    public static class ExtensionsTEF
    {
        public static bool IsNumbersOnly(this string str)
        {
            // Null or empty input returns false, not true.
            if (string.IsNullOrEmpty(str))
                return false;
            foreach (char c in str)
            {
                if (!char.IsDigit(c))
                    return false;
            }
            return true;
        }

        public static bool IsBetween(this int value, int lowerValue, int higherValue, bool inclusive = true)
        {
            if (inclusive)
                return value <= higherValue && value >= lowerValue;
            // Exclusive bounds: 5.IsBetween(1, 5, false) is false, while the default inclusive
            // form returns true.
            return value < higherValue && value > lowerValue;
        }

        public static string TiraPont(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            var sb = new System.Text.StringBuilder();
            foreach (char ch in s)
            {
                // Only punctuation is dropped, not symbols or spaces: "12.345-6/7" becomes
                // "1234567", but "+" and "$" stay.
                if (!char.IsPunctuation(ch))
                    sb.Append(ch);
            }
            return sb.ToString();
        }
    }
}
