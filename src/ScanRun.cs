using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace TaldeTec
{
    internal static class ScanAreas
    {
        /// <summary>
        /// The scanning page's rows, {title, subtitle}, in the order the collector reads the
        /// areas (ScanRun.Collector writes one file per area in this same order).
        /// </summary>
        public static readonly string[][] All =
        {
            new[] { "Windows version", "Edition, build and pending restarts" },
            new[] { "Crashes and blue screens", "Stop errors and sudden shutdowns" },
            new[] { "Apps that stopped working", "Application crash reports" },
            new[] { "Windows error logs", "System and app errors" },
            new[] { "Drivers and devices", "Devices reporting a problem" },
            new[] { "Disk health", "Drive status reported by Windows" },
            new[] { "Storage space", "Free space on each drive" },
            new[] { "Startup apps", "What runs when Windows starts" },
            new[] { "Security settings", "Antivirus, firewall and Secure Boot" },
            new[] { "Network", "Adapters and connection" },
            new[] { "Memory and performance", "Memory use and the busiest apps" },
            new[] { "Windows services", "Automatic services that aren't running" },
            new[] { "Windows Update", "Recently installed updates" },
        };
    }

    /// <summary>
    /// One scan: runs the collector script, follows its progress file and packs what it wrote into
    /// a zip for upload.
    /// </summary>
    internal class ScanRun
    {
        private readonly object gate = new object();
        private Process proc;
        private string dir;
        private volatile bool cancelled;

        /// <summary>
        /// Collects the 13 areas and returns the path of the zip (the caller keeps or deletes it).
        /// progress(done, area) is called with 0 once the collector is running, then as each area
        /// finishes. Throws OperationCanceledException after Cancel, the UAC Win32Exception when
        /// the prompt is refused, and an exception with a readable message when the collector
        /// stops without finishing.
        /// </summary>
        public string Run(bool elevated, int daysBack, Action<int, string> progress)
        {
            string root = AppInfo.Sub("scans");
            string folder = Path.Combine(root, "scan-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            lock (gate) { dir = folder; }
            string progressFile = Path.Combine(folder, "progress.txt");
            Process p = null;
            try
            {
                if (cancelled) throw new OperationCanceledException();
                p = PowerShell.Start(BuildScript(folder, daysBack, elevated), elevated);
                lock (gate) { proc = p; }
                // A Cancel that came while the prompt was up found no process to stop.
                if (cancelled) KillTree(p);

                int reported = -1;
                bool ended = false;
                while (true)
                {
                    // An elevated collector that couldn't be killed sees the cancel file between
                    // areas; the finally below gives it a moment, no more.
                    if (cancelled) throw new OperationCanceledException();
                    bool exited;
                    try { exited = p.HasExited; } catch { exited = true; }
                    // Read after the exit check, so lines written just before exiting are seen.
                    string text = PowerShell.ReadShared(progressFile);
                    // Only whole lines count; the last piece may still be being written.
                    string[] lines = text.Split('\n');
                    for (int i = 0; i < lines.Length - 1; i++)
                    {
                        string[] f = lines[i].Trim().Split('|');
                        int n;
                        if (f[0] == "START" && reported < 0) { reported = 0; Report(progress, 0, null); }
                        else if (f[0] == "AREA" && f.Length >= 3 && int.TryParse(f[1], out n) && n > reported)
                        {
                            reported = n;
                            Report(progress, n, f[2]);
                        }
                        else if (f[0] == "FAIL") throw new InvalidOperationException("The scan stopped while reading this PC: " + lines[i].Trim().Substring(5));
                        else if (f[0] == "END") ended = true;
                    }
                    // A Cancel that came while progress was being reported wins over END.
                    if (cancelled) continue;
                    if (ended) break;
                    if (exited)
                    {
                        int code = -1;
                        try { code = p.ExitCode; } catch { }
                        throw new InvalidOperationException(reported < 0
                            ? "PowerShell closed before the scan could start (exit code " + code + ")."
                            : "The scan stopped after " + reported + " of " + ScanAreas.All.Length + " areas (exit code " + code + ").");
                    }
                    Thread.Sleep(200);
                }

                string zip = Path.Combine(root, Path.GetFileName(folder) + ".zip");
                using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    // Only the JSON files go up: progress.txt is the app's own bookkeeping.
                    foreach (string f in Directory.GetFiles(folder, "*.json"))
                        z.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
                }
                return zip;
            }
            finally
            {
                lock (gate) { proc = null; }
                // Leaving any other way than through END (cancel, a failure, an error thrown by
                // the progress callback) must not leave the collector running behind.
                bool running = false;
                try { running = p != null && !p.HasExited; } catch { }
                if (running)
                {
                    DropCancelFile(folder);
                    KillTree(p);
                    try { running = !p.WaitForExit(2000); } catch { }
                }
                // A collector still running (elevated, so not killed) removes the folder itself
                // when it sees the cancel file.
                if (!running) { try { Directory.Delete(folder, true); } catch { } }
            }
        }

        /// <summary>
        /// Stops the collector: the process tree is killed where the app may, and the cancel file
        /// tells an elevated collector (which a normal process can't kill) to stop between areas.
        /// Run then throws OperationCanceledException.
        /// </summary>
        public void Cancel()
        {
            Process p;
            string d;
            lock (gate) { cancelled = true; p = proc; d = dir; }
            if (d != null) DropCancelFile(d);
            if (p != null) KillTree(p);
        }

        /// <summary>The file the collector looks for between areas.</summary>
        private static void DropCancelFile(string folder)
        {
            try { File.WriteAllText(Path.Combine(folder, "cancel"), DateTime.Now.ToString("o")); } catch { }
        }

        private static void Report(Action<int, string> progress, int done, string area)
        {
            if (progress != null) progress(done, area);
        }

        private static void KillTree(Process p)
        {
            try
            {
                if (p.HasExited) return;
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // /T takes anything the collector started with it. It fails with access
                    // denied on an elevated collector; the cancel file covers that case.
                    using (Process k = Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + p.Id + " /T /F") { UseShellExecute = false, CreateNoWindow = true }))
                        k.WaitForExit(5000);
                }
                else
                {
                    // pwsh installed as a dotnet tool is a launcher that runs PowerShell as its
                    // child, so killing the launcher alone would leave the collector running.
                    KillChildren(p.Id);
                    p.Kill();
                }
            }
            catch { }
        }

        /// <summary>Kills the descendants of pid, deepest first, found through /proc (Linux).</summary>
        private static void KillChildren(int pid)
        {
            if (!Directory.Exists("/proc")) return;
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                int child, parent;
                if (!int.TryParse(Path.GetFileName(d), out child)) continue;
                string stat;
                try { stat = File.ReadAllText(Path.Combine(d, "stat")); } catch { continue; }
                // "pid (name) state ppid ...": the name may hold spaces or brackets, so the
                // fields are counted from the last ')'.
                int close = stat.LastIndexOf(')');
                string[] f = close < 0 ? new string[0] : stat.Substring(close + 1).Trim().Split(' ');
                if (f.Length < 2 || !int.TryParse(f[1], out parent) || parent != pid) continue;
                KillChildren(child);
                try { using (Process c = Process.GetProcessById(child)) c.Kill(); } catch { }
            }
        }

        private static string BuildScript(string folder, int daysBack, bool elevated)
        {
            var sb = new StringBuilder();
            sb.AppendLine("$dir = " + PowerShell.Quote(folder));
            sb.AppendLine("$daysBack = " + daysBack);
            sb.AppendLine("$elevated = $" + (elevated ? "true" : "false"));
            sb.AppendLine("$appVersion = " + PowerShell.Quote(AppInfo.Version));
            sb.Append(Collector);
            return sb.ToString();
        }

        /// <summary>
        /// The collector. It runs on Windows PowerShell 5.1 and PowerShell 7, so it uses full
        /// cmdlet names (sort, ls and the like are programs, not aliases, off Windows). Each area
        /// reads in its own try/catch and writes {"error": ...} when it can't be read (a basic
        /// scan without rights, or a Windows-only cmdlet missing), then appends
        /// AREA|n|id to progress.txt; END comes after scan.json, FAIL|message if the collector
        /// itself breaks. Dates are written as ISO 8601 strings because Windows PowerShell's
        /// ConvertTo-Json would write them as \/Date(...)\/. Nothing reads documents, photos,
        /// browser data or passwords: startup entries are listed by name and command only.
        /// </summary>
        private const string Collector = @"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
