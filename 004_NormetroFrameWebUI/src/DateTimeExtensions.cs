/*
 * Returns the current Unix time in milliseconds: elapsed UTC time since 1970, truncated to a whole
 * number.
 */
using System;

namespace Normetro.Frame.WebUI
{
    public static class DateTimeExtensions
    {
        private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static long CurrentTimeMillis(this DateTime d)
        {
            return (long)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
        }
    }
}
