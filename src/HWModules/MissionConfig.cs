using System;

namespace HWModules
{
    /// <summary>
    /// Mission settings the drivers and states read.
    /// </summary>
    public static class MissionConfig
    {
        /// <summary>
        /// Seconds between CTD samples while the SBE 41 is in command mode.
        /// </summary>
        public static int SBE41CommandModeSamplePeriod = 2;

        /// <summary>
        /// Period of one state machine cycle.
        /// </summary>
        public static int smCyclePeriodMilliseconds = 1000;
        public static TimeSpan smCyclePeriod = new TimeSpan(0, 0, 0, 0, smCyclePeriodMilliseconds);

        /// <summary>
        /// Bellows position (mm) and jog velocity that surface operations set.
        /// </summary>
        public static double SOSetBellowsPosition = 155.0;
        public static int SOSetBellowsJV = 200000;

        /// <summary>
        /// String pot calibration: bellows position (mm) = signed ADC code / StringPotInverseSlope
        /// (counts per mm) + StringPotIntercept (mm).
        /// </summary>
        public static double StringPotInverseSlope = 5368709;
        public static double StringPotIntercept = -20.0;
    }
}
