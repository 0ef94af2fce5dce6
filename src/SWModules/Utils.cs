/*
 * Converts a DateTime to whole seconds since the 1970 epoch.
 */
using System;

namespace SWModules
{
    public static class Utils
    {
        public static readonly DateTime PosixEpoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Seconds since 1970-01-01 00:00:00.
        /// </summary>
        public static long dateTimeToPosixTime(DateTime t)
        {
            // Division truncates toward zero, so pre-1970 times round up.
            return (t.Ticks - PosixEpoch.Ticks) / TimeSpan.TicksPerSecond;
        }
    }
}
