/*
 * Appends timestamped lines to launcher.log beside the executable. One lock serialises writers, so
 * lines from concurrent threads in this process do not interleave.
 */
using System;
using System.IO;
using System.Text;

namespace QuanoTor
{
    /// <summary>日志：程序所在目录下的 launcher.log，写失败不影响调用方。</summary>
    public static class Logger
    {
        private static readonly object _lock = new object();

        public static void Log(string message)
        {
            try
            {
                lock (_lock)
                {
                    string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
                    // The timestamp is local time to the second, and the file is opened, appended
                    // to and closed on every call.
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
