using System;
using System.Globalization;

namespace EltaTo.Extensions
{
    /// <summary>
    /// Conversions used on strings and on the loose values read from JSON (JValue), view tags and
    /// text boxes. A value that does not convert gives the type's default, never an exception.
    /// </summary>
    public static class StringExtension
    {
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The value as text with surrounding white space removed; null gives an empty string.
        /// </summary>
        public static string ToStringTrim(this object value)
        {
            return value?.ToString().Trim() ?? string.Empty;
        }

        public static int? ToNullInt(this object value)
        {
            return int.TryParse(value.ToStringTrim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : (int?)null;
        }

        public static int ToInt(this object value)
        {
            return value.ToNullInt() ?? 0;
        }

        public static double ToDouble(this object value)
        {
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// "true" in any case, or a non-zero number, is true.
        /// </summary>
        public static bool ToBool(this object value)
        {
            var text = value.ToStringTrim();
            if (bool.TryParse(text, out var result))
                return result;
            return text.ToInt() != 0;
        }
    }
}
