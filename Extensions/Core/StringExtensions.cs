using System.Globalization;

namespace BRASATEC.Extensions.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// True for a whole number above zero written in digits only, such as "12".
        /// </summary>
        public static bool IsPositiveInteger(this string text)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0;
        }
    }
}
