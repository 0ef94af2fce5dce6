using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The pump motor's servo drive, spoken to in its text command language: each command is a
    /// two-letter mnemonic, optionally indexed ("CL[1]") or assigned ("JV=5000"), closed by ';'.
    /// The drive answers every command with its value (or nothing for an assignment) closed by
    /// ';'. Those replies go on the MessageQueue as they are, one record per reply and without a
    /// handler, for the caller to Dequeue and read.
    /// </summary>
    public class ElmoTwitter
    {
        /// <summary>
        /// Jog velocity mode: the motor turns at the JV speed after BG until ST.
        /// </summary>
        public const int SpeedUnitMode = 2;

        private readonly string _name;
        private readonly SerialPort _port;
        private readonly int _commandGap;
        private readonly byte _commandEnd;
        private readonly byte _replyEnd;
        private readonly byte[] _rxBuffer = new byte[64];
        private readonly byte[] _reply = new byte[64];
        private int _replyLength;
        private readonly StringBuilder _command = new StringBuilder(64);
        private readonly object _sendLock = new object();

        /// <summary>
        /// Opens the drive's port. commandGap is the pause (ms) after each command so the drive
        /// has parsed it before the next; handshake turns on RTS/CTS; commandEnd closes each
        /// command sent and replyEnd each reply received (';' both, for this drive).
        /// </summary>
        public ElmoTwitter(string name, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
                           int readTimeout, int commandGap, bool handshake, int commandEnd, int replyEnd)
        {
            _name = name;
            _commandGap = commandGap;
            _commandEnd = (byte)commandEnd;
            _replyEnd = (byte)replyEnd;
            _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            _port.ReadTimeout = readTimeout;
            _port.Handshake = handshake ? Handshake.RequestToSend : Handshake.None;
            _port.DataReceived += new SerialDataReceivedEventHandler(dataReceived);
            _port.Open();
        }

        /// <summary>
        /// Puts the drive in jog velocity mode with the motor off; the unit mode can only change
        /// while the motor is off.
        /// </summary>
        public void init()
        {
            send("MO=0");
            send("UM=" + SpeedUnitMode);
        }

        /// <summary>
        /// Asks for the status register (amplifier status, servo enabled, motor on, moving).
        /// </summary>
        public void getStats() { send("SR"); }

        public void getUnitMode() { send("UM"); }

        /// <summary>
        /// Asks for the acceleration and deceleration (counts/s^2).
        /// </summary>
        public void getAccDeacc()
        {
            send("AC");
            send("DC");
        }

        /// <summary>
        /// Asks for the continuous and peak current limits (A).
        /// </summary>
        public void readCurrentLimits()
        {
            send("CL[1]");
            send("PL[1]");
        }

        public void setCurrentLimit47() { send("CL[1]=4.7"); }

        /// <summary>
        /// Continuous limit 4.76 A, peak limit 13.5 A.
        /// </summary>
        public void setCurrentLimits476_135()
        {
            send("CL[1]=4.76");
            send("PL[1]=13.5");
        }

        /// <summary>
        /// Jogs the motor at jogVelocity counts/s (the sign gives the direction) with the given
        /// acceleration; the motor is switched on first, as BG is refused while it is off.
        /// </summary>
        internal void jog(int jogVelocity, int acceleration)
        {
            send("MO=1");
            send("AC=" + acceleration);
            send("JV=" + jogVelocity);
            send("BG");
        }

        /// <summary>
        /// Stops the motion, then switches the motor off so it draws no holding current.
        /// </summary>
        public void stopMotor()
        {
            send("ST");
            send("MO=0");
        }

        /// <summary>
        /// Asks for velocity, direct and quadrature current, motor fault, motor on and servo on,
        /// in that order.
        /// </summary>
        internal void getMotorStats()
        {
            send("VX");
            send("ID");
            send("IQ");
            send("MF");
            send("MO");
            send("SO");
        }

        private void send(string command)
        {
            lock (_sendLock)
            {
                _command.Clear();
                _command.Append(command).Append((char)_commandEnd);
                byte[] bytes = Encoding.UTF8.GetBytes(_command.ToString());
                try
                {
                    _port.Write(bytes, 0, bytes.Length);
                }
                catch (Exception e)
                {
                    EngrLogger.Comment(_name + ": " + command + " not sent: " + e.Message);
                }
                Thread.Sleep(_commandGap);
            }
        }

        /// <summary>
        /// Collects bytes into replies; each reply, closed by its end byte, becomes one record.
        /// </summary>
        private void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_rxBuffer)
            {
                int available = _port.BytesToRead;
                while (available > 0)
                {
                    int n = _port.Read(_rxBuffer, 0, available < _rxBuffer.Length ? available : _rxBuffer.Length);
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        if (_replyLength < _reply.Length) _reply[_replyLength++] = _rxBuffer[i];
                        if (_rxBuffer[i] == _replyEnd) enqueueReply();
                    }
                    available = _port.BytesToRead;
                }
            }
        }

        private void enqueueReply()
        {
            MessageQueue.Instance.Enqueue(null, _reply, _replyLength);
            _replyLength = 0;
        }
    }
}
