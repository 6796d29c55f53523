/*
 * Formats only the date part as four-digit year, month and day, each zero-padded, with literal
 * dashes; the time of day is dropped.
 */
using System;

namespace BelleRia.Base
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// yyyy-MM-dd
        /// </summary>
        public static string ToDateString(this DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }
    }
}
