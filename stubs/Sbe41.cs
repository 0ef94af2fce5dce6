// Stand-in for the Sea-Bird SBE 41CP CTD on COM1 in command mode: on each carriage return it
// answers the command typed since the last one from its own state (a float going slowly up and
// down through a water column), then gives its "S>" prompt. Silent while power channel 1 is off.
using System;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public class Sbe41 : SerialDevice
    {
        public const int PowerChannel = 1, SerialNumber = 4127;
        /// <summary>Depth cycle: mid pressure, swing (dbar) and period (s).</summary>
        const double MidPressure = 30, Swing = 25, PeriodSeconds = 900;

        readonly DateTime started = DateTime.Now;
        readonly StringBuilder command = new StringBuilder();
        bool lastWasCR;
        int samples;

        /// <summary>
        /// Unlike the real CTD, which measures, pressure here is only a function of time since
        /// construction: 30 + 25·sin(2πt/900), so it cycles between 5 and 55 dbar every 900 s (t =
        /// 225 s gives 55). FP, PTS and DS report it, and PTS derives temperature and salinity from
        /// it.
        /// </summary>
        double Pressure()
        {
            double t = (DateTime.Now - started).TotalSeconds;
            return MidPressure + Swing * Math.Sin(2 * Math.PI * t / PeriodSeconds);
        }

        // Warm mixed layer over a cooler, saltier deep layer.
        static double Temperature(double p) { return 8 + 10 / (1 + Math.Exp((p - 20) / 5)); }
        static double Salinity(double p) { return 33.2 + 0.015 * p; }

        protected override void Received(byte[] data, int offset, int count)
        {
            if (!Board.Powered(PowerChannel)) { command.Clear(); return; }
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                bool wasCR = lastWasCR;
                lastWasCR = b == '\r';
                if (b == '\n' && wasCR) continue;
                if (b == '\r' || b == '\n')
                {
                    string answer = Answer(command.ToString().Trim());
                    command.Clear();
                    Send("\r\n" + answer + "S>");
                }
                else if (b == 8 && command.Length > 0) command.Length--;
                else if (b >= 32 && b < 127) command.Append((char)b);
            }
        }

        static string F(string format, params object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }

        string Answer(string cmd)
        {
            double p = Pressure();
            switch (cmd.ToUpperInvariant())
            {
                case "": return "";
                case "FP":
                    samples++;
                    return F("{0,8:F2}\r\n", p);
                case "PTS":
                    samples++;
                    return F("{0,8:F2},{1,8:F4},{2,8:F4}\r\n", p, Temperature(p), Salinity(p));
                case "DS":
                    return F("SBE 41CP UW V 2.0  SERIAL NO. {0}\r\nnumber of samples = {1}\r\npressure = {2:F2} decibars\r\n" +
                        "stop profile when pressure is less than = 2.0 decibars\r\n", SerialNumber, samples, p);
                case "DC":
                    return F("SBE 41CP V 2.0  SERIAL NO. {0}\r\n    TA0 = -9.420702e-05\r\n    TA1 = 2.937924e-04\r\n" +
                        "    G = -1.036101e+00\r\n    H = 1.444422e-01\r\n    PA0 = 5.916199e-01\r\n    PA1 = 1.445209e-02\r\n", SerialNumber);
                case "GETHD":
                    return F("<HardwareData DeviceType='SBE41CP' SerialNumber='{0}'>\r\n<FirmwareVersion>2.0</FirmwareVersion>\r\n" +
                        "<PressureSensor><SerialNumber>{1}</SerialNumber><FullScale>2000 dbar</FullScale></PressureSensor>\r\n</HardwareData>\r\n", SerialNumber, SerialNumber + 50000);
                case "GETCD":
                    return F("<ConfigurationData DeviceType='SBE41CP' SerialNumber='{0}'>\r\n<SamplesTaken>{1}</SamplesTaken>\r\n" +
                        "<PressureCutoff>2.0</PressureCutoff>\r\n</ConfigurationData>\r\n", SerialNumber, samples);
                default:
                    return "?CMD\r\n";
            }
        }
    }
}
