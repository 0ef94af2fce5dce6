using System;
using System.Text;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// The LHE board: pump power through its I/O expander, its microcontroller that puts the
    /// system to sleep, and the smart battery packs.
    /// </summary>
    public class LheBoard
    {
        public const int I2CSlot = 6;
        public const ushort PioAddress = 0x21;
        public const ushort McuAddress = 0x30;
        /// <summary>
        /// Command byte of the microcontroller's sleep command; the byte after it is n, for a sleep
        /// of 2^(n-1) minutes.
        /// </summary>
        public const byte SleepCommand = 0x53;
        public const ushort MotherBoardPioAddress = 0x20;
        /// <summary>
        /// Input bit of the motherboard expander wired to the pump supply's fault line, which is
        /// pulled high and goes low on a fault.
        /// </summary>
        public const byte PumpFaultNBit = 0x01;
        /// <summary>
        /// Every smart battery pack answers at the same SMBus address, so each has a multiplexer
        /// slot of its own.
        /// </summary>
        public const ushort BatteryAddress = 0x0B;
        private static readonly int[] BatterySlots = new int[] { 0, 1, 2, 3 };

        private static LheBoard _instance;
        private static readonly object _lock = new object();
        private readonly LhePio _pio;
        private readonly I2CPortBase _mcu;
        private LhePio.RegOutput _outputs;
        private readonly LhePio _mbPio = new LhePio(new I2CDevice.Configuration(MotherBoardPioAddress, 400), I2CSlot);
        private readonly BatteryPack[] _packs = newPacks();
        private readonly StringBuilder _sb = new StringBuilder(128);

        private LheBoard()
        {
            _pio = new LhePio(new I2CDevice.Configuration(PioAddress, 400), I2CSlot);
            _mcu = new I2CPortBase(new I2CDevice.Configuration(McuAddress, 100), I2CSlot);
            _outputs = LhePio.RegOutput.Gps1_SleepN | LhePio.RegOutput.Gps2_SleepN | LhePio.RegOutput.Cell_SleepN;
            // Outputs are set before the directions so the lines come up in a known state.
            _pio.setOutputs(_outputs);
            _pio.setPortDirections(LhePio.RegConfiguration.AllOutputs);
        }

        public static LheBoard Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new LheBoard();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Switches the pump's 15 V supply.
        /// </summary>
        public bool EnablePumpPower(bool on)
        {
            if (on) _outputs |= LhePio.RegOutput.Pump_15V;
            else _outputs &= ~LhePio.RegOutput.Pump_15V;
            return _pio.setOutputs(_outputs);
        }

        /// <summary>
        /// Tells the microcontroller to sleep the system for 2^(minutes-1) minutes.
        /// </summary>
        public bool Sleep(byte minutes)
        {
            return _mcu.Write(new byte[] { SleepCommand, minutes });
        }

        /// <summary>
        /// False on a fault, and when the motherboard expander does not answer, since then the line
        /// cannot be trusted.
        /// </summary>
        public bool isPumpPowerNotFaulted
        {
            get
            {
                byte inputs = 0;
                lock (_mbPio)
                {
                    if (!_mbPio.readRegister(LhePio.Command.Input, ref inputs)) return false;
                }
                return (inputs & PumpFaultNBit) != 0;
            }
        }

        /// <summary>
        /// Reads voltage, current, relative charge, temperature and status of every pack. Returns
        /// false when a pack does not answer; the other packs are still read.
        /// </summary>
        public bool UpdateBatteryBank()
        {
            bool allAnswered = true;
            lock (_packs)
            {
                for (int i = 0; i < _packs.Length; i++)
                {
                    BatteryPack p = _packs[i];
                    // The SMBus reader gives 0 for a failed transfer, and a pack that answers never
                    // reports 0 mV, so the voltage tells whether the pack is there.
                    p.MilliVolts = p.Bus.ReadVoltage();
                    p.Answered = p.MilliVolts != 0;
                    if (!p.Answered)
                    {
                        allAnswered = false;
                        continue;
                    }
                    p.MilliAmps = (short)p.Bus.ReadCurrent();
                    p.RelativeCharge = p.Bus.ReadRelStateOfCharge();
                    p.DeciKelvin = p.Bus.ReadTemperature();
                    p.Status = p.Bus.ReadBatteryStatus();
                }
            }
            return allAnswered;
        }

        /// <summary>
        /// Logs one line per pack from the last UpdateBatteryBank, so the console shows it too.
        /// </summary>
        public void PrintBatteryData()
        {
            lock (_packs)
            {
                for (int i = 0; i < _packs.Length; i++)
                {
                    BatteryPack p = _packs[i];
                    _sb.Clear();
                    _sb.Append("Battery pack ").Append(i + 1).Append(" (slot ").Append(p.Slot).Append("): ");
                    if (!p.Answered)
                        _sb.Append("no answer");
                    else
                    {
                        _sb.Append((p.MilliVolts / 1000.0).ToString("F3")).Append(" V, ");
                        _sb.Append((p.MilliAmps / 1000.0).ToString("F3")).Append(" A, charge ");
                        _sb.Append(p.RelativeCharge).Append(" %, ");
                        _sb.Append((p.DeciKelvin / 10.0 - 273.15).ToString("F1")).Append(" C, status 0x");
                        _sb.Append(p.Status.ToString("X4")).Append(' ').Append(statusText(p.Status));
                    }
                    EngrLogger.Comment(_sb.ToString());
                }
            }
        }

        /// <summary>
        /// SBS BatteryStatus flags: fully charged 0x20, discharging 0x40; the high byte holds the
        /// alarms.
        /// </summary>
        private static string statusText(ushort status)
        {
            string s = (status & 0x20) != 0 ? "fully charged" : (status & 0x40) != 0 ? "discharging" : "charging";
            return (status & 0xFF00) != 0 ? s + ", alarm" : s;
        }

        private static BatteryPack[] newPacks()
        {
            BatteryPack[] packs = new BatteryPack[BatterySlots.Length];
            for (int i = 0; i < packs.Length; i++)
            {
                packs[i] = new BatteryPack();
                packs[i].Slot = BatterySlots[i];
                packs[i].Bus = new CPFUnitTests.SMBusController(new I2CDevice.Configuration(BatteryAddress, 100), BatterySlots[i]);
            }
            return packs;
        }

        /// <summary>
        /// The last words read from one pack, in SBS units: mV, signed mA, %, 0.1 K.
        /// </summary>
        private class BatteryPack
        {
            public int Slot;
            public CPFUnitTests.SMBusController Bus;
            public bool Answered;
            public ushort MilliVolts;
            public short MilliAmps;
            public ushort RelativeCharge;
            public ushort DeciKelvin;
            public ushort Status;
        }
    }
}
