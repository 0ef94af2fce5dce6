/*
 * Hardware tests for the GPS receiver on this board. They run under the MSTest attributes but are
 * checked by reading the debug and console output, since nothing here asserts. Each test takes the
 * GPS1, MotherBoard, BTConsole and BuoyancyEngine singletons, switches channel power through the
 * motherboard, and polls the receiver for a position or satellite-status message. Raw replies are
 * echoed to Debug.Print and to the BTConsole. TestGPS also splits the replies and prints selected
 * fields by index. updateLatLon and the two converters turn degree-and-minute strings that end in
 * a hemisphere letter into signed decimal degrees, and lay out one fix record in a shared builder.
 */
using System;
using System.Threading;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;
using SWModules;
using SensorModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;  

namespace CPFUnitTests
{
    [TestClass]
    public class GPSUnitTests
    {
        /// <summary>
        /// Shared buffer for the fix record that updateLatLon builds. It is cleared at the start of
        /// every call, so each call overwrites the previous record. The capacity of 128 is only a
        /// starting size, and StringBuilder grows past it as needed.
        /// </summary>
        static StringBuilder gpsPositionSB = new StringBuilder(128);

        [TestMethod]
        public void TestGPSSciMsg()
        {
            GPS1 gps1 = GPS1.Instance;
            gpsUBlox.GPSPosition gpsp = new gpsUBlox.GPSPosition();
            MotherBoard mb = MotherBoard.Instance;
            // The position request follows power-on at once; unlike the other two tests, there is
            // no sleep in between.
            mb.EnableChannelPower(MotherBoard.ChannelNames.GPSPower);
            gpsp = gps1.getPUBX00Position();
            // A malformed latitude or longitude string in the reply shows up as NaN in the
            // formatted record rather than as an exception.
            updateLatLon(gpsp);
        }

        [TestMethod]
        public void TestGPSandI2C()
        {
            GPS1 gps1 = GPS1.Instance;
            gpsUBlox.GPSPosition gpsp = new gpsUBlox.GPSPosition();
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("\r\nDisabling gps channel power");
            // Starts from GPS power off. The position sensor channel is then switched off and back
            // on before the first readings.
            mb.DisableChannelPower(MotherBoard.ChannelNames.GPSPower);
            BTConsole btconsole = BTConsole.Instance;
            // The console is powered up before init is called; TestGPS uses the same order.
            btconsole.powerUp();
            btconsole.init();
            int bellowsADCValue;
            double bellowsPosition;
            BuoyancyEngine be = BuoyancyEngine.Instance;
            Debug.Print("\r\nDisabling position sensor channel power");
            mb.DisableChannelPower(MotherBoard.ChannelNames.PositionSensorPower);
            StringBuilder sb = new StringBuilder(128);
            Debug.Print("\r\nEnabling position sensor channel power");
            mb.EnableChannelPower(MotherBoard.ChannelNames.PositionSensorPower);
            // One second settles the sensor after power-on. Each of the four read loops logs five
            // string-pot readings one second apart: with GPS power off, with it on, after the GPS
            // queries, and after GPS power is off again.
            Thread.Sleep(1000);
            for (int i = 0; i < 5; i++)
            {
                Debug.Print("Reading string pot");
                bellowsADCValue = be.getBellowsADCValue();
                bellowsPosition = be.getBellowsPositionStringPot(false);
                Debug.Print(i + "\tUnit Test Bellows Position = " + bellowsPosition.ToString("f3") + " ADC = " + bellowsADCValue);
                Thread.Sleep(1000);
            }

            Debug.Print("\r\nEnabling GPS power");
            mb.EnableChannelPower(MotherBoard.ChannelNames.GPSPower);
            Thread.Sleep(1000);
            for (int i = 0; i < 5; i++)
            {
                Debug.Print("Reading string pot");
                bellowsADCValue = be.getBellowsADCValue();
                bellowsPosition = be.getBellowsPositionStringPot(false);
                Debug.Print(i + "\tUnit Test Bellows Position = " + bellowsPosition.ToString("f3") + " ADC = " + bellowsADCValue);
                Thread.Sleep(1000);
            }
            // Five position requests with the GPS powered. The request text and each raw reply go
            // to both Debug.Print and the console, and sb is cleared before every message it
            // carries.
            for (int i = 0; i < 5; i++)
            {
                sb.Clear();
                sb.Append(i.ToString());
                sb.Append(" Sending GPS getPosition");
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);
                gpsp = gps1.getPUBX00Position();
                sb.Clear();
                sb.Append(gpsp.rawMessage.ToString());
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);
                Thread.Sleep(1000);
            }
            for (int i = 0; i < 5; i++)
            {
                Debug.Print("Reading string pot");
                bellowsADCValue = be.getBellowsADCValue();
                bellowsPosition = be.getBellowsPositionStringPot(false);
                Debug.Print(i + "\tUnit Test Bellows Position = " + bellowsPosition.ToString("f3") + " ADC = " + bellowsADCValue);
                Thread.Sleep(1000);
            }

