// Stand-in for NETMF's System.IO.Ports: a SerialPort is a Stream on a simulated line
// (Stubs.Board wires each port name to what is attached to it).
using System.Threading;
using Stubs;

namespace System.IO.Ports
{
    public enum Parity { None = 0, Odd, Even, Mark, Space }
    public enum StopBits { None = 0, One, Two, OnePointFive }
    public enum Handshake { None = 0, XOnXOff, RequestToSend, RequestToSendXOnXOff }
    public class SerialDataReceivedEventArgs : EventArgs { }
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialPort : Stream
    {
        SerialLine line;
        Thread events;

        public SerialPort(string portName, int baudRate = 9600, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            PortName = portName; BaudRate = baudRate; Parity = parity; DataBits = dataBits; StopBits = stopBits;
            ReadTimeout = Timeout.Infinite;
        }

        public string PortName { get; private set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        /// <summary>
        /// Handshake, like the baud rate, parity, data bits and stop bits, is only stored in this
        /// stub and never reaches the simulated line, whereas a real SerialPort applies these
        /// settings to the hardware.
        /// </summary>
        public Handshake Handshake { get; set; }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public bool IsOpen { get { return line != null; } }
        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            if (line != null) throw new InvalidOperationException("Port already open");
            line = Board.Line(PortName);
            SerialLine opened = line;
            events = new Thread(() =>
            {
                while (line == opened)
                {
                    opened.Arrived.WaitOne(200);
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null && line == opened && opened.Count > 0) handler(this, new SerialDataReceivedEventArgs());
                }
            });
            events.IsBackground = true;
            events.Start();
        }

        public override void Close() { line = null; }
        public int BytesToRead { get { return line == null ? 0 : line.Count; } }
        /// <summary>
        /// BytesToWrite is fixed at 0 and DiscardOutBuffer does nothing in this stub, unlike a real
        /// port, which reports and clears output it has not yet sent.
        /// </summary>
        public int BytesToWrite { get { return 0; } }
        public void DiscardInBuffer() { if (line != null) line.Discard(); }
        public void DiscardOutBuffer() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (line == null) throw new InvalidOperationException("Port not open");
            return line.Take(buffer, offset, count, ReadTimeout);
        }

        public override int ReadByte()
        {
            byte[] one = new byte[1];
            return Read(one, 0, 1) == 1 ? one[0] : -1;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (line == null) throw new InvalidOperationException("Port not open");
            line.FromFloat(buffer, offset, count);
        }

        public override void Flush() { }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
