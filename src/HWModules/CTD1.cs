using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The SBE 41CP CTD on COM1 (9600 8N1, power channel 1), run in command mode: the float asks
    /// for each sample. Received bytes are cut into lines and queued; processMessage parses a
    /// pressure line into lpfResults and SV.Pressure, logs any other text, and power cycles the
    /// CTD when its pressure stays stuck.
    /// </summary>
    public class CTD1
    {
        public struct LpfResults
        {
            /// <summary>
            /// Pressure (dbar) as the CTD last reported it.
            /// </summary>
            public double RawPressure;
            /// <summary>
            /// Rate of change (dbar/s) of the low-pass filtered pressure; positive while going down.
            /// </summary>
            public double DiffVelocity;
        }

        public const string PortName = "COM1";
        public const int BaudRate = 9600;
        /// <summary>
        /// Weight of a new sample in the low-pass filter, so one noisy reading moves the velocity
        /// estimate only a little.
        /// </summary>
        public const double LpfGain = 0.3;
        /// <summary>
        /// Repeats of exactly the same pressure past which the CTD is taken as hung and power
        /// cycled: a live pressure sensor always moves in its last digit.
        /// </summary>
        public const int StuckPressureLimit = 25;
        /// <summary>
        /// Time the CTD is left without power in a power cycle, long enough for it to reset.
        /// </summary>
        public const int PowerOffMilliseconds = 1000;

        public LpfResults lpfResults;
        /// <summary>
        /// Power cycles done because the pressure was stuck.
        /// </summary>
        public int powerCycleCount;

        private static CTD1 _instance;
        private static readonly object _lock = new object();
        private SerialPort _port;
        private Timer _commandModeTimer;
        private readonly byte[] _rxBuffer = new byte[64];
        private readonly byte[] _line = new byte[256];
        private int _lineLength;
        private bool _haveSample;
        private double _lastPressure;
        private double _filteredPressure;
        private DateTime _lastTime;
        private int _stuckPressureCount;
        private readonly StringBuilder _logSB = new StringBuilder(128);

        /// <summary>
        /// Internal so a test can parse records on a driver of its own.
        /// </summary>
        internal CTD1() { }

        public static CTD1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new CTD1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Opens the port (once) and wakes the CTD, whose prompt then comes back through the queue.
        /// </summary>
        public void init()
        {
            lock (_lock)
            {
                if (_port == null)
                {
                    _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
                    _port.Open();
                    _port.DataReceived += new SerialDataReceivedEventHandler(onDataReceived);
                }
            }
            sendCRLF();
        }

        /// <summary>
        /// An empty command: wakes the CTD and gets its prompt.
        /// </summary>
        public void sendCRLF() { send(""); }
        /// <summary>
        /// One quick pressure measurement, replied as a single number.
        /// </summary>
        public void sendFastPressure() { send("FP"); }
        /// <summary>
        /// Calibration coefficients, logged as text.
        /// </summary>
        public void sendDC() { send("DC"); }
        /// <summary>
        /// Status, logged as text.
        /// </summary>
        public void sendDS() { send("DS"); }
        /// <summary>
        /// Hardware data (XML), logged as text.
        /// </summary>
        public void sendGetHD() { send("GetHD"); }
        /// <summary>
        /// Configuration data (XML), logged as text.
        /// </summary>
        public void sendGetCD() { send("GetCD"); }

        /// <summary>
        /// Asks for a fast pressure every given number of seconds, so lpfResults stays current
        /// while the controllers run; 0 or less stops the sampling.
        /// </summary>
        public void startCommandModeTimer(int seconds)
        {
            lock (_lock)
            {
                if (_commandModeTimer != null) _commandModeTimer.Dispose();
                _commandModeTimer = null;
                if (seconds <= 0) return;
                _commandModeTimer = new Timer(new TimerCallback(onCommandModeTimer), null, 0, seconds * 1000);
            }
        }

        public int getStuckPressureCount() { return _stuckPressureCount; }

        /// <summary>
        /// Parses one line from the CTD (bytes up to the first 0). A line starting with a number
        /// is a sample whose first comma-separated field is the pressure (a fast pressure, or
        /// pressure, temperature, salinity); the prompt and blank lines are dropped; any other
        /// text (echo, status, coefficients, errors, a garbled sample) is logged.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            byte[] bytes = qRecord.byteArray;
            int length = 0;
            while (bytes != null && length < bytes.Length && bytes[length] != 0) length++;
            if (length == 0) return;
            string text = new string(Encoding.UTF8.GetChars(bytes, 0, length)).Trim();
            if (text.Length == 0 || text == "S>") return;

            double pressure;
            if (!parsePressure(text, out pressure))
            {
                EngrLogger.Comment("CTD: " + text);
                return;
            }
            updatePressure(pressure, qRecord.timeStamp);
        }

        private static bool parsePressure(string text, out double pressure)
        {
            pressure = 0;
            char c = text[0];
            if (!(c >= '0' && c <= '9') && c != '-' && c != '.') return false;
            int comma = text.IndexOf(',');
            string field = comma < 0 ? text : text.Substring(0, comma);
            try
            {
                pressure = double.Parse(field.Trim());
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes a new pressure: filters it, derives the velocity from the time between samples,
        /// and counts the samples that repeat the previous pressure exactly.
        /// </summary>
        private void updatePressure(double pressure, DateTime time)
        {
            if (!_haveSample)
            {
                _filteredPressure = pressure;
                lpfResults.DiffVelocity = 0;
                _haveSample = true;
            }
            else
            {
                double filtered = _filteredPressure + LpfGain * (pressure - _filteredPressure);
                double seconds = (time - _lastTime).Ticks / (double)TimeSpan.TicksPerSecond;
                if (seconds > 0) lpfResults.DiffVelocity = (filtered - _filteredPressure) / seconds;
                _filteredPressure = filtered;
                if (pressure == _lastPressure) _stuckPressureCount++;
                else _stuckPressureCount = 0;
            }
            _lastPressure = pressure;
            _lastTime = time;
            lpfResults.RawPressure = pressure;
            SV.Pressure = pressure;

            _logSB.Clear();
            _logSB.Append("CTD pressure ").Append(pressure.ToString("F2")).Append(" dbar, velocity ");
            _logSB.Append(lpfResults.DiffVelocity.ToString("F3")).Append(" dbar/s");
            EngrLogger.Comment(_logSB.ToString());

            if (_stuckPressureCount > StuckPressureLimit) powerCycle();
        }

        /// <summary>
        /// Switches channel 1 off and on again to reset a CTD whose pressure no longer moves.
        /// </summary>
        private void powerCycle()
        {
            EngrLogger.Comment("CTD pressure stuck at " + _lastPressure.ToString("F2") + " for " + _stuckPressureCount + " samples: power cycling the CTD");
            MotherBoard mb = MotherBoard.Instance;
            mb.DisableChannelPower(MotherBoard.ChannelNames.CTD);
            Thread.Sleep(PowerOffMilliseconds);
            mb.EnableChannelPower(MotherBoard.ChannelNames.CTD);
            powerCycleCount++;
            _stuckPressureCount = 0;
        }

        private void onCommandModeTimer(object state)
        {
            sendFastPressure();
        }

        private void send(string command)
        {
            if (_port == null) return;
            byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            lock (_port) _port.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Collects bytes into lines and queues each; the prompt "S>" ends a line of its own, as
        /// the CTD sends no line end after it.
        /// </summary>
        private void onDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (_port.BytesToRead > 0)
            {
                int n = _port.Read(_rxBuffer, 0, _rxBuffer.Length);
                for (int i = 0; i < n; i++)
                {
                    byte b = _rxBuffer[i];
                    if (b == '\n') { queueLine(); continue; }
                    if (b == '\r') continue;
                    if (_lineLength < _line.Length) _line[_lineLength++] = b;
                    if (_lineLength == 2 && _line[0] == 'S' && _line[1] == '>') queueLine();
                }
            }
        }

        private void queueLine()
        {
            if (_lineLength == 0) return;
            MessageQueue.Instance.Enqueue(new MessageHandler(processMessage), _line, _lineLength);
            _lineLength = 0;
        }
    }
}
