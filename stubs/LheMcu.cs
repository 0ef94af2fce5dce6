// Stand-in for the LHE board's microcontroller: takes the sleep command (0x53, n) and reports
// the sleep it would start, 2^(n-1) minutes; the simulated board stays awake.
using Microsoft.SPOT;

namespace Stubs
{
    public class LheMcu : I2CSlave
    {
        public const int Address = 0x30;
        public int LastSleepMinutes;

        public override void Write(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0x53) return;
            LastSleepMinutes = 1 << (data[1] - 1);
            Debug.Print("LHE MCU: sleep command " + data[1] + ", sleeping " + LastSleepMinutes + " minutes");
        }

        public override void Read(byte[] buffer) { }
    }
}
