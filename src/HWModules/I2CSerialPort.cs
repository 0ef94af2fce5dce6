using System;
using System.IO.Ports;

namespace HWModules
{
    public delegate void UartDataReceivedEventHandler(object sender, Microsoft.SPOT.EventArgs e);

    public class I2CSerialPort
    {
        public event UartDataReceivedEventHandler DataReceived;
        public I2CSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits) { throw new NotImplementedException("issue 5"); }
        public int BytesToRead { get { throw new NotImplementedException("issue 5"); } }
        public void Open() { throw new NotImplementedException("issue 5"); }
        public void Close() { throw new NotImplementedException("issue 5"); }
        public int ReadByte() { throw new NotImplementedException("issue 5"); }
        public void WriteByte(byte b) { throw new NotImplementedException("issue 5"); }
    }
}
