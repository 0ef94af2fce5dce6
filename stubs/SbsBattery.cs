// Stand-in for a smart battery pack (Smart Battery Data): answers the SBS word commands with
// values from its own state; the charge follows the current over time and the voltage, status
// and temperature follow the charge and current.
using System;

namespace Stubs
{
    public class SbsBattery : I2CSlave
    {
        public const int Address = 0x0B;
        const int Cells = 4, DesignMilliAmpHours = 6800, DesignMilliVolts = 14400;
        /// <summary>State of charge, 0..1.</summary>
        public double Charge;
        /// <summary>Charging current while below full (negative: discharging); it tapers off near full.</summary>
        public double Amps = 1.2;
        public double Celsius = 21.0;
        readonly int serial;
        int command;
        DateTime last = DateTime.Now;

        public SbsBattery(double charge, int serial) { Charge = charge; this.serial = serial; }

        public override void Write(byte[] data) { if (data.Length > 0) command = data[0]; }

        public override void Read(byte[] buffer)
        {
            DateTime now = DateTime.Now;
            Charge = Math.Max(0, Math.Min(1, Charge + Current() * (now - last).TotalHours * 1000 / DesignMilliAmpHours));
            last = now;
            int word = Word(command);
            for (int i = 0; i < buffer.Length && i < 2; i++) buffer[i] = (byte)(word >> (8 * i));
        }

        double Current() { return Amps > 0 ? Amps * Math.Min(1, (1 - Charge) * 10) : Amps; }

        int Word(int c)
        {
            double amps = Current();
            int minutesToEmpty = amps < 0 ? (int)(Charge * DesignMilliAmpHours / -amps * 0.06) : 65535;
            int minutesToFull = amps > 0.001 ? (int)((1 - Charge) * DesignMilliAmpHours / amps * 0.06) : 65535;
            switch (c)
            {
                case 0x03: return 0x0000;                                                  // BatteryMode
                case 0x08: return (int)Math.Round((Celsius + 0.5 * Math.Abs(amps) + 273.15) * 10); // Temperature, 0.1 K
                case 0x09: return (int)(Cells * (3000 + 1200 * Charge + 50 * amps));       // Voltage, mV
                case 0x0A: case 0x0B: return (short)Math.Round(amps * 1000);               // Current, AverageCurrent, mA
                case 0x0C: return 1;                                                       // MaxError, %
                case 0x0D: case 0x0E: return (int)Math.Round(Charge * 100);                // Relative, AbsoluteStateOfCharge
                case 0x0F: return (int)(Charge * DesignMilliAmpHours);                     // RemainingCapacity, mAh
                case 0x10: case 0x18: return DesignMilliAmpHours;                          // FullCharge, DesignCapacity
                case 0x11: case 0x12: return minutesToEmpty;                               // RunTime, AverageTimeToEmpty
                case 0x13: return minutesToFull;                                           // AverageTimeToFull
                case 0x14: return Charge < 1 ? 1200 : 0;                                   // ChargingCurrent, mA
                case 0x15: return Cells * 4200;                                            // ChargingVoltage, mV
                case 0x16: return 0x80 | (amps < 0 ? 0x40 : 0) | (Charge >= 1 ? 0x20 : 0); // BatteryStatus
                case 0x17: return 12;                                                      // CycleCount
                case 0x19: return DesignMilliVolts;                                        // DesignVoltage
                case 0x1A: return 0x0031;                                                  // SpecificationInfo: SBS 1.1
                case 0x1B: return (2019 - 1980) << 9 | 3 << 5 | 7;                          // ManufactureDate
                case 0x1C: return serial;                                                  // SerialNumber
                default: return 0;
            }
        }
    }
}
