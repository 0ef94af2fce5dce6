using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// A device on one slot of the motherboard's I2C multiplexer. All devices share the one bus:
    /// each transfer selects the device's slot, then runs with its configuration.
    /// </summary>
    public class I2CPortBase
    {
        public const ushort MuxAddress = 0x70;
        public const int TimeoutMilliseconds = 500;

        private static readonly object _busLock = new object();
        private static I2CDevice _bus;
        private static readonly I2CDevice.Configuration _muxConfig = new I2CDevice.Configuration(MuxAddress, 100);
        private readonly byte[] _slotSelect = new byte[1];
        private readonly I2CDevice.Configuration _config;

        public I2CPortBase(I2CDevice.Configuration config, int slotnumber = 0)
        {
            _config = config;
            _slotSelect[0] = (byte)(1 << slotnumber);
        }

        protected static I2CDevice.I2CWriteTransaction CreateWriteTransaction(byte[] buffer)
        {
            return I2CDevice.CreateWriteTransaction(buffer);
        }

        protected static I2CDevice.I2CReadTransaction CreateReadTransaction(byte[] buffer)
        {
            return I2CDevice.CreateReadTransaction(buffer);
        }

        /// <summary>
        /// Selects the slot, then runs the transactions; returns the bytes moved, 0 on failure.
        /// </summary>
        protected int Execute(I2CDevice.I2CTransaction[] transactions, int timeout)
        {
            lock (_busLock)
            {
                if (_bus == null) _bus = new I2CDevice(_muxConfig);
                _bus.Config = _muxConfig;
                if (_bus.Execute(new I2CDevice.I2CTransaction[] { CreateWriteTransaction(_slotSelect) }, timeout) == 0)
                    return 0;
                _bus.Config = _config;
                return _bus.Execute(transactions, timeout);
            }
        }

        /// <summary>
        /// Writes the bytes in one transfer; true when all went out.
        /// </summary>
        public bool Write(byte[] data)
        {
            return Execute(new I2CDevice.I2CTransaction[] { CreateWriteTransaction(data) }, TimeoutMilliseconds) == data.Length;
        }

        /// <summary>
        /// Writes the register address, then reads the buffer, in one transfer.
        /// </summary>
        public bool ReadRegisters(byte register, byte[] buffer)
        {
            I2CDevice.I2CTransaction[] t = new I2CDevice.I2CTransaction[]
            {
                CreateWriteTransaction(new byte[] { register }), CreateReadTransaction(buffer)
            };
            return Execute(t, TimeoutMilliseconds) == buffer.Length + 1;
        }
    }
}
