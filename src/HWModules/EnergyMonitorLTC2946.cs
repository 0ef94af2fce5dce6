using System;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// LTC2946 power and energy monitor. It converts the voltage across its sense resistor (the
    /// current) and the bus voltage by itself and adds up the energy drawn between resets, so a
    /// caller gets the energy of a whole pump run without sampling fast.
    /// </summary>
    public class EnergyMonitorLTC2946 : I2CPortBase
    {
        /// <summary>
        /// One reading. amps holds milliamps, as getVoltsAndMilliAmps fills it; both are NaN when
        /// the monitor did not answer.
        /// </summary>
        public struct EM_VandI
        {
            public double volts;
            public double amps;

            public override string ToString()
            {
                return volts.ToString("F3") + " V, " + amps.ToString("F1") + " mA";
            }
        }

        /// <summary>
        /// Volts, current and the energy accumulated since the last reset; NaN where the monitor did
        /// not answer.
        /// </summary>
        public struct EM_VICE
        {
            public double volts;
            public double milliAmps;
            public double milliJoules;
        }

        public const int BusClockKHz = 400;
        public const byte RegCtlA = 0x00;
        public const byte RegCtlB = 0x01;
        /// <summary>
        /// First register of the block ΔSENSE (0x14) .. VIN (0x1E), read in one transfer.
        /// </summary>
        public const byte RegDeltaSense = 0x14;
        public const byte RegVin = 0x1E;
        public const byte RegEnergy = 0x3C;
        /// <summary>
        /// CTRL A: VIN taken at SENSE-, the voltage the load sees; offset calibrated every
        /// conversion; voltage and current converted alternately.
        /// </summary>
        public const byte CtlA = 0x10;
        /// <summary>
        /// CTRL B: accumulate always, no auto-reset. Bits 1:0 = 10 clear the accumulators.
        /// </summary>
        public const byte CtlB = 0x00;
        public const byte CtlBResetAccumulators = 0x02;
        public const double DeltaSenseVoltsPerCount = 25e-6;
        public const double VinVoltsPerCount = 0.025;
        /// <summary>
        /// One energy count is one power count (ΔSENSE LSB x VIN LSB / R) held for 65536 ticks of the
        /// internal time base, 4101 cycles of its 250 kHz clock.
        /// </summary>
        public const double EnergySecondsPerCount = 65536.0 * 4101.0 / 250000.0;

        private readonly object _lock = new object();
        private readonly double _senseOhms;
        private readonly byte[] _vi = new byte[RegVin - RegDeltaSense + 2];
        private readonly byte[] _energy = new byte[4];
        private readonly byte[] _reg = new byte[1];
        private readonly byte[] _ctlB = new byte[2];

        protected EnergyMonitorLTC2946(ushort address, int slot, double senseOhms)
            : base(new I2CDevice.Configuration(address, BusClockKHz), slot)
        {
            _senseOhms = senseOhms;
            Write(new byte[] { RegCtlA, CtlA, CtlB });
        }

        /// <summary>
        /// Volts on the bus and milliamps through the sense resistor, from the latest conversions.
        /// </summary>
        public EM_VandI getVoltsAndMilliAmps()
        {
            EM_VandI r;
            r.volts = Double.NaN;
            r.amps = Double.NaN;
            lock (_lock)
            {
                if (!ReadRegisters(RegDeltaSense, _vi)) return r;
                r.amps = code12(_vi, 0) * DeltaSenseVoltsPerCount / _senseOhms * 1000.0;
                r.volts = code12(_vi, RegVin - RegDeltaSense) * VinVoltsPerCount;
            }
            return r;
        }

        public EM_VICE getVICE()
        {
            EM_VandI vi = getVoltsAndMilliAmps();
            EM_VICE r;
            r.volts = vi.volts;
            r.milliAmps = vi.amps;
            r.milliJoules = Double.NaN;
            lock (_lock)
            {
                if (ReadRegisters(RegEnergy, _energy))
                {
                    uint counts = (uint)_energy[0] << 24 | (uint)_energy[1] << 16 | (uint)_energy[2] << 8 | _energy[3];
                    r.milliJoules = counts * DeltaSenseVoltsPerCount * VinVoltsPerCount / _senseOhms * EnergySecondsPerCount * 1000.0;
                }
            }
            return r;
        }

        /// <summary>
        /// Returns 0 when the monitor does not answer.
        /// </summary>
        public byte ReadCtlARegister() { return readByte(RegCtlA); }

        public byte ReadCtlBRegister() { return readByte(RegCtlB); }

        /// <summary>
        /// Clears the energy, charge and time accumulators, then restores the normal CTRL B.
        /// </summary>
        public void ResetAccumulators()
        {
            lock (_lock)
            {
                _ctlB[0] = RegCtlB;
                _ctlB[1] = CtlB | CtlBResetAccumulators;
                Write(_ctlB);
                _ctlB[1] = CtlB;
                Write(_ctlB);
            }
        }

        private byte readByte(byte register)
        {
            lock (_lock)
            {
                if (!ReadRegisters(register, _reg)) return 0;
                return _reg[0];
            }
        }

        /// <summary>
        /// A 12-bit result is left-justified: 8 high bits, then the 4 low bits in the upper nibble of
        /// the next register.
        /// </summary>
        private static int code12(byte[] b, int i)
        {
            return b[i] << 4 | b[i + 1] >> 4;
        }
    }
}
