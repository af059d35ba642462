/*
 * Converts an optional DateTime to Unix time in whole seconds, or in milliseconds if asked, giving
 * null for null.
 */
using System;
namespace _velreRia.Helpers
{
    public class DateTimeHelper
    {

        static readonly DateTime EpochDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long? ConvertDateTimeToUnixTime(DateTime? date, bool isDatarequiredInMilliSeconds = false, DateTimeKind dateTimeKind = DateTimeKind.Local)
        {
            if (date.HasValue)
            {
                // SpecifyKind relabels the value without shifting it, so with the default Local
                // kind the local offset is removed. For example, 1970-01-01 00:01:30 given as Utc
                // gives 90, or 90000 in milliseconds. Seconds are rounded before scaling, so
                // milliseconds always end in 000.
                return Convert.ToInt64((DateTime.SpecifyKind(date.Value, dateTimeKind).ToUniversalTime() - EpochDateTime).TotalSeconds) * (isDatarequiredInMilliSeconds ? 1000 : 1);
            }
            return null;
        }
    }
}
