using System;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// 16-bit I2C I/O expander of the LHE board (0x21) and the motherboard (0x20). Each command
    /// byte addresses a pair of 8-bit registers: port 0, then port 1.
    /// </summary>
    public class LhePio : I2CPortBase
    {
        public enum Command : byte
        {
            Input = 0,
            Output = 2,
            Polarity = 4,
            Config = 6,
        }

        /// <summary>
        /// Output lines of the LHE expander.
        /// </summary>
        [Flags]
        public enum RegOutput : ushort
        {
            Gps1_SleepN = 1 << 0,
            Gps2_SleepN = 1 << 1,
            Cell_SleepN = 1 << 2,
            Hz144_Signal = 1 << 3,
            Hz120_Signal = 1 << 4,
            Hz100_Signal = 1 << 5,
            FiveVoltsOn = 1 << 6,
            Pump_15V = 1 << 7,
            Rio_3V = 1 << 8,
            Rio_Sleep = 1 << 9,
        }

        /// <summary>
        /// Direction of each line: a set bit makes the line an output, 0 leaves all lines inputs.
        /// </summary>
        [Flags]
        public enum RegConfiguration : ushort
        {
            AllOutputs = 0xFFFF,
        }

        private readonly byte[] _write = new byte[3];
        private readonly byte[] _read = new byte[1];

        public LhePio(I2CDevice.Configuration config, int slotnumber) : base(config, slotnumber) { }

        /// <summary>
        /// Reads the port 0 register of the command's pair into value; false when the expander does
        /// not answer.
        /// </summary>
        public bool readRegister(Command command, ref byte value)
        {
            if (!ReadRegisters((byte)command, _read)) return false;
            value = _read[0];
            return true;
        }

        public bool setOutputs(RegOutput outputs)
        {
            return writePair(Command.Output, (ushort)outputs);
        }

        public bool setPortDirections(RegConfiguration configuration)
        {
            return writePair(Command.Config, (ushort)configuration);
        }

        private bool writePair(Command command, ushort value)
        {
            _write[0] = (byte)command;
            _write[1] = (byte)(value & 0xFF);
            _write[2] = (byte)(value >> 8);
            return Write(_write);
        }
    }
}
