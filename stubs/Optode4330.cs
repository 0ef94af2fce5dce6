// Stand-in for the Aanderaa 4330 oxygen optode behind COM7: answers Do Sample with a MEASUREMENT
// line, Get All with its property lines, Start/Stop with "#", from a small state whose oxygen
// and temperature drift with time.
using System;

namespace Stubs
{
    public class Optode4330 : LineCommandDevice
    {
        public const int PowerChannel = 6;
        public int Serial = 1234, SamplesTaken;
        public double Salinity = 0, Interval = 2;
        public bool Running;
        readonly DateTime started = DateTime.Now;

        public Optode4330() : base(PowerChannel) { }

        string Prefix(string name) { return name + "\t4330\t" + Serial + "\t"; }

        protected override void Command(string line)
        {
            switch (line.ToLowerInvariant())
            {
                case "do sample": Send(Measurement() + "\r\n"); break;
                case "get all":
                    Send(Prefix("Product Name") + "Optode\r\n" + Prefix("Serial Number") + Serial + "\r\n" +
                         Prefix("Interval") + Interval.ToString("0.000000E+00") + "\r\n" + Prefix("Salinity") + Salinity.ToString("0.000000E+00") + "\r\n" +
                         Prefix("Samples Taken") + SamplesTaken + "\r\n");
                    break;
                case "start": Running = true; Send("#\r\n"); break;
                case "stop": Running = false; Send("#\r\n"); break;
                default: Send("* Syntax error: " + line + "\r\n"); break;
            }
        }

        /// <summary>Oxygen swings around 300 uM and temperature around 12 C; saturation follows
        /// from a quadratic fit of oxygen solubility in fresh water.</summary>
        string Measurement()
        {
            SamplesTaken++;
            double minutes = (DateTime.Now - started).TotalMinutes;
            double temp = 12 + 0.5 * Math.Sin(minutes * 2);
            double o2 = 300 + 10 * Math.Sin(minutes * 3 + SamplesTaken);
            double saturation = 100 * o2 / (457.0 - 12.15 * temp + 0.175 * temp * temp);
            return Prefix("MEASUREMENT") + "O2Concentration[uM]\t" + o2.ToString("F3") + "\tAirSaturation[%]\t" +
                   saturation.ToString("F3") + "\tTemperature[Deg.C]\t" + temp.ToString("F3");
        }
    }
}
