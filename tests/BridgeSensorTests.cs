using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using HWModules;
using SensorModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>The bridge-port commands (ut optode, ut ocr, ut flbb, com 7) and the rules they rest on:
    /// the reply parsers, line gathering and the UART bridge's registers and FIFOs.</summary>
    public class BridgeSensorTests
    {
        /// <summary>
        /// One console for every test in the class, so settings such as the power channel turned on
        /// in Com7BridgesToTheOptode stay in effect for later tests.
        /// </summary>
        static readonly Terminal term = Terminal.Start();

        /// <summary>Runs a ut command and gives what Debug.Print got meanwhile (the log and the runner's lines).</summary>
        static string RunUnitTest(string name)
        {
            int from = Terminal.DebugOutput.Length;
            term.Run("ut " + name, 120);
            return Terminal.DebugOutput.Substring(from);
        }

        [Fact]
        public void UtOptodeLogsSamples()
        {
            string log = RunUnitTest("optode");
            Assert.Contains("Optode Serial Number: 1234", log);
            Assert.Contains("Optode O2 ", log);
            Assert.Contains("PASSED: OptodeUnitTests.TestOptode", log);
        }

        [Fact]
        public void UtOcrLogsFrames()
        {
            string log = RunUnitTest("ocr");
            Assert.Contains("Radiometer frame ", log);
            // Every frame the unit test took must have passed the checksum and field checks.
            Assert.DoesNotContain("Radiometer bad frame", log);
            Assert.Contains("PASSED: OCR504UnitTest.TestOCR504", log);
        }

        [Fact]
        public void UtFlbbLogsSamples()
        {
            string log = RunUnitTest("flbb");
            Assert.Contains("FLBB chl ", log);
            Assert.Contains("PASSED: FLBBUnitTest.TestFlbb", log);
        }

        /// <summary>Serves the console until its output holds text.</summary>
        static void ServeUntil(string text)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            // Each pass gives the console's readUntilLN a turn at the typed text. After ten
            // seconds the loop throws with the whole output, so a failure shows what the console
            // did say.
            while (!term.Output.Contains(text))
            {
                if (DateTime.Now > end) throw new TimeoutException("no '" + text + "' in: " + term.Output);
                term.Console.readUntilLN();
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void Com7BridgesToTheOptode()
        {
            // Powers channel 6 and clears the output first, so ServeUntil matches only text from
            // this bridge session.
            term.Run("pow 6 on");
            term.Clear();
            term.Type("com 7 9600\r");
            ServeUntil("Serial Port Connected");
            term.Type("Do Sample\r");
            ServeUntil("MEASUREMENT\t4330\t1234\tO2Concentration[uM]\t");
            // 0x03 is Ctrl-C, which ends the bridge; the prompt in the help output shows the
            // console took commands again.
            term.Type("\x03");
            ServeUntil("CTRL-C Received");
            Assert.Contains("CPF> ", term.Run("help"));
        }

        static QRecord Line(string text) { return new QRecord { byteArray = Encoding.ASCII.GetBytes(text) }; }

        [Fact]
        public void OptodeParsesMeasurementsAndRejectsBadOnes()
        {
            Optode1 o = Optode1.Instance;
            // Unit labels in round brackets are taken here. The two lines below are rejected, one
            // for a missing Temperature pair and one for the value 2x0.0.
            o.processMessage(Line("MEASUREMENT\t4330\t77\tO2Concentration(uM)\t281.5\tAirSaturation(%)\t93.25\tTemperature(Deg.C)\t10.5\tCalPhase(Deg)\t30.1"));
            Assert.Equal(281.5, o.O2Concentration);
            Assert.Equal(93.25, o.AirSaturation);
            Assert.Equal(10.5, o.Temperature);
            int bad = o.BadLineCount;
            o.processMessage(Line("MEASUREMENT\t4330\t77\tO2Concentration[uM]\t200.0\tAirSaturation[%]\t80.0"));
            o.processMessage(Line("MEASUREMENT\t4330\t77\tO2Concentration[uM]\t2x0.0\tAirSaturation[%]\t80.0\tTemperature[Deg.C]\t9.0"));
            // Both rejected lines count as bad and leave O2Concentration at 281.5, so a rejected
            // line changes no reading.
            Assert.Equal(bad + 2, o.BadLineCount);
            Assert.Equal(281.5, o.O2Concentration);
            // The Interval reply and a lone # are not measurements, but they must not count as bad
            // lines either.
            o.processMessage(Line("Interval\t4330\t77\t2.0E+00"));
            o.processMessage(Line("#"));
            Assert.Equal(bad + 2, o.BadLineCount);
        }

        /// <summary>
        /// Appends a comma and the low byte of the sum of the body's character codes; for example,
        /// "AB" gives 65 + 66 = 131 and the frame "AB,131".
        /// </summary>
        static string Frame(string body)
        {
            int sum = 0;
            foreach (char c in body) sum += c;
            return body + "," + (sum & 0xFF);
        }

        [Fact]
        public void RadiometerChecksFramesBeforeTakingThem()
        {
            Radiometer1 r = Radiometer1.Instance;
            r.processMessage(Line(Frame("SATDI40042,11,22,33,44,12.05,200")));
            Assert.Equal(new[] { 11, 22, 33, 44 }, r.Counts);
            Assert.Equal(12.05, r.SupplyVolts);
            Assert.Equal(200, r.FrameCounter);
            int bad = r.BadFrameCount;
            string good = Frame("SATDI40042,55,66,77,88,12.00,201");
            // Flips the last checksum digit (0 becomes 1, any other digit becomes 0), so the sum
            // no longer matches. A frame with too few fields and one with the count x6 follow; all
            // three are bad, and Counts keep 11.
            r.processMessage(Line(good.Substring(0, good.Length - 1) + (good[good.Length - 1] == '0' ? "1" : "0")));
            r.processMessage(Line(Frame("SATDI40042,55,66,77")));
            r.processMessage(Line(Frame("SATDI40042,55,x6,77,88,12.00,201")));
            Assert.Equal(bad + 3, r.BadFrameCount);
            Assert.Equal(11, r.Counts[0]);
            r.processMessage(Line("S/N 0042 command mode"));
            Assert.Equal(bad + 3, r.BadFrameCount);
        }

        [Fact]
        public void FlbbTakesSampleLinesOnly()
        {
            FLBB1 f = FLBB1.Instance;
            // The fourth, sixth and seventh tab-separated fields give the chl, bb and thermistor
            // counts.
            f.processMessage(Line("01/02/27\t03:04:05\t695\t123\t700\t456\t541"));
            Assert.Equal(123, f.ChlCounts);
            Assert.Equal(456, f.BbCounts);
            Assert.Equal(541, f.ThermistorCounts);
            int bad = f.BadLineCount, samples = f.SampleCount;
            f.processMessage(Line("01/02/27\t03:04:05\t695\t99"));
            f.processMessage(Line("01/02/27\t03:04:05\t695\t99\t700\tzz\t541"));
            Assert.Equal(bad + 2, f.BadLineCount);
            // A line that is not a sample is neither bad nor counted as a sample, and it leaves
            // ChlCounts at 123.
            f.processMessage(Line("Pkt\t1"));
            Assert.Equal(bad + 2, f.BadLineCount);
            Assert.Equal(samples, f.SampleCount);
            Assert.Equal(123, f.ChlCounts);
        }

        [Fact]
        public void SensorPortQueuesWholeLines()
        {
            List<string> lines = new List<string>();
            SensorPort p = new SensorPort("COM12", 9600, q => lines.Add(Encoding.ASCII.GetString(q.byteArray)));
            // Only "one" is queued; "tw" waits for its line end, which the next bytes supply.
            foreach (byte b in Encoding.ASCII.GetBytes("one\r\ntw")) p.collect(b);
            MessageQueue.Instance.processQ(50);
            Assert.Equal(new[] { "one" }, lines);
            // Here "o\r\n" completes "two", and the extra "\r\n" adds no empty entry. MaxLine + 3
            // x's and then \n give one line of MaxLine x's and one of "xxx", so 4 lines in all.
            foreach (byte b in Encoding.ASCII.GetBytes("o\r\n\r\n")) p.collect(b);
            for (int i = 0; i < SensorPort.MaxLine + 3; i++) p.collect((byte)'x');
            p.collect((byte)'\n');
            MessageQueue.Instance.processQ(50);
            Assert.Equal(4, lines.Count);
            Assert.Equal("two", lines[1]);
            Assert.Equal(SensorPort.MaxLine, lines[2].Length);
            Assert.Equal("xxx", lines[3]);
        }

        /// <summary>The far end of a bridge port: keeps what it gets, sends what it is told.</summary>
        class Far : SerialDevice
        {
            public readonly List<byte> Got = new List<byte>();
            protected override void Received(byte[] data, int offset, int count) { lock (Got) for (int i = 0; i < count; i++) Got.Add(data[offset + i]); }
            public void Answer(byte[] b) { Send(b); }
        }

        [Fact]
        public void BridgePortProgramsTheUartAndMovesBytesThroughTheFifos()
        {
            Xr20m1170 chip = new Xr20m1170("COM12");
            Board.AddI2C(Xr20m1170.Slot, Xr20m1170.BaseAddress + 5, chip);
            Far far = new Far();
            Board.Attach("COM12", far);
            I2CSerialPort port = new I2CSerialPort("COM12", 19200, 7, Parity.Even, StopBits.Two);
            far.Answer(new byte[] { 1, 2 });
            port.Open();
            // The chip computes Crystal / (16 × divisor): 14745600 / (16 × 48) = 19200, so the
            // port must have latched Dll 48 and Dlm 0.
            Assert.Equal(19200, chip.Baud);
            // 0x1E in LCR means bits 0-1 = 10 (7 data bits), bit 2 set (two stop bits), and bits 3
            // and 4 set (parity on, even). Bit 7 is clear, so the divisor latch is closed again.
            Assert.Equal(0x1E, chip.Lcr);
            Assert.Equal(0, port.BytesToRead);

            // The 150 bytes are more than twice the 64-byte FIFO, yet Far must get all of them, in
            // order.
            byte[] sent = new byte[150];
            for (int i = 0; i < sent.Length; i++) sent[i] = (byte)i;
            port.Write(sent, 0, sent.Length);
            Assert.Equal(sent, far.Got.ToArray());

            int raised = 0;
            port.DataReceived += (s, e) => Interlocked.Increment(ref raised);
            far.Answer(sent);
            // Far sent 150 bytes, but only 64 show, because the chip's RXLVL never reports more
            // than FifoSize.
            Assert.Equal(I2CSerialPort.FifoSize, port.BytesToRead);
            byte[] got = new byte[200];
            int total = 0, n;
            // Reads until one gives 0. At 64 bytes per read at most, the 150 bytes need at least
            // three reads.
            while ((n = port.Read(got, total, got.Length - total)) > 0)
            {
                Assert.True(n <= I2CSerialPort.FifoSize);
                total += n;
            }
            Assert.Equal(sent, new ArraySegment<byte>(got, 0, total));
            // With the line empty, ReadByte gives -1 instead of waiting.
            Assert.Equal(-1, port.ReadByte());

            // The handler may run on another thread, hence the Interlocked count and a wait of up
            // to five seconds.
            far.Answer(new byte[] { 42 });
            DateTime end = DateTime.Now.AddSeconds(5);
            while (raised == 0 && DateTime.Now < end) Thread.Sleep(10);
            Assert.True(raised > 0);
            Assert.Equal(42, port.ReadByte());
            port.Close();
        }
    }
}
