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

        /// <summary>
        /// Path and name of the science files last opened, without extension (.log, .msg), so
        /// the profile's files can be uploaded once they are closed.
        /// </summary>
        public static string FileBaseName;

        public static void openNewFiles()
        {
            lock (_lock)
            {
                closeFiles();
                string name = SDStorage.RootDirectory + "\\" + EngrLogger.fileTime(DateTime.Now);
                FileBaseName = name;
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

        /// <summary>
        /// Appends a time-stamped sample line to the log file; a sample taken while the files
        /// are closed is dropped.
        /// </summary>
        public static void writeLogLine(string text) { write(_logFile, text); }

        /// <summary>
        /// Appends a time-stamped line to the message file (messages the profile sent).
        /// </summary>
        public static void writeMsgLine(string text) { write(_msgFile, text); }

        private static void write(FileStream file, string text)
        {
            lock (_lock)
            {
                if (file == null || !file.CanWrite) return;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "," + text + "\r\n");
                file.Write(bytes, 0, bytes.Length);
                file.Flush();
            }
        }
    }
}
