using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace TaldeTec
{
    /// <summary>
    /// The demo build (built with -p:Demo=true): sample readings on Home and fix runs that are only
    /// acted out, so the app can be shown on any PC without changing it.
    /// </summary>
    internal static class Demo
    {
#if DEMO
        public static readonly bool On = true;
#else
        public static readonly bool On = false;
#endif

        private static readonly Random Rng = new Random();

        public static void FillSnapshot(PcSnapshot s)
        {
            s.CpuName = "Intel Core i5-1135G7";
            s.Threads = 8;
            s.OsName = "Windows 11 Home";
            s.OsBuild = "Version 23H2 · build 22631";
            s.Antivirus = "Microsoft Defender Antivirus";
            s.Defender = true;
            s.Firewall = true;
            s.SecureBoot = true;
            s.RebootPending = false;
            s.DiskKind = "SSD";
            s.DiskHealth = "Healthy";
            s.NetworkKind = "Wi-Fi";
            s.Online = true;
            s.TopProcess = "Microsoft Edge";
            s.TopProcessGb = 1.4;
        }

        public static void FillLive(PcSnapshot s)
        {
            // The readings wander a little, as real ones do, so the tiles look alive.
            s.CpuPercent = 8 + Rng.Next(28);
            s.MemTotalGb = 16;
            s.MemUsedGb = 6.1 + Rng.NextDouble() * 0.6;
            s.DiskName = "C:";
            s.DiskTotalGb = 476;
            s.DiskUsedGb = 212;
            s.Uptime = TimeSpan.FromHours(53);
        }

        /// <summary>
        /// Writes the same log lines the fix script writes (see FixRun.BuildScript), a step every
        /// second or so, and stops at the cancel file as the script does.
        /// </summary>
        public static Thread StartFix(string logPath, IList<string> commands, bool restorePoint)
        {
            Thread t = new Thread(() =>
            {
                string cancel = logPath + ".cancel";
                Action<string> w = line => File.AppendAllText(logPath, line + Environment.NewLine, Encoding.UTF8);
                w(restorePoint ? "STEP|restore|start" : "STEP|restore|off");
                if (restorePoint) { Thread.Sleep(1500); w("STEP|restore|done"); }
                bool stopped = false;
                for (int i = 0; i < commands.Count && !stopped; i++)
                {
                    if (File.Exists(cancel)) { stopped = true; break; }
                    w("CMD|" + i + "|start");
                    for (int k = 0; k < 12; k++)
                    {
                        Thread.Sleep(100);
                        if (File.Exists(cancel)) { w("CMD|" + i + "|stopped"); stopped = true; break; }
                    }
                    if (stopped) break;
                    w("OUT|" + i + "|Demo mode: nothing was changed on this PC.");
                    w("CMD|" + i + "|done");
                }
                if (stopped) w("CANCELLED");
                w("END");
            }) { IsBackground = true, Name = "demo fix" };
            t.Start();
            return t;
        }
    }
}
