using System;
using System.IO;

namespace HWModules
{
    /// <summary>
    /// Science files on the SD card: the log file of samples and the message file of the
    /// profile's messages, opened and closed together.
    /// </summary>
    public static class SciLogger
    {
        private static readonly object _lock = new object();
        private static FileStream _logFile;
        private static FileStream _msgFile;

        public static void openNewFiles()
        {
            lock (_lock)
            {
                closeFiles();
                string name = SDStorage.RootDirectory + "\\" + EngrLogger.fileTime(DateTime.Now);
                _logFile = new FileStream(name + ".log", FileMode.Append);
                _msgFile = new FileStream(name + ".msg", FileMode.Append);
            }
        }

        public static void closeFiles()
        {
            closeLogFile();
            closeMsgFile();
        }

        public static void closeLogFile()
        {
            lock (_lock)
            {
                if (_logFile != null) _logFile.Close();
                _logFile = null;
            }
        }

        public static void closeMsgFile()
        {
            lock (_lock)
            {
                if (_msgFile != null) _msgFile.Close();
                _msgFile = null;
            }
        }
    }
}
