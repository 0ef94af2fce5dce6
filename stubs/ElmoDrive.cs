// Stand-in for the Elmo Twitter servo drive on COM2 that turns the buoyancy pump, and for the
// bellows that the pump moves: it interprets the drive's text commands ("MO=1;", "JV=5000;",
// "BG;", "VX;", ...) from its own motor state, and integrates the motor speed into the bellows
// position between the ends of the stroke. It runs while the LHE board's pump power line is on.
using System;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public class ElmoDrive : SerialDevice
    {
        /// <summary>Bellows travel (mm) per encoder count, and the stroke's length.</summary>
        public const double MillimetresPerCount = 1e-5, StrokeMillimetres = 286.0;

        static readonly object sync = new object();
        static double position = 150.0, velocity;
        static DateTime last = DateTime.Now;
        static bool motorOn, moving;
        static int unitMode = 2, jogVelocity, activeJogVelocity;
        static int acceleration = 1000000, deceleration = 1000000;
        static double continuousLimit = 4.7, peakLimit = 13.5;

        readonly StringBuilder command = new StringBuilder();

        /// <summary>The bellows position (mm) now.</summary>
        public static double BellowsPosition { get { lock (sync) { Advance(); return position; } } }

        /// <summary>Brings speed and position up to now: the speed ramps to the jog velocity (or to
        /// rest) at AC/DC; a positive speed pulls the bellows in; the motor stalls at the ends.</summary>
        static void Advance()
        {
            DateTime now = DateTime.Now;
            double dt = (now - last).TotalSeconds;
            last = now;
            if (!Board.PumpPowerOn) { motorOn = moving = false; velocity = 0; return; }
            double target = motorOn && moving ? activeJogVelocity : 0;
            double rate = Math.Abs(target) > Math.Abs(velocity) ? acceleration : deceleration;
            double ramp = Math.Min(dt, Math.Abs(target - velocity) / rate);
            double reached = velocity + Math.Sign(target - velocity) * rate * ramp;
            position -= ((velocity + reached) / 2 * ramp + reached * (dt - ramp)) * MillimetresPerCount;
            velocity = reached;
            if (position < 0 || position > StrokeMillimetres)
            {
                position = Math.Max(0, Math.Min(StrokeMillimetres, position));
                velocity = 0;
            }
        }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (sync)
            {
                if (!Board.PumpPowerOn) { command.Clear(); return; }
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == ';') { Send(Execute(command.ToString().Trim()) + ";"); command.Clear(); }
                    else command.Append(c);
                }
            }
        }

        /// <summary>Runs one command; gives the reply without its ';' ("" for an assignment, "?" when refused).</summary>
        static string Execute(string text)
        {
            Advance();
            int eq = text.IndexOf('=');
            string name = (eq < 0 ? text : text.Substring(0, eq)).ToUpperInvariant();
            int bracket = name.IndexOf('[');
            if (bracket >= 0) name = name.Substring(0, bracket);
            double value;
            if (eq >= 0)
            {
                if (!double.TryParse(text.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return "?";
                switch (name)
                {
                    case "MO": motorOn = value != 0; if (!motorOn) { moving = false; velocity = 0; } return "";
                    case "UM": if (motorOn) return "?"; unitMode = (int)value; return "";
                    case "JV": jogVelocity = (int)value; return "";
                    case "AC": acceleration = (int)value; return "";
                    case "DC": deceleration = (int)value; return "";
                    case "CL": continuousLimit = value; return "";
                    case "PL": peakLimit = value; return "";
                    default: return "?";
                }
            }
            double iq = motorOn ? Math.Min(continuousLimit, 0.1 + Math.Abs(velocity) * 1.5e-5) : 0;
            switch (name)
            {
                case "BG": if (!motorOn) return "?"; moving = true; activeJogVelocity = jogVelocity; return "";
                case "ST": moving = false; return "";
                case "VX": return ((int)velocity).ToString(CultureInfo.InvariantCulture);
                case "IQ": return iq.ToString("F3", CultureInfo.InvariantCulture);
                case "ID": return (iq * 0.02).ToString("F3", CultureInfo.InvariantCulture);
                case "MF": return "0";
                case "MO": case "SO": return motorOn ? "1" : "0";
                case "UM": return unitMode.ToString(CultureInfo.InvariantCulture);
                case "JV": return jogVelocity.ToString(CultureInfo.InvariantCulture);
                case "AC": return acceleration.ToString(CultureInfo.InvariantCulture);
                case "DC": return deceleration.ToString(CultureInfo.InvariantCulture);
                case "CL": return continuousLimit.ToString("F3", CultureInfo.InvariantCulture);
                case "PL": return peakLimit.ToString("F3", CultureInfo.InvariantCulture);
                case "SR":
                    int sr = (motorOn ? 1 << 4 | 1 << 22 : 0) | (iq >= continuousLimit ? 1 << 13 : 0) | (velocity != 0 ? 1 << 23 : 0);
                    return sr.ToString(CultureInfo.InvariantCulture);
                default: return "?";
            }
        }
    }
}
