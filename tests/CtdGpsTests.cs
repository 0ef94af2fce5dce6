/*
 * Runs the CTD, GPS and PTH console commands on terminals of their own, then feeds text straight
 * into CTD1 and gpsUBlox to check parsing, filtering, stuck-pressure handling and NMEA checks.
 * Long-running unit tests start in the background. Their checks wait on the terminal, or on the
 * shared debug output counted from a mark taken before the run, so lines from earlier tests never
 * match. Hand-made CTD records carry test-chosen timestamps, which makes the velocities derived
 * from them exact.
 */
using System;
using System.Text;
using System.Threading;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The CTD, GPS and PTH commands through the console, and the parsing rules of the CTD and GPS
    /// drivers.
    /// </summary>
    public class CtdGpsTests
    {
        /// <summary>
        /// Searches Terminal.DebugOutput only from offset from onward, polling every 50 ms, and
        /// throws TimeoutException once seconds have passed without a match.
        /// </summary>
        static void WaitForDebug(string text, int from, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (Terminal.DebugOutput.IndexOf(text, from, StringComparison.Ordinal) < 0)
            {
                if (DateTime.Now > end) throw new TimeoutException("no '" + text + "' in the debug output");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Makes a 16-byte record: text longer than 16 characters is cut, and shorter text is
        /// zero-padded, so "0.01" leaves twelve zero bytes and "" gives all zeros.
        /// </summary>
        static QRecord Record(string text, DateTime time)
        {
            byte[] bytes = new byte[16];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, 16), bytes, 0);
            return new QRecord { byteArray = bytes, timeStamp = time };
        }

        [Fact]
        public void Com1BridgesTheConsoleToTheCtd()
        {
            Terminal term = Terminal.Start();
            // A CTD of its own on COM1, so a driver that opened the port earlier keeps the old line.
            Board.Attach("COM1", new Sbe41());
            // The CTD's channel is powered before bridging, and com runs until CTRL-C, so it is
            // started in the background.
            term.Run("pow 1 on");
            term.RunInBackground("com 1 9600");
            term.WaitFor("Serial Port Connected", 10);
            term.Type("fp\r");
            // fp is answered with a pressure to two decimals, followed by the S> prompt.
            Assert.Matches(@"\d+\.\d\d\r\nS>", term.WaitFor("S>", 10));
            term.Type("ds\r");
            Assert.Contains("number of samples = 1", term.WaitFor("decibars", 10));
            term.Type("\u0003");
            term.WaitFor("CTRL-C Received", 10);
        }

        [Fact]
        public void UtCtdLogsPressuresFromTheCtd()
        {
            Terminal term = Terminal.Start();
            term.RunInBackground("ut ctd");
            string output = term.WaitFor(" dbar/s", 40);
            // The pressure must show two decimals and the velocity three.
            Assert.Matches(@"CTD pressure -?\d+\.\d\d dbar, velocity -?\d+\.\d{3} dbar/s", output);
        }

        /// <summary>The stuck pressure test of ut ctd formats each simulated pressure and prints the counts after it.</summary>
        [Fact]
        public void UtCtdStuckPressureFormatsEverySimulatedPressure()
        {
            // The terminal is started for its side effect only; the test method runs on this
            // thread and its output is read from the debug log after the mark.
            Terminal.Start();
            int from = Terminal.DebugOutput.Length;
            MFUnitTest.TestManager.RunTest(typeof(CTDUnitTests), "TestStuckPressure");
            string output = Terminal.DebugOutput.Substring(from);
            Assert.Contains("PASSED: CTDUnitTests.TestStuckPressure", output);
            Assert.Matches(@"199\tPressure:\t1\.230\tStuck pressure count:\t\d+\tPower cycle count:\t\d+", output);
        }

        [Fact]
        public void UtGpsSetsTheClockAndReadsPositions()
        {
            Terminal term = Terminal.Start();
            int from = Terminal.DebugOutput.Length;
            term.RunInBackground("ut gps");
            // The clock line comes before the position line; waiting for "W\n" then ensures a
            // whole longitude has been written before the format is matched.
            string output = term.WaitFor("GPS: position", 15);
            Assert.Contains("GPS: clock set to ", output);
            WaitForDebug("W\n", from, 5);
            Assert.Matches(@"\d{4}\.\d{5}N  \d{5}\.\d{5}W", Terminal.DebugOutput.Substring(from));
        }

        [Fact]
        public void UtPthLogsAndSendsOverBluetoothOnceOpen()
        {
            Terminal term = Terminal.Start();
            int from = Terminal.DebugOutput.Length;
            term.RunInBackground("ut pth");
            WaitForDebug("PRESSURE (mBar):", from, 15);
            BTConsole bt = BTConsole.Instance;
            // The humidity line is awaited only after the Bluetooth console has been powered and
            // initialised, following the first logged pressure.
            bt.powerUp();
            bt.init();
            Assert.Matches(@"HUMIDITY \(%RH\):\t\d+", term.WaitFor("HUMIDITY (%RH):", 15));
        }

        [Fact]
        public void CtdRepliesGivePressureAndOtherLinesAreOnlyLogged()
        {
            // A new CTD1 gives each test a fresh filter and fresh counters.
            CTD1 ctd = new CTD1();
            DateTime t = DateTime.Now;
            // A pressure with leading spaces sets both the filter's raw pressure and SV.Pressure.
            ctd.processMessage(Record("   12.34", t));
            Assert.Equal(12.34, ctd.lpfResults.RawPressure, 6);
            Assert.Equal(12.34, SV.Pressure, 6);
            // In a comma-separated sample only the first field is taken as the pressure.
            ctd.processMessage(Record("  13.50,  8.1234, 33.4100", t.AddSeconds(1)));
            Assert.Equal(13.50, ctd.lpfResults.RawPressure, 6);
            // Prompt, text, XML, a garbled sample, blanks and an empty record change nothing.
            foreach (string line in new[] { "S>", "?CMD", "pressure = 9.00", "<SamplesTaken>", "12.3x", "-", "   ", "" })
                ctd.processMessage(Record(line, t.AddSeconds(2)));
            // A record with no byte array is ignored as well.
            ctd.processMessage(new QRecord { byteArray = null, timeStamp = t });
            Assert.Equal(13.50, ctd.lpfResults.RawPressure, 6);
            // None of the ignored lines counted as a repeated pressure.
            Assert.Equal(0, ctd.getStuckPressureCount());
            // A 4-byte record padded with zeros, as TestStuckPressure sends.
            ctd.processMessage(Record("0.01", t.AddSeconds(3)));
            Assert.Equal(0.01, ctd.lpfResults.RawPressure, 6);
        }

        [Fact]
        public void CtdVelocityIsTheRateOfTheFilteredPressure()
        {
            CTD1 ctd = new CTD1();
            DateTime t = DateTime.Now;
            ctd.processMessage(Record("10.00", t));
            Assert.Equal(0, ctd.lpfResults.DiffVelocity);
            ctd.processMessage(Record("12.00", t.AddSeconds(2)));
            // The first sample only seeds the filter, so the velocity stays 0. The second sample
            // moves the filtered value by LpfGain × (12 − 10), and over 2 s that gives LpfGain × 1
            // dbar/s.
            Assert.Equal(CTD1.LpfGain * 2.0 / 2.0, ctd.lpfResults.DiffVelocity, 6);
            // Going up gives a negative velocity; a record with the same time keeps the last one.
            ctd.processMessage(Record("8.00", t.AddSeconds(4)));
            double v = ctd.lpfResults.DiffVelocity;
            Assert.True(v < 0);
            ctd.processMessage(Record("9.00", t.AddSeconds(4)));
            // With no time elapsed the velocity is not recomputed.
            Assert.Equal(v, ctd.lpfResults.DiffVelocity);
        }

        [Fact]
        public void StuckPressurePowerCyclesTheCtdOnceAndCountsAgain()
        {
            CTD1 ctd = new CTD1();
            DateTime t = DateTime.Now;
            ctd.processMessage(Record("5.00", t));
            // After the first reading, StuckPressureLimit repeats bring the count to the limit,
            // but the CTD is not yet power cycled.
            for (int i = 1; i <= CTD1.StuckPressureLimit; i++) ctd.processMessage(Record("5.00", t.AddSeconds(i)));
            Assert.Equal(CTD1.StuckPressureLimit, ctd.getStuckPressureCount());
            Assert.Equal(0, ctd.powerCycleCount);
            // A moving pressure starts the count again.
            ctd.processMessage(Record("5.01", t.AddSeconds(100)));
            Assert.Equal(0, ctd.getStuckPressureCount());
            // One repeat past the limit power cycles the CTD once, resets the count, and leaves
            // the CTD's channel powered afterwards.
            for (int i = 1; i <= CTD1.StuckPressureLimit + 1; i++) ctd.processMessage(Record("5.01", t.AddSeconds(100 + i)));
            Assert.Equal(1, ctd.powerCycleCount);
            Assert.Equal(0, ctd.getStuckPressureCount());
            Assert.True(Board.Powered(Sbe41.PowerChannel));
            ctd.processMessage(Record("5.01", t.AddSeconds(200)));
            // Counting starts again with the next identical reading.
            Assert.Equal(1, ctd.getStuckPressureCount());
        }

        /// <summary>
        /// The checksum XORs every character between '$' and '*' and prints the result as two
        /// upper-case hex digits.
        /// </summary>
        static string Nmea(string body)
        {
            int sum = 0;
            foreach (char c in body) sum ^= c;
            return "$" + body + "*" + sum.ToString("X2");
        }

        [Fact]
        public void Pubx00GivesLatitudeAndLongitudeOnlyFromAGoodFix()
        {
            string fix = Nmea("PUBX,00,081350.00,3648.12345,N,12147.56789,W,-18.2,G3,2.1,3.4,0.5,45.0,0.0,,0.92,1.31,0.85,9,0,0");
            // Latitude and longitude come back with their hemisphere letter appended.
            Assert.True(gpsUBlox.checksumOK(fix));
            gpsUBlox.GPSPosition p = new gpsUBlox.GPSPosition();
            Assert.True(gpsUBlox.parsePUBX00(fix, p));
            Assert.Equal("3648.12345N", p.latSB.ToString());
            Assert.Equal("12147.56789W", p.lonSB.ToString());

            // Bad checksums and cut lines are refused.
            Assert.False(gpsUBlox.checksumOK(fix.Substring(0, fix.Length - 2) + "00"));
            Assert.False(gpsUBlox.checksumOK(fix.Substring(0, fix.Length - 1)));
            Assert.False(gpsUBlox.checksumOK("PUBX,00,081350.00"));
            // No fix, missing fields, another sentence: false, the position stays empty.
            foreach (string s in new[] {
                "$PUBX,00,081350.00,0000.00000,N,00000.00000,E,0.0,NF,5000,5000,0,0,0,,99,99,99,0,0,0*00",
                "$PUBX,00,081350.00,,,,,0.0,G3,2.1", "$PUBX,00,081350.00,3648.1",
                "$PUBX,00,081350.00,3648.12345,X,12147.56789,W,-18.2,G3", "$PUBX,04,081350.00,3648.12345,N,12147.56789,W,0,G3" })
            {
                // The cases are a no-fix (NF) line, empty position fields, a cut line, a
                // hemisphere of X and a PUBX,04 sentence. Each parse must fail without writing
                // into the position.
                gpsUBlox.GPSPosition q = new gpsUBlox.GPSPosition();
                Assert.False(gpsUBlox.parsePUBX00(s, q), s);
                Assert.Equal("", q.latSB.ToString() + q.lonSB.ToString());
            }
        }

        [Fact]
        public void Pubx04GivesUtcOrNothing()
        {
            DateTime utc;
            // The time field 081350.00 and the ddmmyy date 070319 combine into 7 Mar 2019
            // 08:13:50.
            Assert.True(gpsUBlox.parsePUBX04Time(Nmea("PUBX,04,081350.00,070319,116030.00,2043,18,0,0.000,21"), out utc));
            Assert.Equal(new DateTime(2019, 3, 7, 8, 13, 50), utc);
            // Day 32, a cut line and non-digit time characters are each refused.
            Assert.False(gpsUBlox.parsePUBX04Time("$PUBX,04,081350.00,320319,1,2,18", out utc));
            Assert.False(gpsUBlox.parsePUBX04Time("$PUBX,04,0813", out utc));
            Assert.False(gpsUBlox.parsePUBX04Time("$PUBX,04,08xx50.00,070319,1", out utc));
        }
    }
}
