using System.Threading;
using HWModules;

namespace CPF
{
    /// <summary>
    /// Starts the processor's watchdog and a timer that feeds it, so only a hung program resets
    /// the board.
    /// </summary>
    public static class WatchDog
    {
        public const int TimeoutMilliseconds = 60000;
        public const int FeedPeriodMilliseconds = 20000;
        private static Timer _feeder;

        public static void startWatchdog()
        {
            GHI.Processor.Watchdog.Enable(TimeoutMilliseconds);
            if (_feeder == null)
                _feeder = new Timer(state => GHI.Processor.Watchdog.ResetCounter(), null, FeedPeriodMilliseconds, FeedPeriodMilliseconds);
        }
    }
}
