/*
 * Builds the history page (score chart, filtered list, scan compare) and the home page of the main
 * window. FillChart merges scored scans from SafeHistory with website scans that
 * LoadWebsiteHistory fetches once per session, skipping duplicates, then groups them by day within
 * the chosen range and pins the chart's time axis. FillHistory rebuilds the list from scratch, and
 * each row opens either a saved scan in the results view or a fix log. ShowHome assembles the hero
 * card, four live tiles, system info lines and recent activity, then starts live updates. Fields
 * such as last, websiteScans, historyRange and homeDraft carry state between these builders and
 * later refreshes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>The shell: top bar + sidebar + scrolling content, and every
    /// page the user sees.</summary>
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds every chart series from the current history, range and website scans, then
        /// updates the headline value and change label.
        /// </summary>
        private void FillChart()
        {
            // The chart exists only while the history page is built, so a call from elsewhere (for
            // example the website fetch callback) must not touch a disposed control.
            if (chart == null || chart.IsDisposed) return;
            var all = SafeHistory();
            // A negative score marks a scan with no usable score, so such scans never reach the
            // chart.
            var map = all.Where(x => x.Kind == "scan" && x.Score >= 0)
                .Select(x => new KeyValuePair<DateTime, int>(x.When, x.Score)).ToList();
            // Website scans whose analysis ID already appears locally are dropped, so one scan
            // stored both places is plotted once.
            var localIds = new HashSet<string>(all.Where(x => x.AnalysisId.Length > 0).Select(x => x.AnalysisId));
            map.AddRange(websiteScans
                .Where(w => !localIds.Contains(w.AnalysisId))
                .Select(w => new KeyValuePair<DateTime, int>(w.When, w.Score)));
            var now = DateTime.Now;
            // historyRange 0 keeps the last 30 days and 1 the last 90; any other value keeps
            // everything.
            DateTime cutoff = historyRange == 0 ? now.AddDays(-30) :
                historyRange == 1 ? now.AddDays(-90) : DateTime.MinValue;
            // One group per calendar date, oldest first; every per-day series below is built from
            // this same list, so their indexes line up.
            var byDay = map
                .Where(x => x.Key >= cutoff)
                .GroupBy(x => x.Key.Date)
                .OrderBy(g => g.Key)
                .ToList();
            // Each day's point is the latest scan's score, placed at noon. Example: scans at 09:00
            // scoring 60 and 17:00 scoring 72 give a noon point of 72, Count 2, Min 60, Max 72,
            // Time 17:00.
            chart.Points = byDay
                .Select(g => new KeyValuePair<DateTime, int>(g.Key.AddHours(12), g.OrderBy(x => x.Key).Last().Value))
                .ToList();
            // Bands describe "check again"/"get it checked out", which is
            // guidance about a specific scan, not a daily average.
            chart.Counts = byDay.Select(g => g.Count()).ToList();
            chart.Mins = byDay.Select(g => g.Min(x => x.Value)).ToList();
            chart.Maxs = byDay.Select(g => g.Max(x => x.Value)).ToList();
            chart.Times = byDay.Select(g => g.Max(x => x.Key)).ToList();
            // Fixes recorded as fixed become one noon marker per day, however many happened that
            // day.
            chart.Fixes = all.Where(x => x.Kind == "fix" && x.Outcome == "fixed" && x.When >= cutoff)
                .Select(x => x.When.Date.AddHours(12)).Distinct().ToList();
            // Pin the time axis to the range itself: the picker claims a period,
            // and the scans should sit where that period puts them. Without this
            // the axis fits to the scans, and switching the range looks like it
            // did nothing.
            var first = byDay.Count > 0 ? byDay[0].Key : now.Date.AddDays(-6);
            // With no scans the axis falls back to the week ending today.
            var last = byDay.Count > 0 ? byDay[byDay.Count - 1].Key : now.Date;
            // The axis always spans at least six days; a single scan day D gives first = D−6, last
            // = D.
            if ((last - first).TotalDays < 6) first = last.AddDays(-6);
            // Padding is 4% of the span but never under half a day: a 6-day span pads 0.5 days
            // each side, a 90-day span 3.6 days.
            double pad = Math.Max(0.5, (last - first).TotalDays * 0.04);
            chart.From = first.AddHours(12).AddDays(-pad);
            chart.To = last.AddHours(12).AddDays(pad);
            chart.Invalidate();
            // The change label compares the latest point with the first point inside the range,
            // not with the previous scan.
            if (chart.Points.Count > 0)
            {
                var latest = chart.Points[chart.Points.Count - 1];
                chartValue.Text = latest.Value.ToString();
                int diff = latest.Value - chart.Points[0].Value;
                // With one point the label is the health word; otherwise first 60 and latest 72
                // give "▲ 12 since" plus the first point's short date.
                chartDelta.Text = chart.Points.Count < 2 ? Health.Word(latest.Value) :
                    diff == 0 ? "no change since " + chart.Points[0].Key.ToString("MMM d") :
                    (diff > 0 ? "▲ " : "▼ ") + Math.Abs(diff) + " since " + chart.Points[0].Key.ToString("MMM d");
                // A rise or no change shows green, a drop red; a single point takes the colour of
                // its health band.
                chartDelta.ForeColor = chart.Points.Count < 2 ? UI.HealthColor(latest.Value) :
                    diff >= 0 ? UI.C.Green : UI.C.Red;
            }
            else
            {
                // An empty range shows a dash and clears the change label.
                chartValue.Text = "—";
                chartDelta.Text = string.Empty;
            }
            Relayout();
        }

        /// <summary>
        /// Fetches the account's scan history from the website at most once per session, and only
        /// when signed in.
        /// </summary>
        private void LoadWebsiteHistory()
        {
            if (!signedIn || websiteHistoryLoaded) return;
            // The flag is set before the request starts, so repeated visits to the page don't
            // start another fetch while one is running.
            websiteHistoryLoaded = true;
            Bg(() => Api.Call("GET", "/api/app/history", null, 20, true),
            (ApiResult r) =>
            {
                if (!r.Ok) return;
                // An object body may hold scans under items, history and analyses, and all three
                // are concatenated; any other body is wrapped under key "x" so J.A can read it as
                // a plain array.
                var source = r.Body is IDictionary<string, object> cloud
                    ? J.A(cloud, "items").Concat(J.A(cloud, "history")).Concat(J.A(cloud, "analyses")).ToList()
                    : J.A(Api.Body(new object[] { "x", r.Body }), "x");
                var parsed = new List<HistoryItem>();
                foreach (var item in source)
                {
                    // Entries without a readable createdAt are skipped, since the chart places
                    // points by time.
                    var when = J.Date(item, "createdAt");
                    if (when == null) continue;
                    // A missing healthScore reads as -1, and the score is then derived from the
                    // critical, warning and info counts.
                    int score = J.I(item, "healthScore", -1);
                    if (score < 0) score = Health.FromCounts(J.I(item, "critical"), J.I(item, "warning"), J.I(item, "info"));
                    parsed.Add(new HistoryItem { Kind = "scan", When = when.Value, Score = score,
                        AnalysisId = J.S(item, "analysisId"), FromWebsite = true });
                }
                // The whole list is replaced each time, and the chart only redraws if the history
                // page is what the user is looking at.
                websiteScans = parsed;
                if (current == "history") FillChart();
            });
        }

        /// <summary>
        /// Rebuilds the history list from the type filter and search text, keeping at most the
        /// first 80 matches in SafeHistory order.
        /// </summary>
        private void FillHistory()
        {
            if (historyList == null || historyList.IsDisposed) return;
            // historyFilter 0 shows everything, 1 only scans and any other value only fixes;
            // search is a case-insensitive substring match over title plus detail.
            string q = (historySearch ?? "").Trim();
            var items = SafeHistory()
                .Where(x => historyFilter == 0 || (historyFilter == 1 ? x.Kind == "scan" : x.Kind == "fix"))
                .Where(x => q.Length == 0 || ((x.Title ?? "") + " " + (x.Detail ?? ""))
                    .IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .Take(80)
                .ToList();
            // Layout is suspended while every row is replaced, so the panel arranges itself once
            // at the end.
            historyList.SuspendLayout();
            // Dispose as well as remove, so the replaced rows don't leak.
            foreach (Control c in historyList.Controls.Cast<Control>().ToList()) { historyList.Controls.Remove(c); c.Dispose(); }
            // With no rows, the message depends on whether a search is active, quoting the search
            // text if so.
            if (items.Count == 0)
            {
                var empty = historyList.Add(new Card { Padding = new Padding(UI.P(22), UI.P(18), UI.P(22), UI.P(18)) });
                empty.Add(UI.L(q.Length > 0 ? "Nothing matches “" + q + "”." :
                "Nothing here yet. Your scans and fixes will appear here.", 10, false, UI.Muted));
            }
            foreach (var it in items) historyList.Add(HistoryRow(it));
            historyList.ResumeLayout(true);
            Relayout();
        }

        /// <summary>
        /// Makes one history row: kind badge, title cut to 100 characters, detail cut to 150,
        /// relative time, and a button whose action depends on the kind.
        /// </summary>
        private Card HistoryRow(HistoryItem it)
        {
            var badge = KindBadge(it);
            // The card's accent stripe reuses the badge's foreground colour, so row and badge
            // always match.
            var card = new Card { Accent = badge.Fore, Padding = new Padding(UI.P(20), UI.P(12), UI.P(18), UI.P(12)) };
            var row = new Row { Gap = UI.P(14) };
            row.Add(badge);
            var text = new Stack { Gap = UI.P(2) };
            text.Add(UI.LS(Widgets.Trunc(it.Title, 100), 10));
            text.Add(UI.L(Widgets.Trunc(it.Detail, 150), 8.5f, false, UI.Muted));
            row.Add(Layouts.Flex(text));
            row.Add(UI.L(Widgets.Ago(it.When), 8.5f, false, UI.Muted));
            var view = row.Add(new Btn(it.Kind == "fix" ? "View log" : "Open", Btn.Kind.Secondary, null));
            view.Click += (s, e) =>
            {
                if (it.Kind == "scan")
                {
                    // A scan entry is loaded back into last, and the results filter, search and
                    // selection are reset so state left from the previous result doesn't apply to
                    // this one.
                    var r = History.LoadScan(it);
                    if (r == null) { ShowError("This entry couldn't be read."); return; }
                    last = r;
                    resultsFilter = 0;
                    resultsSearch = "";
                    selectedKeys.Clear();
                    UpdateNavCounts();
                    ShowResults();
                }
                else
                {
                    // A fix entry is read from its file and shown as numbered commands then the
                    // log; commands ["a","b"] become "1. a" and "2. b".
                    var f = History.Load(it.File);
                    if (f == null) { ShowError("This entry couldn't be read."); return; }
                    string log = "Commands:\r\n" + string.Join("\r\n",
                        J.Strings(f, "commands").Select((x, i) => (i + 1) + ". " + x)) +
                        "\r\n\r\n" + J.S(f, "log");
                    using (var d = new TextDialog("Fix log", J.S(f, "title") + " — " + J.S(f, "outcome"), log)) d.ShowDialog(this);
                }
            };
            card.Add(row);
            return card;
        }

        private void CompareScans()
        {
            // Every scan entry counts here, including ones with no score; comparing needs at least
            // two.
            var scans = SafeHistory().Where(x => x.Kind == "scan").ToList();
            if (scans.Count < 2)
            {
                ShowInfo("Compare needs at least two scans. Scan again after a fix to see what changed.");
                return;
            }
            using (var d = new CompareDialog(scans)) d.ShowDialog(this);
        }

        // ========================================================== Home
        private void ShowHome()
        {
            // Hours before 5 still count as evening, so 03:00 greets "Good evening".
            int hour = DateTime.Now.Hour;
            string greeting = hour < 5 ? "Good evening" : hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
            // The connection badge starts as a placeholder and is passed to RefreshHomeStatus
            // right after the page is created.
            homeStatus = new Badge("Checking connection…", UI.Muted, UI.C.GraySoft, null, 8.5f);
            var root = NewPage("home", "home", greeting,
                "Let's find out what's wrong with your PC.", homeStatus);
            RefreshHomeStatus();

            // hero
            root.Add(HeroCard());

            // live tiles
            var banner = new Row { Gap = UI.P(8) };
            banner.Add(UI.Kicker("This PC right now"));
            banner.Add(Layouts.Filler());
            banner.Add(UI.L("Live · read on this PC, never uploaded", 8.5f, false, UI.Muted));
            root.Add(banner);

            // Each Tile returns its value and sub labels through out parameters stored in fields,
            // and its extra callback adds the tile's own widget (sparkline, bar or hidden note)
            // between them.
            var grid = new Grid { Columns = 4, Gap = UI.P(14) };
            grid.Add(Tile("cpu", UI.C.Link, UI.C.BlueSoft, "Processor",
                out cpuValue, out cpuSub, extra: t => cpuSpark = t.Add(new Sparkline())));
            grid.Add(Tile("memory", UI.C.Violet, UI.C.VioletSoft, "Memory",
                out memValue, out memSub, extra: t => memBar = t.Add(new Bar(6) { Fill = UI.C.Violet })));
            grid.Add(Tile("disk", UI.C.Green, UI.C.GreenSoft, "Disk " + pc.DiskName,
                out diskValue, out diskSub, extra: t => diskBar = t.Add(new Bar(6))));
            grid.Add(Tile("restore", UI.C.Amber, UI.C.AmberSoft, "Uptime",
                out upValue, out upSub, extra: t =>
                {
                    // The uptime note starts hidden and has no text yet.
                    upNote = t.Add(UI.LS(string.Empty, 8.5f, UI.C.Amber));
                    upNote.Visible = false;
                }));
            root.Add(grid);

            // The system card gets 1.3 parts of the width and recent activity 1 part.
            var lower = new Grid { Columns = 2, Gap = UI.P(14), Weights = new[] { 1.3f, 1f } };
            var sys = lower.Add(new Card { Padding = new Padding(UI.P(20), UI.P(6), UI.P(20), UI.P(6)), Gap = 0 });
            osLine = sys.Add(Widgets.InfoLine("windows", UI.C.Link, UI.C.BlueSoft, "Windows", "Checking…",
                new Badge("…", UI.Muted, UI.C.GraySoft, null, 8)));
            sys.Add(new Divider());
            secLine = sys.Add(Widgets.InfoLine("shield", UI.C.Green, UI.C.GreenSoft, "Security", "Checking…",
                new Badge("…", UI.Muted, UI.C.GraySoft, null, 8)));
            sys.Add(new Divider());
            netLine = sys.Add(Widgets.InfoLine("wifi", UI.C.Link, UI.C.BlueSoft, "Network", "Checking…",
                new Badge("…", UI.Muted, UI.C.GraySoft, null, 8)));

            lower.Add(RecentActivity());
            root.Add(lower);

            var foot = new Row { Gap = UI.P(10) };
            foot.Add(Layouts.Flex(UI.L("Version 3.0.1 · Signed by Jordan Reeve" +
                (Demo.On ? " · DEMO MODE" : string.Empty), 8.5f, false, UI.Muted)));
            // The sign-in link is offered only to users who aren't signed in.
            if (!signedIn)
            {
                foot.Add(UI.L("Already paid?", 8.5f, false, UI.Muted));
                var signIn = foot.Add(new Btn("Sign in", Btn.Kind.Ghost, null));
                signIn.Click += (s, e) => ShowSignIn();
            }
            root.Add(foot);
            // The page is finished before the tiles and info lines are filled and the live timer
            // starts, so those updates find their controls in place.
            EndPage();
            UpdateLiveTiles();
            UpdateStaticLines();
            StartLiveTimer();
        }

        /// <summary>
        /// Builds the navy hero: plan badge, issue box with example chips, scan button with
        /// optional depth picker, and the score ring for the last scan.
        /// </summary>
        private Card HeroCard()
        {
            var hero = new Card { Hero = true, Radius = 16, Padding = new Padding(UI.P(30), UI.P(24), UI.P(30), UI.P(24)) };
            var row = new Row { Gap = UI.P(30) };

            var left = new Stack { Gap = UI.P(9) };
            // Paid users see their plan label; everyone else sees the free scan badge.
            if (Paid)
                left.Add(new Badge("★  " + me.PlanLabel + " · fixes included",
                    Palette.Hex("FDE68A"), Palette.Hex("3B3418"), null, 8f));
            else
                left.Add(new Badge("●  Free scan — no account needed",
                    Palette.Hex("BFD6FF"), Palette.Hex("1E3A7A"), null, 8f));
            left.Add(UI.L("Scan your PC in a few minutes", 17, true, Color.White));
            left.Add(UI.L("We check crash logs, drivers, disk health, startup apps and security " +
                "settings, then explain what we find in plain English. Nothing changes without your approval.",
                10, false, UI.C.NavyText));

            var issueRow = new Row { Gap = UI.P(6), Padding = new Padding(0, UI.P(4), 0, 0) };
            issueRow.Add(UI.LS("What's going on?", 9.5f, Color.White));
            issueRow.Add(Layouts.Flex(UI.L("(optional)", 9.5f, false, UI.C.NavyText)));
            left.Add(issueRow);

            // The issue box is capped at config.IssueMaxChars and shows an "n / max" counter; its
            // text is kept in homeDraft, so rebuilding the home page restores what was typed.
            int max = config.IssueMaxChars;
            var input = new InputBox("e.g. My PC freezes when I open games", onNavy: true);
            input.Box.MaxLength = max;
            input.Box.Text = homeDraft;
            input.SetRight(input.Box.Text.Length + " / " + max);
            input.Box.TextChanged += (s, e) =>
            {
                homeDraft = input.Box.Text;
                input.SetRight(input.Box.Text.Length + " / " + max);
            };
            left.Add(input);

            var chips = new Row { Gap = UI.P(6) };
            chips.Add(UI.L("Common:", 8.5f, false, UI.C.NavyText));
            foreach (string issue in new[] { "Running slow", "Blue screen", "Freezing", "Wi-Fi drops", "Slow startup" })
            {
                string chip = issue;
                var b = chips.Add(Btn.Chip(issue));
                b.Click += (s, e) =>
                {
                    // A chip replaces the box text, which also updates homeDraft and the counter
                    // through TextChanged, then puts the caret at the end.
                    input.Box.Text = chip;
                    input.Box.Focus();
                    input.Box.SelectionStart = input.Box.Text.Length;
                };
            }
            left.Add(chips);
            left.Add(UI.L("Don't type passwords or personal info. Describing the problem helps us put " +
                "matching findings first.", 8.5f, false, UI.C.NavyMuted));

            var actions = new Row { Gap = UI.P(16), Padding = new Padding(0, UI.P(8), 0, 0) };
            var scan = actions.Add(new Btn("Scan my PC", Btn.Kind.Primary, "play", true));
            Segmented depth = null;
            // The depth picker exists only when the daysBack feature is on; it starts from
            // depthChoice if that was set (≥ 0), else from the saved setting, with 30 days mapping
            // to index 1 and anything else to 0.
            if (config.Feature("daysBack"))
            {
                depth = actions.Add(new Segmented(new[] { "Full scan · 7 days", "Deep · 30 days" }) { OnNavy = true });
                depth.Selected = (depthChoice >= 0 ? depthChoice : Settings.Current.DaysBack) == 30 ? 1 : 0;
                depth.Changed += i => depthChoice = i == 1 ? 30 : 7;
            }
            actions.Add(Layouts.Flex(UI.L("Windows asks for permission once so we can read system logs.",
                8.5f, false, UI.C.NavyMuted)));
            // A scan looks back 30 days only when the picker shows Deep; otherwise, and when there
            // is no picker, it uses 7.
            scan.Click += (s, e) => StartScan(input.Box.Text.Trim(), depth != null && depth.Selected == 1 ? 30 : 7);
            // Enter in the issue box starts the scan, and the key press is suppressed so it
            // doesn't reach the text box.
            input.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; scan.PerformClick(); } };
            left.Add(actions);

            row.Add(Layouts.Flex(left));

            // Score panel
            var panel = new Stack { Gap = UI.P(8), Width = UI.P(190) };
            panel.Tag = "natural";
            var ring = new Ring(170) { Track = Palette.Hex("1E3A7A"), TextColor = Color.White,
                                       SubColor = UI.C.NavyText, Thickness = 11 };
            var note = UI.L(string.Empty, 8.5f, false, UI.C.NavyText);
            note.TextAlign = ContentAlignment.MiddleCenter;
            // With a previous scan the ring shows its score in that score's band colour, plus the
            // scan date and the change from the scan before it.
            if (last != null)
            {
                int score = last.HealthScore;
                ring.Value = score;
                ring.Bar = HealthOnNavy(score);
                ring.Center = score.ToString();
                ring.Sub = "PC health";
                ring.CenterSize = 26;
                // Delta's leading spaces and dot separator are trimmed, so " · ▲ 5 since …"
                // becomes "▲ 5 since …" on its own line.
                string change = Delta(score).TrimStart(' ', '·').Trim();
                note.Text = "Last scan " + last.When.ToString("MMM d") + (change.Length > 0 ? "\n" + change : string.Empty);
            }
            else
            {
                ring.Center = "—";
                ring.Sub = "Not scanned yet";
                ring.CenterSize = 22;
                note.Text = "Your score appears after the first scan";
            }
            var heroRing = new Row { Center = true };
            heroRing.Add(ring);
            panel.Add(heroRing);
            panel.Add(note);
            panel.PerformLayout();
            row.Add(panel);

            hero.Add(row);
            return hero;
        }

        /// <summary>
        /// Gives each health band a colour readable on the navy hero: band 0 and band 1 get their
        /// own colours, and every other band shares the last.
        /// </summary>
        private static Color HealthOnNavy(int score)
        {
            switch (Health.Band(score))
            {
                case 0: return Palette.Hex("34D399");
                case 1: return Palette.Hex("F59E0B");
                default: return Palette.Hex("F87171");
            }
        }

        /// <summary>
        /// Finds the newest scored scan more than one second older than last, which leaves out
        /// last's own history entry, and formats the score change since then; it returns empty if
        /// there is none and needs last to be set.
        /// </summary>
        private string Delta(int score)
        {
            var previous = SafeHistory()
                .Where(x => x.Kind == "scan" && x.When < last.When.AddSeconds(-1) && x.Score >= 0)
                .OrderByDescending(x => x.When).FirstOrDefault();
            if (previous == null) return string.Empty;
            // Example: score 72 with a previous 67 gives " · ▲ 5 since" plus that scan's date;
            // equal scores give " · same as" plus the date.
            int diff = score - previous.Score;
            return diff == 0 ? " · same as " + previous.When.ToString("MMM d") :
                " · " + (diff > 0 ? "▲ " : "▼ ") + Math.Abs(diff) + " since " + previous.When.ToString("MMM d");
        }

        /// <summary>
        /// Lays out a tile as icon and title, a large value starting as a dash, the caller's extra
        /// widget, then an empty sub line, with the two labels handed back for later updates.
        /// </summary>
        private Card Tile(string icon, Color fore, Color back, string title,
                                  out Label value, out Label sub, Action<Card> extra)
        {
            var t = new Card { Padding = new Padding(UI.P(16), UI.P(14), UI.P(16), UI.P(14)), Gap = UI.P(6) };
            var head = new Row { Gap = UI.P(9) };
            head.Add(new IconBox(icon, fore, back, 28));
            head.Add(Layouts.Flex(UI.LS(title, 9, UI.Muted)));
            t.Add(head);
            value = t.Add(UI.L("—", 15, true));
            extra(t);
            sub = t.Add(UI.L(string.Empty, 8.5f, false, UI.Muted));
            return t;
        }
    }
}
