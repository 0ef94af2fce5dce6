// Stand-in for the WET Labs ECO FLBB fluorometer/backscatter meter behind COM9: "$pkt n" sets
// the samples of a run, "$run" sends them (date, time, 695, chlorophyll counts, 700, backscatter
// counts, thermistor counts) from counts that drift with time, "!!!!!" stops it.
using System;

namespace Stubs
{
    public class EcoFlbb : LineCommandDevice
    {
        public const int PowerChannel = 9;
        public int Packet = 1, Samples;
        readonly DateTime started = DateTime.Now;

        public EcoFlbb() : base(PowerChannel) { }

        protected override void Command(string line)
        {
            string[] words = line.Split(' ');
            int n;
            if (line == "!!!!!") return;
            if (words[0] == "$pkt" && words.Length == 2 && int.TryParse(words[1], out n)) { Packet = n; Send("Pkt\t" + Packet + "\r\n"); }
            else if (words[0] == "$run") for (int i = 0; i < Packet; i++) Send(Sample() + "\r\n");
            else Send("?\t" + line + "\r\n");
        }

        string Sample()
        {
            Samples++;
            DateTime now = DateTime.Now;
            double minutes = (now - started).TotalMinutes;
            int chl = 60 + (int)(40 * (1 + Math.Sin(minutes * 4 + Samples)));
            int bb = 120 + (int)(30 * (1 + Math.Cos(minutes * 3 + Samples)));
            int therm = 540 + (int)(5 * Math.Sin(minutes));
            return now.ToString("MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).Replace(' ', '\t') + "\t695\t" + chl + "\t700\t" + bb + "\t" + therm;
        }
    }
}
