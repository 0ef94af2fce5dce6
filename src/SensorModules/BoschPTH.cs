/*
 * Reads a BME280 over I2C and gives pressure in hPa, temperature in degrees Celsius and humidity
 * in percent. Each public read calls sample, which calibrates on first use, fills the shared data
 * buffer and derives the temperature term t_fine. Pressure and humidity then compensate their own
 * raw bytes from that buffer with t_fine, so every reading is a fresh bus read. Any failed bus
 * read gives NaN.
 */
using HWModules;
using Microsoft.SPOT.Hardware;

namespace SensorModules
{
    /// <summary>
    /// Bosch BME280 on the I2C bus. The trimming parameters are read once; each reading takes the
    /// raw values and compensates them with the datasheet's floating point formulas.
    /// </summary>
    public class BoschPTH : PTHSensor
    {
        public const ushort Address = 0x76;
        public const int I2CSlot = 6;
        private const byte RegCalib00 = 0x88;
        private const byte RegCalib26 = 0xE1;
        private const byte RegCtrlHum = 0xF2;
        private const byte RegCtrlMeas = 0xF4;
        private const byte RegData = 0xF7;

        private readonly I2CPortBase _port;
        /// <summary>
        /// Burst from 0xF7: pressure in bytes 0-2, temperature in 3-5, humidity in 6-7.
        /// </summary>
        private readonly byte[] _data = new byte[8];
        private bool _calibrated;
        private double T1, T2, T3, P1, P2, P3, P4, P5, P6, P7, P8, P9, H1, H2, H3, H4, H5, H6;

        public BoschPTH()
        {
            _port = new I2CPortBase(new I2CDevice.Configuration(Address, 100), I2CSlot);
        }

        public override double ReadPressure()
        {
            double tFine;
            if (!sample(out tFine)) return double.NaN;
            // 20-bit raw value: bytes 0x65, 0x5A, 0xC0 give 0x655AC.
            int adcP = (_data[0] << 12) | (_data[1] << 4) | (_data[2] >> 4);
            double var1 = tFine / 2.0 - 64000.0;
            double var2 = var1 * var1 * P6 / 32768.0;
            var2 = var2 + var1 * P5 * 2.0;
            var2 = var2 / 4.0 + P4 * 65536.0;
            var1 = (P3 * var1 * var1 / 524288.0 + P2 * var1) / 524288.0;
            var1 = (1.0 + var1 / 32768.0) * P1;
            // Guards the division by var1 two lines down.
            if (var1 == 0.0) return double.NaN;
            double p = 1048576.0 - adcP;
            p = (p - var2 / 4096.0) * 6250.0 / var1;
            var1 = P9 * p * p / 2147483648.0;
            var2 = p * P8 / 32768.0;
            p = p + (var1 + var2 + P7) / 16.0;
            // Pascals divided by 100 give hectopascals.
            return p / 100.0;
        }

        public override double ReadTemperature()
        {
            double tFine;
            if (!sample(out tFine)) return double.NaN;
            return tFine / 5120.0;
        }

        public override double ReadHumidity()
        {
            double tFine;
            if (!sample(out tFine)) return double.NaN;
            int adcH = (_data[6] << 8) | _data[7];
            double h = tFine - 76800.0;
            h = (adcH - (H4 * 64.0 + H5 / 16384.0 * h)) *
                (H2 / 65536.0 * (1.0 + H6 / 67108864.0 * h * (1.0 + H3 / 67108864.0 * h)));
            h = h * (1.0 - H1 * h / 524288.0);
            // The formula can overshoot, so the result is clamped to 0-100 percent.
            if (h > 100.0) h = 100.0;
            else if (h < 0.0) h = 0.0;
            return h;
        }

        /// <summary>
        /// Reads the raw data registers and computes t_fine, the temperature term the other two
        /// compensations use.
        /// </summary>
        private bool sample(out double tFine)
        {
            tFine = 0;
            // A failed calibration leaves the flag false, so the next reading retries it before
            // touching the data registers.
            if (!_calibrated && !calibrate()) return false;
            if (!_port.ReadRegisters(RegData, _data)) return false;
            int adcT = (_data[3] << 12) | (_data[4] << 4) | (_data[5] >> 4);
            double var1 = (adcT / 16384.0 - T1 / 1024.0) * T2;
            double var2 = (adcT / 131072.0 - T1 / 8192.0) * (adcT / 131072.0 - T1 / 8192.0) * T3;
            tFine = var1 + var2;
            return true;
        }

        private bool calibrate()
        {
            byte[] c = new byte[26];
            byte[] h = new byte[7];
            // Two blocks: 26 bytes from 0x88 hold the temperature and pressure words and H1, and 7
            // bytes from 0xE1 hold the rest of humidity.
            if (!_port.ReadRegisters(RegCalib00, c) || !_port.ReadRegisters(RegCalib26, h)) return false;
            T1 = u16(c, 0); T2 = s16(c, 2); T3 = s16(c, 4);
            P1 = u16(c, 6); P2 = s16(c, 8); P3 = s16(c, 10); P4 = s16(c, 12); P5 = s16(c, 14);
            P6 = s16(c, 16); P7 = s16(c, 18); P8 = s16(c, 20); P9 = s16(c, 22);
            H1 = c[25];
            H2 = s16(h, 0);
            H3 = h[2];
            // H4 and H5 are signed 12-bit values sharing the nibbles of h[4]: h[3] gives H4's high
            // bits, h[5] gives H5's; the sbyte cast keeps the sign.
            H4 = (short)((sbyte)h[3] << 4 | (h[4] & 0x0F));
            H5 = (short)((sbyte)h[5] << 4 | (h[4] >> 4));
            H6 = (sbyte)h[6];
            // Humidity, temperature and pressure oversampling x1, normal mode.
            _port.Write(new byte[] { RegCtrlHum, 0x01 });
            _port.Write(new byte[] { RegCtrlMeas, 0x27 });
            _calibrated = true;
            return true;
        }

        /// <summary>
        /// Words are little-endian, low byte first; s16 sign-extends through short, so 0xFF, 0xFF
        /// gives -1.
        /// </summary>
        private static int u16(byte[] b, int i) { return b[i] | (b[i + 1] << 8); }
        private static int s16(byte[] b, int i) { return (short)(b[i] | (b[i + 1] << 8)); }
    }
}
