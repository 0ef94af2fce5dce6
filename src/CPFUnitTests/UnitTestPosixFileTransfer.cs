/*
 * Tests login, ZModem upload and ZModem download of a PosixSession over the BTConsole serial port,
 * against a host program that simulates the remote device. Each test calls InitBT first. InitBT's
 * runonce flag belongs to each instance while bt is static, so bt.init runs again for every
 * instance of the test class. Each test builds its own PosixSession on the same port and checks
 * each step's return code: 0 for success, or -1 for a refused login.
 */
using System.IO.Ports;
using Microsoft.SPOT;
using SensorModules;
using SWModules;
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.IO;

namespace CPFUnitTests
{
    //The following tests require the user to start the Posix_Support.exe application
    //to simulate the Posix Device.

    [TestClass]
    public class UnitTestPosixFileTransfer
    {
        static BTConsole bt;
        bool runonce = false;

        [TestMethod]
        public void TestPosixBadLogin()
        {
            InitBT();
            int result = 0;
            PosixSession session = new PosixSession(bt.IOPort);
            session.Username = "cpfloat";
            session.Password = "<wrong-password>";


            Debug.Print("Send the bad login.");
            result = session.Login();
            // After the first refusal, only the username changes; the wrong password is kept for
            // the second try.
            Assert.AreEqual(result, -1);


            Debug.Print("Sending baduser");
            session.Username = "baduser";
            result = session.Login();
            Assert.AreEqual(result, -1);
        }

        [TestMethod]
        public void TestPosixZmodemSend()
        {
            int result = 0;

            InitBT();
            PosixSession session = new PosixSession(bt.IOPort);
            session.Username = "cpfloat";
            session.Password = "<password>";

            result = session.Login();
            Assert.AreEqual(result, 0);

            result = session.ZModemSendTransaction(@"\SD\graph.pdf");
            Assert.AreEqual(result, 0);

            result = session.Logout();
            Assert.AreEqual(result, 0);
        }

        [TestMethod]
        public void TestPosixZmodemReceive()
        {
            InitBT();
            int result = 0;

            try
            {
                // Deleting an old manifest.txt first means the download has to create the file
                // again; a failed delete is ignored.
                if (File.Exists(@"\SD\manifest.txt")) File.Delete(@"\SD\manifest.txt");
            }
            catch
            {

            }
            PosixSession session = new PosixSession(bt.IOPort);
            session.Username = "cpfloat";
            session.Password = "<password>";

            result = session.Login();
            Assert.AreEqual(result, 0);

            // The remote path is given in full, and the local target is the SD root directory.
            result = session.ZModemReceiveTransaction("/Users/floatuser/manifest.txt", @"\SD\");
            Assert.AreEqual(result, 0);

            result = session.Logout();
            Assert.AreEqual(result, 0);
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
