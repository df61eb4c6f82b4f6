/*
 * The three public methods differ only in the level tag they pass. Each one hands _Log the
 * caller's member, file path and line, which the compiler fills in through the caller-info
 * attributes. _Log shortens the path and writes one timestamped line to standard output under a
 * shared lock.
 */
using System;
using System.Runtime.CompilerServices;

namespace ThunderboltControlApp.Helpers
{
    /// <summary>
    /// Writes one line per message to standard output, tagged with its level and the caller's
    /// file, line and member.
    /// </summary>
    internal static class Logger
    {
        private static readonly object _lock = new object();

        public static void LogInfo(string message, [CallerMemberName] string member = "", [CallerFilePath] string filepath = "", [CallerLineNumber] int line = 0)
        {
            _Log("INFO", message, member, filepath, line);
        }

        public static void LogWarn(string message, [CallerMemberName] string member = "", [CallerFilePath] string filepath = "", [CallerLineNumber] int line = 0)
        {
            _Log("WARN", message, member, filepath, line);
        }

        public static void LogErr(string message, [CallerMemberName] string member = "", [CallerFilePath] string filepath = "", [CallerLineNumber] int line = 0)
        {
            _Log("ERROR", message, member, filepath, line);
        }

        private static void _Log(string level, string message, string member, string filepath, int line)
        {
            // Forward slashes become backslashes first, so Utilities.ToShortFileName always gets a
            // path with backslashes only.
            var file = Utilities.ToShortFileName(filepath.Replace('/', '\\'), 1);
            lock (_lock)
            {
                // The timestamp is taken inside the lock, so lines reach the console in timestamp
                // order. It is local time as HH:mm:ss.fff, for example 14:03:07.042.
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {file}({line}) {member}: {message}");
            }
        }
    }
}
