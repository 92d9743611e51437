/*
 * Builds the scan, export, upgrade and settings pages of the main window. A scan starts in
 * StartScan, which checks the allowance and hands off to RunScan. RunScan draws the progress page
 * and runs collect, upload and analyze on a background task, pushing each step back through Ui
 * callbacks. Any failure is routed to ScanCollectFailed, ScanServerError or ScanFailed; each
 * clears busy and stops the shared uiTimer before drawing its page. The busy flag, scanRun, last
 * and selectedKeys are form-wide state that these methods read and reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>
    /// The whole app window — one control swapped for whatever page is showing.
    /// </summary>
    internal partial class MainForm : Form
    {
        /// <summary>The selection bar under the result list.</summary>
        private void UpdateSelectionBar()
        {
            // Only acts while the results page is showing a scan; on any other page the bar is
            // left as it is.
            if (current != "results" || last == null) return;
            var done = FixedKeys();
            // A finding counts only if it is selected, is not already in the fixed set and has at
            // least one runnable fix step, so selected findings that were since fixed drop out of
            // the count.
            var chosen = last.SortedIssues.Where(i =>
                selectedKeys.Contains(Issue.Key(i)) && !done.Contains(Issue.Key(i)) &&
                FixPlan.From(i).Runnable.Any()).ToList();
            // With nothing fixable selected, or results not paid for, the bar is removed and the
            // page resized to reclaim its space.
            if (chosen.Count == 0 || !ResultsPaid)
            {
                HideActionBar();
                SizePage();
                return;
            }

            var bar = new Card
            {
                Fill = UI.C.Dark ? UI.C.Navy3 : UI.C.Navy,
                Edge = UI.C.Dark ? UI.C.Navy3 : UI.C.Navy,
                Radius = 12,
                Padding = new Padding(UI.P(20), UI.P(10), UI.P(12), UI.P(10)),
            };
            var row = new Row { Gap = UI.P(12) };
            row.Add(UI.LS(Widgets.Plural(chosen.Count, "finding", null) + " selected", 10f, Color.White));
            row.Add(Layouts.Flex(UI.L(chosen.Count > 1
                    ? "One restore point, then each fix runs in order. You review every command first."
                    : "You review every command before anything runs.", 8.5f, false, UI.C.NavyText)));
            // Clear empties the selection, redraws the issue list so its checkboxes update, then
            // rebuilds this bar, which hides itself because the count is now zero.
            row.Add(new Btn("Clear", Btn.Kind.Dark)).Click += delegate
            {
                selectedKeys.Clear();
                FillIssues();
                UpdateSelectionBar();
            };
            // The click passes the list captured when the bar was built; any selection change
            // rebuilds the bar and so replaces this handler.
            row.Add(new Btn("Review & fix " + chosen.Count, Btn.Kind.Primary, "arrow-right")).Click +=
                delegate { StartFix(chosen); };
            bar.Add(row);
            ShowActionBar(bar);
            SizePage();
        }

        private void ExportReport()
        {
            if (last == null) return;
            using (var dialog = new SaveFileDialog
            {
                Title = "Export report",
                Filter = "Web page — open in a browser, print or save as PDF (*.html)|*.html|" +
                         "Text file (*.txt)|*.txt",
                FileName = "TaldeTec report " + last.When.ToString("yyyy-MM-dd"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                OverwritePrompt = true,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // FilterIndex is 1-based, so 1 is the HTML entry. Picking HTML but typing
                    // "notes.txt" gives a text file; picking the text filter always gives text,
                    // whatever the extension.
                    var isHtml = dialog.FilterIndex == 1 &&
                                 !dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                    // UTF8Encoding(true) writes a byte-order mark so browsers and editors detect
                    // UTF-8; both formats get the same fixed-key set, so fixed findings are marked
                    // alike.
                    File.WriteAllText(dialog.FileName,
                        isHtml ? ReportExport.Html(last, FixedKeys()) : ReportExport.Text(last, FixedKeys()),
                        new UTF8Encoding(true));
                    // An HTML report is opened with its default handler and a failure to open is
                    // ignored, because the file is already saved; a text report only gets a toast.
                    if (isHtml)
                        try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); }
                        catch { }
                    else Toast("Report saved to " + Path.GetFileName(dialog.FileName));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "export");
                    ShowError("The report couldn't be saved: " + ex.Message);
                }
            }
        }

        private void ShowUpgrade(int issueCount)
        {
            // openUpgrade holds the dialog only while it is modal and is cleared as soon as
            // ShowDialog returns.
            using (var dialog = new UpgradeDialog(config, issueCount, signedIn, config.Url("pricing", "/pricing")))
            {
                dialog.PlanOpened += StartPlanWatch;
                openUpgrade = dialog;
                dialog.ShowDialog(this);
                openUpgrade = null;
                // Sign-in takes priority; otherwise account data is refreshed, and results are
                // redrawn only if the user is still on them, so paid-only parts update after a
                // purchase.
                if (dialog.WantsSignIn) ShowSignIn();
                else RefreshAccount(() =>
                {
                    if (current == "results" && last != null) ShowResults();
                });
            }
        }

        private void StartScan(string issue, int daysBack)
        {
            // Stops a second scan while one is running; busy is cleared by the completion and
            // failure paths.
            if (busy) return;
            // A free scan uses this PC's allowance; a signed-in one uses the account's.
            if (me.Raw != null && me.ScansLeft == 0)
            {
                // The code picks the wording in OutOfScans: "free_limit" for a signed-out PC,
                // "limit_reached" for an account. When me.Raw is null this check is skipped and
                // the server's 429 reply is handled in ScanServerError.
                OutOfScans(signedIn ? "limit_reached" : "free_limit", null);
                return;
            }
            // Every scan starting here asks for admin rights first; a basic scan runs only after
            // the user declines that prompt.
            RunScan(issue, elevated: true, daysBack);
        }

        /// <summary>The "no scans left" screen: free, or registered for a signed-in account — the
        /// server knows those are different allowances, so the screen does too.</summary>
        private void OutOfScans(string code, string serverMessage)
        {
            // A server message wins over both fallback texts, so the server's own wording is shown
            // when it sent one.
            var page = NewPage("limit", "home",
                "You're out of scans for now",
                serverMessage ?? (code == "free_limit" && !signedIn
                    ? "You've used this PC's free scans for this month."
                    : "You've used all the scans in your plan for this month."));
            var card = new Card { Gap = UI.P(12), Padding = new Padding(UI.P(24), UI.P(20), UI.P(24), UI.P(20)) };
            card.Add(UI.L("Scans reset on " + me.ScansResetAt.ToString("MMMM d") + ".", 10.5f, true));
            if (!signedIn)
            {
                card.Add(UI.L("Signing in uses your account's own monthly scans (Free plan: " +
                              J.I(config.Plan("free"), "analysesPerMonth", 3) + " a month). Or pick a plan " +
                              "for more scans and in-app fixes.", 10f, false, UI.Muted));
                var row = new Row { Gap = UI.P(10) };
                row.Add(new Btn("Sign in", Btn.Kind.Primary)).Click += delegate { ShowSignIn(); };
                row.Add(new Btn("See plans", Btn.Kind.Secondary)).Click += delegate { ShowUpgrade(0); };
                card.Add(row);
            }
            else
            {
                // For signed-in users, paid plans get no upgrade button, only the way back home.
                card.Add(UI.L(me.IsPaidPlan
                        ? "Your plan's scans for this month are used up."
                        : "For more scans now, choose Fix Pass or Pro on taldetec.example.", 10f, false, UI.Muted));
                var row = new Row { Gap = UI.P(10) };
                if (!me.IsPaidPlan) row.Add(new Btn("See plans", Btn.Kind.Primary)).Click += delegate { ShowUpgrade(0); };
                row.Add(new Btn("Back to Home", Btn.Kind.Secondary)).Click += delegate { Go("home"); };
                card.Add(row);
            }
            page.Add(card);
            EndPage();
        }

        private void RunScan(string issue, bool elevated, int daysBack)
        {
            // Set before any UI is built and cleared only by the completion handler or a failure
            // method, so a second StartScan in between is ignored.
            busy = true;

            var cancel = new Btn("Cancel scan", Btn.Kind.Secondary);
            // The subtitle follows the mode: a 30-day elevated scan, any other elevated scan, or a
            // basic scan.
            var page = NewPage("scanning", "home", "Scanning your PC", elevated
                ? daysBack == 30
                    ? "A deep scan looks at 30 days of logs. It usually takes 3–6 minutes."
                    : "This usually takes 2–5 minutes. You can keep using your PC."
                : "Basic scan without admin rights. Some logs can't be read, so results may be less complete.", cancel);
            var progressCard = new Card { Padding = new Padding(UI.P(24), UI.P(14), UI.P(24), UI.P(14)) };
            var stages = progressCard.Add(new Stages(
                new[] { "Read your system", "Upload securely", "Find likely causes", "Your results" },
                new[] { "On this PC", "Encrypted", "AI analysis", "Plain English" }));
            page.Add(progressCard);

            var workCard = new Grid { Columns = 2, Gap = UI.P(14), Weights = new[] { 0.72f, 1.28f } };
            var showCard = workCard.Add(new Card { Gap = UI.P(12), Padding = new Padding(UI.P(20), UI.P(26), UI.P(20), UI.P(22)) });
            var ring = new Ring(196) { Center = "0%", CenterSize = 26f, Sub = "Starting…", Gradient = true, Thickness = 13, Track = UI.C.BlueSoft };
            var ringRow = new Row { Center = true };
            ringRow.Add(ring);
            showCard.Add(ringRow);
            var status = showCard.Add(UI.LS("Starting the scan…", 11f));
            status.TextAlign = ContentAlignment.MiddleCenter;
            var detail = showCard.Add(UI.L("Windows may ask for permission.", 9f, false, UI.Muted));
            detail.TextAlign = ContentAlignment.MiddleCenter;
            var protectNote = new Row { Gap = UI.P(6), Center = true, Padding = new Padding(0, UI.P(6), 0, 0) };
            protectNote.Add(new IconBox("lock", UI.Muted, UI.Card, 18));
            protectNote.Add(UI.L("Your files, photos and passwords are never read.", 8.5f, false, UI.Muted));
            showCard.Add(protectNote);

            var areasCard = workCard.Add(new Card { Gap = UI.P(4), Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(14)) });
            var areasHead = areasCard.Add(UI.Kicker("What we're checking · 0 of 13"));
            var areasList = new Grid { Columns = 2, Gap = UI.P(22), RowGap = 0 };
            var stepRows = new List<StepRow>();
            // One step row per entry of ScanAreas.All, numbered from 1; each entry supplies its
            // title and a second text.
            for (var i = 0; i < ScanAreas.All.Length; i++)
                stepRows.Add(areasList.Add(new StepRow(ScanAreas.All[i][0], ScanAreas.All[i][1], (i + 1).ToString(), true)));
            areasCard.Add(areasList);
            page.Add(workCard);
            EndPage();

            // scanRun holds the current run, but Cancel is reached through the local run, so the
            // button always cancels the run it was built for.
            var run = new ScanRun();
            scanRun = run;
            var started = DateTime.Now;
            // Start times per area stay DateTime.MinValue until the area is first seen working;
            // only those areas get a duration when they finish.
            var areaStarted = new DateTime[stepRows.Count];
            // stage moves collect → upload → analyze and is read by the timer and by late progress
            // callbacks to decide what they may still change.
            var stage = "collect";
            // Any timer left from an earlier page is disposed before a new one is made, so two
            // tickers never drive the same controls.
            StopTimer();
            uiTimer = new Timer { Interval = 1000 };
            // Every second: during collection the stage line shows the elapsed time; during
            // analysis the ring creeps up one point a tick from 82 and stops at 98, so it never
            // shows 100 before the answer arrives.
            uiTimer.Tick += delegate
            {
                var elapsed = DateTime.Now - started;
                stages.CurrentSub = (stage == "collect" ? "In progress · " : string.Empty) + Widgets.Duration(elapsed);
                if (stage == "collect") stages.Invalidate();
                if (stage == "analyze" && ring.Value < 98)
                {
                    ring.Value += 1;
                    ring.Center = ring.Value + "%"; // stepped per tick
                    ring.Invalidate();
                }
            };
            uiTimer.Start();

            // Disabled at once so repeated clicks don't cancel twice; the run throws
            // OperationCanceledException, which ScanCollectFailed turns into a quiet return home.
            cancel.Click += delegate
            {
                cancel.Enabled = false;
                status.Text = "Cancelling…";
                run.Cancel();
            };

            Action<int, string> setPct = (pct, sub) =>
            {
                ring.Value = pct;
                ring.Center = pct + "%"; // re-set per call
                if (sub != null) ring.Sub = sub;
                ring.Invalidate();
            };
            Action<int> setStage = i =>
            {
                stages.Current = i;
                stages.CurrentSub = null;
                stages.Invalidate();
            };

            Task.Factory.StartNew(() =>
            {
                string zip = null;
                var keepZip = false;
                try
                {
                    // The progress callback gets the number of finished areas; callbacks arriving
                    // after upload has started are ignored by the stage check.
                    zip = run.Run(elevated, daysBack, (done, section) => Ui(delegate
                    {
                        if (stage != "collect") return;
                        // Collection fills 0–70% of the ring: with 6 areas done, 6 * 70 / 15 =
                        // 28%. Time left is a quarter minute per remaining area, rounded up and at
                        // least 1: (13 - 6) * 0.25 = 1.75, shown as "about 2 min left".
                        setPct(done * 70 / 15,
                               done < 13
                                   ? "about " + Math.Max(1, (int)Math.Ceiling((13 - done) * 0.25)) + " min left"
                                   : "almost done");
                        // The index is capped at 12 so the last area name is used however high
                        // done goes.
                        status.Text = done < 13
                            ? "Checking " + ScanAreas.All[Math.Min(12, done)][0].ToLowerInvariant() + "…"
                            : "Packing the results securely…";
                        detail.Text = "Elapsed " + Widgets.Clock(DateTime.Now - started) +
                                      (elevated ? " · admin access granted" : " · basic scan");
                        for (var i = 0; i < stepRows.Count; i++)
                        {
                            // Areas before done are finished, the one at done is working and later
                            // ones wait; rows already in the right state are skipped so their
                            // timers aren't restarted.
                            var state = i < done ? "done" : i == done ? "working" : "waiting";
                            if (stepRows[i].State == state) continue;
                            if (state == "working") areaStarted[i] = DateTime.Now;
                            if (state == "done" && areaStarted[i] != DateTime.MinValue)
                                stepRows[i].Time.Text = Widgets.Duration(DateTime.Now - areaStarted[i]);
                            stepRows[i].SetState(state);
                        }
                        areasHead.Text = "WHAT WE'RE CHECKING · " + Math.Min(13, done) + " OF 13";
                        Relayout();
                    }));
                }
                catch (Exception ex)
                {
                    // A collection failure returns before the try/finally below, so
                    // KeepOrDeleteZip runs only once a zip has been produced.
                    Ui(delegate { ScanCollectFailed(ex, issue, elevated, daysBack); });
                    return;
                }
                try
                {
                    // Every area is forced to done in case collection ended before reporting the
                    // last one; Cancel is hidden because upload and analysis can't be stopped.
                    Ui(delegate
                    {
                        stage = "upload";
                        foreach (var row in stepRows) if (row.State != "done") row.SetState("done");
                        areasHead.Text = "WHAT WE'RE CHECKING · 13 OF 13";
                        setStage(1);
                        setPct(72, "uploading");
                        status.Text = "Uploading securely…";
                        detail.Text = "Sent over an encrypted connection and deleted after analysis.";
                        cancel.Visible = false;
                    });
                    var up = Api.Call("POST", "/api/app/upload-url",
                        Api.Body("deviceHash", Device.Hash), 30, true);
                    if (!up.Ok)
                    {
                        Ui(delegate { ScanServerError(up, issue, daysBack); });
                        return;
                    }
                    // A cap of 0 means no size check. The reported size uses integer megabytes, so
                    // a 5.9 MB file shows as 5.
                    var cap = (long)J.M(up.Body, "maxBytes");
                    if (cap > 0 && new FileInfo(zip).Length > cap)
                    {
                        Ui(delegate { ScanFailed("The scan file is too large to upload (" +
                            new FileInfo(zip).Length / 1048576 + " MB). Please try again.", issue, daysBack); }); return;
                    }
                    // Upload progress fills 72–80% of the ring: 50% uploaded gives 72 + 50 * 8 /
                    // 100 = 76.
                    var putError = Api.Put(J.S(up.Body, "uploadUrl"), zip,
                        J.S(up.Body, "contentType", "application/zip"),
                        pct => Ui(delegate { setPct(72 + pct * 8 / 100, "uploading"); }));
                    if (putError != null)
                    {
                        Ui(delegate { ScanFailed(putError + " Check your internet connection and try again.", issue, daysBack); });
                        return;
                    }

                    Ui(delegate
                    {
                        stage = "analyze";
                        setStage(2);
                        setPct(82, "analyzing");
                        status.Text = "Finding likely causes…";
                        detail.Text = "The AI reviews your logs" + (issue.Length > 0 ? " and what you described" : string.Empty) + ". This can take up to a minute.";
                    });
                    var payload = Api.Body(
                        "cloud_storage_path", J.S(up.Body, "cloud_storage_path"),
                        "deviceHash", Device.Hash,
                        "deviceName", Device.Name,
                        "issue", issue);
                    // The 30-day window is sent only when the feature is on; otherwise the server
                    // gets no daysBack at all.
                    if (daysBack == 30 && config.Feature("daysBack")) payload["daysBack"] = 30;
                    // Analysis has a 180-second timeout, far longer than the 30 seconds given to
                    // the upload-URL request.
                    var res = Api.Call("POST", "/api/app/analyze", payload,
                        180, true);
                    if (!res.Ok)
                    {
                        Ui(delegate { ScanServerError(res, issue, daysBack); });
                        return;
                    }

                    // keepZip is true only when the reply is not marked isPro and its result holds
                    // at least one issue; otherwise the finally block gets false.
                    keepZip = !J.B(res.Body, "isPro", false) && J.A(J.D(res.Body, "result"), "issues").Count > 0;
                    Ui(delegate
                    {
                        setStage(4);
                        setPct(100, "done");
                        // YouSaid falls back to the text the user typed when the reply has no
                        // youSaid field.
                        last = new ScanResult
                        {
                            Response = res.Body,
                            YouSaid = J.S(res.Body, "youSaid", issue),
                            When = DateTime.Now,
                            BasicMode = !elevated,
                            DaysBack = daysBack,
                        };
                        // A failed history save is logged and the results still appear; the scan
                        // only goes missing from history.
                        try { History.SaveScan(last); } catch (Exception ex) { Log.Error(ex, "save scan"); }
                        HistoryChanged();
                        busy = false;
                        StopTimer();
                        // The home draft, filter, search and selection are all reset so the new
                        // results don't open under the previous scan's view.
                        homeDraft = string.Empty;
                        resultsFilter = 0;
                        resultsSearch = string.Empty;
                        selectedKeys.Clear();
                        ShowResults();
                        RefreshAccount(null);
                    });
                }
                finally
                {
                    // Runs on upload and analysis failures as well as on success, so the zip is
                    // kept or deleted on every path past collection.
                    KeepOrDeleteZip(zip, keepZip);
                }
            });
        }

        private void StopTimer()
        {
            // Safe to call repeatedly; every failure path calls it whether or not a timer exists.
            if (uiTimer == null) return;
            uiTimer.Stop();
            uiTimer.Dispose();
            uiTimer = null;
        }

        private void ScanCollectFailed(Exception ex, string issue, bool elevated, int daysBack)
        {
            busy = false;
            StopTimer();
            // A user cancel is not treated as an error: no message, no log, just back to Home.
            if (ex is OperationCanceledException) { Go("home"); return; }
            // A declined admin prompt only counts when elevation was requested; this page offers
            // an elevated retry, a basic scan or cancel, all with the same issue text and day
            // range.
            if (elevated && PowerShell.IsUacCancel(ex))
            {
                var page = NewPage("scan-basic", "home", "Permission wasn't given");
                var card = new Card { Gap = UI.P(12), Padding = new Padding(UI.P(24), UI.P(20), UI.P(24), UI.P(20)) };
                card.Add(UI.L("That's OK. Admin permission lets us read crash logs and some system settings.", 10.5f, true));
                card.Add(UI.L("You can try again and choose Yes, or run a basic scan without admin rights. " +
                              "A basic scan reads less, so it may miss some problems.", 10f, false, UI.Muted));
                var row = new Row { Gap = UI.P(10) };
                row.Add(new Btn("Try again", Btn.Kind.Primary)).Click += delegate { RunScan(issue, true, daysBack); };
                row.Add(new Btn("Run a basic scan", Btn.Kind.Secondary)).Click += delegate { RunScan(issue, false, daysBack); };
                row.Add(new Btn("Cancel", Btn.Kind.Ghost)).Click += delegate { Go("home"); };
                card.Add(row);
                page.Add(card);
                EndPage();
                return;
            }
            // Other collection errors are logged and their raw message is shown.
            Log.Error(ex, "scan");
            ScanFailed(ex.Message, issue, daysBack);
        }

        private void ScanServerError(ApiResult r, string issue, int daysBack)
        {
            busy = false;
            StopTimer();
            var code = r.Code;
            // Only a 429 with one of the two allowance codes goes to the out-of-scans page; any
            // other 429 falls through to the generic failure with the server's message.
            if (r.Status == 429 && (code == "free_limit" || code == "limit_reached"))
            {
                OutOfScans(code, J.S(r.Body, "message"));
                RefreshAccount(null);
                return;
            }
            // A 401 drops the local sign-in before the failure page is drawn, so that page shows
            // the Sign in button.
            if (r.Status == 401) { SignedOutLocally(); ScanFailed("Your sign-in on this PC has ended. Sign in again, then scan.", issue, daysBack); return; }
            ScanFailed(r.Message, issue, daysBack);
        }

        private void ScanFailed(string msg, string issue, int daysBack)
        {
            busy = false;
            StopTimer();
            var page = NewPage("scan-failed", "home", "The scan didn't finish");
            // Every failure path ends here after clearing busy and stopping the timer, which
            // ScanCollectFailed and ScanServerError have already done; repeating it is harmless.
            var card = new Card { Accent = UI.C.Amber, Gap = UI.P(10), Padding = new Padding(UI.P(26), UI.P(20), UI.P(24), UI.P(20)) };
            card.Add(UI.L(msg, 10.5f, true));
            card.Add(UI.L("Nothing on your PC was changed. If this keeps happening, email support@taldetec.example.", 9f, false, UI.Muted));
            var actions = new Row { Gap = UI.P(10), Padding = new Padding(0, UI.P(4), 0, 0) };
            // Try again goes through StartScan, so it re-checks busy and the allowance and always
            // starts elevated again, even after a basic scan.
            actions.Add(new Btn("Try again", Btn.Kind.Primary, "refresh")).Click += delegate { StartScan(issue, daysBack); };
            if (!signedIn) actions.Add(new Btn("Sign in", Btn.Kind.Secondary)).Click += delegate { ShowSignIn(); };
            actions.Add(new Btn("Back to Home", Btn.Kind.Ghost)).Click += delegate { Go("home"); };
            card.Add(actions);
            page.Add(card);
            EndPage();
        }


        /// <summary>
        /// The settings page, in labelled sections.
        /// </summary>
        private void ShowSettings()
        {
            var page = NewPage("settings", "settings", "Settings",
                "Saved on this PC for your Windows account.");
            // Each control below writes straight to this shared Settings object and saves at once;
            // there is no separate Save button.
            var s = Settings.Current;

            var grid = new Grid { Columns = 2, Gap = UI.P(14) };
            var left = grid.Add(new Stack { Gap = UI.P(14) });
            var right = grid.Add(new Stack { Gap = UI.P(14) });

            // ---- Appearance --------------------------------------------------------
            var look = Section(left, "Appearance");
            var theme = new Segmented("System", "Light", "Dark") { Compact = true };
            theme.Measure();
            // Segment order is System, Light, Dark; any stored value other than "light" or "dark"
            // shows as System.
            theme.Selected = s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0;
            theme.Changed += i =>
            {
                s.Theme = i == 1 ? "light" : i == 2 ? "dark" : "system";
                s.Save();
                UI.ApplyTheme(s.Theme);
                // Rethemed is queued with BeginInvoke so it runs after this Changed handler
                // returns, not inside the control's own event.
                BeginInvoke((Action)Rethemed);
            };
            look.Add(Widgets.Setting("Theme", "Follow Windows, or choose light or dark", theme));
            look.Add(new Divider());
            look.Add(Widgets.Setting("Text size", "Follows your Windows display scaling (Settings › Display › Scale)",
                UI.L(Math.Round(UI.Scale * 100) + "%", 9.5f, true)));

            // ---- Scans -------------------------------------------------------------
            var scans = Section(left, "Scans");
            // The day-range choice appears only when the server config turns on the feature,
            // matching the check RunScan uses before sending daysBack.
            if (config.Feature("daysBack"))
            {
                var range = new Dropdown(s.DaysBack, "7 days", 7, "30 days (deep)", 30);
                range.Changed += v =>
                {
                    s.DaysBack = v; s.Save();
                    // depthChoice is reset to -1 whenever the saved range changes.
                    depthChoice = -1;
                };
                scans.Add(Widgets.Setting("How far back to look", "A deep scan finds older problems and takes a little longer", range));
                scans.Add(new Divider());
            }
            var remind = new Dropdown(s.ReminderDays, "Off", 0, "Every week", 7, "Every 2 weeks", 14, "Every month", 30);
            remind.Changed += v =>
            {
                // The new value is saved only when Reminders.Apply reports no error, so the stored
                // setting never claims a reminder that failed to register.
                var err = Reminders.Apply(v);
                if (err != null) { ShowError("The reminder couldn't be set up: " + err); return; }
                s.ReminderDays = v; s.Save();
                if (v > 0) Toast("You'll get a quiet Windows notification when a scan is due.");
            };
            scans.Add(Widgets.Setting("Remind me to scan", "A quiet Windows notification — nothing runs in the background", remind));
            scans.Add(new Divider());
            var restore = new Toggle(s.RestorePoint);
            restore.Changed += on => { s.RestorePoint = on; s.Save(); };
            scans.Add(Widgets.Setting("Create a restore point before fixes",
                "Recommended. You can still change it for each fix.", restore));

            // ---- Privacy -----------------------------------------------------------
            var privacy = Section(right, "Privacy");
            var crash = new Toggle(s.CrashReports);
            crash.Changed += on => { s.CrashReports = on; s.Save(); };
            privacy.Add(Widgets.Setting("Send anonymous crash reports",
                "If the app crashes: its version, Windows version and the error. Never scan data.", crash));
            privacy.Add(new Divider());
            var keep = new Dropdown(s.KeepHistoryDays, "Forever", 0, "1 year", 365, "90 days", 90);
            // 0 means Forever; changing it prunes stored history right away, not at the next scan.
            keep.Changed += v
                => { s.KeepHistoryDays = v; s.Save(); History.Prune(v); HistoryChanged(); };
            privacy.Add(Widgets.Setting("Keep scan & fix history", "Older entries are deleted from this PC", keep));
            privacy.Add(new Divider());
            var items = SafeHistory();
            var clear = new Btn("Clear history", Btn.Kind.Secondary) { Enabled = items.Count > 0 };
            clear.Click += delegate { ClearHistory(); };
            privacy.Add(Widgets.Setting("Scan & fix history",
                Widgets.Plural(items.Count, "item") + " · " + (History.SizeBytes() / 1048576.0).ToString("0.0") + " MB on this PC",
                clear));

            // ---- Updates -----------------------------------------------------------
            var updates = Section(right, "Updates");
            // Colour follows the same order as UpdateStatusText: an available update is a link
            // colour, a known latest version is green, anything else is muted.
            var updStatus = UI.LS(UpdateStatusText(), 8.5f,
                update.Available ? UI.C.Link : update.Latest.Length > 0 ? UI.C.Green : UI.Muted);
            var version = new Stack { Gap = UI.P(2) };
            version.Add(UI.LS("TaldeTec 3.0.1", 9.5f));
            version.Add(updStatus);
            var updRow = new Row { Gap = UI.P(16), Padding = new Padding(0, UI.P(11), 0, UI.P(11)) };
            updRow.Add(Layouts.Flex(version));
            var check = updRow.Add(new Btn(update.Available ? "Update now" : "Check now", update.Available ? Btn.Kind.Primary : Btn.Kind.Secondary));
            check.Click += delegate
            {
                // When an update is known, the button installs it instead of checking again.
                if (update.Available) { StartUpdate(); return; }
                check.Enabled = false;
                updStatus.Text = "Checking…";
                Bg(() => Api.Call("GET", "/api/app/config", null, 20), r =>
                {
                    if (r.Ok)
                    {
                        // A successful check replaces both config and update and clears any
                        // version the user chose to skip, so a skipped release is offered again.
                        config = new SiteConfig(r.Body);
                        update = UpdateInfo.From(config);
                        Settings.Current.SkippedVersion = string.Empty;
                        ShowUpdateBanner();
                    }
                    // The page is rebuilt only if the user is still on Settings; the error dialog
                    // comes after, so it sits over the redrawn page.
                    if (current == "settings") ShowSettings();
                    if (!r.Ok) ShowError(r.Message);
                });
            };
            updates.Add(updRow);
            updates.Add(new Divider());
            var auto = new Toggle(s.CheckUpdates);
            auto.Changed += on => { s.CheckUpdates = on; s.Save(); ShowUpdateBanner(); };
            updates.Add(Widgets.Setting("Tell me about new versions",
                "Updates come only from taldetec.example and must be signed by Jordan Vale", auto));

            // ---- Troubleshooting ----------------------------------------------------
            var help = Section(right, "Troubleshooting");
            var open = new Btn("Open log folder", Btn.Kind.Ghost, "folder");
            // The folder path is quoted so Explorer receives it as one argument even if it
            // contains spaces; failures to launch are ignored.
            open.Click += delegate { try { Process.Start("explorer.exe", "\"" + AppInfo.DataDir + "\""); } catch { } };
            help.Add(Widgets.Setting("App log", "Useful if support asks for it", open));
            help.Add(new Divider());
            var copy = new Btn("Copy details", Btn.Kind.Ghost, "copy");
            copy.Click += delegate
            {
                var info = "TaldeTec 3.0.1" +
                           "\r\nWindows " + Environment.OSVersion.Version + (Environment.Is64BitOperatingSystem ? " 64-bit" : string.Empty) +
                           "\r\n.NET " + Environment.Version +
                           "\r\nDisplay scale " + Math.Round(UI.Scale * 100) + "%" +
                           "\r\nPlan: " + PlanName + (signedIn ? " (signed in)" : " (signed out)") +
                           "\r\nWebsite: " + (siteReachable == true ? "reachable" : siteReachable == false ? "unreachable" : "unknown");
                // Clipboard.SetText can throw when another process holds the clipboard, so the
                // error is shown instead of crashing.
                try { Clipboard.SetText(info); Toast("Copied. Paste it into your email to support."); }
                catch (Exception ex) { ShowError(ex.Message); }
            };
            help.Add(Widgets.Setting("Details for support", "Versions and settings — no personal data", copy));

            page.Add(grid);
            page.Add(UI.L("Shortcuts: Ctrl+1 Home · Ctrl+2 Results · Ctrl+3 Fixes · Ctrl+4 History · Ctrl+, Settings · F1 Help · F5 Refresh", 8.5f, false, UI.Muted));
            EndPage();
        }

        private string UpdateStatusText()
        {
            // Checks run in priority order: a required update first, then an available one, then a
            // known latest version; with no version data, the text depends on whether the site was
            // unreachable.
            if (update.Required) return "No longer supported — please update";
            if (update.Available) return "Version " + update.Latest + " is available";
            if (update.Latest.Length > 0) return "✓ You're up to date";
            return siteReachable == false ? "Couldn't check for updates (offline)" : "Updates are announced on taldetec.example";
        }

        private static Card Section(Stack parent, string title)
        {
            // Top and bottom padding differ (14 over 6) because each row added below brings its
            // own vertical padding.
            var card = parent.Add(new Card { Gap = 0, Padding = new Padding(UI.P(20), UI.P(14), UI.P(20), UI.P(6)) });
            var label = card.Add(UI.Kicker(title));
            // The section title gets a small gap underneath; the card is returned so the caller
            // adds its setting rows to it.
            label.Padding = new Padding(0, 0, 0, UI.P(4));
            return card;
        }

        private static string PendingZip
        {
            // The path is rebuilt on each read, under the "pending" subfolder of the app's data
            // directory.
            get { return Path.Combine(AppInfo.Sub("pending"), "last-free-scan.zip"); }
        }
    }
}
