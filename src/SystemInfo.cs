/*
 * Collects the PC facts the app shows into a PcSnapshot, using the registry, Win32 calls, WMI, the
 * process list and network APIs. ReadStatic fills values read once, ReadLive refreshes CPU load,
 * memory, disk space and uptime, and ReadTopProcess finds the process group using the most memory.
 * In demo mode the first two hand the snapshot to Demo, and the third does nothing. Every read
 * runs inside Try, so a failure leaves that field as it was and the later reads still run. CPU
 * percent relies on tick counters kept between ReadLive calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TaldeTec
{
    internal static class SystemInfo
    {
        // A failed read leaves the row on "…" rather than crashing the app.
        public static void ReadStatic(PcSnapshot s)
        {
            // Demo mode returns before any real read, so no registry, WMI or network query is
            // made.
            if (Demo.On) { Demo.FillSnapshot(s); return; }

            // The first processor's name stands for the whole CPU; CleanCpu turns a missing or
            // non-string value into an empty string.
            Try(delegate { s.CpuName = CleanCpu(Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string); });
            s.Threads = Environment.ProcessorCount;
            Try(delegate { ReadOs(s); });
            // SecureBoot stays null when the value is absent or not a DWORD, and is true only when
            // it equals 1, so a missing key reads as unknown rather than off.
            Try(delegate { s.SecureBoot = RegInt(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") is int ? (bool?)((int)RegInt(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled") == 1) : null; });
            Try(delegate { s.RebootPending = RebootPending(); });
            Try(delegate { ReadFirewall(s); });
            Try(delegate { ReadAntivirus(s); });
            Try(delegate { ReadDisk(s); });
            Try(delegate { ReadNetwork(s); });
        }

        // CPU ticks between two readings: what we show is the difference.
        private static ulong lastIdle, lastTotal;

        public static void ReadLive(PcSnapshot s)
        {
            if (Demo.On) { Demo.FillLive(s); return; }

            Try(delegate
            {
                FILETIME idle, kernel, user;
                // If the call fails, the previous counters are kept and CpuPercent is left
                // unchanged.
                if (!GetSystemTimes(out idle, out kernel, out user)) return;
                ulong total = kernel.Value + user.Value;
                // On the first call lastTotal is still 0, so only the baseline is stored;
                // requiring total > lastTotal also avoids dividing by a zero interval.
                if (lastTotal != 0 && total > lastTotal)
                {
                    // Busy share is one minus the idle share of the elapsed ticks: idle up 300 and
                    // total up 1000 give 1 - 0.3 = 0.7, shown as 70.
                    double busy = 1 - (double)(idle.Value - lastIdle) / (total - lastTotal);
                    // Clamped to 0..1 before scaling, so a counter glitch can't show below 0 or
                    // above 100 percent.
                    s.CpuPercent = (int)Math.Round(Math.Max(0, Math.Min(1, busy)) * 100);
                }
                // The baseline moves on every successful read, so the next percent covers only the
                // interval since this call.
                lastIdle = idle.Value;
                lastTotal = total;
            });

            Try(delegate
            {
                // dwLength is filled in by the field initializer, so the structure's size is
                // already in it when the call is made.
                MEMORYSTATUSEX m = new MEMORYSTATUSEX();
                if (!GlobalMemoryStatusEx(m)) return;
                s.MemTotalGb = m.ullTotalPhys / GB;
                s.MemUsedGb = (m.ullTotalPhys - m.ullAvailPhys) / GB;
            });

            Try(delegate
            {
                // The drive holding the Windows folder is measured, falling back to C:\ when no
                // root can be taken; C:\ is shown as C:.
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
                DriveInfo d = new DriveInfo(root);
                s.DiskName = root.TrimEnd('\\');
                s.DiskTotalGb = d.TotalSize / GB;
                s.DiskUsedGb = (d.TotalSize - d.TotalFreeSpace) / GB;
            });

            Try(delegate { s.Uptime = TimeSpan.FromMilliseconds(GetTickCount64()); });
        }

        // Slowest by far part of a reading, so it's sampled on its own schedule.
        public static void ReadTopProcess(PcSnapshot s)
        {
            // Nothing is set in demo mode, so TopProcess keeps whatever the snapshot already had.
            if (Demo.On) return;
            Try(delegate
            {
                Process[] all = Process.GetProcesses();
                // PID 0 and the named system entries are dropped, as is any process whose name
                // can't be read. Same-named processes are grouped case-insensitively and their
                // working sets summed, with an unreadable one counting as 0, so the largest total
                // wins.
                var top = all.Where(delegate(Process p) { try { return p.Id != 0 && p.ProcessName != "Idle" && p.ProcessName != "System" && p.ProcessName != "Memory Compression"; } catch { return false; } })
                    .GroupBy(delegate(Process p) { return p.ProcessName; }, StringComparer.OrdinalIgnoreCase)
                    .Select(delegate(IGrouping<string, Process> g) { return new { Key = g.Key, Bytes = g.Sum(delegate(Process p) { try { return p.WorkingSet64; } catch { return 0L; } }), First = g.First() }; })
                    .OrderByDescending(x => x.Bytes)
                    .FirstOrDefault();
                // Null only when no process passed the filter; the earlier TopProcess values then
                // stay.
                if (top != null)
                {
                    s.TopProcess = FriendlyName(top.First, top.Key);
                    s.TopProcessGb = top.Bytes / GB;
                }
                // dispose only afterwards: the GroupBy above is lazy and reads each Process's
                // memory as the OrderByDescending further down runs, so disposing inside the
                // projection left it measuring handles that were already closed.
                // A Process object holds a native handle; GetProcesses hands back a fresh
                // pile of them every call, and letting them wait for the GC is what made the
                // app's Handles count climb for as long as it stayed open.
                foreach (Process p in all) p.Dispose();
            });
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buf);
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Holds a 64-bit tick count as the two 32-bit halves the native call fills; Value joins
        /// them with High shifted up 32 bits.
        /// </summary>
        private struct FILETIME { public uint Low, High; public ulong Value { get { return ((ulong)High << 32) | Low; } } }

        /// <summary>
        /// A class rather than a struct, so it is passed by reference and GlobalMemoryStatusEx can
        /// write into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        private const double GB = 1024.0 * 1024 * 1024;

        // Some processes expose no executable we may open, and their working sets
        // were already being summed without these calls failing, so any per-process
        // lookup below needs the same fallback.
        private static string FriendlyName(Process p, string fallback)
        {
            try
            {
                // A description is used only if it is non-blank and at most 32 characters;
                // otherwise the process name is used.
                string desc = p.MainModule.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(desc) && desc.Length <= 32) return desc.Trim();
            }
            catch { }
            // The fallback gets its first letter upper-cased, so svchost becomes Svchost; an empty
            // name is returned as is.
            return fallback.Length > 0 ? char.ToUpperInvariant(fallback[0]) + fallback.Substring(1) : fallback;
        }

        private static void ReadOs(PcSnapshot s)
        {
            string product = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") as string ?? "Windows";
            string build = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild") as string ?? string.Empty;
            // A non-numeric or empty build leaves b at 0, so no renaming happens.
            int b; int.TryParse(build, out b);
            if (b >= 22000) product = product.Replace("Windows 10", "Windows 11"); // ProductName lies
            string display = Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") as string
                          ?? Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId") as string ?? string.Empty;
            s.OsName = (product + " " + display).Trim();
            object ubr = RegInt(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
            // The revision is appended only when UBR is a DWORD; build 22000 with UBR 1 gives
            // "Build 22000.1 · 64-bit".
            s.OsBuild = "Build " + build + (ubr is int ? "." + ubr : string.Empty) + " · " + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
        }

        private static bool RebootPending()
        {
            // Windows Update and servicing each keep their own flag; either is enough.
            return RegExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
                || RegExists(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        }

        private static void ReadFirewall(PcSnapshot s)
        {
            // EnableFirewall is read for each profile, and a profile whose value is missing or not
            // a DWORD is left out rather than counted as off.
            var profiles = new[] { "DomainProfile", "StandardProfile", "PublicProfile" }
                .Select(delegate(string p) { return RegInt(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + p, "EnableFirewall"); })
                .Where(delegate(object v) { return v is int; })
                .Select(delegate(object v) { return (int)v == 1; })
                .ToList();
            // On only when every readable profile equals 1, so Domain 1, Standard 0 and Public
            // missing give false; with no profile readable, Firewall stays unset.
            if (profiles.Count > 0) s.Firewall = profiles.All(delegate(bool x) { return x; });
        }

        private static void ReadAntivirus(PcSnapshot s)
        {
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
            {
                var found = new List<KeyValuePair<string, bool>>();
                foreach (ManagementObject o in q.Get())
                {
                    string name = Convert.ToString(o["displayName"]);
                    uint state = Convert.ToUInt32(o["productState"]);
                    found.Add(new KeyValuePair<string, bool>(name, (state & 0x1000) != 0)); // 0x1000 = real-time protection on
                }
                // The first product with real-time protection on wins, and a null Key means none
                // had it; otherwise the first listed product is shown with Defender false, and
                // with no products both fields keep their previous values.
                KeyValuePair<string, bool> on = found.FirstOrDefault(delegate(KeyValuePair<string, bool> p) { return p.Value; });
                if (on.Key != null) { s.Antivirus = on.Key; s.Defender = true; }
                else if (found.Count > 0) { s.Antivirus = found[0].Key; s.Defender = false; }
            }
        }

        private static void ReadDisk(PcSnapshot s)
        {
            using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk"))
            {
                string sys = SystemDiskNumber();
                foreach (ManagementObject o in q.Get())
                {
                    // When the system disk number is unknown the filter is off and the first disk
                    // listed is used; DeviceId and DiskNumber are compared as strings.
                    if (sys != null && Convert.ToString(o["DeviceId"]) != sys) continue;
                    int media = Convert.ToInt32(o["MediaType"]), bus = Convert.ToInt32(o["BusType"]), health = Convert.ToInt32(o["HealthStatus"]);
                    // BusType 17 is labelled NVMe SSD before the media type is checked; otherwise
                    // MediaType 4 gives SSD, 3 gives Hard drive and anything else Disk.
                    s.DiskKind = bus == 17 ? "NVMe SSD" : media == 4 ? "SSD" : media == 3 ? "Hard drive" : "Disk";
                    // HealthStatus outside 0 to 2 leaves an empty string.
                    s.DiskHealth = health == 0 ? "Good" : health == 1 ? "Warning" : health == 2 ? "Unhealthy" : string.Empty;
                    break;
                }
            }
        }

        private static string SystemDiskNumber()
        {
            try
            {
                string letter = (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\").Substring(0, 1);
                // A root that doesn't start with a letter, such as a UNC path, has no drive letter
                // to look up, so the caller falls back to the first disk.
                if (!char.IsLetter(letter[0])) return null;
                // The first partition with that letter supplies the disk number; no match or any
                // error returns null.
                using (ManagementObjectSearcher q = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + letter + "'"))
                    foreach (ManagementObject o in q.Get()) return Convert.ToString(o["DiskNumber"]);
            }
            catch { }
            return null;
        }

        private static void ReadNetwork(PcSnapshot s)
        {
            s.Online = NetworkInterface.GetIsNetworkAvailable();
            // Adapters that are up and are neither loopback nor tunnel are candidates; the stable
            // OrderBy puts those with a gateway first and keeps enumeration order within each
            // group.
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .Where(delegate(NetworkInterface n) { return n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel; })
                .OrderBy(delegate(NetworkInterface n) { return n.GetIPProperties().GatewayAddresses.Count > 0 ? 0 : 1; }) // one with a gateway is the real uplink
                .FirstOrDefault();
            if (active == null) { s.NetworkKind = "No network"; return; }
            // Wireless and both Ethernet types get fixed labels, and any other type shows the
            // adapter's own name.
            s.NetworkKind = active.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi"
                          : active.NetworkInterfaceType == NetworkInterfaceType.Ethernet || active.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ? "Ethernet"
                          : active.Name;
        }

        /// <summary>
        /// Brand(R) Model(TM) CPU @ 3.20GHz loses its marks and " CPU" to become Brand Model @
        /// 3.20GHz, then is cut at the clock speed to Brand Model.
        /// </summary>
        private static string CleanCpu(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            s = s.Replace("(R)", string.Empty).Replace("(TM)", string.Empty).Replace("(tm)", string.Empty).Replace(" CPU", string.Empty);
            int at = s.IndexOf(" @ ", StringComparison.Ordinal);
            if (at > 0) s = s.Substring(0, at);
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Trim();
        }

        /// <summary>
        /// Always opens the 64-bit view of HKLM, so a 32-bit process reads the same keys as a
        /// 64-bit one instead of redirected ones.
        /// </summary>
        private static object Reg(string key, string name)
        {
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }
        /// <summary>
        /// Only a boxed int passes, which is what a DWORD value returns; QWORD, string or missing
        /// values become null.
        /// </summary>
        private static object RegInt(string key, string name) { object v = Reg(key, name); return v is int ? v : null; }
        private static bool RegExists(string key)
        {
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(key))
                return k != null;
        }
        /// <summary>
        /// Swallows every exception, so a failed step keeps whatever it had already written to the
        /// snapshot.
        /// </summary>
        private static void Try(Action a) { try { a(); } catch { } }
    }
}
