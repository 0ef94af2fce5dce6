using System;
using System.IO.Ports;
using System.Text;

namespace HWModules
{
    /// <summary>
    /// The Bluetooth console link on COM4.
    /// </summary>
    public class BTConsole
    {
        private static BTConsole _instance;
        private static readonly object _lock = new object();
        private SerialPort _port;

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

        public void powerUp() { throw new NotImplementedException("issue 5"); }
        public void init() { throw new NotImplementedException("issue 5"); }

        public void writeLine(StringBuilder line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line.ToString());
            _port.Write(bytes, 0, bytes.Length);
        }
    }
}
