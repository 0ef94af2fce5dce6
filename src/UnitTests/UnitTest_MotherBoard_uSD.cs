/*
 * Gets the SD storage instance, prints a prompt, then sleeps 30 seconds so cards can be inserted
 * and removed by hand; the test asserts nothing.
 */
using System.Threading;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using CPF;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_uSD
    {
        [TestMethod]
        public void TestSDCard()
        {
            SDStorage sd = SDStorage.Instance;

            Debug.Print("SD storage test: you have 30 seconds to insert and remove sd cards.");

            Thread.Sleep(30000);
            
        }

    }
}
