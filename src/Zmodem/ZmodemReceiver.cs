using System;
using System.IO.Ports;

namespace Zmodem
{
    public class ZmodemReceiver
    {
        public string filePrefix;
        public ZmodemReceiver(SerialPort port, bool verbose) { throw new NotImplementedException("issue 3"); }
        public int doTasks() { throw new NotImplementedException("issue 3"); }
    }
}
