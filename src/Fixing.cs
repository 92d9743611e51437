/*
 * Builds fix plans from issue records, runs the chosen commands as one generated PowerShell
 * script, and reads the script's progress back from a log file. FixPlan.From turns each resolution
 * step's structured actions or plain commands into FixCommand entries, gives each blocked one a
 * reason, and then reorders them with RepairOrder. FixRun.Start writes and launches the script.
 * The UI and the script share only the log path and a ".cancel" file beside it. FixState.Parse
 * turns the STEP, CMD, OUT, END and CANCELLED lines the script writes into per-command status, and
 * FixErrors rewrites exit codes into readable text. Reminders manages a daily scheduled task that
 * shows a balloon when a scan is due, and CrashReporter posts a redacted crash report when the
 * settings allow it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>
    /// One issue's resolution as step titles plus commands. A command with a non-null Blocked
    /// reason is shown but never run.
    /// </summary>
    internal class FixPlan
    {
        public object Issue;
        public string IssueTitle;
        public string Severity;
        public string IssueKey;
        public string IssueId;
        public List<string> Steps = new List<string>();
        public List<FixCommand> Commands = new List<FixCommand>();

        /// <summary>
        /// When false, every plain command that isn't recognised as a settings page is blocked as
        /// guide-only, and FixSafety is not consulted.
        /// </summary>
        public static volatile bool FreeCommands = true;

        /// <summary>
        /// Runnable and Blocked split Commands on the Blocked reason, so each command falls in
        /// exactly one of them.
        /// </summary>
        public IEnumerable<FixCommand> Runnable { get { return Commands.Where(c => c.Blocked == null); } }
        public IEnumerable<FixCommand> Blocked { get { return Commands.Where(c => c.Blocked != null); } }

        /// <summary>
        /// Step titles and commands are collected in step order. If no step had a non-empty title,
        /// the issue's "resolution" strings become the steps. The command list is reordered only
        /// after every step has been read.
        /// </summary>
        public static FixPlan From(object issue)
        {
            FixPlan p = new FixPlan
            {
                Issue = issue,
                IssueTitle = TaldeTec.Issue.Title(issue),
                IssueId = TaldeTec.Issue.Id(issue),
                IssueKey = TaldeTec.Issue.Key(issue),
                Severity = J.S(issue, "severity", string.Empty),
            };
            foreach (object step in J.A(J.D(issue, "detailedResolution"), "steps"))
            {
                string stepTitle = J.S(step, "title", string.Empty).Trim();
                if (stepTitle.Length > 0) { p.Steps.Add(stepTitle); }

                // New catalog entries carry structured actions. Run the action, never the
                // text: that's the whole point of structuring them.
                List<object> actions = J.A(step, "actions");
                if (actions.Count > 0)
                {
                    foreach (object a in actions) { p.Commands.Add(ActionCommand(a, stepTitle)); }
                    continue;
                }

                // Older entries: a plain list of commands.
                foreach (string raw in J.Strings(step, "commands"))
                {
                    string cmd = raw.Trim();
                    // Duplicates are matched on exact trimmed text against every command added so
                    // far, including action commands, so a command repeated in a later step is
                    // dropped.
                    if (p.Commands.Any(x => x.Text == cmd)) { continue; }
                    // A command recognised as a settings page becomes a runnable action whatever
                    // FreeCommands says.
                    FixAction a = FixActions.SettingsPage(cmd, stepTitle);
                    if (a != null) { p.Commands.Add(new FixCommand { Text = cmd, StepTitle = stepTitle, Action = a }); continue; }
                    string why = FreeCommands ? FixSafety.WhyBlocked(cmd) : "is only shown as a guide";
                    p.Commands.Add(new FixCommand { Text = cmd, StepTitle = stepTitle, Blocked = why });
                }
            }
            if (p.Steps.Count == 0) { p.Steps.AddRange(J.Strings(issue, "resolution")); }
            p.Commands = RepairOrder(p.Commands);
            return p;
        }

        /// <summary>
        /// Params are flattened to trimmed strings, and null or nested-object values are dropped.
        /// An unknown id, or params that fail CheckParams, produce a blocked command. Otherwise the
        /// text is the generated script, or the title for actions that only open something.
        /// </summary>
        private static FixCommand ActionCommand(object a, string stepTitle)
        {
            string id = J.S(a, "id", string.Empty).Trim();
            var ps = new Dictionary<string, string>();
            IDictionary<string, object> rawParams = J.D(a, "params");
            if (rawParams != null)
            {
                foreach (var kv in rawParams)
                {
                    if (kv.Value == null || kv.Value is IDictionary<string, object>) { continue; }
                    // The invariant culture keeps numbers stable across locales, so 1.5 becomes
                    // "1.5" and never "1,5".
                    ps[kv.Key] = Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture).Trim();
                }
            }
            FixAction def;
            if (!FixActions.All.TryGetValue(id, out def))
            {
                // With no step title to show, the raw id becomes the visible text.
                return new FixCommand { Text = stepTitle.Length > 0 ? stepTitle : id, StepTitle = stepTitle, Blocked = "isn't an action this version of the app knows" };
            }
            string why = FixActions.CheckParams(def, ps);
            var cmd = new FixCommand { Action = def, Params = ps, StepTitle = def.Title, Blocked = why };
            cmd.Text = (why != null || def.IsOpen) ? def.Title : FixActions.BuildScript(def, ps);
            return cmd;
        }

        /// <summary>Orders the commands of a plan: ranked actions are sorted among their
        /// own positions; without actions, service resets that follow the DISM repair are
        /// moved in front of it.</summary>
        public static List<FixCommand> RepairOrder(List<FixCommand> cmds)
        {
            // If any command has an action, only commands with a positive rank move, and only
            // among the positions ranked commands held; plain commands stay put. Example: [A rank
            // 2, B unranked, C rank 1] gives slots [0,2] and ranked [C,A], so the result is
            // [C,B,A]. Equal ranks keep their original order.
            if (cmds.Any(c => c.Action != null))
            {
                // Only ranked actions move, and only into the positions ranked actions held.
                var entries = cmds.Select((c, i) => new { c, i, r = c.Action != null ? FixActions.OrderRank(c.Action.Id) : 0 }).ToList();
                var slots = entries.Where(x => x.r > 0).Select(x => x.i).ToList();
                var ranked = entries.Where(x => x.r > 0).OrderBy(x => x.r).ThenBy(x => x.i).Select(x => x.c).ToList();
                var ordered = cmds.ToList();
                for (int k = 0; k < slots.Count; k++) { ordered[slots[k]] = ranked[k]; }
                return ordered;
            }
            // Fallback for plan-text-only plans. Example: [x, "DISM /Online /Cleanup-Image
            // /RestoreHealth", "net stop wuauserv", y] becomes [x, net stop wuauserv, DISM, y].
            // Only resets after the first DISM match move, and they keep their relative order.
            int di = cmds.FindIndex(c => DismRepair.IsMatch(c.Text ?? string.Empty));
            if (di < 0) { return cmds; }
            var move = cmds.Skip(di + 1).Where(c => ServiceReset.IsMatch(c.Text ?? string.Empty)).ToList();
            if (move.Count == 0) { return cmds; }
            var kept = cmds.Take(di).ToList();
            kept.AddRange(move);
            kept.AddRange(cmds.Skip(di).Where(c => !move.Contains(c)));
            return kept;
        }

        /// <summary>
        /// The ^ anchor binds only to the first alternative. A net stop/start or Stop-, Start- or
        /// Restart-Service line must name a listed service, but any text containing
        /// SoftwareDistribution or catroot2 anywhere also counts as a reset.
        /// </summary>
        private static readonly Regex ServiceReset = new Regex(@"^\s*((net(\.exe)?\s+(stop|start))|((stop|start|restart)-service)).*\b(wuauserv|bits|cryptsvc|msiserver|appidsvc|trustedinstaller)\b|SoftwareDistribution|catroot2", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches DISM with restorehealth later on the same line, or the Repair-WindowsImage
        /// cmdlet.
        /// </summary>
        private static readonly Regex DismRepair = new Regex(@"dism(\.exe)?\b.*restorehealth|repair-windowsimage", RegexOptions.IgnoreCase);
        /// <summary>
        /// A case-insensitive substring test. "sfc " needs the trailing space, so a bare "sfc" at
        /// the end of the text counts only if "/scannow" or "sfc.exe" also appears.
        /// </summary>
        public static bool IsSlowCommand(string cmd)
        {
            string t = (cmd ?? string.Empty).ToLowerInvariant();
            return t.Contains("dism") || t.Contains("sfc ") || t.Contains("sfc.exe") || t.Contains("/scannow")
                || t.Contains("chkdsk") || t.Contains("repair-volume") || t.Contains("repair-windowsimage")
                || t.Contains("start-mpscan") || t.Contains("mpcmdrun");
        }
    }

    // -------------------------------------------------------------------------
    // Running fixes
    // -------------------------------------------------------------------------

    internal class FixRun
    {
        /// <summary>
        /// Start sets exactly one of these: the PowerShell process, or the demo thread when demo
        /// mode is on.
        /// </summary>
        private Process proc;
        private Thread demo;
        public string LogPath;
        public bool CancelRequested { get; private set; }

        public void Start(IList<string> commands, bool restorePoint)
        {
            string dir = AppInfo.Sub("fixes");
            // The log name carries the local start time down to the second, and the cancel file is
            // derived from this path.
            LogPath = Path.Combine(dir, "fix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
            if (Demo.On) { demo = Demo.StartFix(LogPath, commands, restorePoint); return; }
            proc = PowerShell.Start(BuildScript(LogPath, commands, restorePoint), true);
        }

        /// <summary>
        /// The generated script defines the W logger, starts the cancel watcher, optionally makes a
        /// restore point, then runs each command in order. Every step is reported as a one-line log
        /// record, and END is written last.
        /// </summary>
        internal static string BuildScript(string logPath, IList<string> commands, bool restorePoint)
        {
            var sb = new StringBuilder();
            sb.AppendLine("$ErrorActionPreference = 'Continue'");
            sb.AppendLine("$log = " + PowerShell.Quote(logPath));
            // W turns line breaks into " ⏎ " so each record stays on a single log line.
            // FixState.Parse splits them back.
            sb.AppendLine("function W([string]$m) { Add-Content -LiteralPath $log -Value ($m -replace \"`r?`n\", ' ⏎ ') -Encoding UTF8 }");

            // Cancellation. The UI asks the fixer to cancel by dropping a file beside
            // the log.
            sb.AppendLine("$cancel = $log + '.cancel'");

            // A separate watcher stops the processes the current command started once
            // the cancel file appears, and the fixer itself if it hasn't ended 10
            // seconds later.
            //
            // $PID is embedded, not read inside the job: Start-Job's default runs a
            // *separate* PowerShell process, where $PID would be the job's own - its
            // parent would then never be found and nothing would ever stop.
            sb.AppendLine("$watch = $null");
            // The job's failure to start is swallowed by the catch below. Without a watcher,
            // cancellation takes effect only between commands, where the loop checks the file
            // itself.
            sb.AppendLine("try { $watch = Start-Job -ArgumentList $PID, $cancel -ScriptBlock {");
            sb.AppendLine("  param($main, $cf)");
            // KT stops a process's descendants depth-first before the process itself, so
            // grandchildren started by a command die too.
            sb.AppendLine("  function KT([int]$id) { Get-CimInstance Win32_Process -Filter \"ParentProcessId=$id\" -ErrorAction SilentlyContinue | ForEach-Object { KT $_.ProcessId }; Stop-Process -Id $id -Force -ErrorAction SilentlyContinue }");
            sb.AppendLine("  $seen = $null");
            sb.AppendLine("  while ($true) {");
            // The watcher ends on its own once the fixer process is gone, so it never outlives the
            // run.
            sb.AppendLine("    if (-not (Get-Process -Id $main -ErrorAction SilentlyContinue)) { break }");
            sb.AppendLine("    if (Test-Path -LiteralPath $cf) {");
            sb.AppendLine("      if (-not $seen) { $seen = Get-Date }");
            // The job's own process and the console host are excluded, so the watcher doesn't kill
            // itself or the fixer's console.
            sb.AppendLine("      Get-CimInstance Win32_Process -Filter \"ParentProcessId=$main\" -ErrorAction SilentlyContinue | Where-Object { $_.ProcessId -ne $PID -and $_.Name -ne 'conhost.exe' } | ForEach-Object { KT $_.ProcessId }");
            sb.AppendLine("      if (((Get-Date) - $seen).TotalSeconds -gt 10) { Stop-Process -Id $main -Force -ErrorAction SilentlyContinue; break }");
            sb.AppendLine("    }");
            sb.AppendLine("    Start-Sleep -Milliseconds 700");
            sb.AppendLine("  }");
            sb.AppendLine("} } catch { }");

            if (restorePoint)
            {
                sb.AppendLine("W 'STEP|restore|start'");
                sb.AppendLine("try {");
                sb.AppendLine("  $w = $null");
                // Warnings are captured instead of shown, and any warning is reported as skipped
                // with its text rather than as done.
                sb.AppendLine("  Checkpoint-Computer -Description 'Before TaldeTec fix' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop -WarningVariable w -WarningAction SilentlyContinue");
                sb.AppendLine("  if ($w) { W ('STEP|restore|skipped|' + ($w | Out-String).Trim()) } else { W 'STEP|restore|done' }");
                sb.AppendLine("} catch { W ('STEP|restore|skipped|' + $_.Exception.Message) }");
            }
            else
            {
                sb.AppendLine("W 'STEP|restore|off'");
            }

            // Each command is embedded as a quoted PowerShell string literal and turned back into
            // a script block only when its turn comes.
            List<string> quoted = commands.Select(PowerShell.Quote).ToList();
            sb.AppendLine("$cmds = @(" + string.Join(", ", quoted.ToArray()) + ")");
            sb.AppendLine("$stopped = $false");
            sb.AppendLine("for ($i = 0; $i -lt $cmds.Count; $i++) {");
            sb.AppendLine("  if (Test-Path -LiteralPath $cancel) { $stopped = $true; break }");
            sb.AppendLine("  W ('CMD|' + $i + '|start')");
            sb.AppendLine("  try {");
            // Resetting LASTEXITCODE keeps an earlier native command's exit code from being blamed
            // on a command that runs no native program.
            sb.AppendLine("    $global:LASTEXITCODE = 0");
            sb.AppendLine("    $sb = [ScriptBlock]::Create($cmds[$i])");
            // Errors are merged into the output so they reach the log. The Width setting stops
            // Out-String from wrapping at the console's width.
            sb.AppendLine("    $out = (& $sb 2>&1 | Out-String -Width 160).Trim()");
            // Only the last 1500 characters are kept, with a "..." prefix, because a command's
            // final lines usually hold its result.
            sb.AppendLine("    if ($out.Length -gt 1500) { $out = '...' + $out.Substring($out.Length - 1500) }");
            sb.AppendLine("    if ($out) { W ('OUT|' + $i + '|' + $out) }");
            // An action that decides there's nothing to do says so on a line of its own,
            // and the PASS/FAIL check below never runs for it. Markers, not an exit code,
            // because a normal run is allowed to look exactly like nothing having changed.
            sb.AppendLine("    if ($out -match '(?m)^DMP-SKIP: (.+)$') { W ('CMD|' + $i + '|skip|' + $matches[1].Trim()); continue }");
            // Checked after the command returns, so a command killed by the watcher is recorded as
            // stopped instead of failed.
            sb.AppendLine("    if (Test-Path -LiteralPath $cancel) { W ('CMD|' + $i + '|stopped'); $stopped = $true; break }");
            // A non-zero exit code is a failure, unless the output carries HELPMSG 3521
            // or 2182.
            sb.AppendLine("    if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -ne $null -and -not ($out -match 'HELPMSG (3521|2182)')) { W ('CMD|' + $i + '|fail|Exit code ' + $LASTEXITCODE) } else { W ('CMD|' + $i + '|done') }");
            sb.AppendLine("  } catch {");
            // A command interrupted by cancellation often ends in an exception, which is reported
            // as stopped for the same reason.
            sb.AppendLine("    if (Test-Path -LiteralPath $cancel) { W ('CMD|' + $i + '|stopped'); $stopped = $true; break }");
            sb.AppendLine("    W ('CMD|' + $i + '|fail|' + $_.Exception.Message)");
            sb.AppendLine("  }");
            sb.AppendLine("}");
            sb.AppendLine("if ($stopped) { W 'CANCELLED' }");
            // The watcher job is removed before END is written, so END stays the log's last line.
            sb.AppendLine("if ($watch) { try { Stop-Job $watch -ErrorAction SilentlyContinue; Remove-Job $watch -Force -ErrorAction SilentlyContinue } catch { } }");
            sb.AppendLine("W 'END'");
            return sb.ToString();
        }

        /// <summary>
        /// Done when the demo thread has ended, when the process has exited or can't be queried, or
        /// when the log's last non-blank line is END, even if the process is still closing.
        /// </summary>
        public bool Finished
        {
            get
            {
                if (demo != null) { return !demo.IsAlive; }
                try { if (proc == null || proc.HasExited) { return true; } } catch { return true; }
                return Regex.IsMatch(ReadLog(), @"(^|\n)END\s*$");
            }
        }
        public string ReadLog() { return PowerShell.ReadShared(LogPath); }

        /// <summary>Ask the running fixer to stop: returns whether the request was
        /// recorded. The caller decides what "stop" should find already done.</summary>
        public bool Cancel()
        {
            try
            {
                File.WriteAllText(LogPath + ".cancel", DateTime.Now.ToString("o"));
                CancelRequested = true;
                return true;
            }
            catch (Exception e) { Log.Error(e, "FixRun.Cancel"); return false; }
        }
    }

    /// <summary>Turns the technical error a failed command leaves behind into something
    /// someone can act on. Codes are included because they are what support needs.</summary>
    internal static class FixErrors
    {
        /// <summary>
        /// Keys are unsigned, so HRESULTs that a command reports as negative exit codes still match
        /// after the cast in Explain.
        /// </summary>
        private static readonly Dictionary<uint, string> Known = new Dictionary<uint, string>
        {
            { 0x800F0915, "Windows couldn't get its repair files from Windows Update. Nothing was harmed. See the Windows repair step below." },
            { 0x800F081F, "Windows couldn't find its repair files. Nothing was harmed. See the Windows repair step below." },
            { 0x800F0906, "Windows couldn't download the repair files. Check your internet connection, then try the fix again." },
            { 0x800F0950, "Windows couldn't download the repair files. Check your internet connection, then try the fix again." },
            { 0x800F0954, "Windows couldn't reach Windows Update for repair files (often set by a work or school policy). Ask your IT team, or try again on another network." },
            { 0x800F0907, "A Windows policy blocked the repair download (often set by a work or school policy)." },
            { 0x800F082F, "Windows has a restart waiting. Restart your PC, then try the fix again." },
            { 0x800F0831, "A Windows update package is missing. Run Windows Update, restart, then try the fix again." },
            { 0x800705B9, "Windows couldn't read part of the system image. Restart your PC, then try the fix again." },
            { 0x80070005, "Windows denied access. Restart your PC, then try the fix again." },
            { 0x800F0922, "Windows couldn't finish the repair. Restart your PC, then try the fix again." },
            { 5,  "Windows denied access. Restart your PC, then try the fix again." },
            { 87, "Windows didn't accept this command on your version of Windows. Nothing was changed." },
            { 1060, "That service isn't on this PC, so there was nothing to change." },
            { 1726, "Windows was busy and didn't answer in time. Restart your PC, then try the fix again." }
        };

        public static string Explain(string error)
        {
            // Only text that is exactly "Exit code N" is translated. Exception messages and
            // numbers that don't fit in a long come back unchanged.
            Match m = Regex.Match(error ?? string.Empty, @"^Exit code (-?\d+)\s*$");
            long raw;
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out raw)) { return error ?? string.Empty; }
            // Example: "Exit code -2146498283" casts to 0x800F0915 and is shown in hex. Codes up
            // to 65535, such as 1060, are shown in decimal.
            uint code = (uint)raw;
            string codeText = code > ushort.MaxValue ? "0x" + code.ToString("X8") : code.ToString();
            string known;
            return Known.TryGetValue(code, out known) ? known + " (code " + codeText + ")" : "Exit code " + codeText;
        }
    }

    /// <summary>
    /// Progress of one run, rebuilt from the whole log text each time. Arrays are indexed by
    /// command position, and later log lines overwrite earlier ones.
    /// </summary>
    internal class FixState
    {
        public string[] Cmd;          // waiting | working | done | failed | stopped | skipped
        public string[] Error;
        public List<string>[] Output; // what the command printed, for the log viewer
        public string Restore = "working";   // working | done | skipped | off
        public string RestoreMsg = string.Empty;
        public bool Ended;
        public bool Cancelled;

        public static FixState Parse(string text, int n)
        {
            FixState s = new FixState { Cmd = Enumerable.Repeat("waiting", n).ToArray(), Error = new string[n], Output = new List<string>[n] };
            for (int i = 0; i < n; i++) { s.Output[i] = new List<string>(); }
            foreach (string raw in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                string line = raw.TrimEnd();
                if (line.Length == 0) { continue; }
                if (line == "END") { s.Ended = true; continue; }
                if (line == "CANCELLED") { s.Cancelled = true; continue; }
                // At most four parts, so a message or output can itself contain '|'.
                string[] p = line.Split(new[] { '|' }, 4);
                if (p[0] == "STEP" && p.Length >= 3)
                {
                    // The "STEP|restore|start" record matches none of these branches, so Restore
                    // stays "working" until a result line arrives.
                    if (p[2] == "done") { s.Restore = "done"; }
                    else if (p[2] == "off") { s.Restore = "off"; }
                    else if (p[2] == "skipped") { s.Restore = "skipped"; s.RestoreMsg = p.Length > 3 ? p[3] : string.Empty; }
                }
                else if (p[0] == "CMD" && p.Length >= 3)
                {
                    int idx; if (!int.TryParse(p[1], out idx) || idx < 0 || idx >= n) { continue; }
                    // A command starting while Restore is still "working" means the restore step
                    // never reported a result, so it is shown as skipped.
                    if (p[2] == "start") { s.Cmd[idx] = "working"; if (s.Restore == "working") { s.Restore = "skipped"; } }
                    else if (p[2] == "done") { s.Cmd[idx] = "done"; }
                    else if (p[2] == "stopped") { s.Cmd[idx] = "stopped"; }
                    else if (p[2] == "skip") { s.Cmd[idx] = "skipped"; s.Error[idx] = p.Length > 3 ? p[3] : string.Empty; }
                    else if (p[2] == "fail") { s.Cmd[idx] = "failed"; s.Error[idx] = FixErrors.Explain(p.Length > 3 ? p[3] : string.Empty); }
                }
                else if (p[0] == "OUT" && p.Length >= 3)
                {
                    int idx; if (!int.TryParse(p[1], out idx) || idx < 0 || idx >= n) { continue; }
                    // The script joined the output's lines with " ⏎ "; split them back.
                    string rest = line.Substring(line.IndexOf('|', 4) + 1);
                    s.Output[idx].AddRange(rest.Split(new[] { " ⏎ " }, StringSplitOptions.None));
                }
            }
            return s;
        }

        /// <summary>
        /// The first command still running, or -1 if none is.
        /// </summary>
        public int Working { get { return Array.IndexOf(Cmd, "working"); } }
        public int Finished { get { return Cmd.Count(x => x == "done" || x == "failed" || x == "stopped" || x == "skipped"); } }

        /// <summary>A stop was requested: whatever was running is *stopped*, not failed -
        /// an app the user closed on purpose is not an error to report.</summary>
        public void MarkCancelled()
        {
            Cancelled = true;
            for (int i = 0; i < Cmd.Length; i++) { if (Cmd[i] == "working") { Cmd[i] = "stopped"; } }
        }
    }

    internal static class Reminders
    {
        public const string TaskName = "TaldeTec scan reminder";

        /// <returns>null on success, otherwise a message for the user.</returns>
        public static string Apply(int days)
        {
            if (Demo.On) { return null; }
            try
            {
                string args = days <= 0
                    ? "/Delete /TN \"" + TaskName + "\" /F"
                    : "/Create /TN \"" + TaskName + "\" /TR \"\\\"" + AppInfo.ExePath + "\\\" --remind\" /SC DAILY /ST 12:17 /F";
                ProcessStartInfo si = new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                using (Process p = Process.Start(si))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    // The exit code is read after a wait of at most 15 seconds.
                    if (p.ExitCode != 0 && days > 0) { return string.IsNullOrWhiteSpace(err) ? "Windows couldn't set up the reminder." : err.Trim(); }
                }
                return null;
            }
            catch (Exception e) { Log.Error(e, "Reminders.Apply"); return e.Message; }
        }

        /// <summary>Run by the scheduled task; only shows the message when a scan is
        /// due.</summary>
        public static void RunCheck()
        {
            Settings s = Settings.Load();
            if (s.ReminderDays <= 0) { return; }
            // With no scan in history, last becomes DateTime.MinValue. The scan is then always
            // due, and age below becomes -1, which selects the first-scan message.
            DateTime last = History.List(50).Where(h => h.Kind == "scan").Select(h => h.When).DefaultIfEmpty(DateTime.MinValue).Max();
            DateTime due = last.AddDays(s.ReminderDays);
            if (DateTime.Now < due || DateTime.Now < s.LastReminder.AddDays(Math.Min(7, s.ReminderDays))) { return; }
            // The reminder time is saved before the balloon shows, so later task runs are
            // throttled even if showing it fails.
            s.LastReminder = DateTime.Now; s.Save();
            int age = last == DateTime.MinValue ? -1 : (int)(DateTime.Now - last).TotalDays;
            string msg = age < 0 ? "You haven't scanned this PC yet. A scan takes a few minutes." : "It's been " + age + " days since your last scan. A quick check keeps small problems small.";
            Application.EnableVisualStyles();
            using (NotifyIcon n = new NotifyIcon())
            {
                try { n.Icon = Icon.ExtractAssociatedIcon(AppInfo.ExePath); }
                catch { n.Icon = SystemIcons.Information; }
                n.Text = "TaldeTec";
                n.Visible = true;
                bool clicked = false;
                n.BalloonTipClicked += (s2, e) => clicked = true;
                n.Click += (s2, e) => clicked = true;
                n.ShowBalloonTip(15000, "Time for a PC check-up", msg, ToolTipIcon.Info);
                DateTime until = DateTime.Now.AddSeconds(20);
                // This process has no message loop, so events are pumped by hand for up to 20
                // seconds to let a click on the icon or the balloon register.
                while (DateTime.Now < until && !clicked) { Application.DoEvents(); Thread.Sleep(100); }
                n.Visible = false;
                // A click launches the app again with no arguments.
                if (clicked) { try { Process.Start(AppInfo.ExePath); } catch { } }
            }
        }
    }

    /// <summary>A crash should produce a report the recipient can read -
    /// "an exception happened" has never been fixable.</summary>
    internal static class CrashReporter
    {
        /// <summary>
        /// The message comes from the innermost exception and the stack from the whole chain. Both
        /// are redacted and cut to 1000 and 6000 characters. Every failure is swallowed, so
        /// reporting a crash never throws.
        /// </summary>
        public static void Send(Exception ex)
        {
            if (ex == null || !Settings.Current.CrashReports) { return; }
            try
            {
                Exception e = ex.GetBaseException();
                var b = Api.Body(
                    "appVersion", AppInfo.Version,
                    "windowsVersion", Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " 64-bit" : string.Empty),
                    "error", Trim(Log.Redact(e.GetType().Name + ": " + e.Message), 1000),
                    "stack", Trim(Log.Redact(ex.ToString()), 6000));
                Api.Call("POST", "/api/app/crash-report", b, 6, true, null);
            }
            catch { }
        }

        /// <summary>
        /// Null passes through unchanged, and text is cut at n characters.
        /// </summary>
        private static string Trim(string s, int n) { return s == null || s.Length <= n ? s : s.Substring(0, n); }
    }
}
