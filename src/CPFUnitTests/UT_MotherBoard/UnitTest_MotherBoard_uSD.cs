/*
 * Creates the SDStorage singleton and only sleeps thirty seconds while cards are inserted and
 * removed; the method itself checks nothing.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SWModules;
using System.Threading;

namespace CPFUnitTests.UT_MotherBoard
{
    [TestClass]
    public class UnitTest_MotherBoard_uSD
    {
        [TestMethod]
        public void TestSDCard()
        {
            SDStorage s = SDStorage.Instance;
            Microsoft.SPOT.Debug.Print("SD storage test: you have 30 seconds to insert and remove sd cards.");

            //wait for it to mount
            System.Threading.Thread.Sleep(30000);
        }
    }
}
