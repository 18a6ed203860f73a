/*
 * Formats a date with a caller-supplied pattern under fixed US English culture rules, so the
 * output does not depend on the device's culture.
 */
using System;
using System.Globalization;
using System.Security;

namespace EltaTo.Extensions
{
    public static class DateTimeExtension
    {
        [SecurityCritical]
        public static string ToEnFormattedString(this DateTime date, string format)
        {
            var defaultCultureInfo = new CultureInfo("en-US");
            return date.ToString(format, defaultCultureInfo);
        }
    }

}
