using System;
using System.IO.Ports;

namespace Zmodem
{
    public class ZmodemSender
    {
        public ZmodemSender(SerialPort port, string path) { throw new NotImplementedException("issue 3"); }
        public int doTasks() { throw new NotImplementedException("issue 3"); }
    }
}
