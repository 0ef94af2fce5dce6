/*
 * Checks four core rules apart from the console: the singleton MessageQueue,
 * EngrLogger.writeToColumns, the PTHSensor readings and the global check that every StateBase
 * inherits. The queue test drains records left by earlier tests, and the logger test unhooks its
 * handler in finally. The state test restores the SV fields it changes, so the shared singletons
 * and statics are left as they were found.
 */
using System;
using System.Text;
using CPF;
using HWModules;
using SensorModules;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The rules the console's commands rest on: the message queue, the engineering log's columns,
    /// the sensor check's compensation and the states' global checks.
    /// </summary>
    public class FirmwareCoreTests
    {
        [Fact]
        public void QueueHandsRecordsToHandlersInOrderAndKeepsRecordsWithoutOne()
        {
            // MessageQueue.Instance is shared by every test in the run, so the counts below hold
            // only once the queue is empty.
            MessageQueue q = MessageQueue.Instance;
            // A reply that an earlier test's instrument still had on its way lands before the queue is emptied.
            System.Threading.Thread.Sleep(1000);
            while (q.Count > 0) q.Dequeue();
            StringBuilder seen = new StringBuilder();
            // Each handled record adds its first byte as a character, so the order of handling can
            // be read from the string.
            MessageHandler handler = r => seen.Append((char)r.byteArray[0]);
            q.Enqueue(new QRecord(handler) { byteArray = new byte[] { (byte)'a' } });
            // This record has no handler; the checks below expect it to be skipped by processing
            // yet kept in the queue.
            q.Enqueue(new QRecord { byteArray = new byte[] { (byte)'r' } });
            q.Enqueue(new QRecord(handler) { byteArray = new byte[] { (byte)'b' } });
            q.Enqueue(new QRecord(handler) { byteArray = new byte[] { (byte)'c' } });
            // processQ() with no argument is expected to handle just the first record, 'a'.
            Assert.Equal(1, q.processQ());
            // With a limit of 5 the result is 2: 'b' and 'c' are handled, while the handler-less
            // 'r' is not counted and stays queued, as the Count check shows.
            Assert.Equal(2, q.processQ(5));
            Assert.Equal("abc", seen.ToString());
            Assert.Equal(0, q.processQMaxLimit());
            Assert.Equal(1, q.Count);
            Assert.Equal((byte)'r', ((QRecord)q.Dequeue()).byteArray[0]);
            // Dequeue on an empty queue is expected to return null rather than throw.
            Assert.Null(q.Dequeue());
        }

        [Fact]
        public void ColumnPairsLandInTheirColumnsAndOtherItemsInOrder()
        {
            StringBuilder last = new StringBuilder();
            // Only the most recent console line is kept, so each check sees the line from the call
            // just before it.
            ConsoleLineHandler keep = line => { last.Clear(); last.Append(line.ToString()); };
            EngrLogger.SendConsoleLine += keep;
            try
            {
                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.Pressure, 12.5, EngrLiterals.ColumnNums.CurrentState, "Dive");
                // The trailing CR LF is trimmed first so it does not end up in the last column's
                // text.
                string[] columns = last.ToString().TrimEnd('\r', '\n').Split('\t');
                // Every line has two leading fields and then one field per column, so column k is
                // field 2 + k.
                Assert.Equal(2 + EngrLiterals.ColumnCount, columns.Length);
                Assert.Equal("Dive", columns[2 + (int)EngrLiterals.ColumnNums.CurrentState]);
                Assert.Equal("12.5", columns[2 + (int)EngrLiterals.ColumnNums.Pressure]);
                // A column given no value in the call is still present, as an empty field.
                Assert.Equal("", columns[2 + (int)EngrLiterals.ColumnNums.SetPoint]);
                // A plain object array is written item by item after the leading fields, with no
                // column placement, so the line ends "\tone\t2\r\n".
                EngrLogger.writeToColumns(new object[] { "one", 2 });
                Assert.EndsWith("\tone\t2\r\n", last.ToString());
            }
            finally { EngrLogger.SendConsoleLine -= keep; }
        }

        [Fact]
        public void PthReadingsFollowTheCompensationOfTheRawValues()
        {
            // Each band is narrow (0.6, 1.5 and 1.0 wide), so an error in any compensation step
            // moves a reading outside it.
            PTHSensor pth = PTHSensor.Instance;
            Assert.InRange(pth.ReadTemperature(), 21.2, 21.8);
            Assert.InRange(pth.ReadPressure(), 1012.5, 1014.0);
            Assert.InRange(pth.ReadHumidity(), 39.5, 40.5);
        }

        /// <summary>
        /// A do-nothing state whose hooks all stay in SV.CurrentState, so that only the inherited
        /// checkGlobalIssues can change the result.
        /// </summary>
        class Idle : StateBase
        {
            public override int doStateEntryActions() { return 0; }
            public override int doStateActions() { return 0; }
            public override CPFStates checkEvents() { return SV.CurrentState; }
            public override int doExitActions(bool timedOut) { return 0; }
            public override CPFStates doTimeoutAction() { return SV.CurrentState; }
        }

        [Fact]
        public void GlobalCheckHaltsProfilingOnceTheMissionTimesOut()
        {
            // With a one-hour limit and a start time of now, no time has run out, so the check
            // returns the current state, Surface.
            SV.CurrentState = CPFStates.Surface;
            SV.MissionTimedOut = false;
            SV.MissionStartTime = DateTime.Now;
            SV.MissionTimeoutTS = TimeSpan.FromHours(1);
            Assert.Equal(CPFStates.Surface, new Idle().checkGlobalIssues());
            // Moving the start two hours back makes the elapsed time two hours, which is more than
            // the one-hour limit, so HaltProfiling is returned and MissionTimedOut is set.
            SV.MissionStartTime = DateTime.Now.AddHours(-2);
            Assert.Equal(CPFStates.HaltProfiling, new Idle().checkGlobalIssues());
            Assert.True(SV.MissionTimedOut);
            // These values are put back because SV is static and later tests read it.
            SV.MissionTimedOut = false;
            SV.MissionStartTime = DateTime.Now;
            SV.CurrentState = CPFStates.IDLE;
        }
    }
}
