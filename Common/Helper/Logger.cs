/*
 * Writes log lines to the console. Each public method passes a level and optional context to
 * write, which builds a single line and prints it under a lock so that lines from different
 * threads do not interleave.
 */
using System;

namespace Common.Helper
{
    // Writes one line per message to the console: "LEVEL yyyy-MM-dd HH:mm:ss.fff text".
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Debug(string text) => write("DEBUG", text, 0, null, null, 0);

        public static void Info(string text, int code = 0, string method = null) => write("INFO", text, code, method, null, 0);

        public static void Warning(string text, int code = 0, string method = null) => write("WARNING", text, code, method, null, 0);

        public static void Error(string text, int code = 0, string method = null, string file = null, int line = 0) =>
            write("ERROR", text, code, method, file, line);

        public static void Error(Exception ex, int code = 0, string method = null, string file = null, int line = 0) =>
            write("ERROR", ex?.ToString(), code, method, file, line);

        private static void write(string level, string text, int code, string method, string file, int line)
        {
            var where = "";
            // Each context part appears only when it is set. A file's line number is added only
            // when line > 0. For example, code 5 and method Run give '[code=5 method=Run]'.
            if (code != 0) where += " code=" + code;
            if (!string.IsNullOrEmpty(method)) where += " method=" + method;
            if (!string.IsNullOrEmpty(file)) where += " at " + file + (line > 0 ? ":" + line : "");
            // The local time stamp is taken before the lock, so lines printed by different threads
            // may not be in time order.
            var msg = level + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + (where.Length > 0 ? " [" + where.Trim() + "]" : "");
            lock (_lock)
            {
                Console.WriteLine(msg);
            }
        }
    }
}
