using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TaldeTec
{
    /// <summary>One row of history: a saved scan or fix from this PC, or a scan from the website.</summary>
    internal class HistoryItem
    {
        /// <summary>"scan" or "fix".</summary>
        public string Kind = string.Empty;
        public string Title = string.Empty, Detail = string.Empty, AnalysisId = string.Empty, Outcome = string.Empty;
        /// <summary>The entry's file; null for a website scan.</summary>
        public string File;
        public DateTime When;
        /// <summary>The health score of a scan; -1 when unknown.</summary>
        public int Score = -1;
        /// <summary>For a fix: the keys of the findings it fully fixed.</summary>
        public List<string> FixedKeys = new List<string>();
        public bool FromWebsite;
    }

    /// <summary>
    /// Scans and fixes kept on this PC, one JSON file each in the history folder. File names start
    /// with the kind and the entry's local time (scan-20250314-091502-123.json), so they sort by
    /// time and the folder reads sensibly when opened.
    /// </summary>
    internal static class History
    {
        private const string Stamp = "yyyyMMdd-HHmmss-fff";

        private static readonly object Gate = new object();

        /// <summary>
        /// Entries already read, by path, with the file's size and write time when read. Pages
        /// list up to 200 entries on every build; scan files hold the whole analysis, so each is
        /// parsed once and again only when it changes. A null item marks an unreadable file.
        /// Callers get the cached items and must not change them.
        /// </summary>
        private static readonly Dictionary<string, Tuple<long, DateTime, HistoryItem>> Cache =
            new Dictionary<string, Tuple<long, DateTime, HistoryItem>>(StringComparer.OrdinalIgnoreCase);

        private static string Dir { get { return AppInfo.Sub("history"); } }

        /// <summary>At most n entries, newest first. Files that can't be read are left out.</summary>
        public static List<HistoryItem> List(int n)
        {
            var items = new List<HistoryItem>();
            foreach (FileInfo f in Files())
            {
                if (items.Count >= n) break;
                HistoryItem it = Read(f);
                if (it != null) items.Add(it);
            }
            return items.OrderByDescending(x => x.When).ToList();
        }

        /// <summary>
        /// The saved scan behind a history row, or null when its file can't be read or holds no
        /// analysis.
        /// </summary>
        public static ScanResult LoadScan(HistoryItem item)
        {
            if (item == null) return null;
            var o = Load(item.File);
            if (o == null || J.S(o, "kind") != "scan" || !(J.Get(o, "response") is IDictionary<string, object>)) return null;
            return new ScanResult
            {
                Response = J.Get(o, "response"),
                YouSaid = J.S(o, "youSaid"),
                When = J.Date(o, "when") ?? item.When,
                BasicMode = J.B(o, "basicMode"),
                DaysBack = J.I(o, "daysBack", 7),
                File = item.File,
            };
        }

        /// <summary>An entry's whole JSON object (a fix's commands and log), or null if unreadable.</summary>
        public static object Load(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            try { return J.Parse(System.IO.File.ReadAllText(file)) as IDictionary<string, object>; }
            catch (Exception e) { Log.Error(e, "read history entry"); return null; }
        }

        /// <summary>Saves a scan's analysis with how it was run, and sets scan.File.</summary>
        public static void SaveScan(ScanResult scan)
        {
            List<object> issues = scan.Issues;
            var parts = new List<string>();
            int score = scan.Result != null ? scan.HealthScore : -1;
            if (score >= 0) parts.Add("Health " + score + " · " + Health.Word(score));
            if (!string.IsNullOrWhiteSpace(scan.YouSaid)) parts.Add("You said “" + scan.YouSaid.Trim() + "”");
            if (scan.BasicMode) parts.Add("Basic scan without administrator rights");
            if (scan.DaysBack != 7) parts.Add("Looked back " + scan.DaysBack + " days");
            var o = Entry("scan", scan.When,
                "Scan · " + (issues.Count == 0 ? "no findings" : Widgets.Plural(issues.Count, "finding")),
                string.Join(" · ", parts), score, scan.AnalysisId);
            o["youSaid"] = scan.YouSaid ?? string.Empty;
            o["basicMode"] = scan.BasicMode;
            o["daysBack"] = scan.DaysBack;
            // The response goes last so the list fields stay at the top of the file.
            o["response"] = scan.Response;
            scan.File = Write("scan", scan.When, o);
        }

        /// <summary>
        /// Saves a fix run. fixedKeys holds only the findings whose every step finished, whatever
        /// the run's overall outcome ("fixed", "partial", "cancelled" or "failed").
        /// </summary>
        public static void SaveFix(string title, string summary, string outcome, List<string> commands, string log, List<string> fixedKeys, string analysisId)
        {
            DateTime when = DateTime.Now;
            var o = Entry("fix", when, title, summary, -1, analysisId);
            o["outcome"] = outcome ?? string.Empty;
            o["fixedKeys"] = (fixedKeys ?? new List<string>()).ToArray();
            o["commands"] = (commands ?? new List<string>()).ToArray();
            o["log"] = log ?? string.Empty;
            Write("fix", when, o);
        }

        /// <summary>
        /// Keys of the findings fixed after the given time. A partial or cancelled run still
        /// counts for the findings it fully fixed, since only those are in its FixedKeys.
        /// </summary>
        public static HashSet<string> FixedSince(DateTime when)
        {
            var keys = new HashSet<string>();
            foreach (HistoryItem it in List(int.MaxValue).Where(x => x.Kind == "fix" && x.When > when))
                keys.UnionWith(it.FixedKeys);
            return keys;
        }

        /// <summary>Deletes entries older than the given number of days; 0 keeps everything.</summary>
        public static void Prune(int days)
        {
            if (days <= 0) return;
            DateTime cutoff = DateTime.Now.AddDays(-days);
            foreach (HistoryItem it in List(int.MaxValue).Where(x => x.When < cutoff))
                System.IO.File.Delete(it.File);
        }

        public static void Clear()
        {
            foreach (FileInfo f in new DirectoryInfo(Dir).GetFiles("*", SearchOption.AllDirectories)) f.Delete();
            lock (Gate) Cache.Clear();
        }

        /// <summary>What the history folder takes on disk.</summary>
        public static long SizeBytes()
        {
            return new DirectoryInfo(Dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        /// <summary>The fields every entry starts with, the ones a history row shows.</summary>
        private static Dictionary<string, object> Entry(string kind, DateTime when, string title, string detail, int score, string analysisId)
        {
            return new Dictionary<string, object>
            {
                { "kind", kind },
                // Round-trip form with the offset, so the entry reads back as the same local time.
                { "when", Local(when).ToString("o", CultureInfo.InvariantCulture) },
                { "title", title ?? string.Empty },
                { "detail", detail ?? string.Empty },
                { "score", score },
                { "analysisId", analysisId ?? string.Empty },
            };
        }

        /// <summary>
        /// Writes a new entry file and returns its path. A name already taken gets a suffix, so an
        /// unlocked scan re-saved with its original time never replaces the file that is deleted
        /// after it.
        /// </summary>
        private static string Write(string kind, DateTime when, Dictionary<string, object> o)
        {
            string text = J.Write(o);
            string stem = Path.Combine(Dir, kind + "-" + Local(when).ToString(Stamp, CultureInfo.InvariantCulture));
            for (int i = 0; ; i++)
            {
                string path = stem + (i == 0 ? string.Empty : "-" + i) + ".json";
                if (System.IO.File.Exists(path)) continue;
                try
                {
                    // CreateNew fails if another save took the name in the meantime.
                    using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                    using (var w = new StreamWriter(fs))
                        w.Write(text);
                    return path;
                }
                catch (IOException) when (System.IO.File.Exists(path)) { }
            }
        }

        private static DateTime Local(DateTime when)
        {
            return when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;
        }

        /// <summary>Entry files, newest name first (names sort by time after the kind).</summary>
        private static IEnumerable<FileInfo> Files()
        {
            return new DirectoryInfo(Dir).GetFiles("*.json")
                .Where(f => f.Name.StartsWith("scan-", StringComparison.Ordinal) || f.Name.StartsWith("fix-", StringComparison.Ordinal))
                .OrderByDescending(f => Path.GetFileNameWithoutExtension(f.Name).Substring(f.Name.IndexOf('-') + 1), StringComparer.Ordinal);
        }

        /// <summary>The row for one entry file, from the cache when the file hasn't changed.</summary>
        private static HistoryItem Read(FileInfo f)
        {
            Tuple<long, DateTime, HistoryItem> hit;
            lock (Gate)
            {
                if (Cache.TryGetValue(f.FullName, out hit) && hit.Item1 == f.Length && hit.Item2 == f.LastWriteTimeUtc)
                    return hit.Item3;
            }
            object o = Load(f.FullName);
            DateTime? when = J.Date(o, "when");
            string kind = J.S(o, "kind");
            HistoryItem it = null;
            if (when != null && (kind == "scan" || kind == "fix"))
            {
                it = new HistoryItem
                {
                    Kind = kind,
                    When = when.Value,
                    Title = J.S(o, "title"),
                    Detail = J.S(o, "detail"),
                    Score = J.I(o, "score", -1),
                    AnalysisId = J.S(o, "analysisId"),
                    Outcome = J.S(o, "outcome"),
                    FixedKeys = J.Strings(o, "fixedKeys"),
                    File = f.FullName,
                };
            }
            lock (Gate) Cache[f.FullName] = Tuple.Create(f.Length, f.LastWriteTimeUtc, it);
            return it;
        }
    }
}
