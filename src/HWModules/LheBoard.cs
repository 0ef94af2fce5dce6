using System;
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

        private static LheBoard _instance;
        private static readonly object _lock = new object();
        private readonly LhePio _pio;
        private readonly I2CPortBase _mcu;
        private LhePio.RegOutput _outputs;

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

        public bool isPumpPowerNotFaulted
        {
            get { throw new NotImplementedException("issue 4"); }
        }

        public bool UpdateBatteryBank() { throw new NotImplementedException("issue 4"); }
        public void PrintBatteryData() { throw new NotImplementedException("issue 4"); }
    }
}
