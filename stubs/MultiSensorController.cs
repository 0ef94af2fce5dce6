// Stand-in for the multi-sensor controller (pH and nitrate sensors) on COM6, power channel 5:
// answers the line protocol described in SensorModules.MSC from its own state (clock, CTD values,
// windows, mode, counts, error log, last spectrum); silent while its channel is off.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class MultiSensorController : SerialDevice
    {
        public const int PowerChannel = 5;
        const int PhSerial = 412, No3Serial = 233;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly StringBuilder rx = new StringBuilder();
        readonly List<string> errors = new List<string>();
        long clockBase;
        DateTime clockSetAt = DateTime.Now;
        long ctdTime;
        double temperature = 20, salinity = 35, pressure;
        int fitLo, fitHi, specLo, specHi, sampleCount, powerCount;
        long lastSample;
        string mode;
        bool powered, suspended, busy;
        double[] spectrum = new double[0];

        public MultiSensorController() { Defaults(); }

        void Defaults() { mode = "DEEP"; fitLo = 217; fitHi = 240; specLo = 210; specHi = 350; }

        long Clock { get { return clockBase + (long)(DateTime.Now - clockSetAt).TotalSeconds; } }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (this)
                for (int i = offset; i < offset + count; i++)
                {
                    if (!Board.Powered(PowerChannel)) { powered = false; rx.Clear(); continue; }
                    if (!powered) { powered = true; powerCount++; suspended = busy = false; }
                    char c = (char)data[i];
                    if (c == '\n') { Line(rx.ToString()); rx.Clear(); }
                    else if (c != '\r') rx.Append(c);
                }
        }

        void Reply(string body) { Send("$" + body + "*\r\n"); }

        void Refuse(string name)
        {
            errors.Add(Clock + ",refused " + name);
            Reply("NAK," + name);
        }

        void Line(string line)
        {
            int start = line.IndexOf('$'), end = line.LastIndexOf('*');
            if (start < 0 || end <= start) { Refuse("?"); return; }
            string[] f = line.Substring(start + 1, end - start - 1).Split(',');
            string name = f[0];
            bool set = f.Length > 1;
            if (suspended && name != "WAKE") return;
            try
            {
                switch (name)
                {
                    case "WAKE": suspended = false; Reply("WAKE,OK"); break;
                    case "SUSP": Reply("SUSP,OK"); suspended = true; break;
                    case "INIT": Defaults(); Reply("INIT,OK"); break;
                    case "SCFG": Reply("SCFG,PH," + PhSerial + ",NO3," + No3Serial); break;
                    case "MCFG": Reply("MCFG," + mode + "," + fitLo + "," + fitHi + "," + specLo + "," + specHi); break;
                    case "ERRC": Reply("ERRC," + errors.Count); break;
                    case "ERR": int n = int.Parse(f[1], Inv); Reply("ERR," + n + "," + errors[n]); break;
                    case "PWRC": Reply("PWRC," + powerCount); break;
                    case "SCNT": Reply("SCNT," + sampleCount); break;
                    case "STIM": Reply("STIM," + lastSample); break;
                    case "RTC":
                        if (set) { clockBase = long.Parse(f[1], Inv); clockSetAt = DateTime.Now; }
                        Reply("RTC," + Clock);
                        break;
                    case "CTD":
                        if (set)
                        {
                            if (f.Length != 5) throw new FormatException();
                            ctdTime = long.Parse(f[1], Inv);
                            temperature = double.Parse(f[2], Inv); salinity = double.Parse(f[3], Inv); pressure = double.Parse(f[4], Inv);
                        }
                        Reply(string.Format(Inv, "CTD,{0},{1:F3},{2:F3},{3:F2}", ctdTime, temperature, salinity, pressure));
                        break;
                    case "FIT":
                        if (set) Window(f, ref fitLo, ref fitHi);
                        Reply("FIT," + fitLo + "," + fitHi);
                        break;
                    case "SPEC":
                        // A new window drops the spectrum taken over the old one.
                        if (set) { Window(f, ref specLo, ref specHi); spectrum = new double[0]; }
                        StringBuilder sb = new StringBuilder("SPEC," + specLo + "," + specHi + "," + spectrum.Length);
                        foreach (double a in spectrum) sb.Append(',').Append(a.ToString("F4", Inv));
                        Reply(sb.ToString());
                        break;
                    case "MODE":
                        if (set && f[1] != "DEEP" && f[1] != "FIT") throw new FormatException();
                        if (set) mode = f[1];
                        Reply("MODE," + mode);
                        break;
                    case "SAMP":
                        if (busy) throw new InvalidOperationException();
                        busy = true;
                        string m = mode;
                        new Thread(() => { Thread.Sleep(m == "DEEP" ? 1500 : 500); Sample(m); }) { IsBackground = true }.Start();
                        break;
                    default: Refuse(name); break;
                }
            }
            catch (Exception) { Refuse(name); }
        }

        /// <summary>Takes a window lo,hi in nm; the sensor sees 190 to 400 nm.</summary>
        static void Window(string[] f, ref int lo, ref int hi)
        {
            int l = int.Parse(f[1], Inv), h = int.Parse(f[2], Inv);
            if (f.Length != 3 || l < 190 || h > 400 || l >= h) throw new FormatException();
            lo = l; hi = h;
        }

        /// <summary>Ends a sample: nitrate rises with depth, pH falls with depth and warmth; the
        /// spectrum is nitrate plus bromide (salinity, temperature) absorbance over the spectral window.</summary>
        void Sample(string m)
        {
            lock (this)
            {
                if (!busy || !Board.Powered(PowerChannel)) return;
                busy = false;
                // Nitrate and pH here are not measured: both are worked out from the CTD values
                // last set, mainly the pressure.
                double no3 = 2 + 30 * (1 - Math.Exp(-pressure / 150));
                double ph = 8.1 - 0.0011 * pressure - 0.015 * (temperature - 15);
                int lo = specLo, hi = specHi, n = (hi - lo) / 20 + 1;
                spectrum = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double wl = lo + (n > 1 ? i * (hi - lo) / (n - 1) : 0);
                    spectrum[i] = 0.005 + no3 * 0.02 * Math.Exp(-(wl - 200) / 12)
                        + salinity * 0.03 * Math.Exp(-(wl - 200) / 8) * (1 + 0.01 * (temperature - 20));
                }
                sampleCount++;
                lastSample = Clock;
                Reply(string.Format(Inv, "SAMP,{0},{1},{2:F3},{3:F2},{4}", lastSample, m, ph, no3, sampleCount));
            }
        }
    }
}
