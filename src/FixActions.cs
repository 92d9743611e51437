using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TaldeTec
{
    /// <summary>One line of a fix plan: the text FixRun runs (a plain command, or the script built
    /// from a catalog action), the step it came from, and why it is held back (null when it runs).</summary>
    internal class FixCommand
    {
        public string Text, StepTitle, Blocked;
        public FixAction Action;
        public Dictionary<string, string> Params;
    }

    /// <summary>A structured action. IsOpen marks one that only opens a Windows page; its command
    /// text is what runs.</summary>
    internal class FixAction
    {
        public string Id, Title;
        public bool IsOpen;
    }

    /// <summary>
    /// The structured actions the analysis may send. The app builds their PowerShell itself from
    /// checked params, so nothing the site sends is run as text.
    /// </summary>
    internal static class FixActions
    {
        public static readonly Dictionary<string, FixAction> All = new[]
        {
            new FixAction { Id = "dism-restorehealth", Title = "Repair the Windows image" },
            new FixAction { Id = "sfc-scannow", Title = "Check and repair Windows system files" },
            new FixAction { Id = "clear-temp", Title = "Delete old temporary files" },
            new FixAction { Id = "restart-service", Title = "Restart a Windows service" },
            new FixAction { Id = "disable-startup-item", Title = "Stop an app from starting with Windows" },
        }.ToDictionary(a => a.Id);

        private static readonly Regex ServiceName = new Regex(@"^[A-Za-z0-9_.-]{1,64}\z");
        // Quotes include the curly ones, which PowerShell also reads as quotes.
        private static readonly Regex StartupName = new Regex("^[^'\"`\u2018-\u201F\\p{Cc}]{1,100}\\z");

        private static readonly Regex MsSettings = new Regex(@"^(start|start-process|explorer(\.exe)?)\s+(-filepath\s+)?(['""]?)ms-settings:([a-z0-9-]*)\4\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex ControlName = new Regex(@"^control(\.exe)?\s+/name\s+(['""]?)Microsoft\.([A-Za-z]+)\2\s*$", RegexOptions.IgnoreCase);
        private static readonly Dictionary<string, string> Pages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "windowsupdate", "Windows Update" }, { "storagesense", "Storage Sense" }, { "windowsdefender", "Windows Security" },
            { "startupapps", "Startup apps" }, { "appsfeatures", "Apps" }, { "network", "Network" },
            { "troubleshoot", "Troubleshoot" }, { "powersleep", "Power & sleep" }, { "display", "Display" },
        };

        /// <summary>A command that only opens a Windows settings page, as an open action; null for
        /// anything else. stepTitle names the page when its id isn't one listed here.</summary>
        public static FixAction SettingsPage(string cmd, string stepTitle)
        {
            string t = (cmd ?? string.Empty).Trim();
            string name;
            Match m = MsSettings.Match(t);
            if (m.Success)
            {
                // "windowsupdate-history" is still a Windows Update page.
                string page = m.Groups[5].Value;
                if (!Pages.TryGetValue(page.Split('-')[0], out name))
                {
                    name = !string.IsNullOrEmpty(stepTitle) ? "“" + stepTitle + "”" : page.Length > 0 ? page : "Windows";
                }
            }
            else
            {
                m = ControlName.Match(t);
                if (!m.Success) { return null; }
                // Control Panel names are CamelCase: Microsoft.PowerOptions -> "Power Options".
                name = Regex.Replace(m.Groups[3].Value, "(?<=[a-z])(?=[A-Z])", " ");
            }
            return new FixAction { Id = "open-settings", Title = "Open " + name + " settings", IsOpen = true };
        }

        /// <returns>null when the params are fine, else why the action can't run, worded to follow
        /// "because it …".</returns>
        public static string CheckParams(FixAction a, Dictionary<string, string> ps)
        {
            string v = null;
            ps = ps ?? new Dictionary<string, string>();
            switch (a.Id)
            {
                case "clear-temp":
                    int days;
                    return ps.TryGetValue("days", out v) && int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out days) && days >= 1 && days <= 365
                        ? null : "needs a number of days from 1 to 365";
                case "restart-service":
                    return ps.TryGetValue("name", out v) && ServiceName.IsMatch(v) ? null : "needs a valid Windows service name";
                case "disable-startup-item":
                    return ps.TryGetValue("name", out v) && StartupName.IsMatch(v) ? null : "needs a startup entry name of up to 100 characters, without quotes";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The PowerShell for an action whose params passed CheckParams. One line, because the fixing
        /// page and the log show the text. A failure throws (FixRun logs it as failed); "nothing to do"
        /// prints a DMP-SKIP line.
        /// </summary>
        public static string BuildScript(FixAction a, Dictionary<string, string> ps)
        {
            switch (a.Id)
            {
                case "dism-restorehealth":
                    return "DISM /Online /Cleanup-Image /RestoreHealth";
                case "sfc-scannow":
                    return "sfc /scannow";
                case "clear-temp":
                    // The folders are walked by hand so a link or junction inside temp is never
                    // followed out of it. Files in use can't be deleted and are left alone.
                    return "$days = " + int.Parse(ps["days"], CultureInfo.InvariantCulture) + "; $cut = (Get-Date).AddDays(-$days); $old = New-Object System.Collections.ArrayList; "
                        + "$dirs = @([IO.DirectoryInfo][IO.Path]::GetTempPath()); "
                        + "while ($dirs.Count -gt 0) { $next = New-Object System.Collections.ArrayList; foreach ($d in $dirs) { foreach ($e in @(try { $d.GetFileSystemInfos() } catch { })) { "
                        + "if ($e.Attributes -band [IO.FileAttributes]::ReparsePoint) { continue }; "
                        + "if ($e -is [IO.DirectoryInfo]) { [void]$next.Add($e) } elseif ($e.LastWriteTime -lt $cut) { [void]$old.Add($e) } } }; $dirs = $next }; "
                        + "if ($old.Count -eq 0) { 'DMP-SKIP: There were no temporary files older than ' + $days + ' days.' } else { "
                        + "$n = 0; $bytes = 0; foreach ($f in $old) { try { $len = $f.Length; $f.Delete(); $n++; $bytes += $len } catch { } }; "
                        + "if ($n -eq 0) { 'DMP-SKIP: The ' + $old.Count + ' old temporary files are all in use.' } "
                        + "else { 'Deleted ' + $n + ' of ' + $old.Count + ' old temporary files, freeing ' + [Math]::Round($bytes / 1MB, 1) + ' MB.' } }";
                case "restart-service":
                    return "$name = " + PowerShell.Quote(ps["name"]) + "; $svc = Get-Service -Name $name -ErrorAction SilentlyContinue; "
                        + "if (-not $svc) { 'DMP-SKIP: The service ' + $name + ' isn''t on this PC.' } else { "
                        + "Restart-Service -InputObject $svc -Force -ErrorAction Stop; 'Restarted ' + $svc.DisplayName + '; it is now ' + (Get-Service -Name $name).Status + '.' }";
                case "disable-startup-item":
                    // The registry API takes the name as written; the *-ItemProperty cmdlets would
                    // read * or ? in it as wildcards and could remove other entries. The old command
                    // is printed so the log keeps what was removed.
                    return "$name = " + PowerShell.Quote(ps["name"]) + "; "
                        + "$key = [Microsoft.Win32.Registry]::CurrentUser.OpenSubKey('Software\\Microsoft\\Windows\\CurrentVersion\\Run', $true); "
                        + "if ($null -eq $key -or -not ($key.GetValueNames() -contains $name)) { 'DMP-SKIP: There is no startup entry named ' + $name + '.' } else { "
                        + "$was = $key.GetValue($name); $key.DeleteValue($name); $key.Close(); 'Removed ' + $name + ' from startup (it ran: ' + $was + ').' }";
                default:
                    throw new ArgumentException("No script for action " + a.Id);
            }
        }

        /// <summary>Where an action must run among the plan's ranked actions: the image repair
        /// before the file check that repairs from it. 0 = unranked.</summary>
        public static int OrderRank(string id)
        {
            return id == "dism-restorehealth" ? 1 : id == "sfc-scannow" ? 2 : 0;
        }
    }

    /// <summary>
    /// Which plain commands the app won't run for the person. A reason is worded to follow
    /// "because it …"; the first rule that matches gives it.
    /// </summary>
    internal static class FixSafety
    {
        private static readonly KeyValuePair<Regex, string>[] Rules =
        {
            Rule(@"<[a-z][^<>]*>|\\path\\to\\|\byour_", "needs a path or name filled in"),
            Rule(@"\bformat(\.com)?\s+[a-z]:|\b(format-volume|clear-disk|initialize-disk|diskpart|(new|remove|resize)-partition)\b", "formats or partitions a disk"),
            Rule(@"\b(bcdedit|bcdboot|bootrec)\b", "changes boot settings"),
            // -Disable…: $false turns protection back on, so only other values count.
            Rule(@"set-mppreference\b.*-disable\w+\b(?!\s*:?\s*\$?(false|0)\b)|netsh\s+advfirewall\s+set\b.*\boff\b|set-netfirewallprofile\b.*-enabled\s*:?\s*\$?(false|0)\b|set-executionpolicy\b.*\b(unrestricted|bypass)\b", "turns off security protection"),
            // Before the delete rule, so Remove-Item on a registry path says what it touches.
            Rule(@"\breg(\.exe)?\s+(add|delete|import|restore|load|unload|copy)\b|\bregedit\b|\b(set|new|remove|rename|clear)-item(property)?\b.*\b(hk(lm|cu|cr|u|cc)|hkey_\w+|registry)\b", "edits the registry"),
            // Short aliases count only where a command starts, so "rd" inside a name doesn't.
            Rule(@"\b(remove-item|clear-recyclebin)\b|(^|[;&|({]|\bcmd(\.exe)?\s+/[ck])\s*(del|erase|rd|rmdir|ri|rm)\s|\b(vssadmin|wmic)\b.*\bdelete\b", "deletes files"),
            Rule(@"\b(iex|invoke-expression|invoke-webrequest|iwr|invoke-restmethod|irm|curl|wget|start-bitstransfer|bitsadmin|downloadstring|downloadfile)\b|\bcertutil\b.*-urlcache|\b(winget|choco)\s+(install|upgrade)\b", "downloads and runs code"),
            Rule(@"\b(uninstall-package|remove-appxpackage|remove-appxprovisionedpackage|disable-windowsoptionalfeature|(uninstall|remove)-windowsfeature)\b|\bwusa\b.*\s/uninstall\b|\bpnputil\b.*/delete-driver|\bsc(\.exe)?\s+delete\b|\bdism\b.*/(disable-feature|remove-package|remove-capability)|\bmsiexec\b.*\s/x", "removes an app, driver, update or Windows feature"),
            Rule(@"\b(stop-process|taskkill)\b", "closes running programs"),
            Rule(@"\b(stop-computer|restart-computer)\b|\bshutdown(\.exe)?\s+/[rsgp]\b", "restarts or shuts down the PC"),
            Rule(@"\b(takeown|icacls|cacls|set-acl)\b", "changes file permissions"),
            Rule(@"\bchkdsk(\.exe)?\b.*\s/[frxb]\b|\brepair-volume\b.*-(offlinescanandfix|spotfix)\b", "needs the drive locked or a restart to repair it"),
        };

        private static KeyValuePair<Regex, string> Rule(string pattern, string why)
        {
            return new KeyValuePair<Regex, string>(new Regex(pattern, RegexOptions.IgnoreCase), why);
        }

        /// <returns>Why the command is held back, or null when it may run.</returns>
        public static string WhyBlocked(string cmd)
        {
            string t = (cmd ?? string.Empty).Trim();
            foreach (var r in Rules)
            {
                if (r.Key.IsMatch(t)) { return r.Value; }
            }
            return null;
        }
    }
}
