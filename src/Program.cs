using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>
    /// A website "Fix it for me" link (taldetec://fix?analysisId=…&amp;title=…) waiting for the main
    /// window. It is kept as a file in the data folder, so a second start can hand its link to the
    /// copy that is already running.
    /// </summary>
    internal static class OpenLink
    {
        private static string FilePath { get { return Path.Combine(AppInfo.DataDir, "open-link.txt"); } }

        public static bool Pending { get { return File.Exists(FilePath); } }

        /// <summary>Keeps the link from a start argument; false when it isn't a link of this app.</summary>
        public static bool Put(string arg)
        {
            Uri u;
            if (!Uri.TryCreate(arg ?? string.Empty, UriKind.Absolute, out u) || u.Scheme != "taldetec") return false;
            var q = System.Web.HttpUtility.ParseQueryString(u.Query);
            string id = (q["analysisId"] ?? string.Empty).Trim();
            // Without the report id there is nothing to open.
            if (id.Length == 0) return false;
            File.WriteAllText(FilePath, id + "\n" + (q["title"] ?? string.Empty).Replace("\r", " ").Replace("\n", " "));
            return true;
        }

        /// <summary>Returns {analysisId, title} once, then forgets the link; null when none waits.</summary>
        public static string[] Take()
        {
            try
            {
                string[] lines = File.ReadAllText(FilePath).Split('\n');
                File.Delete(FilePath);
                return new[] { lines[0], lines.Length > 1 ? lines[1] : string.Empty };
            }
            catch { return null; }
        }
    }

    internal static class Program
    {
        private static string PidFile { get { return Path.Combine(AppInfo.DataDir, "app.pid"); } }

        [STAThread]
        private static void Main(string[] args)
        {
            // What the scheduled task runs: a balloon when a scan is due, then exit.
            if (args.Contains("--remind")) { Reminders.RunCheck(); return; }

            bool link = args.Any(OpenLink.Put);
            // One window at a time: a second start hands its link over and exits; the running
            // window's link watch opens it.
            if (AlreadyRunning()) { Log.Info(link ? "Link handed to the running app" : "Already running"); return; }
            File.WriteAllText(PidFile, Process.GetCurrentProcess().Id.ToString());

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Crashed(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Crashed(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UI.ApplyTheme(Settings.Current.Theme);
            try { Application.Run(new MainForm()); }
            finally { try { File.Delete(PidFile); } catch { } }
        }

        /// <summary>
        /// Another copy left its process id here and is still alive. A process started after the
        /// file was written only reuses that id, so it doesn't count.
        /// </summary>
        private static bool AlreadyRunning()
        {
            try
            {
                int pid;
                if (!int.TryParse(File.ReadAllText(PidFile).Trim(), out pid) || pid == Process.GetCurrentProcess().Id) return false;
                using (Process p = Process.GetProcessById(pid))
                    return !p.HasExited && p.StartTime <= File.GetLastWriteTime(PidFile);
            }
            catch { return false; }
        }

        /// <summary>An error nothing else caught: written to the log and, when allowed, reported.</summary>
        internal static void Crashed(Exception ex)
        {
            Log.Error(ex, "unhandled");
            CrashReporter.Send(ex);
        }
    }
}
