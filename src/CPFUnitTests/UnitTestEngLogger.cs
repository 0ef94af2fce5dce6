/*
 * Stress-tests logging and the SD file system. One test writes ten engineering-log lines, and
 * another reruns it. The third creates, fills and re-lists thousands of small files on the card.
 * The Init guard only sets a flag.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.IO;
using HWModules;
using System.Text;
using SWModules;

namespace CPFUnitTests
{
    [TestClass]
    public class UnitTestEngLogger
    {
        bool runonce = false;

        [TestMethod]
        public void TestLotsOfLoggerWrites()
        {
            Init();
            int loops = 0;

            while (loops < 10)
            {
                loops++;
                EngrLogger.writeToColumns( "HELLO WORLD");
            }
        }

        [TestMethod]
        public void TestStateChange()
        {
            TestLotsOfLoggerWrites();
        }

        void Init()
        {
            if (!runonce)
            {
                runonce = true;

            }
        }

        [TestMethod]
        public void TestManyFileCreations()
        {
            Init();

            StringBuilder fileName = new StringBuilder("test_");
            FileStream fileStream;
            byte[] data = new byte[] { 0x54, 0x68, 0x69, 0x73, 0x20, 0x69, 0x73, 0x20, 0x61, 0x20, 0x74, 0x65, 0x73, 0x74, 0x2E };  //'This is a test.'

            // Runs 19,999 times, with names zero-padded to six digits, so tk = 42 gives
            // \SD\test\test_000042.txt.
            for (int tk = 1; tk < 20000; tk++)
            {

                fileName.Clear().Append("\\SD\\test\\test_").Append(tk.ToString("D6")).Append(".txt");

                // Deleting the file first makes FileMode.Append start from empty, so each file
                // ends at 100 × 15 = 1500 bytes.
                if (File.Exists(fileName.ToString()))
                    File.Delete(fileName.ToString());

                Debug.Print("Writing File: " + fileName);
                fileStream = new FileStream(fileName.ToString(), FileMode.Append);
                for (int i = 0; i < 100; i++)
                    fileStream.Write(data, 0, data.Length);

                fileStream.Close();
                // Prints the running file count after each file is created.
                string[] files = Directory.GetFiles(@"\SD\test\");
                Debug.Print("Files: " + files.Length);

            }

        }
    }
}
