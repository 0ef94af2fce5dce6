/*
 * Drives the Bluetooth console singleton by hand. One class writes a line and then waits for typed
 * input. The other pushes or pulls a file over the console port with Zmodem. Each test first runs
 * a once-only init guard, and the Zmodem tests poll doTasks in a tight loop until it returns
 * nonzero.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO.Ports;
using System.Threading;
using CPF;
using SWModules;
using HWModules;


namespace CPFUnitTests
{
    [TestClass]
    public class UnitTestBTConsole  // kind of like a class test for bluetooth
    { 
		#region Bluetooth Console
		bool runonce = false;
        private BTConsole bt;

        [TestMethod]
        public void TestBTConsoleWrite()
        {
            Init();
            bt.SendLine(new StringBuilder("HELLO WORLD"));
        }

        [TestMethod]
        public void TestBTConsoleRead()
        {
            Init();            
            Debug.Print("Listening for something, please enter a command starting with <$>.");
            bt.SendLine(new StringBuilder("Listening for something, type it in"));
            // Holds the test open for 30 s so that a typed command can arrive and be handled while
            // it sleeps.
            Thread.Sleep(30000);
        }

        void Init()
        {
            if (!runonce)
            {
                runonce = true;
                bt = BTConsole.Instance;
            }
        }


        void Enqueue(QRecord qRecord)
        {
            Debug.Print("Got item!");
            Debug.Print(qRecord.ToString());
        }
        #endregion
    }

	[TestClass]
	public class UnitTestBTZmodem  // kind of like a class test for bluetooth
	{
		bool runonce = false;
		/// <summary>
		/// The console reference is static and shared, while the runonce guard belongs to each
		/// instance.
		/// </summary>
		private static BTConsole bt;

		[TestMethod]
		public void TestBlueToothZmodemSend()
		{

			InitBT();

			byte[] data = System.Text.Encoding.UTF8.GetBytes("ARGH");

			Zmodem.ZmodemSender zSender = new Zmodem.ZmodemSender(bt.IOPort, @"\SD\graph.pdf");


			int result = 0;
			// doTasks is called again and again; a zero result keeps the loop going and any other
			// value ends it.
			do
			{
				result = zSender.doTasks();
			} while (result == 0);
		}

		[TestMethod]
		public void TestBlueToothZmodemReceive()
		{
			InitBT();

			Zmodem.ZmodemReceiver zReceiver = new Zmodem.ZmodemReceiver(bt.IOPort, true);
			zReceiver.filePrefix = @"\SD\";

			int result = 0;
			do
			{
				result = zReceiver.doTasks();
			} while (result == 0);
		}


		public void InitBT()
		{
			if (!runonce)
			{
				runonce = true;
				bt = BTConsole.Instance;
				bt.init();
			}
		}

	}
	}
