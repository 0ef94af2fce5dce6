extern alias sysdll;
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using sysdll::System.Text.RegularExpressions;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>Pump drive, bellows string pot and valve: readstringpot, valve, pump, ut pump,
    /// elmo, incbuoy, decbuoy, bellows, valve; the position conversion, the depth controller and
    /// the drive's replies.</summary>
    public class BuoyancyEngineTests
    {
        static readonly Terminal term = Terminal.Start();
        static readonly Regex bellowsAt = new Regex(@"bellows at (-?[\d.]+)");

        static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>Debug output written after mark, while waiting up to seconds for text to show in it times times.</summary>
        static string DebugAfter(int mark, string text, int seconds, int times = 1)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string o = "";
            while (DateTime.Now < end)
            {
                o = Terminal.DebugOutput.Substring(mark);
                if (Regex.Matches(o, Regex.Escape(text)).Count >= times) break;
                Thread.Sleep(50);
            }
            return o;
        }

        /// <summary>Runs a test class as ut does, on a thread of its own, until the text shows; then
        /// stops it (the class runs long or forever by design) and the motor.</summary>
        static string RunUntil(Type testClass, string text, int seconds, string method = null, int times = 1)
        {
            int mark = Terminal.DebugOutput.Length;
            Thread t = new Thread(() => { try { if (method == null) MFUnitTest.TestManager.RunTest(testClass); else MFUnitTest.TestManager.RunTest(testClass, method); } catch (ThreadAbortException) { } });
            t.IsBackground = true;
            t.Start();
            try { return DebugAfter(mark, text, seconds, times); }
            finally
            {
                t.Abort();
                t.Join(5000);
                BuoyancyEngine.Instance.stopMotor();
            }
        }

        [Fact]
        public void ReadstringpotShowsPositionVoltsAndRaw()
        {
            Match m = Regex.Match(term.Run("readstringpot"), @"Bellows Position = (-?[\d.]+) Volts = (-?\d+) Raw = ([0-9A-F]+)");
            Assert.True(m.Success);
            int raw = (int)uint.Parse(m.Groups[3].Value, NumberStyles.HexNumber);
            Assert.Equal(raw ^ int.MinValue, int.Parse(m.Groups[2].Value));
            Assert.InRange(Num(m.Groups[1].Value), 0, ElmoDrive.StrokeMillimetres);
        }

        [Fact]
        public void ValveOpenAndCloseDriveTheValveAndReadItsStatus()
        {
            Assert.Contains("MV opened", term.Run("valve open"));
            Assert.False(MotherBoard.Instance.getMVOpenedStatus());
            Assert.Contains("MV closed", term.Run("valve close"));
            Assert.True(MotherBoard.Instance.getMVOpenedStatus());
            Assert.False(MotherBoard.Instance.getMVReadyStatus());
        }

        /// <summary>A positive jog pulls the bellows in, a negative one lets them out, 0 stops them.</summary>
        [Fact]
        public void PumpJogsTheBellowsBothWaysAndStops()
        {
            double start = Num(bellowsAt.Match(term.Run("pump 200000")).Groups[1].Value);
            Thread.Sleep(1000);
            double pulledIn = Num(bellowsAt.Match(term.Run("pump -200000")).Groups[1].Value);
            Thread.Sleep(1000);
            term.Run("pump 0");
            double stopped = BuoyancyEngine.Instance.getBellowsPositionStringPot(false);
            Thread.Sleep(300);
            Assert.True(pulledIn < start - 0.5, start + " -> " + pulledIn);
            Assert.True(stopped > pulledIn + 1, pulledIn + " -> " + stopped);
            Assert.Equal(stopped, BuoyancyEngine.Instance.getBellowsPositionStringPot(false), 3);
            Assert.Contains("bad int value", term.Run("pump x"));
        }

        /// <summary>Drive and pump power off, as at the program's start.</summary>
        static void PumpPowerOff()
        {
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.PumpMotor);
            LheBoard.Instance.EnablePumpPower(false);
        }

        /// <summary>The test class switches the drive on itself; each SR poll's reply reaches the queue.</summary>
        [Fact]
        public void UtElmoPollsTheStatus()
        {
            PumpPowerOff();
            MessageQueue q = MessageQueue.Instance;
            while (q.Count > 0) q.Dequeue();
            int mark = Terminal.DebugOutput.Length;
            Assert.Contains("Running Elmo Twitter Unit Test", term.Run("ut elmo", 60));
            Assert.Contains("PASSED: ElmoTwitterUnitTest.TestSRCommand", Terminal.DebugOutput.Substring(mark));
            int replies = 0;
            QRecord r;
            while ((r = (QRecord)q.Dequeue()) != null)
                if (r.handler == null && Regex.IsMatch(Encoding.ASCII.GetString(r.byteArray), @"^\d+;$")) replies++;
            Assert.True(replies >= 5, replies + " SR replies");
        }

        [Fact]
        public void UtIncbuoyAndDecbuoyLogABellowsRowBetweenValveOpenAndClose()
        {
            foreach (string method in new[] { "IncreaseBuoyancy", "DecreaseBuoyancy" })
            {
                int mark = Terminal.DebugOutput.Length;
                string o = term.Run(method == "IncreaseBuoyancy" ? "ut incbuoy" : "ut decbuoy", 60);
                Assert.Contains("PASSED: PumpMotorUnitTests." + method, Terminal.DebugOutput.Substring(mark));
                Assert.Matches(@"MV opened[\s\S]*\t0\t[\d:.]+\t\t[\d.]+\t\t[\d.]+\t\t[\d.]+[\s\S]*MV closed", o);
            }
        }

        [Fact]
        public void UtPumpReadsTheDriveThenLogsStatsWhileRunning()
        {
            string o = RunUntil(typeof(PumpMotorUnitTests), "VX: 40000", 60);
            Assert.Contains("Getting Acc/Deacc limits", o);
            Assert.True(Regex.IsMatch(o, @"Sending Elmo read current limits[\s\S]*?\n4\.760;\n[\s\S]*?13\.500;\n"), o);
            Assert.True(Regex.IsMatch(o, @"BP: [\d.]+\tCPF V: [\d.]+\tCPF mAmps: \d+\tVX: 40000\tID: [\d.]+\tIQ: [\d.]+\tMF: 0\tMO: 1\tSO: 1"), o);
        }

        [Fact]
        public void UtBellowsLogsPositionAndAdc()
        {
            string o = RunUntil(typeof(CPFUnitTests.Core.StringPotUT), "2\tUnit Test Bellows Position", 30);
            Assert.Matches(@"1\tUnit Test Bellows Position = [\d.]+ ADC = -?\d+", o);
        }

        [Fact]
        public void UtValveShowsTheStatusFollowingOpenAndClose()
        {
            string o = RunUntil(typeof(CPFUnitTests.Core.MotorizedValveUnitTests), "Cycle Number = 1", 40);
            Assert.True(Regex.IsMatch(o, @"Closing MV[\s\S]*?MV Opened Status = False[\s\S]*?Opening MV[\s\S]*?MV Opened Status = True"), o);
            Assert.Contains("MV Ready Status = True", o);
        }

        /// <summary>Each controller step logs its jog velocity, within the pump's limit, and the test
        /// pumps the way its sign says, with the drive as the test class powers it: the bellows move.</summary>
        [Fact]
        public void UtDualleadRunsTheControllerOnCtdPressure()
        {
            PumpPowerOff();
            // "...ing Buoyancy" ends a step, whichever way it pumps.
            string o = RunUntil(typeof(CPFUnitTests.UT_BuoyancyEngine.BEUnitTests), "ing Buoyancy", 90, "TestDualLeadController", 3);
            // The test class leaves the CTD sampling on a timer; stop it and handle what it queued.
            CTD1.Instance.startCommandModeTimer(0);
            MessageQueue.Instance.processQMaxLimit();
            MatchCollection steps = Regex.Matches(o, @"Dual Lead Depth Controller\t([^\t\r\n]*)(?:\t[^\t\r\n]*){5}\t(-?\d+)\s+\S+ \S+\s+(Increasing|Decreasing) Buoyancy");
            Assert.True(steps.Count >= 3, o);
            Assert.NotEqual(steps[0].Groups[1].Value, steps[steps.Count - 1].Groups[1].Value);
            foreach (Match m in steps)
            {
                int jv = int.Parse(m.Groups[2].Value);
                Assert.InRange(jv, -102400, 102400);
                Assert.Equal(jv >= 0 ? "Increasing" : "Decreasing", m.Groups[3].Value);
            }
        }

        /// <summary>The GM dual lead test presets the bellows, then leaves the fast decrease state
        /// as soon as it reports the surface left, for the velocity loop.</summary>
        [Fact]
        public void GmDualLeadLeavesTheFastDecreaseWhenItsEventComes()
        {
            StringBuilder stateColumn = EngrLogger.CurrentState;
            string o = RunUntil(typeof(CPFUnitTests.UT_BuoyancyEngine.BEUnitTests), "Running PVPID", 90, "TestGMDualLead");
            CTD1.Instance.startCommandModeTimer(0);
            MessageQueue.Instance.processQMaxLimit();
            // The test class leaves its states behind; put back those the other tests log and run under.
            EngrLogger.CurrentState = stateColumn;
            SV.CurrentState = SV.NextState = SV.PastState = CPFStates.IDLE;
            SV.RunPVPID = false;
            Assert.Matches(@"Preset BP = \d+\.\d\d", o);
            Assert.Single(Regex.Matches(o, "left the surface"));
            Assert.Contains("Running PVPID until PV is near zero", o);
        }

        /// <summary>0x80000000 is 0 V, the intercept; a code of n counts per mm is n mm above it;
        /// an ADC that does not answer gives NaN.</summary>
        [Fact]
        public void StringPotConversion()
        {
            double slope = MissionConfig.StringPotInverseSlope, intercept = MissionConfig.StringPotIntercept;
            Assert.Equal(intercept, BuoyancyEngine.positionFromAdc(int.MinValue), 6);
            Assert.Equal(intercept + 100, BuoyancyEngine.positionFromAdc((int)(100 * slope) ^ int.MinValue), 6);
            Assert.Equal(intercept - 1, BuoyancyEngine.positionFromAdc((int)(-slope) ^ int.MinValue), 6);
            Board.AddI2C(BuoyancyEngine.StringPotAdcSlot, BuoyancyEngine.StringPotAdcAddress, null);
            try { Assert.True(double.IsNaN(BuoyancyEngine.Instance.getBellowsPositionStringPot(false))); }
            finally { Board.AddI2C(BuoyancyEngine.StringPotAdcSlot, BuoyancyEngine.StringPotAdcAddress, new StringPotAdc()); }
        }

        /// <summary>Deeper than the target (depths negative down) asks for buoyancy, shallower for
        /// less; the governor eases a far target in, a sudden large error saturates at 50 rev/s;
        /// at the target it asks for nothing.</summary>
        [Fact]
        public void DepthControllerSignAndSaturation()
        {
            BuoyancyEngine be = BuoyancyEngine.Instance;
            be.calcPIDConstants(2);
            int full = 50 * 512 * 4;

            be.InitializeReferenceGovernor(-1.5, -60.0);
            Assert.InRange(be.DualLeadDepthController(-1.5, -60.0), 1, full / 10);

            be.InitializeReferenceGovernor(-1.5, -1.5);
            Assert.Equal(full, be.DualLeadDepthController(-1.5, -60.0));
            be.InitializeReferenceGovernor(-30.0, -30.0);
            Assert.Equal(-full, be.DualLeadDepthController(-30.0, 0.0));

            be.InitializeReferenceGovernor(-1.5, -1.5);
            Assert.Equal(0, be.DualLeadDepthController(-1.5, -1.5));
        }

        /// <summary>The drive's replies come one record per ';'-closed reply, without a handler, and
        /// the six stats fields read VX, ID, IQ, MF, MO, SO in order.</summary>
        [Fact]
        public void MotorStatsRepliesSplitIntoTheSixFields()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.PumpMotor);
            LheBoard.Instance.EnablePumpPower(true);
            BuoyancyEngine be = BuoyancyEngine.Instance;
            be.initPumpMotor();
            be.decreaseBuoyancy(30000);
            Thread.Sleep(200);
            MessageQueue q = MessageQueue.Instance;
            while (q.Count > 0) q.Dequeue();
            be.getPumpMotorStats();
            Thread.Sleep(200);
            be.stopMotor();
            StringBuilder all = new StringBuilder();
            int records = 0;
            QRecord r;
            while ((r = (QRecord)q.Dequeue()) != null)
            {
                string reply = Encoding.ASCII.GetString(r.byteArray);
                if (r.handler != null || reply.IndexOf(';') != reply.Length - 1) continue;
                all.Append(reply);
                records++;
                if (records == 6) break;
            }
            string[] f = all.ToString().Split(';');
            Assert.Equal(6, records);
            Assert.Equal("-30000", f[0]);
            Assert.True(Num(f[2]) > Num(f[1]) && Num(f[1]) > 0, all.ToString());
            Assert.Equal(new[] { "0", "1", "1" }, new[] { f[3], f[4], f[5] });
        }
    }
}
