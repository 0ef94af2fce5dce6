using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.Text;
using System.IO;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using HWModules;

namespace CPFUnitTests
{
    /// <summary>
    /// Lists the newest files of the Data directory, then prints the last one listed.
    /// </summary>
    [TestClass]
    public class ReadFile
    {
        [TestMethod]
        public void TestReadFile()
        {

            //Lists current directory contents
            int numberPrint = 20;
            int fileLength = 0;
            VolumeInfo[] volume = VolumeInfo.GetVolumes();      //Gets our volume list of files
            // volume[0] will throw if no volume is mounted.
            String rootDirectory = volume[0].RootDirectory;     //Gets the root of our directory which is in SD
            String dirName = @"\SD\Data";                       //hardocded to look in data directory
            String[] files = Directory.GetFiles(dirName);   //Gets the file name from our directory
            fileLength = Directory.GetFiles(dirName).Length;

            if (fileLength > 0)
            {
                // Prints at most 19 of the newest entries, going backwards from the last file,
                // with index 0 as the lower bound.
                for (int i = fileLength - 1; i > fileLength - numberPrint && i >= 0; i--)
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(files[i]);
                        Debug.Print(@" File Name = " + fileInfo.Name + "  Creation Date = " + fileInfo.CreationTime + "  Length = " + fileInfo.Length);
                    }
                    catch
                    {
                        // A file that cannot be read is logged and skipped, so one bad entry does
                        // not end the listing.
                        EngrLogger.writeToColumns(new Object[1] { "Error in getDir get FileInfo" });
                    }
                }
            }
            else
                Debug.Print("No files on disk!");

            // The file read is the last one listed, the first printed above.
            String foo = Path.GetFileName(files[fileLength - 1]);
            StringBuilder _fileName = new StringBuilder(64);
            _fileName.Clear();
            _fileName.Append(dirName);
            _fileName.Append(@"\");
            _fileName.Append(foo);

            StreamReader sr = new StreamReader(_fileName.ToString());
            String line;
            while ((line = sr.ReadLine()) != null)
            {
                Debug.Print(line);
            }
            sr.Close();
        }


    }
}
