using System;
using SensorModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using CPF;
using HWModules;
using SWModules;
using Microsoft.SPOT;

namespace CPFUnitTests
{
    /// <summary>
    /// This class has no [TestClass] attribute, so a runner that looks for that attribute may not
    /// find this test.
    /// </summary>
    class SciLoggerUT
    {
        [TestMethod]
        public void TestSciLogger()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
            MotherBoard mb = HWModules.MotherBoard.Instance;
            CTD1 ctd = CTD1.Instance;
            FLBB1 flbb = SensorModules.FLBB1.Instance;
            Optode1 optode = SensorModules.Optode1.Instance;
            Radiometer1 radiometer = SensorModules.Radiometer1.Instance;
            MSC1 msc = SensorModules.MSC1.Instance;
            EnergyMonitorHotel emHotel = EnergyMonitorHotel.Instance;

            Debug.Print("Getting battery bus volts");
            // The hotel battery reading is only taken. It is not checked or logged.
            EnergyMonitorLTC2946.EM_VandI em = emHotel.getVoltsAndMilliAmps();
            System.Threading.Thread.Sleep(1000);

            MessageQueue messageQ = MessageQueue.Instance;
            QRecord qRecord = new QRecord();

            qRecord.errorCode = 1;
            qRecord.timeStamp = DateTime.Now;
            qRecord.type = QRecordType.CTD;
            // The buffer holds 32 bytes. Each simulated CTD line must encode to 32 bytes or fewer,
            // or Array.Copy throws.
            qRecord.byteArray = new byte[32];

            // create the profile state to simulate
            CPF.Profile_States.Ascend profAscend = new CPF.Profile_States.Ascend("Ascend UT");

            Debug.Print("Enabling Power");
            mb.EnableChannelPower(MotherBoard.ChannelNames.FLBB);
            mb.EnableChannelPower(MotherBoard.ChannelNames.OXYGEN_OPTODE);
            mb.EnableChannelPower(MotherBoard.ChannelNames.MOD1CAM);
            mb.EnableChannelPower(MotherBoard.ChannelNames.RHODAMINE);
            mb.EnableChannelPower(MotherBoard.ChannelNames.REMUS);

            Debug.Print("Initializing Instruments");
            ctd.init();
            flbb.init();
            optode.init();
            radiometer.init();
            msc.InitMsc();
            System.Threading.Thread.Sleep(2000);

            // create a mission using current science package so the 
            // mission is valid.
            Mission.createStandardMission(100f, 1, 0, 4);
            Mission.documentMission();

            // create a the beginning of a .msg file
            SciLogger.openNewLogFile();

            // create ctd messages
            string[] ctdResponse = new string[10];
            ctdResponse[0] = "start junk";
            ctdResponse[1] = "S>dah";
            ctdResponse[2] = "0";
            ctdResponse[3] = "001534467E7615  ";
            ctdResponse[4] = "002833A17EBA16  ";
            ctdResponse[5] = "003C326F7F6D16  ";
            ctdResponse[6] = "0050319F803A14  ";
            ctdResponse[7] = "0064314480B314  ";
            ctdResponse[8] = "upload complete  ";
            ctdResponse[9] = "end junk";

            // put some ctd messages in the Q
            for (int i = 0; i < 10; i++)
            {
                // The buffer is zeroed before each copy, so a shorter line leaves no trailing
                // bytes from the previous line.
                Array.Clear(qRecord.byteArray, 0, qRecord.byteArray.Length);
                // The copy length is the character count, which equals the byte count only for
                // ASCII text like these lines.
                Array.Copy(System.Text.Encoding.UTF8.GetBytes(ctdResponse[i]), qRecord.byteArray, ctdResponse[i].Length);
                // The lines go through the CTD's own handler in order, including the junk lines
                // before and after, so the parser sees a full upload from prompt to completion.
                ctd.processMessage(qRecord);
            }

            // process them from the Q
            Debug.Print("Processing message Q");
            for (int i = 0; i < 10; i++)
            {
                messageQ.processQ();
                System.Threading.Thread.Sleep(1000);
            }

            // outer loop counts cycles
            Debug.Print("Starting park points sample loop");
            for (int k = 0; k < 2; k++)
            {
                // force the operational state to OpsanchorDive so the science
                // logger will logg with that designation
                SWModules.SV.CurrentState = SWModules.CPFStates.OP_ANCHORDIVE;

                // start the science logger cycle - be sure to pass a state value
                // that is valid in the database
                SciLogger.startNewSampleCycle(SciLogger.Instruments.FLBB | SciLogger.Instruments.OPTODE |
                    SciLogger.Instruments.RADIOMETER | SciLogger.Instruments.CTD);

                // make a comment
                if (k == 0)
                {
                    Debug.Print("Posting anchor comment");
                    sb.Clear();
                    sb.Append("Anchor Points");
                    SciLogger.writeMsgComment(sb);
                }

                // loop to give time for the sample cycle
                int numLoops = 45;
                int ret;
                // The loop uses post-decrement, so it runs 46 times, about 46 seconds per cycle.
                // The queue and the pH/NO3 sequence are driven on each pass.
                do
                {
                    messageQ.processQ();
                    ret = msc.SequencePHandNO3Samples();
                    System.Threading.Thread.Sleep(1000);   // 1 second
                } while (numLoops-- > 0);

            } // park points sample loop

            // close the schema
            SciLogger.endSampleCycle();

            Debug.Print("Posting ascend comment");
            sb.Clear();
            sb.Append("Ascend Profile Points");
            SciLogger.writeMsgComment(sb);

            // do some more
            Debug.Print("Starting ascend sample loop");
            for (int k = 0; k < 3; k++)
            {
                // simulate the starts from the water column profile
                SWModules.SV.CurrentState = SWModules.CPFStates.OP_PROFILING;

                SciLogger.startNewSampleCycle(SciLogger.Instruments.FLBB | SciLogger.Instruments.OPTODE |
                    SciLogger.Instruments.RADIOMETER | SciLogger.Instruments.CTD);

                // loop to give time for the sample cycle
                int numLoops = 45;
                int ret;
                do
                {
                    messageQ.processQ();
                    ret = msc.SequencePHandNO3Samples();
                    System.Threading.Thread.Sleep(1000);   // 1 second
                } while (numLoops-- > 0);
            }

            // close the schema
            SciLogger.endSampleCycle();

            // The file is closed before it is printed, so the printout shows the complete file.
            Debug.Print("Closing .msg File");
            SciLogger.closeMsgFile();
            Debug.Print("Printing Science File");
            SciLogger.printLastMsgFile();

            Debug.Print("SciLoggerUT Done");
        }
    }
}
