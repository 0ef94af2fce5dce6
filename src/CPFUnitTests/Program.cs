/*
 * Starts the board for testing. It waits 15 s, turns on power, sets up logging, checks the SD card
 * and turns off pump power. It then runs the MFUnitTest suite for UnitTest_BoschPTH. After that it
 * opens a serial console and loops forever, reading lines and logging any exception without
 * stopping.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;
using SensorModules;
using SWModules;
using CPF;
using GHI.Hardware;
using System.Threading;

namespace CPFUnitTests
{
	internal class Program
	{
		/// <summary>
		/// Allocated with 18 empty entries in Main.
		/// </summary>
		public static CPF.StateBase[] cpfState;
		
		private static HWModules.MotherBoard mbBoard;  
		private static LheBoard lheBoard; 
		private static CpfConsole cpfConsole = null;
		private static SDStorage sdStorage;
		private static StateBase[] states;
		

		public static void Main()
		{
			Thread.Sleep(15000); // wait for power to stabilize
			mbBoard = MotherBoard.Instance;
			// 5 V is turned on here and again, together with 12 V, inside Initialize.
			mbBoard.Enable5V();
			cpfState = new StateBase[18];
			
			
			Initialize();
			EngrLogger.init(new StringBuilder("UnitTest"));
	
			// The result is only logged, and startup continues either way.
			if(FileSystemCheck.CheckSDCard())
				EngrLogger.Comment("File Check Passed.");
			else
				EngrLogger.Comment("File Check Failed.");
			
			lheBoard = LheBoard.Instance;
			lheBoard.EnablePumpPower(false);


			// mimic TestTool Main 
			MFUnitTest.TestManager.RunTest(typeof(Development.UnitTest_BoschPTH));
			// While this stays true, Main goes on to the console loop after the test run. Setting
			// it to false ends Main here.
			bool mimicHWTestTool = true;
			if (!mimicHWTestTool) return;

			
			
			// Must come before welcomeMessage, because cpfConsole stays null until this call sets
			// it.
			InitConsole();

			cpfConsole.welcomeMessage();
			cpfConsole.printPrompt();
			while(true)
			{
				// Reading happens inside the try, so any exception is logged and the loop
				// continues, sleeping 20 ms between reads.
				try
				{
				cpfConsole.readUntilLN();
				}
				catch( Exception e)
				{
					EngrLogger.writeToColumns(new object[] { "EXCEPTION: " + e.ToString() });
				}
				Thread.Sleep(20);
			}
			
		}
		
		
		
		

		private static void Initialize()
		{
			Thread.Sleep(1000);
			// Sets the system time from the real-time clock.
			Utility.SetLocalTime(GHI.Processor.RealTimeClock.GetDateTime());
			mbBoard = MotherBoard.Instance;
			mbBoard.Enable12V();
			mbBoard.Enable5V();
			sdStorage = SDStorage.Instance;

			GHI.Processor.Watchdog.Disable();
			// Initialize LHE Board
			lheBoard = LheBoard.Instance;
		}

		/// <summary>
		/// Opens new science log files, then initialises the buoyancy engine and stops its motor.
		/// </summary>
		private static void NonEssentialInitialize()
		{
			SciLogger.openNewFiles();
			
			// Stop the buoyancy motor
			Debug.Print("Stopping Buoyancy Engine motor");
			BuoyancyEngine BuoyEngine = BuoyancyEngine.Instance;
			BuoyEngine.init();
			BuoyEngine.stopMotor();
		}

		private static void InitConsole()
		{
			
			// Powers Slot1A_Chan3 and waits 3 s before the COM4 port is created at 115200 baud,
			// 8N1.
			mbBoard.EnableChannelPower(MotherBoard.ChannelNames.Slot1A_Chan3);
			Thread.Sleep(3000);
			var port = new System.IO.Ports.SerialPort("COM4", 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
			cpfConsole = new CpfConsole(port);
			// From here on, each line the logger sends also goes to the console.
			EngrLogger.SendConsoleLine += cpfConsole.SendLine;
		}
		
	}
}
