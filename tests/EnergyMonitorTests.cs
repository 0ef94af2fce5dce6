/*
 * Checks the output of the energy-monitor and battery console commands, then swaps simulated I2C
 * devices on the board to test conversions and failures. The swaps use a known Ltc2946, a known
 * SbsBattery, or null for a device that does not answer. Each swap saves the board's original
 * device first and restores it in finally, so later tests see the usual hardware. The pack regex
 * captures pack number, slot, volts, amps, charge, temperature, four hex status digits and the
 * status word.
 */
extern alias sysdll;
using System;
using System.Globalization;
using sysdll::System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using HWModules;
using Stubs;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>Energy monitors and battery packs: chargemon, pumpmon, ut emonbatt, ut emonpump.</summary>
    public class EnergyMonitorTests
    {
        static readonly Terminal term = Terminal.Start();
        static readonly Regex pack = new Regex(@"Battery pack (\d) \(slot (\d)\): ([\d.]+) V, (-?[\d.]+) A, charge (\d+) %, (-?[\d.]+) C, status 0x([0-9A-F]{4}) (.*?)\r");
        static readonly Regex vi = new Regex(@"([\d.]+) V, ([\d.]+) mA");

        static double Num(string s) { return double.Parse(s, CultureInfo.InvariantCulture); }

        [Fact]
        public async Task ChargemonPrintsEveryPackUntilCtrlC()
        {
            // chargemon runs until CTRL-C, so it runs on a task; the test waits for pack 4, sends
            // 0x03, then awaits the collected output, which must hold exactly four pack lines.
            Task<string> run = Task.Run(() => term.Run("chargemon", 60));
            term.WaitFor("Battery pack 4", 30);
            term.Type("\x03");
            string o = await run;
            Assert.Contains("Beginning Charge Monitor", o);
            Assert.Equal(4, pack.Matches(o).Count);
            Assert.Contains("charging", o);
        }

        [Fact]
        public void PumpmonLogsVoltsAndMilliamps()
        {
            Match m = vi.Match(term.Run("pumpmon"));
            Assert.True(m.Success);
            // The pump supply must read between 10 and 20 V.
            Assert.InRange(Num(m.Groups[1].Value), 10, 20);
        }

        [Fact]
        public void UtEmonbattShowsTheBatteryChannelCurrent()
        {
            string o = term.Run("ut emonbatt", 120);
            Assert.Contains("PASSED: UnitTest_MotherBoard_EnergyMonitor.TestEnergyMonitorVI", Terminal.DebugOutput);
            double off = Num(Regex.Match(o, @"Iridium off BATTERY EM DATA V/I:[\d.]+ V, ([\d.]+) mA").Groups[1].Value);
            double on = Num(Regex.Match(o, @"Iridium on BATTERY EM DATA V/I:[\d.]+ V, ([\d.]+) mA").Groups[1].Value);
            // The run logs 150 battery readings, and the current with Iridium on must exceed the
            // current with it off by more than 100 mA.
            Assert.Equal(150, Regex.Matches(o, "BATTERY EM DATA V/I:").Count);
            Assert.True(on > off + 100, o);
        }

        [Fact]
        public void UtEmonpumpLogsAHundredReadings()
        {
            string o = term.Run("ut emonpump", 60);
            Assert.Contains("PASSED: LheBoardUnitTests.TestLhePumpEnergyMonitor", Terminal.DebugOutput);
            Assert.Equal(100, vi.Matches(o).Count);
        }

        /// <summary>The system monitor test prints the pump and hotel volts, milliamps and joules as decimals.</summary>
        [Fact]
        public void SystemEnergyMonitorsPrintPumpAndHotelReadings()
        {
            int mark = Terminal.DebugOutput.Length;
            // Runs on this thread; exactly 20 lines with all four fields must follow the mark.
            MFUnitTest.TestManager.RunTest(typeof(LheBoardUnitTests), "TestSystemEnergyMonitors");
            string o = Terminal.DebugOutput.Substring(mark);
            Assert.Contains("PASSED: LheBoardUnitTests.TestSystemEnergyMonitors", o);
            Assert.Equal(20, Regex.Matches(o, @"Pump Volts:\t[\d.]+\tPump milliamps:\t[\d.]+\tPump Joules:\t[\d.]+\tHotel Volts:\t[\d.]+").Count);
        }

        /// <summary>Codes of a monitor in a known state give its volts, milliamps and energy back;
        /// a reset clears the energy; an absent monitor gives NaN.</summary>
        [Fact]
        public void MonitorConversionsAndReset()
        {
            I2CSlave board = Board.FindI2C(6, EnergyMonitorPump.Address);
            // The replacement monitor goes on bus 6 at the pump monitor's address, and the checks
            // below expect about 14 V and 400 mA from it.
            Ltc2946 known = new Ltc2946(() => false, 0.4, 0.4) { BusVolts = 14.04 };
            Board.AddI2C(6, EnergyMonitorPump.Address, known);
            try
            {
                EnergyMonitorPump em = EnergyMonitorPump.Instance;
                em.ResetAccumulators();
                DateTime start = DateTime.Now;
                // Time is measured around the read so the energy bound follows the real interval:
                // for 1.5 s it spans about 8118 to 8652 mJ.
                Thread.Sleep(1500);
                EnergyMonitorLTC2946.EM_VICE v = em.getVICE();
                double seconds = (DateTime.Now - start).TotalSeconds;
                Assert.InRange(v.volts, 13.975, 14.025);
                Assert.InRange(v.milliAmps, 395, 405);
                // 14 V x 0.4 A = 5.6 W, within a count (27 mJ) and the ripple
                Assert.InRange(v.milliJoules, 5600 * seconds * 0.97 - 30, 5600 * seconds * 1.03);
                em.ResetAccumulators();
                // Right after a reset the accumulated energy stays under 200 mJ.
                Assert.InRange(em.getVICE().milliJoules, 0, 200);

                // With no device at the address, both readings are NaN and print as "NaN V, NaN
                // mA".
                Board.AddI2C(6, EnergyMonitorPump.Address, null);
                EnergyMonitorLTC2946.EM_VandI gone = em.getVoltsAndMilliAmps();
                Assert.True(double.IsNaN(gone.volts) && double.IsNaN(gone.amps));
                Assert.Equal("NaN V, NaN mA", gone.ToString());
            }
            finally { Board.AddI2C(6, EnergyMonitorPump.Address, board); }
        }

        /// <summary>SBS words of a pack in a known state: mV, signed mA, %, 0.1 K and the status flags.</summary>
        [Fact]
        public void BatteryWordsAreConverted()
        {
            I2CSlave board = Board.FindI2C(1, SbsBattery.Address);
            // A pack on bus 1 is printed as pack 2, and a pack on bus 2 as pack 3 below.
            Board.AddI2C(1, SbsBattery.Address, new SbsBattery(0.5, 7) { Amps = -0.8, Celsius = 10 });
            try
            {
                Assert.True(LheBoard.Instance.UpdateBatteryBank());
                Match m = PrintedPack(2);
                Assert.InRange(Num(m.Groups[3].Value), 14.23, 14.25);   // 4 x (3.0 + 1.2 x 0.5 - 0.05 x 0.8) V
                Assert.Equal("-0.800", m.Groups[4].Value);
                Assert.Equal("50", m.Groups[5].Value);
                Assert.InRange(Num(m.Groups[6].Value), 10.3, 10.5);     // 10 C warmed by 0.5 x 0.8
                Assert.Equal("00C0", m.Groups[7].Value);
                Assert.Equal("discharging", m.Groups[8].Value);
            }
            finally { Board.AddI2C(1, SbsBattery.Address, board); }
        }

        [Fact]
        public void BatteryBankFailsWhenAPackDoesNotAnswer()
        {
            I2CSlave board = Board.FindI2C(2, SbsBattery.Address);
            Board.AddI2C(2, SbsBattery.Address, null);
            try
            {
                // One silent pack fails the whole bank update, yet printing still lists the other
                // three packs plus a no-answer line.
                Assert.False(LheBoard.Instance.UpdateBatteryBank());
                term.Clear();
                LheBoard.Instance.PrintBatteryData();
                Assert.Contains("Battery pack 3 (slot 2): no answer", term.Output);
                Assert.Equal(3, pack.Matches(term.Output).Count);
            }
            finally { Board.AddI2C(2, SbsBattery.Address, board); }
            // With the original pack restored, the update succeeds again.
            Assert.True(LheBoard.Instance.UpdateBatteryBank());
        }

        /// <summary>
        /// Clears the terminal output, prints the bank, and returns the match for the given pack
        /// number; if that pack is missing it throws, with the whole output in the message.
        /// </summary>
        static Match PrintedPack(int number)
        {
            term.Clear();
            LheBoard.Instance.PrintBatteryData();
            foreach (Match m in pack.Matches(term.Output))
                if (m.Groups[1].Value == number.ToString()) return m;
            throw new Exception("pack " + number + " not printed: " + term.Output);
        }
    }
}
