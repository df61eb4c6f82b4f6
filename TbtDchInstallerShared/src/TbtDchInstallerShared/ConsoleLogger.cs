/*
 * Prints each message to the console with a name, a timestamp and the caller's location, and can
 * also keep each line in memory. When it is built with storeToFile set, disposing it writes the
 * buffered lines to a new text file in the temp folder. Lines logged after disposal reach only the
 * console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TbtDchInstallerShared
{
    public interface ILogger
    {
        void Log(
            string strMessage,
            [CallerMemberName] string member = "",
            [CallerFilePath] string filepath = "",
            [CallerLineNumber] int line = 0);
    }

    /// <summary>
    /// Simple logger for console applications that buffers logged strings.
    /// It can be configured to be printed to a temp file on exit.
    /// </summary>
    public class ConsoleLogger : ILogger, IDisposable
    {
        private readonly string _name;
        /// <summary>
        /// Null unless storeToFile is set; Log's null check and _FlushToFile's flag check both rely
        /// on that pairing.
        /// </summary>
        private readonly List<string> _logBuffer;
        private readonly bool _storeToFile;

        public ConsoleLogger(string name, bool storeToFile = false)
        {
            _name = name;
            _storeToFile = storeToFile;

            if (_storeToFile)
            {
                _logBuffer = new List<string>();
            }
        }

        public void Log(string strMessage, [CallerMemberName] string member = "", [CallerFilePath] string filepath = "",
            [CallerLineNumber] int line = 0)
        {
            var shortFilename = _ToShortFileName(filepath);
            var messageToLog = string.Format("{0}: {1:HH:mm:ss.fff} [{2}@{3}:{4}] {5}",
                _name, DateTime.Now, member, shortFilename, line, strMessage);

            Console.WriteLine(messageToLog);
            _logBuffer?.Add(messageToLog);
        }

        public void Dispose()
        {
            _FlushToFile();
        }

        private void _FlushToFile()
        {
            if (_storeToFile)
            {
                using (var outputFile = File.CreateText(_GetLogFileName()))
                {
                    foreach (var message in _logBuffer)
                    {
                        outputFile.WriteLine(message);
                    }
                }
            }
        }

        private string _GetLogFileName()
        {
            // Name example: prefix "X" at 14:05:09 gives X_log_<date>_14_05_09.txt; two runs
            // within a second write to the same file.
            return string.Format(@"{0}\{1}_log_{2:yyyy_MM_dd_HH_mm_ss}.txt", Path.GetTempPath(), _name, DateTime.Now);
        }

        /// <summary>
        /// Keeps the last two backslash-separated segments, so C:\src\proj\Log.cs becomes
        /// proj\Log.cs. Paths with two or fewer segments come back whole.
        /// </summary>
        private static string _ToShortFileName(string filepath, int nameTokensCnt = 2)
        {
            var filepathTokens = filepath.Split('\\');
            if (filepathTokens.Count() <= nameTokensCnt)
            {
                return string.Join("\\", filepathTokens);
            }

            return string.Join("\\", filepathTokens.Skip(filepathTokens.Count() - nameTokensCnt));
        }
    }
}
