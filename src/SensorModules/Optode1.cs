using System;
using System.Text;
using HWModules;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// Aanderaa 4330 oxygen optode on COM7 (I2C bridge), 9600 8N1, power channel 6. It speaks the
    /// maker's text protocol: commands end in CRLF, "#" acknowledges, "*" starts an error, a
    /// property line is "name TAB product TAB serial TAB value", and a sample is a MEASUREMENT
    /// line of name/value pairs after the product and serial numbers.
    /// </summary>
    public class Optode1
    {
        public const string PortName = "COM7";
        public const int BaudRate = 9600;
        /// <summary>
        /// Time the optode needs after power-up before it takes commands.
        /// </summary>
        public const int BootMilliseconds = 1000;

        private static Optode1 _instance;
        private static readonly object _lock = new object();
        private readonly SensorPort _port;
        private readonly StringBuilder _sb = new StringBuilder(128);

        /// <summary>
        /// Latest sample: dissolved oxygen in uM, air saturation in %, temperature in deg C.
        /// </summary>
        public double O2Concentration, AirSaturation, Temperature;
        public int SampleCount;
        public int BadLineCount;

        private Optode1()
        {
            _port = new SensorPort(PortName, BaudRate, new MessageHandler(processMessage));
        }

        public static Optode1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new Optode1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Switches the optode's channel on and lets it boot.
        /// </summary>
        public void powerUp()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.Optode4330Power);
            System.Threading.Thread.Sleep(BootMilliseconds);
        }

        /// <summary>
        /// Opens the port and stops any interval sampling, so the optode samples only when asked.
        /// </summary>
        public void init()
        {
            _port.Open();
            _port.Send("Stop\r\n");
        }

        /// <summary>
        /// Asks for every property; the replies are logged as they are handled.
        /// </summary>
        public void getAll()
        {
            _port.Send("Get All\r\n");
        }

        public void doSample()
        {
            _port.Send("Do Sample\r\n");
        }

        /// <summary>
        /// Handles one reply line: a MEASUREMENT updates the readings, anything else is logged.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            string line = new string(SafeEncoding.GetChars(qRecord.byteArray)).Trim();
            if (line.Length == 0 || line == "#") return;
            string[] f = line.Split('\t');
            if (f[0] == "MEASUREMENT")
            {
                if (parseMeasurement(f))
                {
                    SampleCount++;
                    _sb.Clear();
                    _sb.Append("Optode O2 ").Append(O2Concentration.ToString("F3")).Append(" uM, saturation ")
                        .Append(AirSaturation.ToString("F2")).Append(" %, temperature ").Append(Temperature.ToString("F3")).Append(" C");
                    EngrLogger.Comment(_sb.ToString());
                    return;
                }
                BadLineCount++;
                EngrLogger.Comment("Optode bad sample: " + line);
            }
            else if (line[0] == '*') EngrLogger.Comment("Optode error: " + line);
            else if (f.Length >= 4) EngrLogger.Comment("Optode " + f[0] + ": " + f[3]);
            else EngrLogger.Comment("Optode: " + line);
        }

        /// <summary>
        /// Reads the three values from the pairs after product and serial number (names may carry
        /// a unit in brackets); a sample missing one or with a bad number leaves the readings as
        /// they were.
        /// </summary>
        private bool parseMeasurement(string[] f)
        {
            double o2 = double.NaN, sat = double.NaN, temp = double.NaN;
            for (int i = 3; i + 1 < f.Length; i += 2)
            {
                string name = f[i];
                int unit = name.IndexOfAny(new char[] { '[', '(' });
                if (unit >= 0) name = name.Substring(0, unit);
                double v;
                if (!double.TryParse(f[i + 1].Trim(), out v)) return false;
                if (name == "O2Concentration") o2 = v;
                else if (name == "AirSaturation") sat = v;
                else if (name == "Temperature") temp = v;
            }
            if (double.IsNaN(o2) || double.IsNaN(sat) || double.IsNaN(temp)) return false;
            O2Concentration = o2;
            AirSaturation = sat;
            Temperature = temp;
            return true;
        }
    }
}
