/*
 * Drives a pump motor on real hardware through an Elmo controller on a serial link, and prints or
 * logs its replies and power draw. Init must run first: it powers the board rails and channels,
 * enables pump power on the LHE board and initializes the buoyancy engine, and it does this once
 * per test-class instance. Each test sends a command through pumpMotor or buoyancyEngine, sleeps,
 * then drains the shared MessageQueue singleton and turns each record's bytes into text.
 * getMotorStats joins bellows position, pump-bus volts and milliamps and the controller's
 * ';'-separated stats reply into one tab-separated row. The pumping tests open the valve before
 * moving the motor and stop the motor before closing the valve.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using SWModules;
using SensorModules;
using HWModules;
using Microsoft.SPOT;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests
{
    /// <summary>
    /// The field initializers at the bottom of the class, including the ElmoTwitter for pumpMotor,
    /// run when each instance is constructed, so they run before Init enables any power rail.
    /// </summary>
    [TestClass]
    public class PumpMotorUnitTests
    {
        /// <summary>
        /// Per instance, like the device fields that Init sets, so every test-class instance
        /// gets its motherboard, lheBoard, emPump and buoyancyEngine.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// These stay null until Init runs. TortureTest and ControlWithDebugger call Init
        /// unconditionally; the other tests call it only while doInit is true.
        /// </summary>
        private MotherBoard motherboard;
        private LheBoard lheBoard;
        private EnergyMonitorPump emPump;
        private BuoyancyEngine buoyancyEngine;

        [TestMethod]
        public void TortureTest()
        {
            // Only sb is used in this test; it is cleared before each record so every dequeued
            // record prints as its own line.
            StringBuilder sb = new StringBuilder(128);
            StringBuilder tab = new StringBuilder("\t");
            StringBuilder msg = new StringBuilder(256);

            Init();
            // The valve is opened before any motor command; it is opened again before the pumping
            // cycles below.
            buoyancyEngine.openMV();

            // check user mode
            Debug.Print("Getting UM");
            // Replies arrive in messageQ rather than as a return value, so each command is
            // followed by a fixed wait and then a drain of the queue.
            pumpMotor.getUnitMode();
            Thread.Sleep(500);
            // Every record present is dequeued, whatever sent it, so a reply slower than the 500
            // ms wait prints under the next heading instead of this one.
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }
            
            Debug.Print("Getting UM");
            pumpMotor.getUnitMode();
            Thread.Sleep(500);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }

            // get the acc/deacc
            Debug.Print("Getting Acc/Deacc limits");
            // Same send, wait 500 ms and drain pattern as the unit-mode queries above.
            pumpMotor.getAccDeacc();
            Thread.Sleep(500);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }

            // read the elmo current limits
            Debug.Print("Reading Elmo read current limit");
            // Current-limit reads and sets get a 1000 ms wait instead of 500 ms before draining.
            pumpMotor.readCurrentLimits();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }

            // Set the current limit to 6.5
            Debug.Print("Setting Elmo current limit = 6.5");
            // The reads on either side of this call bracket it, so the printed replies show the
            // limits before and after the set.
            pumpMotor.setCurrentLimits476_135();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }

            Debug.Print("Sending Elmo read current limits");
            pumpMotor.readCurrentLimits();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                sb.Clear();
                sb.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(sb.ToString());
            }

            Debug.Print("Motor off stats: ");
            // Five samples taken before any pumping give a motor-off baseline; each call takes at
            // least 100 ms because of its own wait.
            for (int k = 0; k < 5; k++) getMotorStats();

            // Each of the two cycles runs 20 s increasing at jv, stops, pauses 1.5 s, decreases at
            // jvhalf for 10 s, then increases at jv for 10 s and stops.
            TimeSpan ts = new TimeSpan(0, 0, 20);
            TimeSpan ts1 = new TimeSpan(0, 0, 10);
            int jv = 40000;
            int jvhalf = 1000;

            buoyancyEngine.openMV();
            for (int jj = 0; jj < 2; jj++)
            {
                // check motor response and current draw
                Debug.Print(DateTime.Now.ToString() + "\r\nStart increasing buoyancy full speed");

                DateTime jogt = DateTime.Now;
                buoyancyEngine.increaseBuoyancy(jv,true);
                // Each pass costs at least 110 ms (100 ms inside getMotorStats plus 10 ms here),
                // so 20 s yields at most about 180 rows.
                while ((DateTime.Now - jogt) < ts)
                {
                    getMotorStats();
                    Thread.Sleep(10);
                }

                pumpMotor.stopMotor();
                Debug.Print(DateTime.Now.ToString() + "\r\nStopped motor, waiting 1 second");
                Thread.Sleep(1500);

                Debug.Print(DateTime.Now.ToString() + "\r\nStart decreasing buoyancy with soft start");

                jogt = DateTime.Now;
                buoyancyEngine.decreaseBuoyancy(jvhalf);
                while ((DateTime.Now - jogt) < ts1)
                {
                    getMotorStats();
                    Thread.Sleep(10);
                }

                Debug.Print(DateTime.Now.ToString() + "\r\nStart increasing buoyancy full speed");
                // The direction reverses here from decreasing to increasing with no stopMotor call
                // in between.
                buoyancyEngine.increaseBuoyancy(jv,true);
                jogt = DateTime.Now;
                while ((DateTime.Now - jogt) < ts1)
                {
                    getMotorStats();
                    Thread.Sleep(10);
                }

                pumpMotor.stopMotor();
                Debug.Print(DateTime.Now.ToString() + "Stopped motor");
            }

        }

        /// <summary>
        /// Builds and prints one row per call. Example: a reply of ";;1000;0.1;2.3;0;1;0" loses its
        /// two leading ';', splits into six fields and prints as VX 1000, ID 0.1, IQ 2.3, MF 0, MO
        /// 1, SO 0, followed by the fault flag and the raw reply.
        /// </summary>
        private void getMotorStats()
        {
            double mmFromOuter = Double.NaN;
            EnergyMonitorLTC2946.EM_VandI em = new EnergyMonitorLTC2946.EM_VandI();
            StringBuilder motormsg = new StringBuilder(256);

            // The bellows position and the volts and amps are read before the stats request, so
            // they lead the reply by at least the 100 ms wait.
            mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
            em = emPump.getVoltsAndMilliAmps();
            motormsg.Clear();

            // Every queued record is appended to one string, unlike the per-record prints in
            // TortureTest, so a reply split across several records is joined before parsing.
            buoyancyEngine.getPumpMotorStats();
            Thread.Sleep(100);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                motormsg.Append(SafeEncoding.GetChars(qRecord.byteArray));
            }

            // remove leading delimiter
            while (motormsg.Length > 0)
            {
                // Each pass strips one leading ';' and then rechecks the new first character. The
                // loop stops at the first non-delimiter or when the reply is empty.
                if (motormsg[0] == ';') motormsg.Remove(0, 1);
                else break;
            }
            // Fields are indexed 0 through 5 below; a reply of fewer than six ';'-separated
            // fields (late or partial) logs the row without them.
            string[] sa = (motormsg.ToString()).Split(';');

            // motor stats
            sbTemp.Clear();
            // The time is formatted with milliseconds because rows can come about 110 ms apart.
            sbTemp.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append('\t');
            sbTemp.Append("BP: " + mmFromOuter.ToString("F2")).Append('\t');
            sbTemp.Append("CPF V: " + (em.volts).ToString("F1")).Append('\t');
            sbTemp.Append("CPF mAmps: " + em.amps.ToString("F0")).Append('\t');
            // With more than six fields only the first six are labelled; the rest show only in the
            // raw reply appended at the end of the row.
            if (sa.Length >= 6)
            {
                sbTemp.Append("VX: " + sa[0]).Append('\t');
                sbTemp.Append("ID: " + sa[1]).Append("\t");
                sbTemp.Append("IQ: " + sa[2]).Append('\t');
                sbTemp.Append("MF: " + sa[3]).Append('\t');
                sbTemp.Append("MO: " + sa[4]).Append('\t');
                sbTemp.Append("SO: " + sa[5]).Append('\t');
            }
            // faults
            sbTemp.Append("MB Pump Fault Not: " + lheCCA.isPumpPowerNotFaulted.ToString()).Append('\t');
            // The raw reply is appended as well, so the labelled fields appear twice in each full
            // row.
            sbTemp.Append(motormsg.ToString());
            Debug.Print(sbTemp.ToString());
            Array.Clear(sa, 0, sa.Length);
        }

        /// <summary>
        /// Turns a status-register value into tab-separated labels. Bits 0-3 pick one of 16
        /// ampStatus entries, and each other flag is one bit at its shift, (sr &gt;&gt; shift)
        /// &amp; 1, indexing a two-entry array. Example: 0x00800010 gives "All OK", current limit
        /// off, servo enabled (bit 4), MO off, ref gen disabled, no fault, safety1[0], safety2[0]
        /// and "Active movement" (bit 23).
        /// </summary>
        private StringBuilder decodeSR(int sr)
        {
            StringBuilder sb = new StringBuilder(64);
            sb.Clear();
            sb.Append("SR: ");
            sb.Append(sr).Append('\t');
            int index = sr >> ampStatusShift;
            // The low four bits are masked straight from sr; because ampStatusShift is 0, this
            // equals shifting first.
            sb.Append(ampStatus[sr & 0x0F]).Append('\t');
            index = sr >> curLimitShift;
            sb.Append(curLimit[index & 1]).Append('\t');
            index = sr >> servoEnabledShift;
            sb.Append(servoEnabled[index & 1]).Append('\t');
            index = sr >> moShift;
            sb.Append(mo[index & 1]).Append('\t');
            index = sr >> refModeShift;
            sb.Append(refMode[index & 1]).Append('\t');
            index = sr >> faultShift;
            sb.Append(fault[index & 1]).Append('\t');
            index = sr >> safety1Shift;
            sb.Append(safety1[index & 1]).Append('\t');
            index = sr >> safety2Shift;
            sb.Append(safety2[index & 1]).Append('\t');
            index = sr >> movementShift;
            sb.Append(movement[index & 1]);
            return sb;
        }

        /// <summary>
        /// Runs open-ended pumping loops that are left by changing cond from outside the code, such
        /// as from a debugger.
        /// </summary>
        [TestMethod]
        public void ControlWithDebugger()
        {
            double mmFromOuter = Double.NaN;
            EnergyMonitorLTC2946.EM_VandI em = new EnergyMonitorLTC2946.EM_VandI();
            StringBuilder msg = new StringBuilder(128);
            StringBuilder tab = new StringBuilder("\t");
            StringBuilder motormsg = new StringBuilder(256);      // response to $RS command

            // This test runs with 400 ms between samples and without the doInit flag. Init still
            // runs here, since it is guarded only by its own flag.
            delayTime = 400;
            // Both are fields, so these values stay in force for any later test run on this same
            // instance.
            doInit = false;

            Init();
             // This extra second is on top of the eight one-second waits inside Init, which run
             // only on the first call.
             Thread.Sleep(1000);

            // First test successfully setting and reading current limits
            Debug.Print("Sending Elmo read current limit");
            pumpMotor.readCurrentLimits();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                msg.Clear();
                msg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(msg.ToString());
            }

            Debug.Print("Setting Elmo current limit = 4.7");
            // The reads before and after this set show whether it changed the reported limits.
            pumpMotor.setCurrentLimit47();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                msg.Clear();
                msg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(msg.ToString());
            }

            Debug.Print("Sending Elmo read current limit");
            pumpMotor.readCurrentLimits();
            Thread.Sleep(1000);
            while (messageQ.Count > 0)
            {
                qRecord = (QRecord)messageQ.Dequeue();
                msg.Clear();
                msg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                Debug.Print(msg.ToString());
            }

            // We need to rev the pump motor since the fault isn't being checked
            buoyancyEngine.openMV();
            // Two seconds after opening the valve, before any sampling.
            Thread.Sleep(2000);

            msg.Clear();
            msg.Append("STX\tDate\tTime\tState\tTime\tBellows Position\tVolts\tmilliAmps\tPump Motor Fault");
            // Each row below holds time, bellows position, volts, milliamps, the raw stats reply
            // and the pump-power fault flag, in that order.
            EngrLogger.writeToColumns(msg);
            // Five samples about 1.5 s apart, taken with the valve open and the motor not yet
            // commanded, serve as a baseline.
            for (int j = 0; j < 5; j++)
            {
                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = emPump.getVoltsAndMilliAmps();
                motormsg.Clear();
                buoyancyEngine.getPumpMotorStats();
                Thread.Sleep(1000);
                while (messageQ.Count > 0)
                {
                    qRecord = (QRecord)messageQ.Dequeue();
                    motormsg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                }
                msg.Clear();
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(tab);
                msg.Append(mmFromOuter.ToString("F2")).Append(tab);
                // Volts and milliamps are logged with three decimals here, against one and zero
                // decimals in getMotorStats.
                msg.Append(em.volts.ToString("F3")).Append(tab);
                msg.Append(em.amps.ToString("F3")).Append(tab);
                msg.Append(motormsg).Append(tab);
                msg.Append(lheCCA.isPumpPowerNotFaulted.ToString());
                EngrLogger.writeToColumns(msg);
                Thread.Sleep(500);
            }

            // jogVelocity is the field default of 100000 unless a caller changed it on this
            // instance.
            buoyancyEngine.increaseBuoyancy(jogVelocity,true);
            msg.Clear();
            msg.Append("Start increasing buoyancy");
            EngrLogger.writeToColumns(msg);
            Thread.Sleep(2000);

            bool cond = true;
            // Nothing in the loop sets cond to false, so it repeats every 1000 ms plus delayTime
            // until cond is changed from outside.
            while (cond)
            {
                if (cond) cond = true; // to get rid of debug flag
                else cond = false;
                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = emPump.getVoltsAndMilliAmps();
                motormsg.Clear();
                buoyancyEngine.getPumpMotorStats();
                Thread.Sleep(1000);
                while (messageQ.Count > 0)
                {
                    qRecord = (QRecord)messageQ.Dequeue();
                    motormsg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                }
                msg.Clear();
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(tab);
                msg.Append(mmFromOuter.ToString("F2")).Append(tab);
                msg.Append(em.volts.ToString("F3")).Append(tab);
                msg.Append(em.amps.ToString("F3")).Append(tab);
                msg.Append(motormsg).Append(tab);
                msg.Append(lheCCA.isPumpPowerNotFaulted.ToString());
                EngrLogger.writeToColumns(msg);
                Thread.Sleep(delayTime);
            }

            // Reached only after the loop above is left; the 2 s wait lets the motor settle before
            // the post-stop samples.
            buoyancyEngine.stopMotor();
            msg.Clear();
            msg.Append("Stop pumping");
            EngrLogger.writeToColumns(msg);
            Thread.Sleep(2000);

            // Five post-stop samples, logged like the baseline, show the draw and bellows position
            // once pumping has ended.
            for (int j = 0; j < 5; j++)
            {
                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = emPump.getVoltsAndMilliAmps();
                motormsg.Clear();
                buoyancyEngine.getPumpMotorStats();
                Thread.Sleep(1000);
                while (messageQ.Count > 0)
                {
                    qRecord = (QRecord)messageQ.Dequeue();
                    motormsg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                }
                msg.Clear();
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(tab);
                msg.Append(mmFromOuter.ToString("F2")).Append(tab);
                msg.Append(em.volts.ToString("F3")).Append(tab);
                msg.Append(em.amps.ToString("F3")).Append(tab);
                msg.Append(motormsg).Append(tab);
                msg.Append(lheCCA.isPumpPowerNotFaulted.ToString());
                EngrLogger.writeToColumns(msg);
                Thread.Sleep(500);
            }
            Thread.Sleep(1000);

            msg.Clear();
            msg.Append("Start decreasing buoyancy");
            // The label goes to the engineering log, but rows in the loop that follows go to
            // Debug.Print.
            EngrLogger.writeToColumns(msg);
            // decreaseBuoyancy takes only the velocity, unlike increaseBuoyancy, which also takes
            // a flag.
            buoyancyEngine.decreaseBuoyancy(jogVelocity);
            msg.Clear();
            Thread.Sleep(2000);

            cond = true;
            // Same open-ended loop as the increase phase; only cond being changed from outside
            // ends it.
            while (cond)
            {
                if (cond) cond = true; // to get rid of debug flag
                else cond = false;

                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = emPump.getVoltsAndMilliAmps();
                motormsg.Clear();
                buoyancyEngine.getPumpMotorStats();
                Thread.Sleep(1000);
                while (messageQ.Count > 0)
                {
                    qRecord = (QRecord)messageQ.Dequeue();
                    motormsg.Append(SafeEncoding.GetChars(qRecord.byteArray));
                }
                msg.Clear();
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(tab);
                msg.Append(mmFromOuter.ToString("F2")).Append(tab);
                msg.Append(em.volts.ToString("F3")).Append(tab);
                msg.Append(em.amps.ToString("F3")).Append(tab);
                msg.Append(motormsg).Append(tab);
                msg.Append(lheCCA.isPumpPowerNotFaulted.ToString());
                Debug.Print(msg.ToString());
                Thread.Sleep(delayTime);
            }

            buoyancyEngine.stopMotor();
            msg.Clear();
            msg.Append("Stop pumping");
            EngrLogger.writeToColumns(msg);
            // stopMotor is called a second time after the log line, and the valve is closed only
            // after that.
            buoyancyEngine.stopMotor();
            buoyancyEngine.closeMV();

            // every MV SO test has an extra MV close if the incompressible fluid
            // did not arrive. This will not hurt anything prevent the "incompressible fluid not 
            // arrived alert if OP SO was commanded too soon - since open is already commanded
            buoyancyEngine.stopMotorAndCloseValve();
        }

/////////////////////////////////////////////////////////////// Pump Motor Control tests

        /// <summary>
        /// Logs bellows and battery results in an engr log file.
        /// </summary>
        [TestMethod]
        public void IncreaseBuoyancy()
        {
            // Pumping lasts for numLoops samples: with the defaults, 1 loop and 1000 ms, the motor
            // runs for about one second plus one sample's read time before stopping.
            if (doInit) Init();
            EngrLogger.Comment("IncreaseBuoyancy Test");
            double mmFromOuter = Double.NaN;
            // Uses its own EnergyMonitorPump.Instance reference instead of the emPump field, so
            // the readings do not depend on Init having set emPump.
            EnergyMonitorPump batteryPumpEM = EnergyMonitorPump.Instance;
            EnergyMonitorLTC2946.EM_VandI em = new EnergyMonitorLTC2946.EM_VandI();
            StringBuilder msg = new StringBuilder(128);
            StringBuilder tab = new StringBuilder("\t");

            msg.Clear();
            msg.Append("Time of Day\t\tInner Bellows\tBattery\t\tBattery");
            msg.Append("\r\n\t\t\t\tPosition (mm)\tVoltage\t\tCurrent(mA)");
            // The header spans two lines; each row starts with the loop index before the time of
            // day.
            EngrLogger.writeToColumns(msg.ToString());

            EngrLogger.writeToColumns("Increasing Buoyancy at " + jogVelocity + " CPS for " + numLoops + " loops");

            // The valve gets a one-second head start before the motor is commanded.
            buoyancyEngine.openMV();
            Thread.Sleep(1000);
            // The motor starts just before the first sample, so sample 0 shows conditions at
            // startup.
            buoyancyEngine.increaseBuoyancy(jogVelocity,true);
            for (int i = 0; i < numLoops; i++)
            {
                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = batteryPumpEM.getVoltsAndMilliAmps();
                msg.Clear();
                msg.Append(i.ToString());
                msg.Append(tab);
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(tab).Append(tab);
                msg.Append(mmFromOuter.ToString("F2")).Append(tab).Append(tab);
                msg.Append(em.volts.ToString("F3")).Append(tab).Append(tab);
                msg.Append(em.amps.ToString("F3"));
                EngrLogger.writeToColumns(msg);
                Thread.Sleep(delayTime);
            }
            // Stops the motor and closes the valve in one call, after the last sample.
            buoyancyEngine.stopMotorAndCloseValve();
        }

        /// <summary>
        /// Logs bellows and battery results in an engr log file.
        /// </summary>
        [TestMethod]
        public void DecreaseBuoyancy()
        {
            if (doInit) Init();
            double mmFromOuter = Double.NaN;
            EnergyMonitorPump batteryPumpEM = EnergyMonitorPump.Instance;
            EnergyMonitorLTC2946.EM_VandI em = new EnergyMonitorLTC2946.EM_VandI();
            StringBuilder msg = new StringBuilder(128);
            StringBuilder tab = new StringBuilder("\t");

            msg.Clear();
            msg.Append("Time of Day\t\tInner Bellows\tBattery\t\tBattery");
            msg.Append("\r\n\t\t\t\tPosition (mm)\tVoltage\t\tCurrent(mA)");
            EngrLogger.writeToColumns(msg.ToString());

            EngrLogger.writeToColumns("Decreasing Buoyancy at " + jogVelocity + " CPS for " + numLoops + " loops");

            buoyancyEngine.openMV();
            Thread.Sleep(1000);
            // Same timing as IncreaseBuoyancy, with the motor run the other way.
            buoyancyEngine.decreaseBuoyancy(jogVelocity);
            for (int i = 0; i < numLoops; i++)
            {
                mmFromOuter = buoyancyEngine.getBellowsPositionStringPot(false);
                em = batteryPumpEM.getVoltsAndMilliAmps();
                msg.Clear();
                msg.Append(i.ToString());
                msg.Append(tab);
                msg.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
                msg.Append(tab);
                msg.Append(tab);
                msg.Append(mmFromOuter.ToString("F2"));
                msg.Append(tab);
                msg.Append(tab);
                msg.Append(em.volts.ToString("F3"));
                msg.Append(tab);
                msg.Append(tab);
                msg.Append(em.amps.ToString("F3"));
                // The row is built with the same column layout as in IncreaseBuoyancy, one Append
                // at a time.
                EngrLogger.writeToColumns(msg);
                Thread.Sleep(delayTime);
            }
            buoyancyEngine.stopMotorAndCloseValve();
        }

        /// <summary>
        /// Tests runnning the pump motor.  Logs motor stats to engr log.
        /// </summary>
        [TestMethod]
        public void TestRunMotor()
        {
            // Unlike the other pumping tests, this one logs no samples; it only sequences commands
            // with fixed waits.
            if (doInit) Init();
            EngrLogger.Comment("Test Run Motor");
            EngrLogger.Comment("Initializing Buoyancy Engine");
            EnergyMonitorPump batteryPumpEM = EnergyMonitorPump.Instance;
            Debug.Print("Opening MV");

            // Test that the MV power sources is successfully setup
            buoyancyEngine.openMV();
            // Cycling the valve open, closed and open, three seconds apart, checks the valve power
            // path before the motor runs.
            Thread.Sleep(3000);
            Debug.Print("Closing MV");
            buoyancyEngine.closeMV();
            Thread.Sleep(3000);
            Debug.Print("Opening MV");
            buoyancyEngine.openMV();
            Thread.Sleep(3000);

            EnergyMonitorLTC2946.EM_VandI ua;
            // 5000 matches the velocity named in the log comments on either side.
            int jogVelDef = 5000;
            EngrLogger.Comment("Increasing Buoyancy at JV 5000 for 5 seconds");
            buoyancyEngine.increaseBuoyancy(jogVelDef,true);
            Thread.Sleep(5000);
            // The motor is stopped between the two directions, unlike the reversal in TortureTest.
            buoyancyEngine.stopMotor();

            EngrLogger.Comment("Decreasing Buoyancy at JV 5000 for 5 seconds");
            buoyancyEngine.decreaseBuoyancy(jogVelDef);
            Thread.Sleep(5000);
            buoyancyEngine.stopMotor();

            // The motor is already stopped here, so only the valve is closed.
            buoyancyEngine.closeMV();
        }

/////////////////////////////////////////////////////////////// Local initialization members and methods
        private bool doInit = true;
        /// <summary>
        /// Defaults shared by the tests: velocity 100000 for the jog tests, one sample loop, and
        /// 1000 ms between samples.
        /// </summary>
        private int  jogVelocity = 100000;
        private int numLoops = 1;
        private int delayTime = 1000;
        /// <summary>
        /// Serial settings: COM2 at 115200 baud, no parity, 8 data bits and one stop bit; the
        /// trailing arguments pass to ElmoTwitter as they stand.
        /// </summary>
        private ElmoTwitter pumpMotor = new ElmoTwitter("PumpMotor", "COM2", 115200, System.IO.Ports.Parity.None,
                                                        8, System.IO.Ports.StopBits.One, 5000, 20, false, 59, 59);
        /// <summary>
        /// Replies from the motor land in this shared queue; the tests read it directly and dequeue
        /// everything present after each wait.
        /// </summary>
        private MessageQueue messageQ = MessageQueue.Instance;
        /// <summary>
        /// One record object is reassigned on each dequeue, so its content is only valid until the
        /// next Dequeue.
        /// </summary>
        private QRecord qRecord = new QRecord();
        /// <summary>
        /// Set at construction, separately from lheBoard, which Init sets; only this field is read
        /// for the pump-power fault flag.
        /// </summary>
        private LheBoard lheCCA = LheBoard.Instance;

        private StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// Sixteen entries so that any 4-bit code indexes in range; codes without a label give an
        /// empty string.
        /// </summary>
        private string[] ampStatus =   {"All OK",    "", "", "Undervoltage", "", "Overvoltage", "", "Safety",    
                                        "", "", "", "Short Protection", "", "OverTemperature", "", "Additional Abort" };
        private string[] servoEnabled = { "Servo: not enabled", "Servo: enabled" };
        private string[] refMode = { "Ref Gen: disabled", "Ref Gen: enabled" };
        private string[] fault = { "Fault: no", "Fault: during motor enaable" };
        private string[] curLimit = { "Current limit: off", "Current limit: on" };
        private string[] safety1 = { "Safey Stop1: on", "Safety Stop1: off" };
        private string[] safety2 = { "Safey Stop2: on", "Safety Stop2: off" };
        private string[] mo = { "MO: off", "MO:on" };
        private string[] movement = { "Standstill", "Active movement" };
        /// <summary>
        /// Bit positions in the status register read by decodeSR; every flag except the amp status
        /// is one bit wide.
        /// </summary>
        int ampStatusShift = 0;
        int servoEnabledShift = 4;
        int refModeShift = 5;
        int faultShift = 6;
        int curLimitShift = 13;
        int safety1Shift = 14;
        int safety2Shift = 15;
        int moShift = 22;
        int movementShift = 23;

        /// <summary>
        /// Powers things up in dependency order, with a one-second wait after each step: rails,
        /// energy monitor, pump-motor channel, LHE channel, LHE pump power, then the buoyancy
        /// engine. The first call therefore takes about eight seconds, and later calls return at
        /// once.
        /// </summary>
        private void Init()     // Used for pump motor Elmo
        {
            // wait for everything to come up after (the new) PS4
            // if this isn't done, sometimes later cmds won't go through
            // because the cpfMcu isn't ready
            if (initialized) return;
            Thread.Sleep(1000);
            motherboard = MotherBoard.Instance;

            // Get the power supplies going
            motherboard.Enable12V();
            // Both supply rails are on before any channel power is enabled.
            motherboard.Enable5V();
            Thread.Sleep(1000);

            // Battery Pump emrgyMon
            emPump = EnergyMonitorPump.Instance;
            Thread.Sleep(1000);

            //Enable the Twitter (pump motor) channel
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.PumpMotor);
            Thread.Sleep(1000);

            // Enable the pump motor power on the LHE PCA
            motherboard.EnableChannelPower(MotherBoard.ChannelNames.Lhe);
            Thread.Sleep(1000);

            lheBoard = LheBoard.Instance;
            // Pump power is enabled only after both channels it depends on are up.
            lheBoard.EnablePumpPower(true);
            Thread.Sleep(1000);

            // Create a buoyancy engine so we can use its create twitter motor and openMV functions
            buoyancyEngine = BuoyancyEngine.Instance;
            Thread.Sleep(1000);

            // The engine is initialized last, after the motor has power.
            buoyancyEngine.init();
            Thread.Sleep(1000);

            // The flag is set after buoyancyEngine.init(), so if init throws, the next call
            // retries.
            initialized = true;
        }
    }
}
