/*
 * Appends timestamped lines to a log file in the data folder, with the user-name segment of paths
 * redacted. All writes go through one lock and rotate the file once it passes 1 MB. They swallow
 * every error, so logging cannot make the caller fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace TaldeTec
{
    internal static class Log
    {
        private static readonly object Gate = new object();
        private const long MaxBytes = 1024 * 1024;
        /// <summary>
        /// Matches a drive, \Users\ and the next folder name, so C:\Users\someone\Desktop becomes
        /// C:\Users\&lt;user&gt;\Desktop.
        /// </summary>
        private static readonly Regex UserPath = new Regex(@"(?i)([a-z]:\\Users\\)[^\\\s""']+");

        public static string FilePath { get { return Path.Combine(AppInfo.DataDir, "app.log"); } }

        public static void Error(Exception ex, string context = null)
        {
            if (ex == null) return;
            Write("ERROR " + (context != null ? context + ": " : "") + ex.ToString());
        }

        public static void Info(string message)
        {
            int pid = 0;
            // The process id separates lines from several running copies; it stays 0 if it cannot
            // be read.
            try { pid = Process.GetCurrentProcess().Id; } catch { }
            Write("[" + pid + "] " + message);
        }

        private static void Write(string text)
        {
            try
            {
                lock (Gate)
                {
                    string p = FilePath;
                    FileInfo fi = new FileInfo(p);
                    // Past 1 MB the current file becomes app.old.log, replacing any earlier one,
                    // so at most two log files exist.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        string old = Path.Combine(AppInfo.DataDir, "app.old.log");
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(p, old);
                    }
                    File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + AppInfo.Version + "  " + Redact(text) + Environment.NewLine);
                }
            }
            catch { }
        }

        public static string Redact(string s)
        {
            return string.IsNullOrEmpty(s) ? s : UserPath.Replace(s, "$1<user>");
        }
    }
}
