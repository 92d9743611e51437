using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaldeTec
{
    internal partial class MainForm : Form
    {
        // ------------------------------------------------------------------
        // Recent activity on Home: the latest three history rows, with one click through to the whole list.
        // ------------------------------------------------------------------
        Card RecentActivity()
        {
            var card = new Card { Padding = new Padding(UI.P(20), UI.P(14), UI.P(20), UI.P(10)), Gap = UI.P(2) };

            var head = new Row();
            head.Add(UI.Kicker("Recent activity")).Flex();
            // A text link, not a pill or a box, so it reads as a link rather than another button
            var all = head.Add(new Btn("View all", Btn.Kind.Ghost));
            all.Click += (s, e) => Go("history");
            card.Add(head);

            var items = SafeHistory().Take(3).ToList();
            if (items.Count == 0)
                card.Add(UI.L("Nothing yet. Your scans and fixes will show up here.", 9, false, UI.Muted));
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (i > 0) card.Add(new Divider());
                var row = new Row { Gap = UI.P(10), Padding = new Padding(0, UI.P(7), 0, UI.P(7)) };
                row.Add(KindBadge(it));
                var t = row.Add(UI.LS(Widgets.Trunc(it.Title, 48), 9));
                t.Flex();
                t.Ellipsis = true;
                row.Add(UI.L(it.When.ToString("MMM d"), 8.5f, false, UI.Muted));
                card.Add(row);
            }
            return card;
        }

        Badge KindBadge(HistoryItem it)
        {
            if (it.Kind == "scan") return new Badge("Scan", UI.C.Link, UI.C.BlueSoft);
            bool ok = it.Outcome == "fixed", bad = it.Outcome == "failed";
            return new Badge("Fix", ok ? UI.C.Green : bad ? UI.C.Red : UI.C.Amber,
                ok ? UI.C.GreenSoft : bad ? UI.C.RedSoft : UI.C.AmberSoft);
        }

        // Reflect what we know about taldetec.com and the network on the Home bar
        void RefreshHomeStatus()
        {
            if (homeStatus == null || homeStatus.IsDisposed) return;
            if (siteReachable == true)
            {
                homeStatus.Text = "Connected to taldetec.com";
                homeStatus.Icon = "check"; homeStatus.Fore = UI.C.Green; homeStatus.Back = UI.C.GreenSoft;
            }
            else if (siteReachable == false)
            {
                homeStatus.Text = "Can't reach taldetec.com";
                homeStatus.Icon = "alert"; homeStatus.Fore = UI.C.Amber; homeStatus.Back = UI.C.AmberSoft;
            }
            homeStatus.Font = UI.F(8.5f, true);
            homeStatus.Measure();
            if (homeStatus.Parent != null) homeStatus.Parent.PerformLayout();
            homeStatus.Invalidate();
            UpdateStaticLines();
        }

        // ------------------------------------------------------------------
        // Live readings, so the Home screen stays current without anyone asking it to.
        // One tick reads the things that keep changing — CPU, memory, disk, uptime and what's
        // running — and the numbers update where they already are.  Stopping the timer when
        // Home isn't showing means nothing is read while it can't be seen.
        // ------------------------------------------------------------------
        void StartLiveTimer()
        {
            StopLiveTimer();

            // Both flags guard the one-off read: pcStaticReading stops a second start while the
            // first is still running, so reopening Home doesn't queue more reads.
            if (!pcStaticRead && !pcStaticReading)
            {
                pcStaticReading = true;
                // CPU model, Windows version and build: read once, off the UI thread.
                Task.Factory.StartNew(() => { SystemInfo.ReadStatic(pc); SystemInfo.ReadTopProcess(pc); })
                    .ContinueWith(t => { pcStaticRead = true; Ui(() => { UpdateLiveTiles(); UpdateStaticLines(); }); });
            }

            int tick = 0;
            // This is the Windows Forms Timer, so Tick runs on the UI thread and touching the tile
            // labels here is allowed.
            liveTimer = new Timer { Interval = 2000 };
            liveTimer.Tick += delegate
            {
                // The timer outlives the page it fed; once the tiles are disposed each tick does
                // nothing until Go or NewPage stops it.
                if (cpuValue == null || cpuValue.IsDisposed) return;
                SystemInfo.ReadLive(pc);
                UpdateLiveTiles();

                // What's running is slower-moving, so it's read every tenth tick (~20s) off
                // the timer thread — a process listing is noticeably heavier than a counter.
                if (tick % 10 == 0) Task.Factory.StartNew(() => SystemInfo.ReadTopProcess(pc));
                tick++;
            };
            liveTimer.Start();
        }

        void StopLiveTimer()
        {
            if (liveTimer != null) { liveTimer.Stop(); liveTimer.Dispose(); liveTimer = null; }
        }

        void UpdateLiveTiles()
        {
            if (cpuValue == null || cpuValue.IsDisposed) return;
            // Reads the counters again even when called from the tick that has just read them, so
            // a call from the static-read continuation also shows fresh numbers.
            SystemInfo.ReadLive(pc);

            // A negative CpuPercent means there is no reading yet; it shows a dash and is kept out
            // of the sparkline.
            cpuValue.Text = pc.CpuPercent >= 0 ? pc.CpuPercent + "%" : "—";
            if (pc.CpuPercent >= 0) cpuSpark.Push(pc.CpuPercent, 40);
            cpuSub.Text = pc.CpuName.Length > 0
                ? Widgets.Trunc(pc.CpuName, 34) + (pc.Threads > 0 ? " · " + pc.Threads + " threads" : "")
                : (pc.Threads > 0 ? pc.Threads + " threads" : "");

            if (pc.MemTotalGb > 0)
            {
                // For example, 6.3 GB used of 16 GB gives 39.375, which rounds to 39%. The
                // MemTotalGb > 0 guard keeps this away from dividing by zero.
                int pct = (int)Math.Round(pc.MemUsedGb * 100.0 / pc.MemTotalGb);
                memValue.Text = pc.MemUsedGb.ToString("0.0") + " of " + Math.Round(pc.MemTotalGb) + " GB";
                memBar.Value = pct;
                memBar.Fill = pct >= 90 ? UI.C.Red : UI.C.Violet;
                memBar.Invalidate();
                memSub.Text = pct + "% in use" + (pc.TopProcess.Length > 0
                    ? " · " + Widgets.Trunc(pc.TopProcess, 20) + " uses " + pc.TopProcessGb.ToString("0.0") + " GB" : "");
            }

            if (pc.DiskTotalGb > 0)
            {
                int pct = (int)Math.Round(pc.DiskUsedGb * 100.0 / pc.DiskTotalGb);
                diskValue.Text = Math.Round(pc.DiskUsedGb) + " of " + Math.Round(pc.DiskTotalGb) + " GB";
                diskBar.Value = pct;
                // At 95% and above the bar is red, from 85% it is amber, and below that green;
                // memory turns red only at 90%.
                diskBar.Fill = pct >= 95 ? UI.C.Red : pct >= 85 ? UI.C.Amber : UI.C.Green;
                diskBar.Invalidate();
                // Kind · health · free space, with a failing drive shown in red.
                double freeGb = Math.Round(pc.DiskTotalGb - pc.DiskUsedGb);
                diskSub.Text = (pc.DiskKind.Length > 0 ? pc.DiskKind + " · " : "")
                    + (pc.DiskHealth.Length > 0 ? "health " + pc.DiskHealth + " · " : "")
                    + freeGb + " GB free";
                diskSub.ForeColor = pc.DiskHealth == "Warning" || pc.DiskHealth == "Unhealthy" ? UI.C.Red : UI.Muted;
            }

            // Uptime, and whether a restart is recommended: Windows said one is pending, or it
            // has been running for over a week without one.
            TimeSpan up = pc.Uptime;
            // Days are shown with hours only under three days. For example, 2.5 days reads "2 days
            // 12 h", 5.2 days reads "5 days", and 90 minutes reads "1 h 30 min".
            upValue.Text = up.TotalDays >= 1
                ? Widgets.Plural((int)up.TotalDays, "day") + (up.TotalDays < 3 ? " " + up.Hours + " h" : "")
                : up.TotalHours >= 1 ? (int)up.TotalHours + " h " + up.Minutes + " min" : up.Minutes + " min";
            // While updates are still finishing, a pending restart isn't counted as wanted.
            bool finishingUpdates = FinishUpdates();
            // A restart is recommended after seven days whether or not updates are finishing; a
            // pending reboot counts only outside the two-hour window.
            bool restartWanted =
                (pc.RebootPending == true && !finishingUpdates) ||
                up.TotalDays >= 7;
            upNote.Visible = restartWanted || finishingUpdates;
            upNote.Text = finishingUpdates ? "Updates still need to install" : "A restart is recommended";
            upSub.Text = finishingUpdates ? "Use Update and restart to finish them"
                : pc.RebootPending == true ? "Updates are waiting for a restart"
                : up.TotalDays >= 7 ? "Restarting clears memory and finishes updates" : "Since the last restart";
            Relayout();
        }

        // True when a restart is still pending less than two hours after the last one:
        // the updates still need finishing.
        bool FinishUpdates()
        {
            if (pc.RebootPending != true) return false;
            // Uptime at zero or below is treated as unknown; with no reading it is never taken as
            // "just restarted".
            if (pc.Uptime <= TimeSpan.Zero) SystemInfo.ReadLive(pc);   // boot time may not be known yet
            // For example, 1.5 hours since boot with a reboot pending counts as unfinished
            // updates; at 2 hours it no longer does.
            return pc.Uptime > TimeSpan.Zero && pc.Uptime.TotalHours < 2;
        }

        // The operating system, security and network rows.
        void UpdateStaticLines()
        {
            // pcStaticRead has to be set before OS name and build mean anything, so the rows wait
            // for the static read.
            if (osLine == null || osLine.IsDisposed || !pcStaticRead) return;
            // Whether updates still need finishing — a normal restart doesn't install them.
            bool updating = FinishUpdates();
            SetInfo(osLine,
                pc.OsName.Length > 0 ? pc.OsName : "Windows",
                updating ? "A normal restart doesn't install them. Open Settings > Windows Update and click Restart now." : pc.OsBuild,
                updating ? new Badge("Finish updates", UI.C.Amber, UI.C.AmberSoft)
                : pc.RebootPending == true ? new Badge("Restart needed", UI.C.Amber, UI.C.AmberSoft)
                : new Badge("Up to date", UI.C.Green, UI.C.GreenSoft, "check"));

            var lines = new List<string>();
            if (pc.Antivirus.Length > 0)
                lines.Add(pc.Antivirus.Replace(" Antivirus", "") + (pc.Defender == true ? " on" : " off"));
            if (pc.Firewall != null) lines.Add("Firewall " + (pc.Firewall == true ? "on" : "off"));
            if (pc.SecureBoot != null) lines.Add("Secure Boot " + (pc.SecureBoot == true ? "on" : "off"));
            // A security setting that can't be read (null) doesn't raise "Check settings"; only an
            // explicit off does.
            bool off = pc.Defender == false || pc.Firewall == false;
            SetInfo(secLine,
                "Security",
                lines.Count > 0 ? string.Join(" · ", lines) : "Couldn't read security settings",
                off ? new Badge("Check settings", UI.C.Red, UI.C.RedSoft, "alert")
                : lines.Count > 0 ? new Badge("Protected", UI.C.Green, UI.C.GreenSoft, "check")
                : new Badge("Unknown", UI.Muted, UI.C.GraySoft));

            string reach = pc.NetworkKind.Length > 0 ? pc.NetworkKind : "Network";
            // A latency of 1000 ms or more, or a negative one (not yet measured), falls back to
            // plain "reachable".
            string ping = siteReachable == true && siteLatencyMs >= 0 && siteLatencyMs < 1000
                ? " · " + siteLatencyMs + " ms to taldetec.com"
                : siteReachable == true ? " · taldetec.com reachable"
                : siteReachable == false ? " · taldetec.com can't be reached"
                : "";
            SetInfo(netLine,
                "Network",
                reach + ping,
                !pc.Online ? new Badge("Offline", UI.C.Red, UI.C.RedSoft)
                : siteReachable == false ? new Badge("Limited", UI.C.Amber, UI.C.AmberSoft)
                : new Badge("Online", UI.C.Green, UI.C.GreenSoft, "check"));
        }

        // Replaces the detail line and the status badge on a line, keeping the row's size
        void SetInfo(Row line, string title, string sub, Badge badge)
        {
            // The first Stack in the row holds the title and detail labels, in that order; a row
            // missing either one keeps the other.
            var texts = line.Controls.OfType<Stack>().FirstOrDefault();
            if (texts != null)
            {
                var labels = texts.Controls.OfType<Label>().ToList();
                if (labels.Count > 0) labels[0].Text = title;
                if (labels.Count > 1) labels[1].Text = sub ?? "";
            }
            var old = line.Controls.OfType<Badge>().FirstOrDefault();
            // The old badge is disposed, not just removed, because a fresh Badge is built on every
            // refresh.
            if (old != null) { line.Controls.Remove(old); old.Dispose(); }
            line.Controls.Add(badge);
            line.PerformLayout();
            Relayout();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UI.StyleTitleBar(this, true);
        }

        // ------------------------------------------------------------------
        // Start-up, colours, account
        // ------------------------------------------------------------------
        void Startup()
        {
            Log.Info("Window shown");
            Api.Token = TokenStore.Load();
            // Signed-in is first guessed from a stored token alone; RefreshAccount corrects it
            // once the site answers.
            signedIn = !string.IsNullOrEmpty(Api.Token);

            // A failed prune is logged and start-up carries on.
            try { History.Prune(Settings.Current.KeepHistoryDays); }
            catch (Exception e) { Log.Error(e, "prune"); }

            LoadLatestScan();
            HasPendingZip();

            // TALDETEC_DEMO_PAGE is only read in a demo build.
            string start = Demo.On ? Environment.GetEnvironmentVariable("TALDETEC_DEMO_PAGE") : null;
            // Home is opened before the config and account replies arrive; their callbacks refresh
            // or reopen the page when they land.
            Go(string.IsNullOrEmpty(start) ? "home" : start);
            UpdatePlanBox();

            LoadConfig();
            RefreshAccount(() =>
            {
                UpdatePlanBox();
                if (current == "home" || current == "account") Go(current);
                StartLinkWatch();
            });
        }

        void LoadConfig()
        {
            Bg(() => Api.Call("GET", "/api/app/config", null, 20, false), r =>
            {
                // This request establishes whether taldetec.com can be reached at all.
                siteReachable = r.Ok;
                // Keeps the lowest latency seen across requests; a negative value means none has
                // been measured yet.
                if (r.Ok) siteLatencyMs = siteLatencyMs < 0 ? r.Milliseconds : Math.Min(siteLatencyMs, r.Milliseconds);
                if (r.Ok) config = new SiteConfig(r.Body);
                // Runs even when the request failed, so update info still comes from whatever
                // config is already held.
                update = UpdateInfo.From(config);
                ShowUpdateBanner();
                UpdatePlanBox();
                if (current == "home") RefreshHomeStatus();
                else if (current == "settings" || current == "results") Go(current);
            });
        }

        bool Paid { get { return signedIn && me.PaidOnThisPc; } }

        void RefreshAccount(Action then)
        {
            lastRefresh = DateTime.Now;
            // With no sign-in the account is still asked for, by this PC's device hash.
            string path = string.IsNullOrEmpty(Api.Token)
                ? "/api/app/me?deviceHash=" + Device.Hash
                : "/api/app/me";
            Bg(() => Api.Call("GET", path, null, 20, true), r =>
            {
                // A 401 drops the token locally but still runs then and MaybeUnlock, so the
                // signed-out app comes up.
                if (r.Status == 401)
                {
                    // The token has gone (signed out elsewhere, or cleared a while
                    // back): the app carries on, as the signed-out app.
                    SignedOutLocally();
                }
                else if (r.Ok)
                {
                    me = new Account(r.Body);
                    signedIn = me.SignedIn && !string.IsNullOrEmpty(Api.Token);
                }
                // A failed reply only sets reachability while nothing is known yet; it never
                // overrides a verdict already reached.
                if (siteReachable == null || r.Ok) siteReachable = !r.Offline;
                if (r.Ok) siteLatencyMs = siteLatencyMs < 0 ? r.Milliseconds : Math.Min(siteLatencyMs, r.Milliseconds);
                UpdatePlanBox();
                accountBox.Invalidate();
                if (then != null) then();
                MaybeUnlock();
            });
        }

        void SignedOutLocally()
        {
            TokenStore.Clear();
            Api.Token = null;
            signedIn = false;
            me = new Account(null);
            UpdatePlanBox();
            accountBox.Invalidate();
        }

        // ------------------------------------------------------------------
        // Sign out: tell the site, and forget the token on this PC either way.
        // ------------------------------------------------------------------
        void SignOut()
        {
            if (!Confirm("Sign out of TaldeTec on this PC?\n\nYour scan history stays on this PC.", "Sign out")) return;
            string token = Api.Token;
            // The token is captured before SignedOutLocally clears Api.Token, so the logout call
            // still carries it; its reply is ignored.
            Bg(() => Api.Call("POST", "/api/app/auth/logout", Api.Body(), 15, true, token), r => { });
            SignedOutLocally();
            RefreshAccount(() => Go(current));
        }

        // ------------------------------------------------------------------
        // Sidebar: account and plan
        // ------------------------------------------------------------------
        string PlanName { get { return signedIn ? me.PlanLabel : "Free"; } }

        void UpdatePlanBox()
        {
            planBox.SuspendLayout();
            // The list is copied first, because removing controls while enumerating the collection
            // directly would change it underneath the loop.
            foreach (Control c in planBox.Controls.Cast<Control>().ToList())
            {
                planBox.Controls.Remove(c);
                c.Dispose();
            }

            Color meta = UI.C.NavyText;
            bool paid = signedIn && me.IsPaidPlan;
            planBox.Add(UI.Kicker(paid ? (me.IsFixPass ? "Fix Pass" : me.PlanLabel + " plan") : "Free plan", meta));

            // -1 marks "not known"; without an account reply no count or bar is shown.
            int left = me.Raw != null ? me.ScansLeft : -1;
            // A signed-out PC with no limit from the site falls back to the free monthly allowance
            // from the config.
            int limit = me.Raw != null && me.ScansLimit > 0 ? me.ScansLimit : (signedIn ? -1 : config.FreeScansPerMonth);

            if (left >= 0 && limit > 0)
            {
                planBox.Add(UI.LS(left + " of " + limit + " scans left", 10.5f, Color.White));
                // For example, 2 of 5 scans left fills the bar to 40%.
                planBox.Add(new Bar(6) { Value = (int)Math.Round(left * 100.0 / limit), Track = Color.FromArgb(30, 255, 255, 255), Fill = UI.C.Blue2 });
            }
            else planBox.Add(UI.LS(me.Raw == null && siteReachable == false ? "Offline" : "Checking your plan…", 10.5f, Color.White));

            string detail;
            if (paid && !me.PaidOnThisPc)
                detail = "Not active on this PC — it already covers the most PCs it allows.";
            else if (me.IsFixPass && me.PassExpiresAt != null)
                detail = "Ends " + me.PassExpiresAt.Value.ToString("MMM d") + " · scans reset " + me.ScansResetAt.ToString("MMM d");
            else if (paid && me.RenewsAt != null)
                detail = (me.CancelsAtPeriodEnd ? "Ends " : "Renews ") + me.RenewsAt.Value.ToString("MMM d")
                         + (me.DevicesLimit > 0 ? " · " + me.DevicesUsed + " of " + me.DevicesLimit + " PCs" : "");
            else if (paid)
                detail = "Scans reset " + me.ScansResetAt.ToString("MMM d") + (me.DevicesLimit > 0 ? " · " + me.DevicesUsed + " of " + me.DevicesLimit + " PCs" : "");
            else
                detail = "Resets " + me.ScansResetAt.ToString("MMM d") + " · fixes need Fix Pass or Pro";

            Label info = planBox.Add(UI.L(detail, 8.5f, false, paid && !me.PaidOnThisPc ? Palette.Hex("FBBF24") : meta));
            info.Padding = new Padding(0, UI.P(2), 0, UI.P(2));

            if (!paid)
            {
                Btn up = planBox.Add(new Btn("Unlock fixes", Btn.Kind.Primary) { MinWidth = UI.P(184) });
                up.SizeToText();
                up.Click += (s, e) => ShowUpgrade(last != null ? last.Issues.Count : 0);
            }
            else if (!me.PaidOnThisPc)
            {
                Btn manage = planBox.Add(new Btn("Manage PCs", Btn.Kind.Dark) { MinWidth = UI.P(184) });
                manage.SizeToText();
                manage.Click += (s, e) => Go("account");
            }

            planBox.ResumeLayout(true);
            PlacePlanBox();
            UpdateNavCounts();
        }

        void PlacePlanBox()
        {
            planBox.Width = sidebar.Width - UI.P(28);
            planBox.PerformLayout();
            // Stacked just above the account box, so it has to be placed again whenever its height
            // changes.
            planBox.Location = new Point(UI.P(14), accountBox.Top - planBox.Height - UI.P(8));
        }

        void UpdateNavCounts()
        {
            // Count what still needs doing, not everything the scan found: top-rank issues
            // that haven't been fixed yet.
            var results = nav.FirstOrDefault(x => x.Key == "results");
            if (results == null) return;
            int n = 0;
            if (last != null)
            {
                var done = FixedKeys();
                // Rank 0 issues whose key is in the fixed set aren't counted, so the badge shows
                // only what's still left to do.
                n = last.Issues.Count(i => Issue.Rank(i) == 0 && !done.Contains(Issue.Key(i)));
            }
            results.Count = n;
        }

        void OnUserPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
        {
            // Only a General preference change matters, and only while the theme follows the
            // system; the event is re-posted to the UI thread with Ui.
            if (e.Category != Microsoft.Win32.UserPreferenceCategory.General || Settings.Current.Theme != "system") return;
            Ui(() =>
            {
                bool was = UI.C.Dark;
                UI.ApplyTheme("system");
                if (UI.C.Dark != was) Rethemed();
            });
        }

        void ApplyColors()
        {
            BackColor = UI.Bg;
            host.BackColor = UI.Bg;
            content.BackColor = UI.Bg;
            sidebar.BackColor = UI.C.Navy;
            accountBox.BackColor = UI.C.Navy;
        }

        void Rethemed()
        {
            ApplyColors();
            UI.StyleTitleBar(this, true);
            foreach (Control c in sidebar.Controls) c.Invalidate();
            sidebar.Invalidate();
            UpdatePlanBox();
            ShowUpdateBanner();
            // Don't rebuild the page under a running scan or fix; repaint it instead.
            if (!busy) Go(current);
            else InvalidateAll(content);
        }

        static void InvalidateAll(Control c)
        {
            c.Invalidate();
            foreach (Control child in c.Controls) InvalidateAll(child);
        }

        // ------------------------------------------------------------------
        // Update banner
        // ------------------------------------------------------------------
        void ShowUpdateBanner()
        {
            foreach (Control c in banner.Controls.Cast<Control>().ToList()) { banner.Controls.Remove(c); c.Dispose(); }
            // Forced updates can't be skipped
            bool show = update.Required
                || (Settings.Current.CheckUpdates && update.Available && update.Latest != Settings.Current.SkippedVersion);
            if (!show) { banner.Visible = false; return; }

            banner.BackColor = update.Required ? UI.C.RedSoft : UI.C.BlueSoft;
            Row row = new Row { Gap = UI.P(12), Padding = new Padding(UI.P(34), UI.P(9), UI.P(24), UI.P(9)), BackColor = banner.BackColor, Location = Point.Empty };
            row.Add(new IconBox(update.Required ? "alert" : "download", update.Required ? UI.C.Red : UI.C.Link, UI.Card, 26));
            string msg = update.Required
                ? "This version of TaldeTec is no longer supported. Update to keep scanning and fixing."
                : "TaldeTec " + update.Latest + " is available. It takes about a minute and keeps your history and sign-in.";
            row.Add(UI.LS(msg, 9.5f, update.Required ? UI.C.Red : UI.Text)).Flex();
            if (update.NotesUrl.Length > 0) { Btn notes = row.Add(new Btn("What's new", Btn.Kind.Ghost, "external")); notes.Click += (s, e) => Api.OpenUrl(update.NotesUrl); }
            if (!update.Required)
            {
                Btn later = row.Add(new Btn("Not now", Btn.Kind.Ghost));
                // Skipping hides this version only, until a newer one comes out
                later.Click += (s, e) => { Settings.Current.SkippedVersion = update.Latest; Settings.Current.Save(); banner.Visible = false; };
            }
            Btn go = row.Add(new Btn(update.Installable ? "Update now" : "Download", Btn.Kind.Primary));
            go.Click += (s, e) => StartUpdate();
            banner.Controls.Add(row);
            banner.Visible = true;
            LayoutBanner();
        }

        // The banner's row is as wide as the host, and the banner as tall as the row.
        void LayoutBanner()
        {
            if (!banner.Visible || banner.Controls.Count == 0) return;
            Control row = banner.Controls[0];
            row.Width = host.ClientSize.Width;
            row.PerformLayout();
            // The page is invalidated only when the banner's height really changes, since that
            // shifts the content below it.
            if (banner.Height != row.Height) { banner.Height = row.Height; if (page != null) page.Invalidate(true); }
        }

        // Installing an update closes the app, so it waits until no scan or fix is running.
        void StartUpdate()
        {
            if (!update.Installable)
            {
                // Nothing to install from here: open the download page instead.
                Api.OpenUrl(config.Url("download", "/download"));
                return;
            }
            if (busy)
            {
                ShowError("Please wait until the current scan or fix has finished, then update.");
                return;
            }
            using (var d = new UpdateDialog(update))
            {
                d.ShowDialog(this);
                // No installer means the dialog was closed or the download failed, and the banner
                // stays up for another try.
                if (d.Installer == null) return;   // "Not now", or the download failed — the banner is still showing, so it can be tried again
                try
                {
                    Updater.Launch(d.Installer);
                    // Close is reached only if Launch didn't throw, so a failed start leaves the
                    // app open.
                    Close();
                }
                catch (Exception e)
                {
                    if (PowerShell.IsUacCancel(e))
                        ShowError("Windows permission wasn't given, so the update wasn't installed. You can try again any time.");
                    else { Log.Error(e, "update launch"); ShowError("The update couldn't start: " + e.Message); }
                }
            }
        }

        // ------------------------------------------------------------------
        // Navigation: each page owns the whole content column
        // ------------------------------------------------------------------
        // While a scan or a fix runs, leaving its page is limited: settings, account and
        // history can be opened after confirming; other pages are refused with a note.
        void Go(string key)
        {
            // Going to the page already showing always proceeds, even while busy, so it can be
            // rebuilt in place.
            if (busy && key != current)
            {
                if (current == "scanning" || current == "fixing")
                {
                    if (current == "fixing" && key == "fixes") return;   // already showing the fix itself — don't leave and come straight back in
                    if (key != "settings" && key != "account" && key != "history")
                    {
                        Toast(current == "scanning"
                            ? "The scan is still running. You can cancel it on this page."
                            : "A fix is running. Please wait until it finishes.");
                        return;
                    }
                    if (!Confirm("Leave this page? The " + (current == "scanning" ? "scan" : "fix")
                        + " keeps running, but you'll see its progress again only when it's done.", "TaldeTec")) return;
                }
            }
            // Stopped before any page is built; Home starts it again itself.
            StopLiveTimer();
            HideActionBar(); // the per-page controls it belonged to are about to be thrown away

            switch (key)
            {
                case "results": if (last != null) ShowResults(); else ShowNoResults(); break;
                case "fixes": ShowFixes(); break;
                case "history": ShowHistory(); break;
                case "settings": ShowSettings(); break;
                case "account": ShowAccount(); break;
                case "signin": ShowSignIn(); break;
                default: ShowHome(); break;
            }
        }

        void Highlight(string key)
        {
            foreach (NavItem n in nav) n.Active = n.Key == key;
        }

        // Builds the page shell: title row plus room for the route's own content
        Stack NewPage(string key, string navKey, string title = null, string subtitle = null,
            params Control[] actions)
        {
            current = key;
            Highlight(navKey);
            accountBox.Invalidate();
            StopLiveTimer();

            content.SuspendLayout();
            if (page != null)
            {
                content.Controls.Remove(page);
                page.Dispose();
            }
            // No stale scroll left over from a taller page when moving to a shorter one.
            content.AutoScrollPosition = new Point(0, 0);

            page = new Stack { Padding = new Padding(UI.P(34), UI.P(26), UI.P(34), UI.P(28)), Gap = UI.P(16), Location = new Point(0, 0) };
            if (title != null)
            {
                Row head = new Row { Gap = UI.P(10), CenterV = false };
                Stack texts = new Stack { Gap = UI.P(3) };
                texts.Add(UI.L(title, 18, true));
                if (!string.IsNullOrEmpty(subtitle)) texts.Add(UI.L(subtitle, 10, false, UI.Muted));
                head.Add(texts).Flex();
                foreach (Control a in actions)
                {
                    a.Margin = Padding.Empty;
                    head.Add(a);
                }
                if (actions.Length > 0) head.CenterV = true;
                page.Add(head);
            }
            content.Controls.Add(page);
            return page;
        }

        void EndPage()
        {
            // Sized before and after resuming layout: the first pass sets the width layout uses,
            // the second catches a height change, such as a scrollbar appearing.
            SizePage();
            content.ResumeLayout(true);
            SizePage();
            page.Invalidate(true);
        }

        void SizePage()
        {
            // The sizing flag stops re-entry when the width change or LayoutActionBar fires layout
            // that comes back here.
            if (page == null || sizing) return;
            sizing = true;
            try
            {
            // Fit the page to the column's width.
            int sheetWidth = content.Width;
            int widthBefore = page.Width;
            if (page.Width != sheetWidth) page.Width = sheetWidth;
            page.PerformLayout();
            if (page.Height > content.Height)
            {
                // Taller than the column: leave room for the vertical scrollbar.
                int fit = sheetWidth - SystemInformation.VerticalScrollBarWidth - 2;
                if (page.Width != fit) { page.Width = fit; page.PerformLayout(); }
            }
            // The page never scrolls sideways.
            if (content.HorizontalScroll.Visible)
            {
                content.HorizontalScroll.Value = 0;
                content.HorizontalScroll.Visible = false;
            }
            // Repaint when the width changed.
            if (page.Width != widthBefore) page.Invalidate(true);
            // Keep the action bar in line with the page.
            if (actionBar.Visible) LayoutActionBar();
            }
            finally { sizing = false; }
        }

        void Relayout()
        {
            if (page != null)
            {
                page.PerformLayout();
                SizePage();
            }
        }

        void ShowActionBar(Card card)
        {
            // Only one action bar at a time; the previous card is removed first.
            HideActionBar();
            actionCard = card;
            actionBar.BackColor = UI.Bg;
            actionBar.Controls.Add(card);
            actionBar.Visible = true;
            LayoutActionBar();
        }
    }
}
