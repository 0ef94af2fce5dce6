// Stand-in for the bellows string pot and its I2C ADC: the pot's wiper follows the bellows
// position of the pump stand-in while the pot's rail (motherboard channel 14) is on, and the ADC
// gives that voltage as a 32-bit offset-binary code (0x80000000 is 0 V, full scale is the pot's
// own supply), most significant byte first. Writes (conversion settings) are ignored.
using System;

namespace Stubs
{
    public class StringPotAdc : I2CSlave
    {
        public const int Address = 0x24;
        /// <summary>The pot's string length at bellows position 0, and its full range (mm).</summary>
        const double StringAtZero = 20.0, PotRange = 400.0;
        const int PotPowerChannel = 14;

        public override void Write(byte[] data) { }

        public override void Read(byte[] buffer)
        {
            double fraction = Board.Powered(PotPowerChannel) ? (ElmoDrive.BellowsPosition + StringAtZero) / PotRange : 0;
            uint code = (uint)(int)(fraction * int.MaxValue) ^ 0x80000000u;
            for (int i = 0; i < buffer.Length && i < 4; i++) buffer[i] = (byte)(code >> (24 - 8 * i));
        }
    }
}
