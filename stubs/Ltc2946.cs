// Stand-in for the LTC2946 power and energy monitor: a register map whose current (ΔSENSE), bus
// voltage (VIN) and energy accumulator follow the load it watches, higher while that load is on.
using System;

namespace Stubs
{
    public class Ltc2946 : RegisterSlave
    {
        /// <summary>The board's sense resistor.</summary>
        public const double SenseOhms = 0.025;
        /// <summary>Battery bus voltage with no load; it sags with the current.</summary>
        public double BusVolts = 15.6;
        public double IdleAmps, LoadAmps;
        readonly Func<bool> loadOn;
        readonly DateTime started = DateTime.Now;
        DateTime lastUpdate = DateTime.Now;
        double joules;

        public Ltc2946(Func<bool> loadOn, double idleAmps, double loadAmps)
        {
            this.loadOn = loadOn;
            IdleAmps = idleAmps;
            LoadAmps = loadAmps;
            Registers[0x00] = 0x18;
        }

        /// <summary>Present current: the load's, with a slow ripple of 1 %.</summary>
        double Amps() { return (loadOn() ? LoadAmps : IdleAmps) * (1 + 0.01 * Math.Sin((DateTime.Now - started).TotalSeconds)); }

        public override void Read(byte[] buffer)
        {
            double amps = Amps(), volts = BusVolts - 0.1 * amps;
            DateTime now = DateTime.Now;
            joules += volts * amps * (now - lastUpdate).TotalSeconds;
            lastUpdate = now;
            Put12(0x14, amps * SenseOhms / 25e-6);
            Put12(0x1E, volts / 0.025);
            // One energy count: power LSB (25 uV x 25 mV / R) for 65536 ticks of 4101 / 250 kHz.
            uint counts = (uint)(joules / (25e-6 * 0.025 / SenseOhms * 65536 * 4101 / 250000.0));
            for (int i = 0; i < 4; i++) Registers[0x3C + i] = (byte)(counts >> (24 - 8 * i));
            base.Read(buffer);
        }

        void Put12(int register, double value)
        {
            int code = Math.Min(4095, (int)Math.Round(value));
            Registers[register] = (byte)(code >> 4);
            Registers[register + 1] = (byte)(code << 4);
        }

        protected override void WriteRegister(int register, byte value)
        {
            // CTRL B bits 1:0 = 10 clear the accumulators.
            if (register == 0x01 && (value & 3) == 2) { joules = 0; lastUpdate = DateTime.Now; }
            Registers[register] = value;
        }
    }
}
