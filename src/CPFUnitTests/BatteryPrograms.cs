using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;
using SWModules;
using CPF;
using CPFUnitTests.UT_BuoyancyEngine;

namespace CPFUnitTests
{
    public static class BatteryPrograms
    {
        /// <summary>
        /// Runs until CTRL-C is read from the console and always returns 0. If polling the battery
        /// bank fails, the error is logged and the loop retries every 5 s.
        /// </summary>
        public static int ChargeMonitor(CpfConsole console)
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable5V();
            LheBoard lb = LheBoard.Instance;
            Boolean keepLooping = true;
            console.writeLine("Beginning Charge Monitor, press CTRL-C to end program...\r\n");
            while (keepLooping)
            {
                // The console is checked after every poll, failed or not, so CTRL-C is seen while
                // UpdateBatteryBank keeps failing.
                if (!lb.UpdateBatteryBank())
                {
                    EngrLogger.Comment("[Error] Polling Battery Pack\r\n");
                    Thread.Sleep(5000);
                }
                else
                {
                    console.writeLine("----------------\r\n");
                    lb.PrintBatteryData();
                    Thread.Sleep(5000);
                }
                byte readin_UART1 = 0x00;
                // Drains every pending byte. A CTRL-C anywhere in the drain stops the loop.
                while (console.getch(ref readin_UART1, true))
                {
                    // Throw away any input (it could be mavlink input)
                    // Check for CTRL-C to terminate program.
                    if (readin_UART1 == 3) keepLooping = false;  // 3 is the character for CTRL-C
                }
            }

            return 0; //program ended successfully
        }
    }
}
