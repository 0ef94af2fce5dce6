/*
 * Times 100 reads of DateTime.Now, each checked against a 60-second threshold, by wrapping the
 * loop in tic and toc. tic stores the machine time in shared static state that toc reads later, so
 * toc must follow tic.
 */
using System;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;
using System.Text;

namespace CPFUnitTests
{
    class DateTimeSpeedTest
    {
        private static TimeSpan testTS = new TimeSpan(0, 0, 60);
        private static StringBuilder sbTemp = new StringBuilder(128);

        static DateTime timeNow;
        /// <summary>
        /// Starts as the default DateTime, so the first comparison in the loop exceeds testTS and
        /// prints once; later iterations within 60 s do not.
        /// </summary>
        static DateTime lastTime;

        static TimeSpan startTic, endToc, timeDiff;
        static int elapsedMilliseconds;

        [TestMethod]
        public void TestDateTimeSpeed()
        {
            Debug.Print("starting loop");

            tic();
                for (int i = 0; i < 100; i++)
                {
                    timeNow = DateTime.Now;
                    if (timeNow - lastTime > testTS)
                    {
                        Debug.Print("Timed out");
                        lastTime = timeNow;
                    }
                }
            toc();
        }

        public static void tic()
        {
            startTic = Utility.GetMachineTime();
        }

        public static void toc()
        {
            endToc = Utility.GetMachineTime();			// get end tics
            // For example, 1 s 250 ms becomes 1000 + 250 = 1250; the int sum stays in range only
            // for spans under about 24.8 days.
            timeDiff = endToc - startTic;				// compute time elapsed between two TimeSpan objects

            // convert tics to milliseconds...
            elapsedMilliseconds = timeDiff.Days * (24 * 3600 * 1000) +
                                  timeDiff.Hours * (3600 * 1000) +
                                  timeDiff.Minutes * (60 * 1000) +
                                  timeDiff.Seconds * (1000) +
                                  timeDiff.Milliseconds;
            // The one builder is reused, so clearing it first keeps text from earlier toc calls
            // out of the message.
            sbTemp.Clear();
            sbTemp.Append("Elapsed time (mSec) = ");
            sbTemp.Append(elapsedMilliseconds.ToString());
            Debug.Print(sbTemp.ToString());
        }
    }
}
