using System;
using System.Text;
using HWModules;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// The link the bridge-port sensors share: their I2CSerialPort, received bytes gathered into
    /// lines, and each line queued on the MessageQueue for the driver's processMessage. Lines end
    /// at LF; CRs are dropped, and a line that fills the buffer is queued as it is.
    /// </summary>
    internal class SensorPort
    {
        public const int MaxLine = 256;

        private readonly I2CSerialPort _port;
        private readonly MessageHandler _handler;
        private readonly byte[] _line = new byte[MaxLine];
        private readonly byte[] _rx = new byte[64];
        private int _length;

        public SensorPort(string portName, int baudRate, MessageHandler handler)
        {
            _port = new I2CSerialPort(portName, baudRate, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
            _handler = handler;
            _port.DataReceived += new UartDataReceivedEventHandler(dataReceived);
        }

        /// <summary>
        /// Opens the port unless it is open already (a console session may have taken it since).
        /// </summary>
        public void Open()
        {
            if (!_port.IsOpen) _port.Open();
        }

        public void Send(string command)
        {
            byte[] b = Encoding.UTF8.GetBytes(command);
            _port.Write(b, 0, b.Length);
        }

        private void dataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            int n;
            while ((n = _port.Read(_rx, 0, _rx.Length)) > 0)
                for (int i = 0; i < n; i++) collect(_rx[i]);
        }

        /// <summary>
        /// Adds one byte to the line; queues the line at LF or when the buffer is full.
        /// </summary>
        internal void collect(byte b)
        {
            if (b == '\r') return;
            if (b != '\n') _line[_length++] = b;
            if ((b == '\n' || _length == MaxLine) && _length > 0)
            {
                MessageQueue.Instance.Enqueue(_handler, _line, _length);
                _length = 0;
            }
        }
    }
}
