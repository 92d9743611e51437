/*
 * Turns a finished scan into a report in two forms: an HTML page with its own inline styles and a
 * print button, and a plain-text summary. Both read the same ScanResult, namely its sorted issues,
 * health score, severity counts and the systemSummary section. Both mark an issue as fixed when
 * its Issue.Key is in the given set. Html passes every scan-derived string through E for HTML
 * encoding, while Text writes values as they are because it produces no markup. Neither method
 * keeps state, so they can be called in any order and any number of times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaldeTec
{
    internal static class ReportExport
    {
        /// <summary>
        /// Builds the page top to bottom in one StringBuilder: the head and CSS, then a header with
        /// computer name, OS, scan time and score, then the optional "You said" quote, the three
        /// severity counts, one card per issue in SortedIssues order, and the footer.
        /// </summary>
        public static string Html(ScanResult scan, HashSet<string> fixedKeys)
        {
            var issues = scan.SortedIssues;
            var score = scan.HealthScore;
            var sys = J.D(scan.Result, "systemSummary");
            // When the scan carries no computerName, this PC's Device.Name is used instead. A
            // missing osVersion becomes empty, and the header then leaves out both the OS and its
            // " · " separator.
            var name = J.S(sys, "computerName", Device.Name);
            var os = J.S(sys, "osVersion", string.Empty);
            var html = new StringBuilder();
            html.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">");
            // Dates use InvariantCulture so month names and the AM/PM marker come out in English
            // whatever the system locale is.
            html.Append("<title>TaldeTec report · ").Append(E(name)).Append(" · ").Append(scan.When.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)).Append("</title><style>");
            html.Append(":root{--navy:#0B1633;--blue:#1565FF;--muted:#64748B;--border:#E2E8F0;--red:#DC2626;--amber:#B45309;--green:#047857}");
            html.Append("*{box-sizing:border-box}body{margin:0;font-family:'Segoe UI',system-ui,sans-serif;color:var(--navy);background:#F4F7FC;line-height:1.5}");
            html.Append(".wrap{max-width:860px;margin:0 auto;padding:32px 24px}header{background:linear-gradient(135deg,#13224A,#0B1633);color:#fff;border-radius:14px;padding:24px 28px;display:flex;gap:24px;align-items:center}");
            html.Append("header h1{margin:0;font-size:24px}header p{margin:4px 0 0;color:#AFC0DE;font-size:14px}.score{margin-left:auto;text-align:center}.score b{display:block;font-size:40px;line-height:1}.score span{font-size:13px;color:#AFC0DE}");
            html.Append(".said{background:#E6F0FF;border-left:4px solid var(--blue);border-radius:8px;padding:10px 16px;margin:18px 0}.counts{display:flex;gap:12px;margin:18px 0}.counts div{flex:1;background:#fff;border:1px solid var(--border);border-radius:10px;padding:12px 16px}.counts b{font-size:20px;display:block}");
            // Each card sets --c and --bg inline, so this one rule colours every card's left
            // border and badge by severity.
            html.Append(".issue{background:#fff;border:1px solid var(--border);border-left:4px solid var(--c);border-radius:10px;padding:16px 20px;margin:12px 0;break-inside:avoid}.issue h3{margin:6px 0 4px;font-size:16px}.badge{display:inline-block;font-size:12px;font-weight:700;padding:2px 9px;border-radius:20px;background:var(--bg);color:var(--c)}");
            html.Append(".issue p{margin:6px 0;color:#334155;font-size:14px}ol{margin:6px 0 0;padding-left:20px;font-size:14px}code{display:block;background:#0A1228;color:#CFE0FF;border-radius:6px;padding:8px 10px;margin:6px 0;font:12px Consolas,monospace;white-space:pre-wrap;word-break:break-all}");
            html.Append(".meta{color:var(--muted);font-size:13px}footer{color:var(--muted);font-size:12px;margin-top:24px}.print{float:right;background:var(--blue);color:#fff;border:0;border-radius:8px;padding:8px 14px;font-weight:600;cursor:pointer}");
            // When printed, the button is hidden and the header keeps its dark background instead
            // of the browser dropping it.
            html.Append("@media print{body{background:#fff}.print{display:none}.wrap{padding:0}header{-webkit-print-color-adjust:exact;print-color-adjust:exact}}</style></head><body><div class=\"wrap\">");
            html.Append("<button class=\"print\" onclick=\"window.print()\">Print or save as PDF</button>");
            // This "created" time is the export time, not the scan time, so a report exported
            // later shows two different times.
            html.Append("<p class=\"meta\">TaldeTec report · created ").Append(E(DateTime.Now.ToString("MMMM d, yyyy 'at' h:mm tt", CultureInfo.InvariantCulture))).Append("</p>");
            html.Append("<header><div><h1>").Append(E(name)).Append("</h1><p>").Append(E(os.Length > 0 ? os + " · " : string.Empty)).Append("Scanned ")
                .Append(E(scan.When.ToString("MMMM d, yyyy 'at' h:mm tt", CultureInfo.InvariantCulture))).Append(scan.BasicMode ? " · basic scan" : scan.DaysBack == 30 ? " · deep scan (30 days)" : string.Empty).Append("</p></div><div class=\"score\"><b>").Append(score).Append("</b><span>PC health · ").Append(E(Health.Word(score))).Append("</span></div></header>");
            if (!string.IsNullOrWhiteSpace(scan.YouSaid)) html.Append("<div class=\"said\"><b>You said:</b> “").Append(E(scan.YouSaid)).Append("”</div>");
            // Counts for ranks 0, 1 and 2 use the same red, amber and blue as the issue badges
            // below.
            html.Append("<div class=\"counts\"><div><b style=\"color:var(--red)\">").Append(scan.Count(0)).Append("</b>Serious</div><div><b style=\"color:var(--amber)\">").Append(scan.Count(1)).Append("</b>Warnings</div><div><b style=\"color:var(--blue)\">").Append(scan.Count(2)).Append("</b>Tips</div></div>");
            if (issues.Count == 0) html.Append("<p>No problems were found.</p>");
            foreach (var i in issues)
            {
                var rank = Issue.Rank(i);
                // Rank 0 is red and rank 1 is amber. Every other rank falls through to blue and
                // the "Tip" label, so an unexpected rank renders as a tip.
                var color = rank == 0 ? "#DC2626" : rank == 1 ? "#B45309" : "#1565FF";
                var bg = rank == 0 ? "#FDECEC" : rank == 1 ? "#FEF3E2" : "#E6F0FF";
                html.Append("<div class=\"issue\" style=\"--c:").Append(color).Append(";--bg:").Append(bg).Append("\"><span class=\"badge\">").Append(rank == 0 ? "Serious" : rank == 1 ? "Warning" : "Tip").Append("</span> ");
                // A null fixedKeys means no issue is marked as fixed.
                if (fixedKeys != null && fixedKeys.Contains(Issue.Key(i))) html.Append("<span class=\"badge\" style=\"--c:#047857;--bg:#E3F7EF\">✓ Fixed</span> ");
                html.Append("<span class=\"meta\">").Append(E(Issue.Category(i))).Append("</span><h3>").Append(E(Issue.Title(i))).Append("</h3><p>").Append(E(J.S(i, "description", string.Empty))).Append("</p>");
                // The resolution strings become a numbered list, and the list is only written when
                // there is at least one step.
                var steps = J.Strings(i, "resolution");
                if (steps.Count > 0)
                {
                    html.Append("<ol>");
                    foreach (var s in steps) html.Append("<li>").Append(E(s)).Append("</li>");
                    html.Append("</ol>");
                }
                // All of a detailed step's commands are joined with newlines into one code block
                // under that step's title, and pre-wrap in the CSS keeps the line breaks.
                foreach (var st in J.A(J.D(i, "detailedResolution"), "steps"))
                {
                    var commands = J.Strings(st, "commands");
                    // Steps with no commands are left out entirely, including their titles.
                    if (commands.Count == 0) continue;
                    html.Append("<p><b>").Append(E(J.S(st, "title", string.Empty))).Append("</b></p><code>").Append(E(string.Join("\n", commands))).Append("</code>");
                }
                html.Append("</div>");
            }
            html.Append("<footer>Findings are likely causes, not certainties. Created by TaldeTec ").Append(AppInfo.Version).Append(" · taldetec.example</footer></div></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Writes the same header facts as Html as plain lines, then one block per issue such as
        /// "[SERIOUS] Disk full  (fixed)", followed by its description and numbered resolution
        /// steps. Detailed commands are not included.
        /// </summary>
        public static string Text(ScanResult scan, HashSet<string> fixedKeys)
        {
            var t = new StringBuilder();
            var sys = J.D(scan.Result, "systemSummary");
            t.AppendLine("TaldeTec report");
            t.AppendLine("PC: " + J.S(sys, "computerName", Device.Name) + "   " + J.S(sys, "osVersion", string.Empty));
            t.AppendLine("Scanned: " + scan.When.ToString("MMMM d, yyyy 'at' h:mm tt", CultureInfo.InvariantCulture));
            t.AppendLine("PC health: " + scan.HealthScore + " (" + Health.Word(scan.HealthScore) + ")");
            t.AppendLine("Serious: " + scan.Count(0) + "   Warnings: " + scan.Count(1) + "   Tips: " + scan.Count(2));
            if (!string.IsNullOrWhiteSpace(scan.YouSaid)) t.AppendLine("You said: " + scan.YouSaid);
            foreach (var i in scan.SortedIssues)
            {
                t.AppendLine();
                t.AppendLine("[" + (Issue.Rank(i) == 0 ? "SERIOUS" : Issue.Rank(i) == 1 ? "WARNING" : "TIP") + "] " + Issue.Title(i) + (fixedKeys != null && fixedKeys.Contains(Issue.Key(i)) ? "  (fixed)" : string.Empty));
                t.AppendLine(J.S(i, "description", string.Empty));
                // Numbering restarts for every issue, and the post-increment prints 1, 2, 3 and so
                // on.
                int n = 1;
                foreach (var s in J.Strings(i, "resolution")) t.AppendLine("  " + n++ + ". " + s);
            }
            t.AppendLine();
            t.AppendLine("Findings are likely causes, not certainties. TaldeTec 3.0.1 · taldetec.example");
            return t.ToString();
        }

        /// <summary>
        /// Every scan-derived string goes through this, and null renders as empty.
        /// </summary>
        private static string E(string s) { return System.Net.WebUtility.HtmlEncode(s ?? string.Empty); }
    }

    /// <summary>
    /// A plain holder for one reading of this PC's state, filled field by field by its caller.
    /// String fields start empty, and DiskName starts as "C:".
    /// </summary>
    internal class PcSnapshot
    {
        public string CpuName = string.Empty;
        /// <summary>
        /// A value of -1 means the CPU reading is unavailable, which keeps it apart from a real 0
        /// percent.
        /// </summary>
        public int CpuPercent = -1;            // -1 = unavailable
        public int Threads;
        /// <summary>
        /// Memory and disk sizes are kept as gigabytes in doubles, so fractional values such as 7.8
        /// survive.
        /// </summary>
        public double MemUsedGb, MemTotalGb;
        public double DiskUsedGb, DiskTotalGb;
        public string DiskName = "C:";
        public string DiskKind = string.Empty, DiskHealth = string.Empty;
        public string OsName = string.Empty, OsBuild = string.Empty;
        public TimeSpan Uptime;
        public string Antivirus = string.Empty;
        /// <summary>
        /// A null value means the state could not be determined, which is different from false.
        /// </summary>
        public bool? Defender, Firewall, SecureBoot, RebootPending;
        public bool Online;
        public string NetworkKind = string.Empty;
        public string TopProcess = string.Empty;
        public double TopProcessGb;
    }
}
