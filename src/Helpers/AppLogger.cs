/*
 * Writes timestamped lines to two shared log files kept in a "debug" folder under the documents
 * folder. Each Write runs under a per-instance lock: it creates the folder, rotates the file once
 * it passes 512 KiB, then appends one UTF-8 line. Any exception is swallowed, so logging never
 * throws to its callers.
 */
using System;
using System.IO;
using System.Text;

namespace SysaBex.Helpers
{
    public sealed class AppLog
    {
        private readonly string _path;
        private readonly object _lock = new object();

        public AppLog(string path) => _path = path;

        public string FilePath => _path;

        public void Info(string msg)  => Write("INFO ", msg);
        public void Warn(string msg)  => Write("WARN ", msg);
        public void Error(string msg) => Write("ERROR", msg);

        /// <summary>
        /// A null exception still logs the context, followed by ": " and nothing else.
        /// </summary>
        public void Exception(string context, Exception? ex)
            => Write("ERROR", context + ": " + ex?.ToString());

        private void Write(string level, string msg)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

                    var fi = new FileInfo(_path);
                    // The size is checked before appending, so a file can grow a little past
                    // 524288 bytes before it is rotated.
                    if (fi.Exists && fi.Length > 512 * 1024)
                    {
                        // Counting down frees each target first: .2 moves to .3, then .1 to .2,
                        // then the live file to .1. The previous .3 is overwritten, so at most
                        // three old files are kept.
                        for (int i = 3; i >= 1; i--)
                        {
                            string src = i == 1 ? _path : _path + "." + (i - 1);
                            string dst = _path + "." + i;
                            if (File.Exists(src))
                                File.Move(src, dst, true);
                        }
                    }

                    File.AppendAllText(_path,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {msg}{Environment.NewLine}",
                        Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    public static class AppLogger
    {
        public static readonly AppLog App      = new AppLog(Path.Combine(Places.Documents, "debug", "QSLPrint.log"));
        public static readonly AppLog QslPrint = new AppLog(Path.Combine(Places.Documents, "debug", "QSL_Print.log"));
    }
}
