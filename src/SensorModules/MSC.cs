using System;
using System.IO.Ports;
using System.Text;
using HWModules;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// Multi-sensor controller (pH and nitrate sensors behind one serial line). One plain
    /// line-based exchange: the float sends one command line and the controller answers with one
    /// reply line.
    ///
    ///   float:      $NAME[,arg,...]*\r\n
    ///   controller: $NAME[,value,...]*\r\n     (NAME echoed; values as below)
    ///               $NAK,NAME*\r\n             (command refused: unknown, bad arguments)
    ///
    /// A NAME with no arguments asks for a value; with arguments it sets it and the reply gives
    /// the value now held. Times are POSIX seconds of the controller's clock; wavelengths are nm.
    ///   WAKE  -> OK        wakes a suspended controller; a suspended one answers nothing else
    ///   SUSP  -> OK        suspends it until the next WAKE
    ///   INIT  -> OK        re-initializes the sensors with the default settings
    ///   SCFG  -> PH,sn,NO3,sn                   sensors and their serial numbers
    ///   MCFG  -> mode,fitLo,fitHi,specLo,specHi controller settings
    ///   ERRC  -> n         errors logged;  ERR,i -> i,time,what  (error i, from 0)
    ///   PWRC  -> n         power-ups;  SCNT -> n  samples taken;  STIM -> time of the last one
    ///   RTC[,time] -> time                      the controller's clock
    ///   CTD[,time,temperature,salinity,pressure] -> the same   CTD values the sample uses
    ///   FIT[,lo,hi] -> lo,hi                    window the nitrate fit uses
    ///   SPEC[,lo,hi] -> lo,hi,n,a1..an          spectral window and the n absorbances of the last
    ///                                           spectrum over it, channels evenly spread (a new
    ///                                           window leaves n 0 until the next sample)
    ///   MODE[,DEEP|FIT] -> mode                 DEEP: averaged scans for deep, dark water;
    ///                                           FIT: one scan (faster)
    ///   SAMP  -> time,mode,pH,NO3 (umol/L),count  sent when the sample is done
    /// Replies come in through the MessageQueue; WaitForResponse, called once per cycle, sends a
    /// command and then reports whether its reply came.
    /// </summary>
    public class MSC
    {
        public enum SampleMode { deep, fit }

        /// <summary>
        /// A command: sends one line and names the reply it waits for.
        /// </summary>
        public delegate void SendCommand();

        /// <summary>
        /// Results of WaitForResponse and the sequencers: waiting, answered, no answer in time,
        /// refused.
        /// </summary>
        public const short Waiting = 0, Done = 1, TimedOut = -1, Refused = -2;

        private const int MaxLine = 256;
        protected SerialPort _port;
        private readonly byte[] _rx = new byte[MaxLine];
        private int _rxCount;
        private readonly StringBuilder _tx = new StringBuilder(64);

        private string _expected;
        private short _response = Waiting;
        private bool _pending;
        private TimeSpan _sentAt;

        protected void openPort(string portName, int baud)
        {
            _port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
            _port.DataReceived += new SerialDataReceivedEventHandler(dataReceived);
            _port.Open();
        }

        /// <summary>
        /// Sends $name[,args]* and makes name the reply that WaitForResponse waits for.
        /// </summary>
        protected void send(string name, string args)
        {
            _tx.Clear();
            _tx.Append('$').Append(name);
            if (args != null) _tx.Append(',').Append(args);
            _tx.Append("*\r\n");
            _expected = name;
            _response = Waiting;
            byte[] b = Encoding.UTF8.GetBytes(_tx.ToString());
            _port.Write(b, 0, b.Length);
        }

        /// <summary>
        /// Collects bytes into lines and queues each line for processMessage.
        /// </summary>
        private void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (_port.BytesToRead > 0)
            {
                int c = _port.ReadByte();
                if (c < 0) break;
                if (c == '\n')
                {
                    if (_rxCount > 0)
                        MessageQueue.Instance.Enqueue(processMessage, _rx, _rxCount);
                    _rxCount = 0;
                }
                else if (c != '\r' && _rxCount < MaxLine)
                    _rx[_rxCount++] = (byte)c;
            }
        }

        /// <summary>
        /// Parses a reply line; only the reply to the command in flight counts, late or stray lines
        /// are dropped.
        /// </summary>
        public void processMessage(QRecord q)
        {
            string line = new string(SafeEncoding.GetChars(q.byteArray));
            int start = line.IndexOf('$');
            int end = line.LastIndexOf('*');
            if (start < 0 || end <= start) return;
            string[] f = line.Substring(start + 1, end - start - 1).Split(',');
            if (f[0] == "NAK")
            {
                if (f.Length > 1 && f[1] == _expected)
                {
                    EngrLogger.Comment("MSC refused " + _expected);
                    _response = Refused;
                }
            }
            else if (f[0] == _expected && _response == Waiting)
                _response = parseReply(f) ? Done : Refused;
        }

        /// <summary>
        /// Takes the values of an expected reply into the driver's state; false when they do not parse.
        /// </summary>
        protected virtual bool parseReply(string[] f) { return true; }

        /// <summary>
        /// Called once per cycle: sends cmd when nothing is in flight, then returns Waiting until
        /// the reply came (Done), was refused (Refused) or timeout passed (TimedOut).
        /// </summary>
        public short WaitForResponse(SendCommand cmd, TimeSpan timeout)
        {
            if (!_pending)
            {
                cmd();
                _pending = true;
                _sentAt = Utility.GetMachineTime();
                return Waiting;
            }
            short r = _response;
            if (r == Waiting && Utility.GetMachineTime() - _sentAt > timeout)
            {
                EngrLogger.Comment("MSC no answer to " + _expected);
                r = TimedOut;
            }
            if (r != Waiting)
            {
                _pending = false;
                _expected = null;
            }
            return r;
        }

        /// <summary>
        /// Step result with retries: a success moves seq on, a failure repeats the step while
        /// attempts remain, then ends the sequence (seq -1) with the failure.
        /// </summary>
        public short CheckStateAndTryAgain(short state, ref short seq, ref short remAttempts)
        {
            if (state < 0 && --remAttempts > 0) return Waiting;
            return CheckStateAndAdvance(state, ref seq);
        }

        /// <summary>
        /// Step result without retries: a success moves seq on and the sequence goes on (0); a
        /// failure ends it (seq -1) and is returned.
        /// </summary>
        public short CheckStateAndAdvance(short state, ref short seq)
        {
            if (state > 0) seq++;
            else if (state < 0) seq = -1;
            return state < 0 ? state : Waiting;
        }

        /// <summary>
        /// Forgets the command in flight, so a new sequence starts with a fresh send.
        /// </summary>
        protected void dropPending()
        {
            _pending = false;
            _expected = null;
        }
    }
}
