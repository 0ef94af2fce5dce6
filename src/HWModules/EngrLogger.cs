using System;
using System.IO;
using System.Text;
using Microsoft.SPOT;

namespace HWModules
{
    public delegate void ConsoleLineHandler(StringBuilder line);

    /// <summary>
    /// Engineering log: time-stamped lines go to the engineering file on the SD card, to
    /// Debug.Print and to the SendConsoleLine subscribers (the console).
    /// </summary>
    public static class EngrLogger
    {
        /// <summary>
        /// Name of the state that is running, written in every line.
        /// </summary>
        public static StringBuilder CurrentState = new StringBuilder(32);
        public static event ConsoleLineHandler SendConsoleLine;

        private static readonly object _lock = new object();
        private static StringBuilder _prefix = new StringBuilder("CPF");
        private static StringBuilder _line = new StringBuilder(512);
        private static FileStream _file;
        private static string _fileName;

        public static string FileName { get { return _fileName; } }

        public static void init(StringBuilder prefix)
        {
            _prefix = prefix;
            openNewEngFile();
        }

        /// <summary>
        /// Closes the engineering file and opens one named by the prefix and the time now.
        /// </summary>
        public static void openNewEngFile()
        {
            lock (_lock)
            {
                closeEngrLogFile();
                _fileName = SDStorage.RootDirectory + "\\" + _prefix + "." + fileTime(DateTime.Now) + ".eng";
                _file = new FileStream(_fileName, FileMode.Append);
            }
            Comment("Opened engineering log " + _fileName);
        }

        public static void closeEngrLogFile()
        {
            lock (_lock)
            {
                if (_file == null) return;
                _file.Close();
                _file = null;
            }
        }

        public static void Comment(string text)
        {
            writeLine(text);
        }

        /// <summary>
        /// Logs one line of tab-separated columns. Items given as pairs of
        /// EngrLiterals.ColumnNums and value land in their columns; any other items are written in
        /// order.
        /// </summary>
        public static void writeToColumns(params object[] items)
        {
            StringBuilder sb = new StringBuilder(256);
            if (items.Length > 1 && items[0] is EngrLiterals.ColumnNums)
            {
                object[] columns = new object[EngrLiterals.ColumnCount];
                for (int i = 0; i + 1 < items.Length; i += 2)
                    columns[(int)items[i]] = items[i + 1];
                for (int i = 0; i < columns.Length; i++)
                {
                    if (i > 0) sb.Append('\t');
                    if (columns[i] != null) sb.Append(columns[i].ToString());
                }
            }
            else
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (i > 0) sb.Append('\t');
                    if (items[i] != null) sb.Append(items[i].ToString());
                }
            }
            writeLine(sb.ToString());
        }

        /// <summary>
        /// Sends a line to the Bluetooth console once it has been started.
        /// </summary>
        public static void BTSendLine(StringBuilder line)
        {
            BTConsole bt = BTConsole.Instance;
            if (bt.IsOpen) bt.writeLine(line);
        }

        private static void writeLine(string text)
        {
            ConsoleLineHandler handler;
            lock (_lock)
            {
                _line.Clear();
                _line.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append('\t');
                _line.Append(CurrentState).Append('\t').Append(text);
                Debug.Print(_line.ToString());
                _line.Append("\r\n");
                if (_file != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(_line.ToString());
                    _file.Write(bytes, 0, bytes.Length);
                    _file.Flush();
                }
                handler = SendConsoleLine;
                if (handler != null) handler(_line);
            }
        }

        /// <summary>
        /// Time in the form used by the float's file names, e.g. 2019-3-7T19-22-37.
        /// </summary>
        public static string fileTime(DateTime t)
        {
            return t.Year + "-" + t.Month + "-" + t.Day + "T" + t.Hour + "-" + t.Minute + "-" + t.Second;
        }
    }
}
