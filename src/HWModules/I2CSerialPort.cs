using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    public delegate void UartDataReceivedEventHandler(object sender, Microsoft.SPOT.EventArgs e);

    /// <summary>
    /// Serial ports COM7..COM12: one XR20M1170 I2C UART per port, all on slot 3 of the I2C
    /// multiplexer, COM7 at 0x30 up to COM12 at 0x35 (J3, J4, J5... of slot 3). The chip has no
    /// interrupt line wired, so the driver polls the RX FIFO level and raises DataReceived while
    /// bytes are waiting (a timer, so handlers run as SerialPort's do, off the caller's thread).
    /// The last object to open a port owns the chip's FIFO: the earlier owner is closed.
    /// </summary>
    public class I2CSerialPort
    {
        public const int I2CSlot = 3;
        public const ushort BaseAddress = 0x30;
        public const int FirstPort = 7;
        public const int PortCount = 6;
        /// <summary>
        /// Crystal of the UARTs; the baud divisor is Crystal / (16 * baud).
        /// </summary>
        public const int Crystal = 14745600;
        public const int FifoSize = 64;
        public const int PollMilliseconds = 20;

        // Register numbers; the I2C sub-address is the register number shifted left by 3.
        public const byte RHR = 0, THR = 0, DLL = 0, DLM = 1, IER = 1, FCR = 2, LCR = 3, LSR = 5, TXLVL = 8, RXLVL = 9;
        // LCR bits: word length in bits 0-1, two stop bits, parity enable, even, forced, divisor latch.
        public const byte LcrStop2 = 0x04, LcrParity = 0x08, LcrEven = 0x10, LcrForced = 0x20, LcrDivisorLatch = 0x80;
        // FCR: FIFOs enabled, both reset.
        public const byte FcrEnableAndReset = 0x07;

        private static readonly I2CSerialPort[] _owners = new I2CSerialPort[PortCount];

        public event UartDataReceivedEventHandler DataReceived;

        private readonly I2CPortBase _chip;
        private readonly int _index;
        private readonly int _baudRate;
        private readonly byte _lcr;
        private readonly byte[] _reg = new byte[1];
        private readonly byte[] _one = new byte[1];
        private readonly object _lock = new object();
        private Timer _poller;
        private bool _open;
        private bool _polling;

        public I2CSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits)
        {
            _index = int.Parse(portName.Substring(3)) - FirstPort;
            if (_index < 0 || _index >= PortCount) throw new ArgumentException("not an I2C serial port: " + portName);
            _chip = new I2CPortBase(new I2CDevice.Configuration((ushort)(BaseAddress + _index), 400), I2CSlot);
            _baudRate = baudRate;
            _lcr = lineControl(dataBits, parity, stopBits);
        }

        /// <summary>
        /// The LCR value for the frame format: word length 5..8 in bits 0-1, stop bits, parity.
        /// </summary>
        private static byte lineControl(int dataBits, Parity parity, StopBits stopBits)
        {
            int lcr = (dataBits - 5) & 0x03;
            if (stopBits == StopBits.Two || stopBits == StopBits.OnePointFive) lcr |= LcrStop2;
            if (parity == Parity.Odd) lcr |= LcrParity;
            else if (parity == Parity.Even) lcr |= LcrParity | LcrEven;
            else if (parity == Parity.Mark) lcr |= LcrParity | LcrForced;
            else if (parity == Parity.Space) lcr |= LcrParity | LcrEven | LcrForced;
            return (byte)lcr;
        }

        public bool IsOpen { get { return _open; } }

        /// <summary>
        /// Bytes waiting in the RX FIFO.
        /// </summary>
        public int BytesToRead
        {
            get { return readRegister(RXLVL); }
        }

        /// <summary>
        /// Programs the divisor latch, the frame format and the FIFOs, then starts polling.
        /// </summary>
        public void Open()
        {
            int divisor = Crystal / (16 * _baudRate);
            writeRegister(LCR, LcrDivisorLatch);
            writeRegister(DLL, (byte)divisor);
            writeRegister(DLM, (byte)(divisor >> 8));
            writeRegister(LCR, _lcr);
            writeRegister(FCR, FcrEnableAndReset);
            writeRegister(IER, 0);
            lock (_owners)
            {
                if (_owners[_index] != null && _owners[_index] != this) _owners[_index].Close();
                _owners[_index] = this;
            }
            if (_open) return;
            _open = true;
            _poller = new Timer(poll, null, PollMilliseconds, PollMilliseconds);
        }

        public void Close()
        {
            _open = false;
            if (_poller != null) _poller.Dispose();
            _poller = null;
            lock (_owners)
                if (_owners[_index] == this) _owners[_index] = null;
        }

        /// <summary>
        /// Reads what is waiting, up to count bytes, in one burst from the RX FIFO; 0 when nothing.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                int n = readRegister(RXLVL);
                if (n > count) n = count;
                if (n <= 0) return 0;
                byte[] data = new byte[n];
                if (!_chip.ReadRegisters((byte)(RHR << 3), data)) return 0;
                Array.Copy(data, 0, buffer, offset, n);
                return n;
            }
        }

        /// <summary>
        /// The next received byte, or -1 when the RX FIFO is empty.
        /// </summary>
        public int ReadByte()
        {
            lock (_lock)
                return Read(_one, 0, 1) == 1 ? _one[0] : -1;
        }

        /// <summary>
        /// Writes the bytes into the TX FIFO as room frees up (TXLVL is the room left).
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                int waits = 0;
                while (count > 0)
                {
                    int room = readRegister(TXLVL);
                    if (room <= 0)
                    {
                        if (++waits > 100) throw new System.IO.IOException("TX FIFO stuck");
                        Thread.Sleep(5);
                        continue;
                    }
                    if (room > count) room = count;
                    byte[] data = new byte[room + 1];
                    data[0] = (byte)(THR << 3);
                    Array.Copy(buffer, offset, data, 1, room);
                    if (!_chip.Write(data)) throw new System.IO.IOException("I2C write failed");
                    offset += room;
                    count -= room;
                }
            }
        }

        public void WriteByte(byte b)
        {
            lock (_lock)
            {
                _one[0] = b;
                Write(_one, 0, 1);
            }
        }

        /// <summary>
        /// Timer tick: raises DataReceived while bytes wait; a tick that finds the last one still
        /// running is skipped.
        /// </summary>
        private void poll(object state)
        {
            lock (_owners)
            {
                if (_polling || !_open) return;
                _polling = true;
            }
            try
            {
                UartDataReceivedEventHandler handler = DataReceived;
                if (handler != null && readRegister(RXLVL) > 0) handler(this, new Microsoft.SPOT.EventArgs());
            }
            finally { _polling = false; }
        }

        private int readRegister(byte register)
        {
            lock (_lock)
            {
                _reg[0] = 0;
                return _chip.ReadRegisters((byte)(register << 3), _reg) ? _reg[0] : 0;
            }
        }

        private void writeRegister(byte register, byte value)
        {
            _chip.Write(new byte[] { (byte)(register << 3), value });
        }
    }
}