# Windows PowerShell 5.1 gives arrays an extra Count member that ConvertTo-Json would write as
# {""value"": [...], ""Count"": n}; without it arrays stay plain lists. PowerShell 7 has no such entry.
try { Remove-TypeData System.Array -ErrorAction Stop } catch { }
$utf8 = New-Object Text.UTF8Encoding $false
$progress = Join-Path $dir 'progress.txt'
$cancel = Join-Path $dir 'cancel'
$started = Get-Date
$since = $started.AddDays(-$daysBack)
$isWin = [Environment]::OSVersion.Platform -eq [PlatformID]::Win32NT

function Mark([string]$line) { [IO.File]::AppendAllText($progress, $line + ""`n"", $utf8) }
function Save([string]$name, $data) { [IO.File]::WriteAllText((Join-Path $dir ($name + '.json')), (ConvertTo-Json -InputObject $data -Depth 5 -Compress), $utf8) }
function Iso($d) { if ($d) { ([datetime]$d).ToString('o') } else { $null } }
function Gb($bytes) { [math]::Round([double]$bytes / 1GB, 2) }
function Stopped { (Test-Path -LiteralPath $cancel) -or -not (Test-Path -LiteralPath $dir) }
function Line([string]$s) { $t = (($s -split ""`r?`n"") | Where-Object { $_.Trim() } | Select-Object -First 1); if ($t -and $t.Length -gt 300) { $t.Substring(0, 300) } else { [string]$t } }

# Events in the look-back window; Get-WinEvent reports ""no events"" as an error, which here is an
# empty list. A missing Get-WinEvent (not Windows) or a log that can't be read fails the area.
function Events([hashtable]$filter, [int]$max) {
  $filter['StartTime'] = $since
  try { @(Get-WinEvent -FilterHashtable $filter -MaxEvents $max -ErrorAction Stop) }
  catch [System.Management.Automation.CommandNotFoundException] { throw }
  catch { if ($_.FullyQualifiedErrorId -like 'NoMatchingEventsFound*') { @() } else { throw } }
}

$areas = @(
  @{ id = 'windows'; read = {
    $os = $null
    if ($isWin) { try { $os = Get-CimInstance Win32_OperatingSystem } catch { } }
    $boot = $null
    if ($os) { $caption = [string]$os.Caption; $version = [string]$os.Version; $build = [string]$os.BuildNumber; $boot = $os.LastBootUpTime }
    else {
      $v = [Environment]::OSVersion.Version
      $caption = if ($PSVersionTable.OS) { [string]$PSVersionTable.OS } else { [Environment]::OSVersion.VersionString }
      $version = $v.ToString(); $build = [string]$v.Build
      # TickCount64 (milliseconds since start-up) exists only in PowerShell 7.
      $up = [Environment]::TickCount64
      if ($up) { $boot = $started.AddMilliseconds(-$up) }
    }
    $pending = $null
    if ($isWin) {
      try {
        $pending = (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') -or
                   (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') -or
                   [bool](Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue)
      } catch { }
    }
    [ordered]@{ caption = $caption; version = $version; build = $build; rebootPending = $pending
                lastBootUpTime = (Iso $boot); uptimeHours = $(if ($boot) { [math]::Round(($started - $boot).TotalHours, 1) } else { $null }) }
  } },
  @{ id = 'crashes'; read = {
    $bug = Events @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-WER-SystemErrorReporting'; Id = 1001 } 50
    $down = Events @{ LogName = 'System'; ProviderName = 'Microsoft-Windows-Kernel-Power'; Id = 41 } 500
    [ordered]@{ bugChecks = @($bug | ForEach-Object { [ordered]@{ time = (Iso $_.TimeCreated); message = (Line $_.Message) } })
                unexpectedShutdowns = @($down).Count }
  } },
  @{ id = 'appcrashes'; read = {
    $ev = Events @{ LogName = 'Application'; ProviderName = 'Application Error'; Id = 1000 } 100
    [ordered]@{ crashes = @($ev | ForEach-Object { [ordered]@{ time = (Iso $_.TimeCreated); app = [string]$_.Properties[0].Value } }) }
  } },
  @{ id = 'eventlog'; read = {
    $sys = Events @{ LogName = 'System'; Level = 1, 2 } 2000
    $app = Events @{ LogName = 'Application'; Level = 1, 2 } 2000
    $top = @(@($sys) + @($app) | Group-Object ProviderName | Sort-Object Count -Descending | Select-Object -First 10 |
             ForEach-Object { [ordered]@{ source = $_.Name; count = $_.Count } })
    [ordered]@{ systemErrors = @($sys).Count; applicationErrors = @($app).Count; topSources = $top }
  } },
  @{ id = 'drivers'; read = {
    $bad = Get-CimInstance Win32_PnPEntity | Where-Object { $_.ConfigManagerErrorCode -ne 0 }
    [ordered]@{ problemDevices = @($bad | ForEach-Object { [ordered]@{ name = [string]$(if ($_.Name) { $_.Name } else { $_.DeviceID }); errorCode = [int]$_.ConfigManagerErrorCode } }) }
  } },
  @{ id = 'diskhealth'; read = {
    [ordered]@{ disks = @(Get-PhysicalDisk | ForEach-Object { [ordered]@{ name = [string]$_.FriendlyName; mediaType = [string]$_.MediaType; health = [string]$_.HealthStatus } }) }
  } },
  @{ id = 'storage'; read = {
    $v = [IO.DriveInfo]::GetDrives() | Where-Object { $_.DriveType -eq 'Fixed' -and $_.IsReady -and $_.TotalSize -gt 0 }
    [ordered]@{ volumes = @($v | ForEach-Object { [ordered]@{ name = $_.Name; sizeGb = (Gb $_.TotalSize); freeGb = (Gb $_.AvailableFreeSpace) } }) }
  } },
  @{ id = 'startup'; read = {
    # Only the names and commands of startup entries; no file is opened.
    $items = New-Object Collections.ArrayList
    if ($isWin) {
      foreach ($key in 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run', 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Run', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run') {
        try {
          $k = Get-Item -LiteralPath $key -ErrorAction Stop
          foreach ($n in $k.GetValueNames()) { if ($n) { [void]$items.Add([ordered]@{ name = $n; command = [string]$k.GetValue($n); location = $key }) } }
        } catch { }
      }
      $folders = [Environment]::GetFolderPath('Startup'), [Environment]::GetFolderPath('CommonStartup')
    } else {
      # Elsewhere the desktop's autostart folders play the part of the Startup folder.
      $folders = (Join-Path $HOME '.config/autostart'), '/etc/xdg/autostart'
    }
    foreach ($f in $folders) {
      if ($f -and (Test-Path -LiteralPath $f)) {
        Get-ChildItem -LiteralPath $f -File -ErrorAction SilentlyContinue | Where-Object { $_.Name -ne 'desktop.ini' } |
          ForEach-Object { [void]$items.Add([ordered]@{ name = $_.BaseName; command = $_.FullName; location = $f }) }
      }
    }
    [ordered]@{ items = @($items) }
  } },
  @{ id = 'security'; read = {
    $s = [ordered]@{ antivirus = $null; defenderEnabled = $null; realTimeProtection = $null; firewallEnabled = $null; secureBoot = $null }
    try { $av = @(Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | ForEach-Object { $_.displayName }); if ($av.Count) { $s.antivirus = $av -join ', ' } } catch { }
    try { $mp = Get-MpComputerStatus; $s.defenderEnabled = [bool]$mp.AntivirusEnabled; $s.realTimeProtection = [bool]$mp.RealTimeProtectionEnabled } catch { }
    try { $fw = @(Get-NetFirewallProfile); if ($fw.Count) { $s.firewallEnabled = -not ($fw | Where-Object { -not $_.Enabled }) } } catch { }
    # Confirm-SecureBootUEFI needs admin rights and fails on PCs without UEFI: null then.
    try { $s.secureBoot = [bool](Confirm-SecureBootUEFI) } catch { }
    if (-not ($s.Values | Where-Object { $null -ne $_ })) { throw 'No security setting could be read on this system.' }
    $s
  } },
  @{ id = 'network'; read = {
    $nics = [Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object { 'Loopback', 'Tunnel' -notcontains [string]$_.NetworkInterfaceType }
    [ordered]@{ online = [Net.NetworkInformation.NetworkInterface]::GetIsNetworkAvailable()
                adapters = @($nics | ForEach-Object { [ordered]@{ name = $_.Name; status = [string]$_.OperationalStatus } }) }
  } },
  @{ id = 'memory'; read = {
    $total = $null; $free = $null
    if ($isWin) { try { $os = Get-CimInstance Win32_OperatingSystem; $total = [double]$os.TotalVisibleMemorySize * 1KB; $free = [double]$os.FreePhysicalMemory * 1KB } catch { } }
    if ($null -eq $total -and (Test-Path -LiteralPath '/proc/meminfo')) {
      foreach ($l in [IO.File]::ReadAllLines('/proc/meminfo')) {
        if ($l -match '^MemTotal:\s+(\d+)') { $total = [double]$matches[1] * 1KB }
        if ($l -match '^MemAvailable:\s+(\d+)') { $free = [double]$matches[1] * 1KB }
      }
    }
    $top = Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 10
    [ordered]@{ totalGb = $(if ($null -ne $total) { Gb $total } else { $null }); freeGb = $(if ($null -ne $free) { Gb $free } else { $null })
                topProcesses = @($top | ForEach-Object { [ordered]@{ name = $_.ProcessName; workingSetMb = [math]::Round($_.WorkingSet64 / 1MB, 1) } }) }
  } },
  @{ id = 'services'; read = {
    $svc = Get-CimInstance Win32_Service -Filter ""StartMode='Auto' AND State<>'Running'""
    [ordered]@{ stoppedAutomatic = @($svc | ForEach-Object { [ordered]@{ name = [string]$_.Name; displayName = [string]$_.DisplayName } }) }
  } },
  @{ id = 'updates'; read = {
    $hf = @(Get-HotFix | Sort-Object { if ($_.InstalledOn) { $_.InstalledOn } else { [datetime]::MinValue } } -Descending)
    $last = $hf | Where-Object { $_.InstalledOn } | Select-Object -First 1
    [ordered]@{ lastInstalled = $(if ($last) { Iso $last.InstalledOn } else { $null })
                recent = @($hf | Select-Object -First 10 | ForEach-Object { [ordered]@{ id = [string]$_.HotFixID; installedOn = (Iso $_.InstalledOn) } }) }
  } }
)

try {
  Mark 'START'
  $done = 0
  foreach ($a in $areas) {
    # Cancel drops a file here (or the folder is gone): stop and leave nothing behind.
    if (Stopped) { Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue; exit 2 }
    try { $data = & $a.read }
    catch {
      $msg = if ($_.Exception -is [Management.Automation.CommandNotFoundException]) { $_.Exception.CommandName + ' isn''t available on this system.' } else { $_.Exception.Message -replace ""`r?`n"", ' ' }
      $data = [ordered]@{ error = $msg }
    }
    Save $a.id $data
    $done++
    Mark ('AREA|' + $done + '|' + $a.id)
  }
  Save 'scan' ([ordered]@{ computerName = [Environment]::MachineName
    osVersion = $(if ($PSVersionTable.OS) { [string]$PSVersionTable.OS } else { [Environment]::OSVersion.VersionString })
    appVersion = $appVersion; daysBack = $daysBack; elevated = $elevated; collectedAt = (Iso $started) })
  Mark 'END'
} catch {
  try { Mark ('FAIL|' + ($_.Exception.Message -replace ""`r?`n"", ' ')) } catch { }
  exit 1
}
";
    }
}
