// Stand-in for the Bosch BME280 pressure, temperature and humidity sensor: a register map whose
// trimming parameters and raw data registers follow from the sensor's own small state.
using System;

namespace Stubs
{
    public class Bme280 : RegisterSlave
    {
        public const int Address = 0x76;
        // Trimming parameters; the terms left 0 make each conversion linear, so raw values follow
        // directly from the state.
        const int T1 = 27504, T2 = 26435, P1 = 36477, H2 = 362, H4 = 313;

        public double Temperature = 21.5, Pressure = 1013.25, Humidity = 40.0;
        readonly DateTime started = DateTime.Now;

        public Bme280()
        {
            Registers[0xD0] = 0x60;
            Put16(0x88, T1); Put16(0x8A, T2); Put16(0x8E, P1);
            Put16(0xE1, H2);
            Registers[0xE4] = (byte)(H4 >> 4);
            Registers[0xE5] = (byte)(H4 & 0x0F);
        }

        void Put16(int register, int value) { Registers[register] = (byte)value; Registers[register + 1] = (byte)(value >> 8); }

        protected override byte ReadRegister(int register)
        {
            if (register == 0xF7) Sample();
            return base.ReadRegister(register);
        }

        /// <summary>Latches the raw values of the present state into the data registers.</summary>
        void Sample()
        {
            double minutes = (DateTime.Now - started).TotalMinutes;
            double t = Temperature + 0.2 * Math.Sin(minutes);
            double p = Pressure + 0.5 * Math.Cos(minutes / 3);
            int adcT = (int)((t * 5120.0 / T2 + T1 / 1024.0) * 16384.0);
            int adcP = (int)(1048576.0 - p * 100.0 * P1 / 6250.0);
            int adcH = (int)(Humidity * 65536.0 / H2 + H4 * 64.0);
            Registers[0xF7] = (byte)(adcP >> 12); Registers[0xF8] = (byte)(adcP >> 4); Registers[0xF9] = (byte)(adcP << 4);
            Registers[0xFA] = (byte)(adcT >> 12); Registers[0xFB] = (byte)(adcT >> 4); Registers[0xFC] = (byte)(adcT << 4);
            Registers[0xFD] = (byte)(adcH >> 8); Registers[0xFE] = (byte)adcH;
        }
    }
}
