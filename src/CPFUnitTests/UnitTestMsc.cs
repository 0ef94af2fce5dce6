/*
 * Hardware tests for the MSC1 instrument. Each test drives one command or multi-step sequence to
 * completion over the shared message queue. Init switches on the 12 V rail and the MSC channel,
 * waits 10 s and runs processQMaxLimit once. A static flag limits that to the first test in a run,
 * and msc and _mq are static so later tests reuse them. Every test then loops: it pumps
 * _mq.processQ(), pauses or paces, calls a sequencer, and repeats while the sequencer returns 0.
 * Single commands go through doSimpleSequence, whose SimpleSequence state machine wakes the
 * instrument before sending the given command.
 */
using System;

using HWModules;
using SWModules;
using SensorModules;

using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;



using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests
{
    [TestClass]
    public class UnitTestMsc
    {
        /// <summary>
        /// Retry budget copied into _remAttempts whenever SimpleSequence starts a new run from step
        /// -1.
        /// </summary>
        const short MaxAttempts = 5;
        /// <summary>
        /// Step of SimpleSequence. -1 means no run is in progress, 0 is the wake step, 1 the
        /// command step and 2 completion. It is reset to -1 on completion or on any unknown step.
        /// </summary>
        short _seq = -1;
        /// <summary>
        /// Timeout for the wake request in step 0; the command step uses its own 13 s timeout.
        /// </summary>
        TimeSpan _wfrTimeOut = new TimeSpan(0, 0, 2);
        short _remAttempts = 0;
        private static MSC1 msc;
        private static SWModules.MessageQueue _mq;
        /// <summary>
        /// Static, so the power-up and 10 s wait in Init happen once per process however many tests
        /// run.
        /// </summary>
        private static bool runonce = false;

        
        [TestMethod]
        public void TestWake()
        {
            EngrLogger.Comment("Start UT: Test Wake ");
            Init();
            // As in every test here, an exception is written to EngrLogger instead of being
            // rethrown.
            try 
            {
                // Wake is both the command under test and step 0 of SimpleSequence, so this test
                // wakes the instrument twice.
                doSimpleSequence(msc.Wake);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestConfigInfo()
        {
            EngrLogger.Comment("Start UT: TestConfigInfo");
            Init();
            try
            {
                doSimpleSequence(msc.ReqSensorConfig);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestErrorCounter()
        {
            EngrLogger.Comment("Start UT: TestErrorCounter");
            Init();
            try
            {
                doSimpleSequence(msc.ReqSendErrorCount);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestPowerCounter()
        {
            EngrLogger.Comment("Start UT: TestPowerCounter");
            Init();
            try
            {
                doSimpleSequence(msc.ReqPowerCount);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestSampleCounter()
        {
            EngrLogger.Comment("Start UT: Test Sample Counter");
            Init();
            try
            {
                doSimpleSequence(msc.ReqMscSampleCount);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestLastSampleTime()
        {
            EngrLogger.Comment("Start UT: Test SampleTime ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqSampleTime);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestMSCConfig()
        {
            EngrLogger.Comment("Start UT: Test MSC Config ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqMscConfig);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestInitCommand()
        {
            EngrLogger.Comment("Start UT: Test Init Command ");
            Init();
            try
            {
                doSimpleSequence(msc.InitMsc);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }
        
        [TestMethod]
        public void TestSuspend()
        {
            EngrLogger.Comment("Start UT: Test Suspend ");
            Init();
            try
            {
                doSimpleSequence(msc.Suspend);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
            // Pauses 3 s after the suspend sequence before the test returns.
            System.Threading.Thread.Sleep(3000);
        }


        [TestMethod]
        public void TestReqRtc()
        {
            EngrLogger.Comment("Start UT: Test Request RTC ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqRTC);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestReqCtd()
        {
            EngrLogger.Comment("Start UT: Test Request CTD ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqCTD);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestReqFit()
        {
            EngrLogger.Comment("Start UT: Test Request Fit ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqFitWindow);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }


        [TestMethod]
        public void TestReqSpectra()
        {
            EngrLogger.Comment("Start UT: Test Request Spectra ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqSpectra);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }


        [TestMethod]
        public void TestReqMode()
        {
            EngrLogger.Comment("Start UT: Test Request Mode ");
            Init();
            try
            {
                doSimpleSequence(msc.ReqMode);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestSetRtc()
        {
            EngrLogger.Comment("Start UT: Test Set RTC ");
            Init();
            try
            {
                doSimpleSequence(msc.SetRTC);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestSetCtd()
        {
            EngrLogger.Comment("Start UT: Test Set CTD ");
            Init();
            int retCode = 0;
            try 
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    // SetCTDValues is repeated on every pass of the polling loop, not just once
                    // before it.
                    msc.SetCTDValues(1512519524,32.1f,15.1f,10);
                    retCode = msc.SequenceSendCtdValues();
                }while(retCode == 0);
                Assert.AreEqual(retCode, 1);
                // Once the send returns 1, ReqCTD is run through the same wake-then-command
                // sequence as the simpler tests.
                doSimpleSequence(msc.ReqCTD);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }    
        }

        [TestMethod]
        public void TestSetFit()
        {
            EngrLogger.Comment("Start UT: Test Set Fit ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    retCode = msc.SequenceSendFitValues(220, 290);
                    
                }while(retCode == 0);
                Assert.AreEqual(retCode, 1);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestSetSpectra()
        {
            EngrLogger.Comment("Start UT: Test Set Spectra ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    retCode = msc.SequenceSendSpectraValues(210, 349);
                    
                }while(retCode == 0);
                Assert.AreEqual(retCode, 1);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestSetMode()
        {
            EngrLogger.Comment("Start UT: Test Set Mode ");
            Init();
            try
            {
                // The mode is set on the instance first, because the SendCommand delegate passed
                // to doSimpleSequence takes no arguments.
                msc.CurrentMode = MSC.SampleMode.deep;
                doSimpleSequence(msc.SendMode);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestDownloadErrors()
        {
            EngrLogger.Comment("Start UT: Test Download Errors ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    retCode = msc.SequenceDownloadErrors();
                    
                } while (retCode == 0);
                // Any nonzero result other than 1 ends the loop and is only logged, not asserted.
                if (retCode != 1)
                {
                    EngrLogger.Comment("Test Download Errors Failed or no errors present.");
                }
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        [TestMethod]
        public void TestGetConfigs()
        {
            EngrLogger.Comment("Start UT: Test Download Errors ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    retCode = msc.SequenceGetConfigs(false);

                } while (retCode == 0);
                if (retCode != 1)
                {
                    EngrLogger.Comment("Test Download Errors Failed or no errors present.");
                }
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }

        

        [TestMethod]
        public void TestInitialize()
        {
            EngrLogger.Comment("Start UT: Test Initialize Sequence ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    System.Threading.Thread.Sleep(20);
                    retCode = msc.SequenceGetConfigs(false);
                }
                while (retCode == 0);
                // The configuration sequence runs to completion first, and only then is the RTC
                // requested through the wake-then-command sequence.
                doSimpleSequence(msc.ReqRTC);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }


        [TestMethod]
        public void TestPHandNO3SampleT1T2()
        {
            EngrLogger.Comment("Start UT: Test Sample Sequence ");
            Init();
            // Three full runs. startT1T2SampleSequence and then ResetSequencers are called, in
            // that order, at the top of every run.
            for (int numtests = 0; numtests < 3; numtests++)
            {
                msc.startT1T2SampleSequence();  // To load the sampleArray
                msc.ResetSequencers();
                Debug.Print("Starting TestPHandNO3Sample " + (numtests + 1) + " of 3");
                int retCode = 0;
                TimeSpan cycleStartTime;
                try
                {
                    // SetCTDValues gets the current time as posix seconds plus three fixed values,
                    // once per run and before the polling loop.
                    msc.SetCTDValues(SWModules.Utils.dateTimeToPosixTime(DateTime.Now), (float)15.0, (float)35.0, (float)62.0);
                    do
                    {
                        // Machine time is taken at the top of each pass so StateMachinePacer can
                        // sleep away what is left of smCyclePeriod, instead of using the fixed 20
                        // ms sleep of the simpler tests.
                        cycleStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                        _mq.processQ();
                        retCode = msc.SequenceT1T2Samples();
                        StateMachinePacer(cycleStartTime);
                    } while (retCode == 0);
                    Assert.AreEqual(retCode, 1);
                }
                catch (Exception e)
                {
                    EngrLogger.Comment(e.ToString());
                }
            }
        }

        [TestMethod]
        public void TestPHandNO3Sample()
        {
            EngrLogger.Comment("Start UT: Test Sample Sequence ");
            Init();
            // Uses the same three paced runs as the T1T2 test, but with no array load or sequencer
            // reset between runs.
            for (int numtests = 0; numtests < 3; numtests++)
            {
                Debug.Print("Starting TestPHandNO3Sample " + (numtests+1) + " of 3");
                int retCode = 0;
                TimeSpan cycleStartTime;
                try
                {
                    msc.SetCTDValues(SWModules.Utils.dateTimeToPosixTime(DateTime.Now), (float)15.0, (float)35.0, (float)62.0);
                    do
                    {
                        cycleStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                        _mq.processQ();
                        retCode = msc.SequencePHandNO3Samples();
                        StateMachinePacer(cycleStartTime);
                    } while (retCode == 0);
                    Assert.AreEqual(retCode, 1);
                }
                catch (Exception e)
                {
                    EngrLogger.Comment(e.ToString());
                }
            }
        }

        [TestMethod]
        public void TestSample()
        {
            EngrLogger.Comment("Start UT: Test Sample Sequence ");
            Init();
            int retCode = 0;
            try
            {
                do
                {
                    _mq.processQ();
                    // Here the fixed 50 ms sleep comes after the sequencer call rather than before
                    // it.
                    retCode = msc.SequenceSample(MSC.SampleMode.deep);
                    System.Threading.Thread.Sleep(50);
                } while (retCode == 0);
                Assert.AreEqual(retCode, 1);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
            //repeat the test as it does not reset in a test environment
            try
            {
                do
                {
                    _mq.processQ();
                    // The second loop runs the sample sequence in fit mode after the deep-mode run
                    // has ended.
                    retCode = msc.SequenceSample(MSC.SampleMode.fit);
                    System.Threading.Thread.Sleep(50);
                } while (retCode == 0);
                Assert.AreEqual(retCode, 1);
            }
            catch (Exception e)
            {
                EngrLogger.Comment(e.ToString());
            }
        }


        /// <summary>
        /// Only the first call does any work; every later call returns at the runonce check.
        /// </summary>
        public void Init()
        {
            if (runonce)
                return;
            runonce = true;
            HWModules.EngrLogger.Comment("Initializing MSC");
            MotherBoard mb = MotherBoard.Instance;
            _mq = SWModules.MessageQueue.Instance;
            // The 12 V rail is enabled before the MSC channel. MSC1.Instance is taken after both,
            // and the instrument gets 10 s before the queue is first serviced.
            mb.Enable12V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.MSC);
            msc = MSC1.Instance;
            System.Threading.Thread.Sleep(10000);
            _mq.processQMaxLimit();
        }

        /// <summary>
        /// Services the queue, waits about 20 ms and calls SimpleSequence, repeating until it
        /// returns anything but 0. The final result is neither returned nor checked.
        /// </summary>
        void doSimpleSequence(MSC.SendCommand cmd)
        {
            short retCode = 0;
            // cmd.Method.Name is the name of the method the delegate points to, such as ReqRTC.
            EngrLogger.Comment("TESTING: " + cmd.Method.Name);
            do
            {
                _mq.processQ();
                System.Threading.Thread.Sleep(20);
                retCode = SimpleSequence(cmd);

            } while (retCode == 0);
        }

        /// <summary>
        /// Runs one step per call and keeps its progress in _seq and _remAttempts between calls.
        /// </summary>
        short SimpleSequence(MSC.SendCommand cmd)
        {
            // At the last step we reset the internal variable to -1
            // SampleXX() will return 1 when there are no more steps and it has completed the
            // sequence.  It will return 0 until the sequence is complete. Negative values indicate error condition
            // and it will return -1, indicating a sequencing error.
            if (_seq < 0)
            {
                // A new run starts at step 0 with the full MaxAttempts budget.
                _seq = 0;
                _remAttempts = MaxAttempts;             
            }
            
            switch (_seq)
            {   
                case 0:
                    // Step 0 wakes the instrument with the 2 s timeout. _seq and _remAttempts are
                    // passed by reference to CheckStateAndTryAgain, the only call that can move
                    // _seq off 0.
                    return msc.CheckStateAndTryAgain(msc.WaitForResponse(msc.Wake, _wfrTimeOut), ref _seq, ref _remAttempts);
                case 1:
                    // Step 1 sends the command under test with a 13 s timeout.
                    // CheckStateAndAdvance receives _seq by reference, and its return value goes
                    // straight back, so a 0 keeps doSimpleSequence polling.
                    return msc.CheckStateAndAdvance(msc.WaitForResponse(cmd, new TimeSpan(0, 0, 13)), ref _seq);
                case 2:
                    // Reached on the call after the command step advances. Clearing _seq lets the
                    // next use start again from step 0.
                    _seq = -1;
                    return 1;
                default:
                    _seq = -1;
                    return -1;
            }
        }

        // This is a watchdog for the SM pacer
        public static void StateMachinePacer(TimeSpan SMCycleStartTime)
        {
            // Pace state machine
            TimeSpan SMCycleDuration = Microsoft.SPOT.Hardware.Utility.GetMachineTime() - SMCycleStartTime;
            // sb is used only for the overrun message.
            StringBuilder sb = new StringBuilder();
            // A cycle that lasts exactly smCyclePeriod matches neither branch and returns without
            // sleeping or logging.
            if (SMCycleDuration < HWModules.MissionConfig.smCyclePeriod)
            {   // Sleep for remainder of loop duration
                // The remaining ticks are converted to milliseconds. For example, with a 100 ms
                // period (1,000,000 ticks) and a 30 ms cycle (300,000 ticks), the sleep is 700,000
                // / 10,000 = 70 ms.
                int dur = (int)((HWModules.MissionConfig.smCyclePeriod.Ticks - SMCycleDuration.Ticks) / TimeSpan.TicksPerMillisecond);
                if (dur < 0)
                    dur = 0;
                // Do not allow unusually long (e.g. missconfigured) sleep
                if (dur > HWModules.MissionConfig.smCyclePeriodMilliseconds)
                    dur = HWModules.MissionConfig.smCyclePeriodMilliseconds;
                System.Threading.Thread.Sleep(dur);
            }
            else if (SMCycleDuration > HWModules.MissionConfig.smCyclePeriod)
            {
                sb.Clear();
                sb.Append("[ERROR] State machine cycle time exceeded SMCyclePeriod = ");
                sb.Append(SMCycleDuration.ToString());
                // An overrun is only logged; the next cycle is not shortened to make up the lost
                // time.
                EngrLogger.writeToColumns(sb);
            }
        }

    }
}
