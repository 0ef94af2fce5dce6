/*
 * Types console commands at a CpfConsole through one shared Terminal and checks both the text each
 * command returns and the state it leaves behind. That state lives in MotherBoard, the LHE board's
 * PIO, SV, Mission, EngrLogger, the real-time clock and the card's file system. Each test reads
 * that state directly rather than trusting the reply alone. Tests that change shared state put
 * some of it back: the file test removes its directory, and the mission test returns
 * SV.CurrentState to IDLE.
 */
using System;
using System.IO;
using CPF;
using HWModules;
using Microsoft.SPOT.Hardware;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The console's own commands, typed at a CpfConsole joined as Program joins it.
    /// </summary>
    public class ConsoleCommandTests
    {
        /// <summary>
        /// One terminal serves every test in the class, so whatever the console keeps between
        /// commands carries from one test to the next.
        /// </summary>
        static readonly Terminal term = Terminal.Start();

        [Fact]
        public void HelpAndUnknownCommand()
        {
            Assert.Contains("AVAILABLE COMMANDS:", term.Run("help"));
            Assert.Contains("ERROR: Unknown CMD", term.Run("foo"));
        }

        [Fact]
        public void FileCommandsWorkOnTheCardAndReportEachError()
        {
            string dir = "\\SD\\filecmds";
            // Leftovers from an earlier run are removed first, so the first mkdir reports a
            // creation and only the second one reports that the directory already exists.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Starting from \SD makes the relative names that follow resolve under the card root,
            // whatever directory an earlier test left the console in.
            term.Run("cd \\SD");
            Assert.Contains("Directory successfully created", term.Run("mkdir filecmds"));
            Assert.Contains("ERROR: directory already exists.", term.Run("mkdir filecmds"));
            Assert.Contains("Changed working directory to \\SD\\filecmds", term.Run("cd filecmds"));
            Assert.Contains("\\SD\\filecmds\r\n", term.Run("pwd"));
            // The file touch writes holds "TEST FILE", nine characters, which is why dir lists it
            // as 9 B and why c.txt reads back as that text.
            term.Run("touch \\SD\\filecmds\\a.txt");
            Assert.Contains("a.txt\t9 B", term.Run("dir"));
            Assert.Contains("1 File(s) copied.", term.Run("cp a.txt b.txt"));
            // A copy onto an existing file is refused without -f; the next line overwrites it with
            // -f.
            Assert.Contains("b.txt:exists, use -f flag to overwrite", term.Run("cp a.txt b.txt"));
            Assert.Contains("1 File(s) copied.", term.Run("cp -f a.txt b.txt"));
            Assert.Contains("1 File(s) moved.", term.Run("mv b.txt c.txt"));
            Assert.Equal("TEST FILE", File.ReadAllText(dir + "\\c.txt"));
            // After the move b.txt no longer exists, so copying it must fail.
            Assert.Contains("ERROR: No such source file.", term.Run("cp b.txt d.txt"));
            Assert.Contains("File(s) deleted.", term.Run("rm c.txt"));
            Assert.Contains("ERROR: file/dir does not exist", term.Run("rm c.txt"));
            Assert.Contains("ERROR: No such directory.", term.Run("cd nowhere"));
            Assert.Contains("ERROR: No such directory.", term.Run("dir nowhere"));
            term.Run("scan");
            // The wildcard removes a.txt, the last file left in the directory.
            Assert.Contains("Deleting:", term.Run("rm *"));
            Assert.False(File.Exists(dir + "\\a.txt"));
            // The console leaves the directory before rm -f deletes it.
            term.Run("cd \\SD");
            Assert.Contains("Directory deleted.", term.Run("rm -f filecmds"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void PowerSwitchesChannelsAndPumpAndRefusesBadChannels()
        {
            Assert.Contains("CH19:", term.Run("pow"));
            term.Run("pow 5 on");
            // Channel power is read back from MotherBoard, not just from the text pow prints.
            Assert.True(MotherBoard.Instance.QueryChannelPower(5));
            Assert.Contains("CH5:True", term.Run("pow"));
            term.Run("pow 5 off");
            Assert.False(MotherBoard.Instance.QueryChannelPower(5));
            // Channel 20 is checked on the LHE board's pump 15 V output rather than through
            // QueryChannelPower.
            term.Run("pow 20 on");
            Assert.True(pumpPowerLine());
            term.Run("pow 20 off");
            Assert.False(pumpPowerLine());
            // Both an out-of-range number and a non-number are refused, and each reply names the
            // bad value.
            Assert.Contains("Invalid channel number: 25", term.Run("pow 25 on"));
            Assert.Contains("Invalid channel number: x", term.Run("pow x on"));
        }

        /// <summary>
        /// Builds its own LhePio at the LHE board's PIO address and I2C slot, with a 400 kHz clock,
        /// and reads the output register. It returns whether the Pump_15V bit is set. The read
        /// itself is asserted, so a failed I2C read fails the test instead of looking like power
        /// off.
        /// </summary>
        static bool pumpPowerLine()
        {
            byte outputs = 0;
            LhePio pio = new LhePio(new I2CDevice.Configuration(LheBoard.PioAddress, 400), LheBoard.I2CSlot);
            Assert.True(pio.readRegister(LhePio.Command.Output, ref outputs));
            return (outputs & (byte)LhePio.RegOutput.Pump_15V) != 0;
        }

        [Fact]
        public void ComRefusesTheConsolesOwnPort()
        {
            // Port 4 and port 13 are both refused, and each reply echoes the number.
            Assert.Contains("Invalid Portnum Specified 4", term.Run("com 4"));
            Assert.Contains("Invalid Portnum Specified 13", term.Run("com 13"));
        }

        [Fact]
        public void DateShowsUsageAndSetsTheClockAndOpensANewLog()
        {
            Assert.Contains("usage: date", term.Run("date"));
            string before = EngrLogger.FileName;
            // Both this test and the breaklogs test wait over a second before the logs reopen, and
            // both require EngrLogger.FileName to change.
            System.Threading.Thread.Sleep(1100);
            // The fields are year, month, day, hour, minute and second, so the clock becomes 2 Jan
            // 2027 03:04:05; the month checked below is this 1.
            term.Run("date 2027 1 2 3 4 5");
            Assert.Equal(2027, GHI.Processor.RealTimeClock.GetDateTime().Year);
            Assert.NotEqual(before, EngrLogger.FileName);
            Assert.True(File.Exists(EngrLogger.FileName));
            // A bad field ends the command through the console's catch, with no prompt.
            term.Type("date 2027 x 2 3 4 5\r");
            // Reading a single line replaces waiting for a prompt; a month still at 1 shows the
            // bad command left the clock unchanged.
            term.Console.readUntilLN();
            Assert.Equal(1, GHI.Processor.RealTimeClock.GetDateTime().Month);
        }

        [Fact]
        public void SettingsLogNewValuesAndRefuseValuesOutOfRange()
        {
            Assert.Contains("Setting Max Number of Profiles to: 5", term.Run("set maxprofiles 5"));
            Assert.Equal(5, SV.MaxProfiles);
            Assert.Contains("ERROR: Invalid profile setting", term.Run("set maxprofiles 200"));
            // The flag is set first so the test can show that a new timeout clears it; 3 hours is
            // echoed as 03:00:00.
            SV.MissionTimedOut = true;
            Assert.Contains("Set MissionTimeout hours to: 03:00:00", term.Run("set missiontimeout 3"));
            Assert.False(SV.MissionTimedOut);
            Assert.Contains("ERROR: Invalid mission timeout", term.Run("set missiontimeout 0"));
            // Park time is given in minutes, so 60 shows as 01:00:00; it and the park pressure
            // land in the first descendTable entry.
            Assert.Contains("Park time minutes to: 01:00:00", term.Run("set parktime 60"));
            Assert.Equal(TimeSpan.FromMinutes(60), Mission.descendTable[0].parkTime);
            Assert.Contains("Setting Park Pressure to: 100", term.Run("set parkpressure 100"));
            Assert.Equal(100f, Mission.descendTable[0].pressure);
            Assert.Contains("ERROR: Invalid park pressure", term.Run("set parkpressure 4"));
            term.Run("set upengr 1");
            Assert.True(SV.UploadEngrFile);
            // A value that does not parse produces both the parse error and the range error in one
            // reply.
            string bad = term.Run("set maxprofiles many");
            Assert.Contains("ERROR: Cannot parse setting field.", bad);
            Assert.Contains("ERROR: Invalid profile setting", bad);
            Assert.Contains("ERROR: Unknown field.", term.Run("set color 1"));
            Assert.Contains("usage: set <field> <value>", term.Run("set maxprofiles"));
        }

        [Fact]
        public void MissionControlChangesStateVariables()
        {
            // "RecoveryTrue" and "recoveryfalse" both work, so cpf matches its actions regardless
            // of letter case; recovery mode is what ManualProfileMode records.
            term.Run("cpf go");
            Assert.True(SV.SurfaceOpsGo);
            Assert.Contains("Recovery mode set true", term.Run("cpf RecoveryTrue"));
            Assert.True(SV.ManualProfileMode);
            Assert.Contains("Recovery mode set false", term.Run("cpf recoveryfalse"));
            Assert.False(SV.ManualProfileMode);
            Assert.Contains("Starting watchdog", term.Run("cpf startdog"));
            Assert.True(GHI.Processor.Watchdog.Enabled);
            term.Run("cpf exit");
            Assert.Equal(CPFStates.HaltProfiling, SV.CurrentState);
            // State goes back to IDLE so later tests do not run under HaltProfiling.
            SV.CurrentState = CPFStates.IDLE;
            Assert.Contains("ERROR: Unknown cpf action requested", term.Run("cpf bogus"));
            Assert.Contains("usage: cpf <action>", term.Run("cpf"));
        }

        [Fact]
        public void BreaklogsOpensNewLogFiles()
        {
            string before = EngrLogger.FileName;
            System.Threading.Thread.Sleep(1100);
            Assert.Contains("Breaking all log files", term.Run("breaklogs"));
            Assert.NotEqual(before, EngrLogger.FileName);
            Assert.True(File.Exists(EngrLogger.FileName));
            // A second log must also exist, named from the engineering log's stem with "UnitTest."
            // and "CPF." removed and ".log" added.
            Assert.True(File.Exists(Path.ChangeExtension(EngrLogger.FileName, null).Replace("UnitTest.", "").Replace("CPF.", "") + ".log"));
        }

        [Fact]
        public void SleepTellsTheLheBoardAndRefusesBadInput()
        {
            // The console reports 4 minutes for an argument of 3, and the debug output shows the
            // same 4 reaching the LHE board; 9 is refused and a missing argument prints usage.
            Assert.Contains("Sleeping system for 4 minutes.", term.Run("sleep 3"));
            Assert.Contains("sleeping 4 minutes", Terminal.DebugOutput);
            Assert.Contains("Input failure for command sleep.", term.Run("sleep 9"));
            Assert.Contains("usage sleep", term.Run("sleep"));
        }

        [Fact]
        public void UnitTestCommandListsTestsAndRefusesUnknownNames()
        {
            Assert.Contains("available options are:", term.Run("ut"));
            Assert.Contains("Running Watchdog Unit Test", term.Run("ut watchdog"));
            Assert.Contains("Unknown Unit Test", term.Run("ut nonsense"));
            // A known test name followed by an extra bad argument gives the bad-input reply, not
            // the unknown-test reply.
            Assert.Contains("Bad Input, try again", term.Run("ut ctd x"));
        }

        [Fact]
        public void UtPthLogsSensorLines()
        {
            // ut pth keeps running, so it gets a terminal of its own in the background and the
            // shared one stays free.
            Terminal pth = Terminal.Start();
            pth.RunInBackground("ut pth");
            pth.WaitFor("Running PTH Unit Test");
            DateTime end = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < end && !Terminal.DebugOutput.Contains("$\t")) System.Threading.Thread.Sleep(100);
            // The polling loop ends quietly after 20 s, so a missing sensor line fails at this
            // assertion instead; the pressure reading must begin with 10.
            Assert.Contains("PRESSURE (mBar):\t10", Terminal.DebugOutput);
        }
    }
}
