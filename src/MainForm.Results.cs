/*
 * Builds the scan results page and the form-level plumbing around it: thread marshalling, message
 * boxes, keyboard shortcuts, closing and links opened from the website. ShowResults rebuilds the
 * whole page from the scan in `last`. The filter tabs and search box then rebuild only the issue
 * list, through FillIssues, which reads `resultsFilter` and `resultsSearch`. Each IssueRow picks
 * its buttons from ResultsPaid, the issue's FixPlan and the set from FixedKeys. That set is cached
 * per scan time and `historyVersion`, so HistoryChanged must be called after history changes.
 * HandleOpenLink swaps in a matching scan, resets the filter, search and selection, and may start
 * a fix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaldeTec
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Sizes the action card to the content width minus a scaled 34-pixel margin on each side,
        /// with a floor of 300. If UI.P returns its input and the content is 1000 wide, the card is
        /// 932 wide at x = 34. PerformLayout runs before Height is read, so the bar grows or
        /// shrinks with the card's new height plus 18.
        /// </summary>
        private void LayoutActionBar()
        {
            if (actionCard == null) return;
            var m = UI.P(34);
            actionCard.Width = Math.Max(UI.P(300), content.ClientSize.Width - m * 2);
            actionCard.PerformLayout();
            actionCard.Location = new Point(m, UI.P(6));
            actionBar.Height = actionCard.Height + UI.P(18);
        }

        /// <summary>
        /// Can be called more than once safely. After the first call `actionCard` is null, and
        /// LayoutActionBar then returns early until a new card is assigned.
        /// </summary>
        private void HideActionBar()
        {
            actionBar.Visible = false;
            if (actionCard != null)
            {
                actionBar.Controls.Remove(actionCard);
                actionCard.Dispose();
                actionCard = null;
            }
        }

        /// <summary>
        /// Runs `work` on a pool task and delivers the outcome on the UI thread. An exception from
        /// `work` is caught, logged and shown as a message box, and `done` is not called. Otherwise
        /// `done` gets the value. Nothing runs at all once the form is disposed.
        /// </summary>
        private void Bg<T>(Func<T> work, Action<T> done)
        {
            Task.Factory.StartNew(() =>
            {
                T value = default(T);
                Exception err = null;
                try { value = work(); } catch (Exception e) { err = e; }
                // BeginInvoke on a disposed form throws. This check covers the usual case, and the
                // catch below covers the form closing just after it.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        // Checked again because the form can close between posting the delegate
                        // and the UI thread running it.
                        if (IsDisposed) return;
                        if (err != null) { Log.Error(err, "background"); ShowError(err.Message); }
                        else done(value);
                    }));
                }
                catch (InvalidOperationException) { /* form closed between the check and the invoke */ }
            });
        }

        /// <summary>Marshal onto the UI thread. Safe to call from anywhere, and quietly
        /// does nothing if the window is closing.</summary>
        private void Ui(Action a)
        {
            // On the UI thread the action runs at once and synchronously. From any other thread it
            // is only posted, so the caller does not wait for it.
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch (InvalidOperationException) { } // window closed while we were waiting
        }

        private void ShowError(string msg)
        {
            MessageBox.Show(this, msg, "TaldeTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void ShowInfo(string msg)
        {
            MessageBox.Show(this, msg, "TaldeTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// No is the default button, so pressing Enter does not confirm. Only an explicit Yes
        /// returns true.
        /// </summary>
        private bool Confirm(string msg, string title)
        {
            return MessageBox.Show(this, msg, title, MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// One ToolTip is created lazily and reused. Each message appears at a fixed spot 70 scaled
        /// pixels above the bottom edge and disappears after 3.5 seconds.
        /// </summary>
        private void Toast(string msg)
        {
            if (toast == null) toast = new ToolTip { IsBalloon = false };
            toast.Show(msg, this, UI.P(260), ClientSize.Height - UI.P(70), 3500);
        }


        /// <summary>Issue keys that are fixed, cached per scan.</summary>
        private HashSet<string> FixedKeys()
        {
            // With no scan, a new empty set is returned each time and nothing is cached.
            if (last == null) return new HashSet<string>();
            // Rebuilt only when the scan's timestamp or the history version changes. Until then
            // every call returns the same set instance, so a change made by a caller would persist
            // in the cache.
            if (fixedCache == null || fixedCacheFor != last.When
                || fixedCacheVersion != historyVersion)
            {
                fixedCache = History.FixedSince(last.When);
                fixedCacheFor = last.When;
                fixedCacheVersion = historyVersion;
            }
            return fixedCache;
        }

        private void HistoryChanged()
        {
            // Bumping the version makes the next FixedKeys call reload from history.
            historyVersion++;
            UpdateNavCounts();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+1 to Ctrl+4, Ctrl+comma and F1 each open a page. Returning true stops the key
            // from reaching the focused control.
            var shortcuts = new System.Collections.Generic.Dictionary<Keys, string>
            {
                { Keys.Control | Keys.D1, "home" }, { Keys.Control | Keys.D2, "results" },
                { Keys.Control | Keys.D3, "fixes" }, { Keys.Control | Keys.D4, "history" },
                { Keys.Control | Keys.Oemcomma, "settings" }, { Keys.F1, "account" }
            };
            string target;
            if (shortcuts.TryGetValue(keyData, out target)) { Go(target); return true; }
            // F5 reloads the account and then redraws the current page. While `busy`, F5 falls
            // through to the default handling.
            if (keyData == Keys.F5 && !busy)
            {
                RefreshAccount(() => Go(current));
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-initiated close during a fix asks first. Other close reasons, such as
            // Windows shutting down, go straight through.
            if (busy && current == "fixing" && e.CloseReason == CloseReason.UserClosing
                && !Confirm("A fix is still running. It will keep running in the background if you close the app. Close anyway?", "TaldeTec"))
            { e.Cancel = true; }
            // Cleanup happens only once closing is certain. Cancel errors are ignored.
            // SystemEvents is a static event, so unsubscribing keeps it from holding a reference
            // to this form.
            if (!e.Cancel)
            {
                if (scanRun != null) { try { scanRun.Cancel(); } catch { } }
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            }
            base.OnFormClosing(e);
        }

        private void StartLinkWatch()
        {
            // Calling this again does nothing once the timer exists. The timer checks for a
            // pending link once a second but skips ticks while `busy`, so the link waits until the
            // app is idle.
            if (linkTimer != null) return;
            linkTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            linkTimer.Tick += (s, e) => { if (!busy && OpenLink.Pending) HandleOpenLink(); };
            linkTimer.Start();
            // Handles a link that is already pending right away, instead of waiting for the first
            // tick.
            if (OpenLink.Pending) HandleOpenLink();
        }

        /// <summary>Opened from the website ("Fix it for me"). Show the finding this
        /// machine found — and its Fix button — instead of a page where fixing means
        /// finding the app and starting a whole new scan.</summary>
        private void HandleOpenLink()
        {
            if (busy) return;
            var link = OpenLink.Take();
            if (link == null) return;
            // The taken link holds the analysis id at index 0 and the finding's title at index 1.
            string analysisId = link[0], title = link[1];
            Log.Info("Opened from a website link");
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();

            // Prefers the scan already on screen, then the newest scan entry in history with the
            // same analysis id. If that entry fails to load, the error is logged and the link is
            // treated as not found.
            ScanResult result = last != null && last.AnalysisId == analysisId ? last : null;
            if (result == null)
            {
                var past = SafeHistory().FirstOrDefault(x => x.Kind == "scan" && x.AnalysisId == analysisId);
                if (past != null)
                {
                    try { result = History.LoadScan(past); }
                    catch (Exception e) { Log.Error(e, "link scan"); }
                }
            }
            if (result == null)
            {
                Go("home");
                ShowError("That report wasn't scanned on this PC, so the app can't fix it here.\n\nClick Scan now on this PC to get Fix buttons for what it finds.");
                return;
            }
            // Filter, search and selection are reset so the linked finding cannot be hidden by an
            // earlier tab or search.
            last = result;
            resultsFilter = 0;
            resultsSearch = string.Empty;
            selectedKeys.Clear();
            UpdateNavCounts();
            ShowResults();
            // An empty title just shows the results. Otherwise the first issue whose trimmed title
            // equals the link's title, ignoring case, goes straight to StartFix.
            if (title.Length == 0) return;
            var match = result.Issues.FirstOrDefault(i =>
                string.Equals(Issue.Title(i).Trim(), title, StringComparison.OrdinalIgnoreCase));
            if (match == null) return;
            StartFix(new List<object> { match });
        }

        private void ShowNoResults()
        {
            var p = NewPage("results", "results", "Your scan results", "You haven't scanned this PC yet.");
            var c = new Card { Gap = UI.P(12), Padding = new Padding(UI.P(24), UI.P(20), UI.P(24), UI.P(20)) };
            c.Add(UI.L("Run a free scan to see what's slowing down or crashing your PC. Past scans are under History.", 10.5f));
            var row = new Row { Gap = UI.P(10) };
            row.Add(new Btn("Scan my PC", Btn.Kind.Primary, "play")).Click += (s, e) => Go("home");
            row.Add(new Btn("Open History", Btn.Kind.Secondary)).Click += (s, e) => Go("history");
            c.Add(row);
            p.Add(c);
            EndPage();
        }
        /// <summary>What the results page can do RIGHT NOW. Start a scan before signing
        /// in, unlock, or plan activation finishes and the scan is stuck on "Basic" while
        /// the account page already shows Fix Pass — which looks broken.</summary>
        private bool ResultsPaid
        {
            // True when the account is paid, or when this particular scan was a pro scan and the
            // user is signed in.
            get { return Paid || (last != null && last.IsPro && signedIn); }
        }

        /// <summary>
        /// Rebuilds the whole page. `scan` is captured locally, so the button handlers keep
        /// pointing at this scan even if `last` is replaced later.
        /// </summary>
        private void ShowResults()
        {
            if (last == null) { ShowNoResults(); return; }
            var scan = last;
            var issues = scan.SortedIssues;
            var done = FixedKeys();

            var actions = new List<Control>();
            var export = new Btn("Export report", Btn.Kind.Secondary, "download");
            export.Click += (s, e) => ExportReport();
            actions.Add(export);
            if (scan.AnalysisId.Length > 0 && signedIn)
            {
                var share = new Btn("Open on website", Btn.Kind.Secondary, "external");
                share.Click += (s, e) => Api.OpenUrl(config.ReportUrl(scan.AnalysisId));
                actions.Add(share);
            }
            var again = new Btn("Scan again", Btn.Kind.Secondary, "refresh");
            again.Click += (s, e) => Go("home");
            actions.Add(again);

            // Scans from today read as "today at" plus the time. Older ones show the month
            // abbreviation, day, year and time.
            var when = scan.When.Date == DateTime.Today
                ? "today at " + scan.When.ToString("h:mm tt")
                : scan.When.ToString("MMM d, yyyy 'at' h:mm tt");
            // A non-basic scan with DaysBack 30 is labelled deep. Any other DaysBack value is
            // labelled as the 7-day full scan.
            var mode = scan.BasicMode
                ? "basic scan (no admin rights)"
                : (scan.DaysBack == 30 ? "deep scan · 30 days of logs" : "full scan · 7 days of logs");
            var p = NewPage("results", "results", "Your scan results",
                "Scanned " + when + " · " + mode, actions.ToArray());

            // Browser scans don't carry a user's repair limit. If Fix Pass is active but
            // this report is from an older free scan, don't show misleading "Upgrade" copy.
            var hidden = !scan.IsPro && issues.Count > 0;
            // Shown only for a non-pro scan that has findings. It appears either while unlocking
            // is in progress, or when the user is paid but the unlock failed or is not possible.
            // `unlocking` wins over an error.
            if (hidden && (unlocking || (Paid && (unlockError != null || !CanUnlock))))
            {
                var note = Notice(UI.C.Blue);
                // Busy and error get their own treatment, so "Unlocking" only ever
                // appears when it's actually true.
                Row locked = new Row { Gap = UI.P(14) };
                if (unlocking)
                {
                    locked.Add(new Ring(30) { Value = 30, Thickness = 4, Track = UI.C.BlueEdge, Gradient = true });
                    locked.Add(Layouts.Flex(UI.LS("Unlocking your fixes… This takes about a minute. No new scan needed.", 10)));
                }
                else
                {
                    // Falls back to the free-scan message when there is no unlock error text.
                    locked.Add(Layouts.Flex(UI.LS(unlockError ?? "These results are from a free scan. Scan again to get fixes for them.", 10f)));
                    locked.Add(new Btn("Scan again", Btn.Kind.Primary, "refresh")).Click += (s, e) => Go("home");
                }
                note.Add(locked);
                p.Add(note);
            }

            // ---- The numbers: one wide card for the health ring, one for each of
            // the top kinds of problem. ----
            var health = scan.HealthScore;
            // Groups by category, orders them by their most serious rank (0 is most serious) and
            // breaks ties by size, then keeps three. Example: A has ranks {1,1}, B has {0} and C
            // has {1,1,1}, so the order is B, C, A.
            var groups = issues.GroupBy(Issue.Category).OrderBy(g => g.Min(Issue.Rank))
                .ThenByDescending(g => g.Count()).Take(3).ToList();
            // One column for the health ring plus one per group, with at least one so the "All
            // checks" card has room when there are no groups. Two groups give three columns
            // weighted 1.45, 1 and 1.
            var stats = new Grid { Columns = 1 + Math.Max(1, groups.Count), Gap = UI.P(14),
                Weights = new float[] { 1.45f }.Concat(Enumerable.Repeat(1f, Math.Max(1, groups.Count))).ToArray() };

            var ring = stats.Add(new Card { Padding = new Padding(UI.P(18), UI.P(14), UI.P(18), UI.P(14)) });
            var ringRow = new Row { Gap = UI.P(16) };
            var ringColor = UI.HealthColor(health);
            ringRow.Add(new Ring(86) { Value = health, Bar = ringColor,
                Track = UI.Mix(ringColor, UI.Card, 0.85f), Center = health.ToString(),
                CenterSize = 18f, Thickness = 9 });
            var ringText = new Stack { Gap = UI.P(2) };
            ringText.Add(UI.Kicker("PC health"));
            ringText.Add(UI.L(Health.Word(health), 13f, true, ringColor));
            // Delta's leading dots and spaces are stripped. If nothing is left, the line falls
            // back to "No problems found" or a count of findings.
            var delta = Delta(health).TrimStart('·', ' ');
            ringText.Add(UI.L(delta.Length > 0 ? delta.Trim() : (issues.Count == 0 ? "No problems found" : Widgets.Plural(issues.Count, "finding")),
                8.5f, false, UI.Muted));
            ringRow.Add(Layouts.Flex(ringText));
            ring.Add(ringRow);

            foreach (var g in groups)
            {
                var card = stats.Add(new Card { Gap = UI.P(4), Padding = new Padding(UI.P(16), UI.P(14), UI.P(16), UI.P(14)) });
                card.Add(UI.Kicker(Widgets.Trunc(g.Key, 22)));
                // Counts only the issues at the group's worst rank. Ranks 1, 1 and 2 give "2
                // warnings". Rank 0 reads "serious" whether there is one or several.
                var worst = g.Min(Issue.Rank);
                var inWorst = g.Count(i => Issue.Rank(i) == worst);
                Color fg, bg; string word; UI.Severity(worst, out word, out fg, out bg);
                var noun = worst == 0 ? "serious" : (worst == 1
                    ? (inWorst == 1 ? "warning" : "warnings") : (inWorst == 1 ? "tip" : "tips"));
                var line = new Row { Gap = UI.P(6) };
                line.Add(UI.L("●", 9f, true, fg));
                line.Add(Layouts.Flex(UI.L(inWorst + " " + noun, 12f, true)));
                card.Add(line);
                // OrderBy is stable, so among equally serious issues the first one in SortedIssues
                // supplies the subtitle.
                card.Add(UI.L(Widgets.Trunc(Issue.Title(g.OrderBy(Issue.Rank).First()), 60), 8.5f, false, UI.Muted));
            }
            if (groups.Count == 0)
            {
                var clean = stats.Add(new Card { Gap = UI.P(4), Padding = new Padding(UI.P(16), UI.P(14), UI.P(16), UI.P(14)) });
                clean.Add(UI.Kicker("All checks"));
                clean.Add(UI.L("● Looks good", 12f, true, UI.C.Green));
                clean.Add(UI.L("Nothing needs your attention right now.", 8.5f, false, UI.Muted));
            }
            p.Add(stats);

            // ---- What the person said, and what matched it ----
            if (!string.IsNullOrWhiteSpace(scan.YouSaid))
            {
                var said = Notice(UI.C.Blue);
                Row saidRow = new Row { Gap = UI.P(14) };
                saidRow.Add(UI.L("YOU SAID", 8f, true, UI.C.Link));
                saidRow.Add(Layouts.Flex(UI.L("“" + scan.YouSaid + "”", 10f)));
                var matches = issues.Count(Issue.Matches);
                saidRow.Add(UI.L(matches > 0
                        ? Widgets.Plural(matches, "finding matches", "findings match") + " — shown first"
                        : "No finding clearly matched, so all are listed by how serious they are",
                    8.5f, false, UI.Muted));
                said.Add(saidRow);
                p.Add(said);
            }

            if (issues.Count > 0)
            {
                var tools = new Row { Gap = UI.P(10) };
                // The tab order matches the `resultsFilter` values in FillIssues: 0 All, 1 Serious
                // (rank 0), 2 Warnings, 3 Tips, 4 Fixed. The saved index is restored, so a rebuilt
                // page keeps the same tab.
                filterTabs = tools.Add(new Segmented("All", "Serious", "Warnings", "Tips", "Fixed")
                    .WithCounts(issues.Count, scan.Count(0), scan.Count(1), scan.Count(2), issues.Count(i => done.Contains(Issue.Key(i)))));
                filterTabs.Selected = resultsFilter;
                filterTabs.Changed += i => { resultsFilter = i; FillIssues(); };
                // Only the list below rebuilds - typing stays responsive and keeps its place
                var search = tools.Add(Layouts.Flex(new InputBox("Search findings", "search")));
                // The saved search is restored before TextChanged is hooked up, so this assignment
                // does not trigger an extra rebuild.
                search.Box.Text = resultsSearch;
                search.Box.TextChanged += (s, e) => { resultsSearch = search.Box.Text; FillIssues(); };
                p.Add(tools);
            }

            // `issueList` must be assigned before FillIssues runs, because FillIssues returns
            // early while it is null.
            issueList = p.Add(new Stack { Gap = UI.P(8) });
            FillIssues();

            if (!ResultsPaid && issues.Count > 0)
            {
                var up = Notice(UI.C.Blue);
                var upRow = new Row { Gap = UI.P(12) };
                var upText = new Stack { Gap = UI.P(2) };
                upText.Add(UI.LS("Your scan is free. Get in-app fixes for these same results — no new scan needed.", 10f));
                upText.Add(UI.L("Fix Pass or Pro: every fix is shown to you first, and a restore point is made before changes.", 8.5f, false, UI.Muted));
                upRow.Add(Layouts.Flex(upText));
                upRow.Add(new Btn("Get fixes for these results", Btn.Kind.Primary)).Click += (s, e) => ShowUpgrade(issues.Count);
                up.Add(upRow);
                p.Add(up);
            }

            p.Add(UI.L("Findings are likely causes, not certainties. Every fix is shown to you before it runs, and a restore point is attempted first.",
                8.5f, false, UI.Muted));
            EndPage();
            UpdateSelectionBar();

            // ---- Report each finding of this scan that a later successful fix
            // resolved, so it doesn't look like a false positive. ----
            foreach (var f in SafeHistory().Where(h => h.Kind == "fix" && h.When > scan.When && h.Outcome == "fixed"))
                foreach (var k in f.FixedKeys)
                {
                    var match = issues.FirstOrDefault(i => Issue.Key(i) == k);
                    if (match != null) PostFixResult(scan, match, "fixed", 0, 0);
                }
        }

        /// <summary>A tinted notice card on the results page.</summary>
        private Card Notice(Color accent)
        {
            // `accent` only sets the stripe. Fill and edge are blue whatever accent is passed.
            return new Card
            {
                Fill = UI.C.BlueSoft, Edge = UI.C.BlueEdge, Accent = accent, Radius = 10,
                Padding = new Padding(UI.P(20), UI.P(11), UI.P(18), UI.P(11))
            };
        }

        /// <summary>Build the list from the *current* search, filter and fixed set.
        /// Called whenever any of them change.</summary>
        private void FillIssues()
        {
            // Returns early once the page has been replaced and the list disposed, or before any
            // scan exists.
            if (issueList == null || issueList.IsDisposed || last == null) return;
            var done = FixedKeys();
            // A null search counts as empty, so every issue passes the text test.
            string q = (resultsSearch ?? string.Empty).Trim();
            var shown = last.SortedIssues.Where(i =>
            {
                var isFixed = done.Contains(Issue.Key(i));
                // Filter 0, or any value outside 1 to 4, keeps every issue.
                switch (resultsFilter)
                {
                    case 1: if (Issue.Rank(i) != 0) return false; break;
                    case 2: if (Issue.Rank(i) != 1) return false; break;
                    case 3: if (Issue.Rank(i) != 2) return false; break;
                    case 4: if (!isFixed) return false; break;
                }
                if (q.Length == 0) return true;
                // A case-insensitive substring match over title, description and category joined
                // by spaces. "disk" finds an issue whose category is "Disk" even when its title
                // never says so.
                var hay = Issue.Title(i) + " " + J.S(i, "description", string.Empty) + " " + Issue.Category(i);
                return hay.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();

            issueList.SuspendLayout();
            // The controls are copied into a list first because removing them changes the
            // collection. Each one is disposed, not just detached.
            foreach (Control c in issueList.Controls.Cast<Control>().ToList()) { issueList.Controls.Remove(c); c.Dispose(); }
            if (shown.Count == 0)
            {
                var none = issueList.Add(new Card
                {
                    Padding = new Padding(UI.P(22), UI.P(18), UI.P(22), UI.P(18))
                });
                // Empty-state wording in priority order: the scan has no issues at all, then a
                // search is active, then the Fixed tab is selected, else a generic message.
                none.Add(UI.L(last.Issues.Count == 0
                    ? "No problems found. Your PC looks healthy — scan again any time something feels off."
                    : (q.Length > 0 ? "No findings match “" + q + "”." : (resultsFilter == 4 ? "Nothing fixed yet from this scan." : "Nothing in this group.")), 10f, false, UI.Muted));
            }
            foreach (var issue in shown) issueList.Add(IssueRow(issue, done));
            issueList.ResumeLayout(true);
            Relayout();   // panel size and footer position changed
        }

        private Card IssueRow(object issue, HashSet<string> done)
        {
            // Read once, so the checkbox, labels and buttons in this row all use the same paid
            // state.
            var paid = ResultsPaid;
            string word; Color fg, bg; UI.Severity(Issue.Rank(issue), out word, out fg, out bg);
            var key = Issue.Key(issue);
            var plan = FixPlan.From(issue);
            bool runnable = plan.Runnable.Any();
            bool isFixed = done.Contains(key);

            var card = new Card
            {
                Accent = isFixed ? UI.C.Green : fg,
                Padding = new Padding(UI.P(20), UI.P(14), UI.P(18), UI.P(14))
            };
            var line = new Row { Gap = UI.P(14) };

            // A checkbox appears only for paid, runnable, unfixed issues. Its state comes from
            // `selectedKeys`, so selections survive list rebuilds.
            if (paid && runnable && !isFixed)
            {
                var check = line.Add(new CheckMark(selectedKeys.Contains(key)));
                check.AccessibleName = "Select " + Issue.Title(issue);
                check.Changed += on =>
                {
                    if (on) selectedKeys.Add(key); else selectedKeys.Remove(key);
                    UpdateSelectionBar();
                };
            }

            line.Add(new Badge(word, fg, bg, null, 8f));
            var words = new Stack { Gap = UI.P(3) };
            var head = new Row { Gap = UI.P(8) };
            head.Add(UI.LS(Issue.Title(issue), 10.5f));
            if (Issue.Matches(issue))
                head.Add(new Badge("Matches what you described", UI.C.Link, UI.C.BlueSoft, "check", 8f));
            if (Issue.NeedsRestart(issue))
                head.Add(new Badge("Restart needed", UI.C.Amber, UI.C.AmberSoft, null, 8f));
            head.Add(Layouts.Filler());
            words.Add(head);
            words.Add(UI.L(Widgets.Trunc(J.S(issue, "description", string.Empty), 230), 9f, false, UI.Muted));
            line.Add(Layouts.Flex(words));

            // Fixed or unpaid rows get no label. For paid rows: runnable shows the time estimate,
            // no commands at all shows "Guide only", and commands that are all blocked show "Not
            // safe to automate".
            var extra = isFixed ? string.Empty
                : (paid ? (runnable ? Issue.Estimate(issue)
                    : (plan.Commands.Count == 0 ? "Guide only" : "Not safe to automate"))
                    : string.Empty);
            if (extra.Length > 0) line.Add(UI.L(extra, 8.5f, false, UI.Muted));

            var details = line.Add(new Btn("Details", Btn.Kind.Secondary));
            // The dialog offers its Fix button under the same conditions as the checkbox.
            details.Click += (s, e) => ShowDetails(issue, paid && runnable && !isFixed);
            if (isFixed)
            {
                line.Add(new Btn("Fixed", Btn.Kind.Success, "check")).Click += (s, e) => Go("fixes");
            }
            else if (paid)
            {
                var fix = line.Add(new Btn(runnable ? "Fix it" : "Show me how",
                    runnable ? Btn.Kind.Primary : Btn.Kind.Secondary));
                fix.Click += (s, e) =>
                {
                    if (!runnable) { ShowDetails(issue, false); return; }
                    StartFix(new List<object> { issue });
                };
            }
            else
            {
                // Unpaid: tips only get the guide; everything else leads to the upgrade.
                var howTo = Issue.Rank(issue) == 2;
                // Unpaid tips (rank 2) open the guide. Serious issues and warnings open the
                // upgrade prompt, which is passed the scan's total issue count.
                line.Add(new Btn(howTo ? "Show me how" : "Fix it",
                    howTo ? Btn.Kind.Secondary : Btn.Kind.Primary))
                    .Click += (s, e) => { if (howTo) ShowDetails(issue, false); else ShowUpgrade(last.Issues.Count); };
            }

            card.Add(line);
            return card;
        }

        /// <summary>
        /// Returns null when unpaid or when something is runnable, so the dialog then shows no
        /// reason.
        /// </summary>
        private string NoFixReason(object issue)
        {
            if (!ResultsPaid) return null;
            var plan = FixPlan.From(issue);
            if (plan.Runnable.Any()) return null;
            if (plan.Commands.Count == 0)
                return "There's no automatic fix for this one: the analysis gave instructions but no commands the app could run. Follow the steps below; they take a few minutes.";
            // Up to two distinct block reasons are joined with "; it ". Reasons A and B read
            // "because it A; it B."
            var why = string.Join("; it ", plan.Blocked.Select(c => c.Blocked).Distinct().Take(2).ToArray());
            return "The app won't run this fix for you, because it " + why + ". That's a safety rule, so nothing risky runs automatically. You can follow the steps below yourself if you're sure.";
        }

        private void ShowDetails(object issue, bool canFix)
        {
            // A reason is passed only when fixing is not offered. The dialog is disposed after it
            // closes, and WantsFix is read from it before that, to start the fix.
            using (var dlg = new DetailsDialog(issue, canFix, canFix ? null : NoFixReason(issue)))
            {
                dlg.ShowDialog(this);
                if (dlg.WantsFix) StartFix(new List<object> { issue });
            }
        }
    }
}
