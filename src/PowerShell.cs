using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TaldeTec
{
    /// <summary>
    /// Runs the app's PowerShell scripts (the scan collector and the fixes): Windows PowerShell on
    /// Windows, pwsh elsewhere.
    /// </summary>
    internal static class PowerShell
    {
        /// <summary>Win32 ERROR_CANCELLED: the person chose No on the UAC prompt.</summary>
        private const int UacRefused = 1223;

        private static bool OnWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// Starts the script and returns at once. The script goes through a file rather than the
        /// command line: a fix script with many commands would pass the 32,767-character limit
        /// once encoded. With elevated on Windows, UAC asks first and a refusal throws the
        /// Win32Exception IsUacCancel recognises; elsewhere elevation isn't asked for. Nothing
        /// is redirected, since the scripts write their own log or progress file.
        /// </summary>
        public static Process Start(string script, bool elevated)
        {
            string exe = OnWindows ? WindowsPowerShell() : FindPwsh();
            string dir = AppInfo.Sub("scripts");
            // A script is removed when its run ends; ones left by a run the app didn't see end
            // (the app was closed) go the next time.
            foreach (string old in Directory.GetFiles(dir, "*.ps1"))
            {
                try { if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1)) File.Delete(old); } catch { }
            }
            string file = Path.Combine(dir, "run-" + Guid.NewGuid().ToString("N") + ".ps1");
            // The BOM makes Windows PowerShell 5.1 read the file as UTF-8 rather than the ANSI
            // code page, so non-ASCII paths and commands survive.
            File.WriteAllText(file, script, new UTF8Encoding(true));

            // -NonInteractive: the window is hidden, so a command that would prompt fails instead
            // of waiting for an answer no one can give.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"",
            };
            if (OnWindows && elevated)
            {
                // runas only works through the shell, which also means no CreateNoWindow.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
            }

            Process p;
            try { p = Process.Start(psi); }
            catch { TryDelete(file); throw; }
            // The shell can hand back no process; the script file then goes with the next sweep.
            if (p == null) return null;
            p.EnableRaisingEvents = true;
            p.Exited += delegate { TryDelete(file); };
            return p;
        }

        /// <summary>
        /// The 64-bit Windows PowerShell even from a 32-bit process (Sysnative), since sfc and
        /// DISM refuse to run under the 32-bit one.
        /// </summary>
        private static string WindowsPowerShell()
        {
            string sys = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative")
                : Environment.SystemDirectory;
            return Path.Combine(sys, @"WindowsPowerShell\v1.0\powershell.exe");
        }

        private static string FindPwsh()
        {
            foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (d.Length == 0) continue;
                string f = Path.Combine(d, "pwsh");
                if (File.Exists(f)) return f;
            }
            // Where `dotnet tool install --global PowerShell` puts it; that folder is often not
            // on PATH for a program started from the desktop.
            string tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");
            if (File.Exists(tool)) return tool;
            throw new FileNotFoundException("PowerShell (pwsh) wasn't found on this computer.");
        }

        /// <summary>
        /// A single-quoted PowerShell literal, in which nothing expands. PowerShell also takes the
        /// typographic quotes ‘ ’ ‚ ‛ as single quotes, so they are doubled like ' is; a pasted
        /// ’ would otherwise end the string.
        /// </summary>
        public static string Quote(string s)
        {
            var sb = new StringBuilder("'");
            foreach (char c in s ?? "")
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B') sb.Append(c);
                sb.Append(c);
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Reads a log or progress file while the script still has it open for writing. Returns
        /// "" when it doesn't exist yet or can't be read; a BOM is skipped.
        /// </summary>
        public static string ReadShared(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs, new UTF8Encoding(false), true))
                {
                    return r.ReadToEnd();
                }
            }
            catch { return ""; }
        }

        /// <summary>True when the error is a refused UAC prompt, also when wrapped by another exception.</summary>
        public static bool IsUacCancel(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                var w = e as Win32Exception;
                if (w != null && w.NativeErrorCode == UacRefused) return true;
            }
            return false;
        }

        private static void TryDelete(string file) { try { File.Delete(file); } catch { } }
    }
}
