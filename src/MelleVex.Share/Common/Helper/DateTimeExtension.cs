using System;

namespace MelleVex.Share.Common.Helper
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// True when the time lies more than a millisecond before the other, so that two times that
        /// differ only by rounding, e.g. of a chart axis, count as equal.
        /// </summary>
        public static bool LessThan(this DateTime time, DateTime other) => other - time > TimeSpan.FromMilliseconds(1);
    }
}