            Debug.Print("\r\nDisabling GPS power");
            mb.DisableChannelPower(MotherBoard.ChannelNames.GPSPower);
            Thread.Sleep(1000);
            for (int i = 0; i < 5; i++)
            {
                Debug.Print("Reading string pot");
                bellowsADCValue = be.getBellowsADCValue();
                bellowsPosition = be.getBellowsPositionStringPot(false);
                Debug.Print(i + "\tUnit Test Bellows Position = " + bellowsPosition.ToString("f3") + " ADC = " + bellowsADCValue);
                Thread.Sleep(1000);
            }
        }


        [TestMethod]
        public void TestGPS()
        {
            GPS1 gps1 = GPS1.Instance;
            gpsUBlox.GPSPosition gpsp = new gpsUBlox.GPSPosition();
            gpsUBlox.SVStatus svs = new gpsUBlox.SVStatus();
            MotherBoard mb = MotherBoard.Instance;
            // GPS power goes on and the position sensor channel goes off before the 10 s wait that
            // precedes the main loop.
            mb.EnableChannelPower(MotherBoard.ChannelNames.GPSPower);
            BTConsole btconsole = BTConsole.Instance;
            btconsole.powerUp();
            btconsole.init();
            int bellowsADCValue;
            double bellowsPosition;
            BuoyancyEngine be = BuoyancyEngine.Instance;
            mb.DisableChannelPower(MotherBoard.ChannelNames.PositionSensorPower);
            StringBuilder sb = new StringBuilder(128);
            Thread.Sleep(10000);
            char[] splitchars = new char[] { ',', '*' };
            // There are 500 passes, each ending in a 2 s sleep, so the loop runs at least about
            // 1000 s plus the time taken by every GPS query.
            for (int i = 0; i < 500; i++)
            {
                // Only in passes 0 to 4 is GPS power dropped, the position sensor powered and read
                // once, and GPS power restored with a 1 s pause. These readings go to EngrLogger,
                // not Debug.Print.
                if (i< 5)
                {
                    Debug.Print("Disabling GPS power");
                    mb.DisableChannelPower(MotherBoard.ChannelNames.GPSPower);
                    Debug.Print("\r\nEnabling position sensor channel power");
                    mb.EnableChannelPower(MotherBoard.ChannelNames.PositionSensorPower);
                    Debug.Print("Reading string pot");
                    bellowsADCValue = be.getBellowsADCValue();
                    bellowsPosition = be.getBellowsPositionStringPot(false);
                    EngrLogger.Comment(i + "\tUnit Test Bellows Position = " + bellowsPosition.ToString("f3") + " ADC = " + bellowsADCValue);
                    Debug.Print("Enabling GPS power");
                    mb.EnableChannelPower(MotherBoard.ChannelNames.GPSPower);
                    Thread.Sleep(1000);
                }
                // From pass 5 on, the position sensor channel stays off, so later passes only
                // query the GPS.
                if (i == 5)
                {
                    Debug.Print("\r\nDisabling position sensor channel power");
                    mb.DisableChannelPower(MotherBoard.ChannelNames.PositionSensorPower);
                }
                sb.Clear();
                sb.Append(i.ToString());
                sb.Append(" Sending GPS getPosition");
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);
                gpsp = gps1.getPUBX00Position();

                sb.Clear();
                sb.Append(gpsp.rawMessage.ToString());
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);

                string sCpfPUBX = sb.ToString();
                // This split is on commas only. The indexes below read up to field 18, so the
                // reply must split into at least 19 fields or the array access throws.
                string[] sFields = sCpfPUBX.Split(',');

                sb.Clear();
                sb.Append("UTC time: ");
                sb.Append(sFields[2]);
                sb.Append("\r\n");
                sb.Append("Num Sats used in fix: ");
                sb.Append(sFields[18]);
                sb.Append("\r\n");
                sb.Append("Nav status: ");
                sb.Append(sFields[8]);
                sb.Append("\r\n");
                sb.Append("HDOP: ");
                sb.Append(sFields[15]);
                sb.Append("\r\n");
                sb.Append("VDOP: ");
                sb.Append(sFields[16]);
                sb.Append("\r\n");
                sb.Append("TDOP: ");
                sb.Append(sFields[17]);
                sb.Append("\r\n");
                sb.Append("hAccuracy: ");
                sb.Append(sFields[9]);
                sb.Append("\r\n");
                sb.Append("vAccusary: ");
                sb.Append(sFields[10]);
                sb.Append("\r\n");
                sb.Append("Lat: ");
                // Latitude and longitude are each printed as the value with the next field (the
                // hemisphere) appended directly, with no separator.
                sb.Append(sFields[3]);
                sb.Append(sFields[4]);
                sb.Append("\r\n");
                sb.Append("Lon: ");
                sb.Append(sFields[5]);
                sb.Append(sFields[6]);
                sb.Append("\r\n");
                sb.Append("altitude: ");
                sb.Append(sFields[7]);
                sb.Append("\r\n");
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);

                sb.Append("Sending GPS PUBX,03 Get Sat Status");
                svs = gps1.getSatStatus();
                sb.Clear();
                sb.Append(svs.rawMessage.ToString());
                Debug.Print(sb.ToString());
                btconsole.SendLine(sb);

                // This split also breaks on '*', so whatever follows the asterisk becomes its own
                // field instead of joining the last value.
                string[] sFields2 = sb.ToString().Split(splitchars);
                // This check only ensures that field 2, the satellite count, exists. The loop
                // below still reads up to index 8 + 6 × (nSats − 1), so it needs 3 + 6 × nSats
                // fields.
                if (sFields2.Length > 3)
                {
                    int nSats;
                    sb.Clear();
                    sb.Append("Num Sats tracked: ");
                    // int.Parse throws if the count field is empty or not numeric.
                    nSats = int.Parse(sFields2[2]);
                    sb.Append(nSats.ToString());
                    sb.Append("\r\n");
                    sb.Append("SatID\tstatus\taz.\telev.\tC_NO\tcarrier lock time (status: - Not used, U Used in fix, e Eph avail but not used in fix)");
                    sb.Append("\r\n");

                    // Each satellite takes six consecutive fields starting at index 3. For j = 0
                    // those are indexes 3 to 8; for j = 1 they are 9 to 14.
                    for (int j = 0; j < nSats; j++)
                    {
                        sb.Append(sFields2[3 + 6 * j]); //sat ID
                        sb.Append("\t\t");
                        sb.Append(sFields2[4 + 6 * j]); //status
                        sb.Append("\t\t");
                        sb.Append(sFields2[5 + 6 * j]); //azimuth
                        sb.Append('\t');
                        sb.Append(sFields2[6 + 6 * j]); //elevation
                        sb.Append("\t\t");
                        sb.Append(sFields2[7 + 6 * j]); //C_NO
                        sb.Append("\t\t");
                        sb.Append(sFields2[8 + 6 * j]); //carrier Lock Time
                        sb.Append("\r\n");
                    }
                    Debug.Print(sb.ToString());
                    btconsole.SendLine(sb);

                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Writes two header lines and one tab-separated Fix row into gpsPositionSB. Longitude
        /// comes before latitude in both the header and the row. The converted values are followed
        /// by the fix time, the satellite count, the raw coordinate strings and gpsTimeOfFix.
        /// </summary>
        public static void updateLatLon(gpsUBlox.GPSPosition position)
        {
            double lat = double.NaN;
            double lon = double.NaN;

            gpsPositionSB.Clear();
            gpsPositionSB.Append("# GPS fix obtained in (seconds) \t");
            gpsPositionSB.Append(position.gpsTTFF.ToString());
            gpsPositionSB.Append("\r\n");
            gpsPositionSB.Append("#Fix: \tLon\tLat\tmm/dd/yyyy\thhmms\tnumSats\tnmeaLon\tnmeaLat\tgpsTimeOfFix");
            gpsPositionSB.Append("\r\n");
            gpsPositionSB.Append("Fix:");
            gpsPositionSB.Append('\t');

            // Both converters catch every exception, so an unparseable coordinate appears as NaN
            // formatted to eight decimals.
            lon = convertLonToDecDeg(position.lonSB.ToString());
            gpsPositionSB.Append(lon.ToString("f8"));
            gpsPositionSB.Append('\t');

            lat = convertLatToDecDeg(position.latSB.ToString());
            gpsPositionSB.Append(lat.ToString("f8"));
            gpsPositionSB.Append('\t');

            gpsPositionSB.Append(position.cpfDateTimeOfFix.ToString("MM/dd/yyyy HH:mm:ss"));
            gpsPositionSB.Append('\t');
            gpsPositionSB.Append(position.numSats);
            gpsPositionSB.Append('\t');
            gpsPositionSB.Append(position.lonSB);
            gpsPositionSB.Append('\t');
            gpsPositionSB.Append(position.latSB);
            gpsPositionSB.Append('\t');
            gpsPositionSB.Append(position.gpsTimeOfFix);
        }

        /// <summary>
        /// The two digits before the decimal point begin the minutes. For example, with "4807.038N"
        /// the point is at index 4, the minutes are "07.038" and the degrees are "48", giving 48 +
        /// 7.038/60 ≈ 48.11730.
        /// </summary>
        private static double convertLatToDecDeg(string sLat)
        {
            int decimalPosition = 0;
            double decDegrees = double.NaN;
            try
            {
                decimalPosition = sLat.IndexOf('.');
                // Minutes start two characters before the decimal point and run to the hemisphere
                // letter, which is left out.
                double fMin = double.Parse(sLat.Substring(decimalPosition - 2, sLat.Length - decimalPosition + 1));
                // Everything before the two minute digits is degrees, so any number of degree
                // digits is accepted.
                double fDeg = double.Parse(sLat.Substring(0, decimalPosition - 2));
                decDegrees = fDeg + fMin / 60;
                // Only an exact uppercase S as the final character negates the value; N or any
                // other letter leaves it positive.
                if (sLat.Substring(sLat.Length - 1, 1) == "S") decDegrees = -1 * decDegrees;
            }
            catch
            {
                // A null string, a string with no '.', or one with fewer than two digits before
                // the point makes Substring or Parse throw, and every such failure returns NaN.
                decDegrees = double.NaN;
            }
            return decDegrees;
        }

        /// <summary>
        /// Uses the same arithmetic as convertLatToDecDeg, with W as the negating letter. For
        /// example, with "01131.000E" the point is at index 5, the minutes are "31.000" and the
        /// degrees are "011", giving 11 + 31/60 ≈ 11.51667.
        /// </summary>
        private static double convertLonToDecDeg(string sLon)
        {
            int decimalPosition = 0;
            double decDegrees = double.NaN;
            try
            {
                decimalPosition = sLon.IndexOf('.');
                double fMin = double.Parse(sLon.Substring(decimalPosition - 2, sLon.Length - decimalPosition + 1));
                double fDeg = double.Parse(sLon.Substring(0, decimalPosition - 2));
                decDegrees = fDeg + fMin / 60;
                if (sLon.Substring(sLon.Length - 1, 1) == "W") decDegrees = -1 * decDegrees;
            }
            catch
            {
                decDegrees = double.NaN;
            }
            return decDegrees;
        }
    }
}
