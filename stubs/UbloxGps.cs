// Stand-in for the u-blox GPS receiver on COM5: answers the PUBX,00 (position) and PUBX,04 (time)
// polls from its own clock (this machine's UTC) and a position drifting slowly north-east, as a
// float at the surface does. Polls with a bad checksum are ignored; silent while channel 15 is off.
using System;
using System.Globalization;

namespace Stubs
{
    public class UbloxGps : LineCommandDevice
    {
        public const int PowerChannel = 15;
        /// <summary>Start position (degrees) and drift (degrees per hour).</summary>
        const double Latitude = 36.80205, Longitude = -121.79278, DriftPerHour = 0.004;

        readonly DateTime started = DateTime.UtcNow;

        public UbloxGps() : base(PowerChannel) { }

        protected override void Command(string sentence)
        {
            int star = sentence.IndexOf('*');
            if (!sentence.StartsWith("$") || star < 0 || sentence.Substring(star + 1) != Checksum(sentence.Substring(1, star - 1))) return;
            string body = sentence.Substring(1, star - 1);
            if (body == "PUBX,00") Reply(Position(DateTime.UtcNow));
            else if (body == "PUBX,04") Reply(Time(DateTime.UtcNow));
        }

        static string Checksum(string body)
        {
            int sum = 0;
            foreach (char c in body) sum ^= c;
            return sum.ToString("X2");
        }

        void Reply(string body) { Send("$" + body + "*" + Checksum(body) + "\r\n"); }

        static string Nmea(double degrees, int degreeDigits)
        {
            double a = Math.Abs(degrees);
            int d = (int)a;
            return d.ToString(new string('0', degreeDigits)) + ((a - d) * 60).ToString("00.00000", CultureInfo.InvariantCulture);
        }

        string Position(DateTime utc)
        {
            double hours = (utc - started).TotalHours;
            double lat = Latitude + DriftPerHour * hours, lon = Longitude + DriftPerHour * hours;
            return string.Format(CultureInfo.InvariantCulture,
                "PUBX,00,{0:HHmmss.ff},{1},{2},{3},{4},-18.204,G3,2.1,3.4,{5:F3},45.00,0.000,,0.92,1.31,0.85,{6},0,0",
                utc, Nmea(lat, 2), lat < 0 ? "S" : "N", Nmea(lon, 3), lon < 0 ? "W" : "E", DriftPerHour * 111.2 * Math.Sqrt(2), 6 + utc.Minute % 5);
        }

        static string Time(DateTime utc)
        {
            DateTime gpsEpoch = new DateTime(1980, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan sinceEpoch = utc - gpsEpoch + TimeSpan.FromSeconds(18);
            int week = (int)(sinceEpoch.TotalDays / 7);
            double tow = sinceEpoch.TotalSeconds - week * 7 * 86400.0;
            return string.Format(CultureInfo.InvariantCulture, "PUBX,04,{0:HHmmss.ff},{0:ddMMyy},{1:F2},{2},18,0,0.000,21", utc, tow, week);
        }
    }
}
