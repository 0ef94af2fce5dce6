// Stand-in for the motorized valve of the buoyancy engine: powered by motherboard channel 16, it
// travels towards open or closed as its open/close drive pins say, and pulls its status inputs
// low (active low) when ready (powered, not travelling) and when fully open.
using System;
using Microsoft.SPOT.Hardware;

namespace Stubs
{
    public static class MotorizedValve
    {
        public const int OpenPin = 93, ClosePin = 94, ReadyPin = 95, OpenedPin = 96;
        const int PowerChannel = 16;
        const double TravelSeconds = 0.5;

        static readonly object sync = new object();
        /// <summary>0 closed, 1 open.</summary>
        static double opening;
        static DateTime last = DateTime.Now;
        /// <summary>Moves the valve along in real time, as the drive pins change whenever the firmware writes them.</summary>
        static System.Threading.Timer travel;

        /// <summary>Drives the two status inputs, passing other pins on to any earlier override; starts the travel.</summary>
        public static void Install()
        {
            travel = new System.Threading.Timer(_ => { lock (sync) Advance(); }, null, 0, 20);
            Func<int, bool?> before = Pins.InputOverride;
            Pins.InputOverride = pin =>
                pin == ReadyPin ? !Ready() : pin == OpenedPin ? !Opened() : before == null ? null : before(pin);
        }

        /// <summary>Which way the drive pins push the valve now: +1 open, -1 close, 0 still.</summary>
        static int Direction()
        {
            if (!Board.Powered(PowerChannel)) return 0;
            bool open = Pins.Get(OpenPin), close = Pins.Get(ClosePin);
            if (open && !close && opening < 1) return 1;
            if (close && !open && opening > 0) return -1;
            return 0;
        }

        static void Advance()
        {
            DateTime now = DateTime.Now;
            opening = Math.Max(0, Math.Min(1, opening + Direction() * (now - last).TotalSeconds / TravelSeconds));
            last = now;
        }

        static bool Ready() { lock (sync) { Advance(); return Board.Powered(PowerChannel) && Direction() == 0; } }
        static bool Opened() { lock (sync) { Advance(); return Board.Powered(PowerChannel) && opening >= 1; } }
    }
}
