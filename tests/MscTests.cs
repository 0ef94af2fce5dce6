/*
 * Tests the MSC1 singleton in two ways: through the ut msc console command, and by driving its
 * sequencers directly. Drive takes the place of the state machine: each 20 ms cycle it pumps the
 * message queue and calls the sequencer, and it stops on a nonzero result, on until returning
 * true, or after 60 seconds. PoweredMsc switches on 12 V, sets the MSC channel power and resets
 * the sequencers, so each test starts fresh. The debug log collects output from every test, so
 * Count takes a count before and after, and only lines added by the test are compared.
 */
using System;
using System.Threading;
using HWModules;
using SensorModules;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The multi-sensor controller command (ut msc) and the retry, timeout and refusal paths of its sequencers,
    /// against the controller stand-in on COM6.
    /// </summary>
    public class MscTests
    {
        static readonly Terminal term = Terminal.Start();

        /// <summary>
        /// Counts matches that do not overlap, because the search resumes after each match; "aa" is
        /// found twice in "aaaa".
        /// </summary>
        static int Count(string text, string what)
        {
            int n = 0;
            for (int i = text.IndexOf(what); i >= 0; i = text.IndexOf(what, i + what.Length)) n++;
            return n;
        }

        /// <summary>Calls a sequencer once per short cycle, pumping the queue, until it stops
        /// returning 0; until is checked each cycle.</summary>
        static short Drive(Func<short> sequencer, Func<bool> until = null)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            short r;
            do
            {
                MessageQueue.Instance.processQ();
                r = sequencer();
                Thread.Sleep(20);
                // until is checked after the call, so Drive can return 0 while the sequencer is
                // still part-way through.
                if (until != null && until()) return r;
            } while (r == 0 && DateTime.Now < end);
            return r;
        }

        /// <summary>
        /// With on false the channel is left unpowered, so the WAKE gets no answer and the timeout
        /// path runs.
        /// </summary>
        static MSC1 PoweredMsc(bool on)
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            if (on) mb.EnableChannelPower(MotherBoard.ChannelNames.MSC);
            else mb.DisableChannelPower(MotherBoard.ChannelNames.MSC);
            MSC1 msc = MSC1.Instance;
            // The sequencers keep their progress between calls, so a reset keeps one test from
            // carrying over into the next.
            msc.ResetSequencers();
            return msc;
        }

        [Fact]
        public void UtMscEndsThreeT1T2RunsWithSuccess()
        {
            // A short state machine cycle keeps the three paced runs quick.
            MissionConfig.smCyclePeriod = TimeSpan.FromMilliseconds(100);
            // The period is kept in two forms, and both are set and restored together.
            MissionConfig.smCyclePeriodMilliseconds = 100;
            string o;
            try { o = term.Run("ut msc", 150); }
            finally
            {
                MissionConfig.smCyclePeriod = TimeSpan.FromMilliseconds(1000);
                MissionConfig.smCyclePeriodMilliseconds = 1000;
            }
            Assert.Contains("Running MSC Unit Test", o);
            // Each of the three runs must log one DEEP, one FIT and one SUSP OK line.
            Assert.Equal(3, Count(o, "(DEEP) at"));
            Assert.Equal(3, Count(o, "(FIT) at"));
            Assert.Equal(3, Count(o, "MSC SUSP: OK"));
            Assert.Contains("MSC CTD: ", o);
            Assert.Contains("pH 8.032, NO3 12.16 umol/L", o);
            // The output must contain no "Assert" text from the firmware.
            Assert.DoesNotContain("Assert", o);
            Assert.Contains("PASSED: UnitTestMsc.TestPHandNO3SampleT1T2", Terminal.DebugOutput);
        }

        [Fact]
        public void WakeIsRetriedAndTimesOutWhenNeverAnswered()
        {
            MSC1 msc = PoweredMsc(false);
            int before = Count(Terminal.DebugOutput, "MSC no answer to WAKE");
            // Three unanswered WAKE messages end the sequence with TimedOut, as the count check
            // that follows shows.
            Assert.Equal(MSC.TimedOut, Drive(msc.SequenceSendCtdValues));
            Assert.Equal(before + 3, Count(Terminal.DebugOutput, "MSC no answer to WAKE"));

            // Power comes on after the first wake went unanswered: the next try gets through.
            before += 3;
            msc.SetCTDValues(1700000000, 4.5f, 34.25f, 812.5f);
            // Driving stops as soon as a new no-answer line appears, while the sequencer still
            // gives 0 and is waiting to retry.
            Assert.Equal(0, Drive(msc.SequenceSendCtdValues, () => Count(Terminal.DebugOutput, "MSC no answer to WAKE") > before));
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.MSC);
            Assert.Equal(MSC.Done, Drive(msc.SequenceSendCtdValues));
            // The values are printed with three, three and two decimal places.
            Assert.Contains("MSC CTD: 1700000000 4.500 34.250 812.50", Terminal.DebugOutput);
        }

        [Fact]
        public void RefusedWindowFailsAtOnceAndIsDownloadedAsError()
        {
            MSC1 msc = PoweredMsc(true);
            // The window 300, 250 has its first value above the second, unlike the accepted 220,
            // 290, and it must give Refused without a retry.
            Assert.Equal(MSC.Refused, Drive(() => msc.SequenceSendFitValues(300, 250)));
            Assert.Contains("MSC refused FIT", Terminal.DebugOutput);
            // The error download must then report the refusal.
            Assert.Equal(MSC.Done, Drive(msc.SequenceDownloadErrors));
            Assert.Contains(": refused FIT", Terminal.DebugOutput);
            Assert.Equal(MSC.Done, Drive(() => msc.SequenceSendFitValues(220, 290)));
            Assert.Contains("MSC FIT: 220 290", Terminal.DebugOutput);
        }
    }
}
