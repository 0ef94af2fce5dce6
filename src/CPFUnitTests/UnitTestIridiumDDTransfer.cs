using Microsoft.SPOT;
using HWModules;
using SWModules;
using SWModules.Utility;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Text;
using System.IO;

namespace CPFUnitTests
{
    //WARNING!!
    //The test needs the modem to be initialized and the simDDRBasic.exe program to be started on the server
    //before the tests are run.  Otherwise they will both timeout
    [TestClass]
    public class UnitTestIridiumDDTransfer
    {
        private IridiumModem1 iModem1;
        bool runonce = false;

        [TestMethod]
        public void TestIridiumDD_BidirectionalTransfer()
        {
            int result = 0;
            Init();
            IridiumPosixSession session = new IridiumPosixSession(iModem1);
            session.Username = "dduser";
            session.Password = "<password>";
            // The number is passed to Connect as a byte array, which is the form Connect takes.
            byte[] num = Encoding.UTF8.GetBytes("+15555550100");
            try
            {
                result = session.Connect(num);
                Assert.AreEqual(result, 0);
                result = session.Login();
                Assert.AreEqual(result, 0);
                // The server copy is removed before the upload, so it cannot clash with the file
                // being sent.
                session.SendCommand("rm graph.pdf\r");
                result = session.ZModemSendTransaction(@"\SD\graph.pdf");
                Assert.AreEqual(result, 0);
                try
                {
                    if (File.Exists(@"\SD\manifest.txt")) File.Delete(@"\SD\manifest.txt");
                }
                catch
                {

                }
                // The download runs only after the upload has succeeded; if any assert fails, the
                // call is still hung up below.
                result = session.ZModemReceiveTransaction("~/manifest.txt", @"\SD\");
                Assert.AreEqual(result, 0);
            }
            finally
            {
                session.Disconnect();
            }
        }
        public void Init()
        {
            if (!runonce)
            {

                // runonce belongs to each instance, like iModem1, so every instance gets the modem.
                runonce = true;
                iModem1 = IridiumModem1.Instance;
                Debug.Print("Initializing Iridium Modem");
                iModem1.init(); 
            }
        }
    }
}
