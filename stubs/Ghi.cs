// Stand-in for the GHI SDK namespaces the firmware imports: the real-time clock, the watchdog and
// the SD card of the G120 board.
using System;
using Microsoft.SPOT.Hardware;

namespace GHI { }
// The firmware imports these namespaces but uses nothing of them; a type keeps each in scope.
namespace GHI.Hardware { public static class Marker { } }
namespace GHI.Pins { public static class Marker { } }

namespace GHI.Processor
{
    public static class RealTimeClock
    {
        static TimeSpan offset;
        public static DateTime GetDateTime() { return DateTime.Now + offset; }
        public static void SetDateTime(DateTime t) { offset = t - DateTime.Now; }
    }

    public static class Watchdog
    {
        public static bool Enabled { get; private set; }
        public static void Enable(int timeoutMs) { Enabled = true; }
        public static void Disable() { Enabled = false; }
        public static void ResetCounter() { }
    }
}

namespace GHI.IO.Storage
{
    public class SDCard
    {
        public void Mount() { }
        public void Unmount() { }
    }
}
