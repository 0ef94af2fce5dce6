using System;
using System.IO.Ports;
using System.Text;

namespace HWModules
{
    /// <summary>
    /// The Bluetooth console link on COM4 (power channel 3), shared with the maintenance console.
    /// </summary>
    public class BTConsole
    {
        private static BTConsole _instance;
        private static readonly object _lock = new object();
        private SerialPort _port;

        public const string PortName = "COM4";
        public const int BaudRate = 115200;

        public static BTConsole Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new BTConsole();
                    return _instance;
                }
            }
        }

        public bool IsOpen { get { return _port != null && _port.IsOpen; } }

        public void powerUp()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.BtConsole);
        }

        /// <summary>
        /// (Re)opens COM4 at 115200 8N1 for sending; from then on EngrLogger.BTSendLine lines go
        /// out on the link. Nothing is read here: the console reads the link.
        /// </summary>
        public void init()
        {
            lock (_lock)
            {
                if (_port != null && _port.IsOpen) _port.Close();
                _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
                _port.Open();
            }
        }

        public void writeLine(StringBuilder line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line.ToString());
            _port.Write(bytes, 0, bytes.Length);
        }
    }
}
