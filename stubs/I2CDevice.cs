// Stand-in for NETMF's I2CDevice: transfers go to the simulated bus in Stubs.Board.
using System;

namespace Microsoft.SPOT.Hardware
{
    public class I2CDevice : IDisposable
    {
        public class Configuration
        {
            public readonly ushort Address;
            public readonly int ClockRateKhz;
            public Configuration(ushort address, int clockRateKhz) { Address = address; ClockRateKhz = clockRateKhz; }
        }

        public class I2CTransaction { public readonly byte[] Buffer; protected I2CTransaction(byte[] buffer) { Buffer = buffer; } }
        public sealed class I2CReadTransaction : I2CTransaction { internal I2CReadTransaction(byte[] b) : base(b) { } }
        public sealed class I2CWriteTransaction : I2CTransaction { internal I2CWriteTransaction(byte[] b) : base(b) { } }

        public Configuration Config;
        public I2CDevice(Configuration config) { Config = config; }

        public static I2CReadTransaction CreateReadTransaction(byte[] buffer) { return new I2CReadTransaction(buffer); }
        public static I2CWriteTransaction CreateWriteTransaction(byte[] buffer) { return new I2CWriteTransaction(buffer); }

        /// <summary>
        /// The timeout argument is ignored here, whereas NETMF's Execute gives up after that many
        /// milliseconds; the result comes from the simulated bus alone.
        /// </summary>
        public int Execute(I2CTransaction[] xActions, int timeout)
        {
            return Stubs.Board.ExecuteI2C(Config.Address, xActions);
        }

        public void Dispose() { }
    }
}
