// Stand-in for the Satlantic OCR-504 radiometer behind COM8, in polled ASCII mode: each poll
// gets a frame of four channel counts under changing light, supply volts, frame counter and
// checksum; Ctrl-C enters command mode (polls unanswered) and "start" leaves it.
using System;
using System.Text;

namespace Stubs
{
    public class Ocr504 : LineCommandDevice
    {
        public const int PowerChannel = 8;
        public int Serial = 123, Frame;
        public bool CommandMode;
        readonly DateTime started = DateTime.Now;

        public Ocr504() : base(PowerChannel) { }

        string Header { get { return "SATDI4" + Serial.ToString("D4"); } }

        protected override bool Control(char c)
        {
            if (c != '\x03') return false;
            CommandMode = true;
            Send("S/N " + Serial.ToString("D4") + " command mode\r\n");
            return true;
        }

        protected override void Command(string line)
        {
            if (line == "start") CommandMode = false;
            else if (line == "poll" && !CommandMode) Send(FrameLine() + "\r\n");
            else if (CommandMode) Send("Invalid command: " + line + "\r\n");
        }

        /// <summary>Channel counts follow a light level that drifts with time, the blue channels
        /// stronger than the green.</summary>
        string FrameLine()
        {
            double seconds = (DateTime.Now - started).TotalSeconds;
            double light = 1 + 0.3 * Math.Sin(seconds / 7);
            StringBuilder s = new StringBuilder(Header);
            int[] strength = { 1800000, 2100000, 2000000, 1500000 };
            foreach (int k in strength) s.Append(',').Append((int)(k * light));
            s.Append(',').Append((11.9 + 0.1 * Math.Cos(seconds)).ToString("F2")).Append(',').Append(Frame);
            Frame = (Frame + 1) % 256;
            int sum = 0;
            foreach (char c in s.ToString()) sum += c;
            return s.Append(',').Append(sum & 0xFF).ToString();
        }
    }
}
