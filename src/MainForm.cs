/*
 * Builds the client's main window: a left sidebar of navigation entries and an account box, and a
 * host panel that stacks a top banner, a bottom action bar and a scrolling content area where
 * pages appear. Navigation entries and the account box send clicks to Go or to the sign-in flow.
 * The account box reads its text through delegates, so each call sees the current signed-in state
 * and account fields. The account page lays out plan and scan usage, then fills a devices card
 * once a background request returns. Unlinking a device asks for confirmation, calls the server,
 * and refreshes the account before reopening the page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TaldeTec
{
    // The client's main window: a sidebar, a banner and the current page.
    partial class MainForm : Form
    {
        // ---- static PC overview, shared between refreshes ----
        static readonly PcSnapshot pc = new PcSnapshot();
        static bool pcStaticRead;
        static bool pcStaticReading;

        // ---- Home ------------------------------------------------------------
        int historyRange = 1;
        string historySearch = string.Empty;
        int historyFilter;
        Stack historyList;
        List<HistoryItem> websiteScans = new List<HistoryItem>();
        bool websiteHistoryLoaded;
        string homeDraft = string.Empty;
        int depthChoice = -1;
        System.Windows.Forms.Timer liveTimer;
        Badge homeStatus;
        Label cpuValue, cpuSub, memValue, memSub, diskValue, diskSub, upValue, upNote, upSub, chartValue, chartDelta;
        Sparkline cpuSpark;
        Bar memBar, diskBar;
        Row osLine, secLine, netLine;
        LineChart chart;

        readonly List<NavItem> nav = new List<NavItem>();
        readonly Panel sidebar, host, content, banner, actionBar;
        readonly Card planBox;
        readonly AccountBox accountBox;
        Stack page;
        string current = string.Empty;
        SiteConfig config = new SiteConfig(null);
        Account me = new Account(null);
        bool signedIn;
        bool? siteReachable;
        long siteLatencyMs = -1;
        /// <summary>
        /// Starting at MinValue makes the first activation exceed any threshold, so the account is
        /// refreshed right away.
        /// </summary>
        DateTime lastRefresh = DateTime.MinValue;
        ScanResult last;
        UpdateInfo update = new UpdateInfo();
        bool busy;
        bool sizing;
        Card actionCard;
        ToolTip toast;
        HashSet<string> fixedCache;
        DateTime fixedCacheFor = DateTime.MinValue;
        int fixedCacheVersion = -1;
        int historyVersion;
        System.Windows.Forms.Timer linkTimer;

        // ---- results & fixes -------------------------------------------------
        int resultsFilter;
        string resultsSearch = string.Empty;
        readonly HashSet<string> selectedKeys = new HashSet<string>();
        Stack issueList;
        Segmented filterTabs;

        ScanRun scanRun;
        System.Windows.Forms.Timer uiTimer;
        bool unlocking;
        string unlockError;
        System.Windows.Forms.Timer planTimer;
        /// <summary>
        /// While the current time is before this value, window activation refreshes the account
        /// after 2 seconds instead of 20.
        /// </summary>
        DateTime watchPlanUntil = DateTime.MinValue;
        UpgradeDialog openUpgrade;

        public MainForm()
        {
            Text = "TaldeTec";
            // ExtractAssociatedIcon can throw, and the empty catch then leaves the form's default
            // icon in place.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            Font = UI.F(9.5f);
            StartPosition = FormStartPosition.CenterScreen;

            var work = Screen.PrimaryScreen.WorkingArea;
            // Each side is the smaller of the preferred size and the working area minus 40 pixels.
            // For example, with a 1366×728 working area and UI.P returning its argument, the
            // window opens at 1280×688.
            Size = new Size(Math.Min(UI.P(1280), work.Width - 40), Math.Min(UI.P(840), work.Height - 40));
            // The minimum size is capped by the working area as well, so the window can still fit
            // on small screens.
            MinimumSize = new Size(Math.Min(UI.P(1000), work.Width), Math.Min(UI.P(660), work.Height));
            DoubleBuffered = true;
            KeyPreview = true;

            host = new Panel { Dock = DockStyle.Fill };
            content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            // pages lay out from the viewport width, so the page is sized rather than scrolled sideways
            content.AutoScroll = false; content.HorizontalScroll.Maximum = 0; content.HorizontalScroll.Enabled = false; content.HorizontalScroll.Visible = false;
            // Turning AutoScroll back on after the horizontal bar is disabled keeps vertical
            // scrolling for tall pages.
            content.AutoScroll = true;
            // A content resize re-sizes the page to the new viewport width, and a host resize
            // re-lays out the banner.
            content.Resize += (s, e) => SizePage();
            host.Resize += (s, e) => LayoutBanner();
            banner = new Panel { Dock = DockStyle.Top, Visible = false };
            actionBar = new Panel { Dock = DockStyle.Bottom, Visible = false };
            host.Controls.Add(content);          // docking works from the last control to the first
            host.Controls.Add(banner);
            host.Controls.Add(actionBar);
            // The host is added before the sidebar, so the left-docked sidebar is docked first and
            // the filled host takes the remaining width.
            Controls.Add(host);

            sidebar = new SidebarPanel { Dock = DockStyle.Left, Width = UI.P(240) };
            Controls.Add(sidebar);

            int top = UI.P(84);
            foreach (var item in new[]
            {
                new[] {"home",     "Home",               "home"},
                new[] {"results",  "Results",            "list"},
                new[] {"fixes",    "Fixes",              "wrench"},
                new[] {"history",  "History",            "clock"},
                null,
                new[] {"settings", "Settings",           "gear"},
                new[] {"account",  "Help & account",     "help"}
            })
            {
                // A null entry is a group separator: it adds only a 14-unit gap and creates no
                // navigation item.
                if (item == null) { top += UI.P(14); continue; }
                // Each click handler captures its own key, so every entry navigates to its own
                // page.
                string key = item[0];
                var n = new NavItem(item[1], item[2]) { Key = key, Location = new Point(UI.P(14), top), Width = UI.P(212) };
                n.Click += delegate { Go(key); };
                sidebar.Controls.Add(n);
                nav.Add(n);
                // Entries stack downward, each placed below the previous one's height plus a
                // 3-unit gap.
                top += n.Height + UI.P(3);
            }

            accountBox = new AccountBox { Dock = DockStyle.Bottom, Height = UI.P(66) };
            // A click opens the account page when signed in, otherwise the sign-in flow.
            accountBox.Click += delegate { if (signedIn) Go("account"); else ShowSignIn(); };
            accountBox.SignedIn = () => signedIn;
            // Takes the first letter of the name, or of the email when the name is empty,
            // upper-cased. For example, an empty name and an email starting with "j" give "J". It
            // shows "?" when signed out or when both fields are empty.
            accountBox.Initial = () => signedIn && (me.Name.Length > 0 || me.Email.Length > 0)
                                           ? (me.Name.Length > 0 ? me.Name : me.Email).Substring(0, 1).ToUpperInvariant() : "?";
            // While the current page is "signin", the box shows "Signing in…" with an empty second
            // line instead of the sign-in prompt.
            accountBox.Line1 = () => signedIn ? (me.Email.Length > 0 ? me.Email : "Signed in")
                                              : (current == "signin" ? "Signing in…" : "Not signed in");
            accountBox.Line2 = () => !signedIn ? (current == "signin" ? string.Empty : "Sign in →")
                                       : (me.IsPaidPlan ? "★ " + me.PlanLabel + (me.PaidOnThisPc ? string.Empty : " · not on this PC")
                                                        : me.PlanLabel + " plan");
            sidebar.Controls.Add(accountBox);

            planBox = new Card { Fill = Palette.Hex("16285A"), Fill2 = Palette.Hex("0F1D45"), Radius = 12,
                                 Padding = new Padding(UI.P(14), UI.P(12), UI.P(14), UI.P(14)), Gap = UI.P(6) };
            sidebar.Controls.Add(planBox);
            // PlacePlanBox repositions the plan card whenever the sidebar changes size.
            sidebar.Resize += (s, e) => PlacePlanBox();

            // Runs after every control above exists, so all of them receive the colors.
            ApplyColors();
            // Refreshes the account on activation once more than 20 seconds have passed, or 2
            // seconds while watchPlanUntil is in the future. It is skipped while busy. For
            // example, activating 5 seconds after a refresh triggers one only during the watch
            // window.
            Activated += delegate { if ((DateTime.Now - lastRefresh).TotalSeconds > (DateTime.Now < watchPlanUntil ? 2 : 20) && !busy) RefreshAccount(null); };
            // Startup is deferred to Shown, so it runs only once the window is on screen.
            Shown += delegate { Startup(); };
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        // ============================ account page ============================

        void ShowAccount()
        {
            // Controls for the page are added to p, and EndPage at the end finishes the page.
            var p = NewPage("account", "account", "Help & account", null);

            // The left column gets weight 1.15 against 1, making it slightly wider than the right.
            var grid = new Grid { Columns = 2, Gap = UI.P(14), Weights = new[] { 1.15f, 1f } };

            var left = grid.Add(new Stack { Gap = UI.P(14) });
            var right = grid.Add(new Stack { Gap = UI.P(14) });

            // Account card
            var account = left.Add(new Card { Gap = UI.P(8), Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(18)) });
            account.Add(UI.Kicker("Account"));
            if (signedIn)
            {
                account.Add(UI.L(me.Email.Length > 0 ? me.Email : "Signed in", 12f, true));

                var badges = new Row { Gap = UI.P(8) };
                badges.Add(me.IsPaidPlan ? new Badge("★ " + me.PlanLabel, Palette.Hex("B45309"), UI.C.AmberSoft, null, 8)
                                         : new Badge("Free plan", UI.Muted, UI.C.GraySoft, null, 8));
                if (me.IsPaidPlan && !me.PaidOnThisPc)
                    badges.Add(new Badge("Not active on this PC", UI.C.Red, UI.C.RedSoft, "alert", 8));
                account.Add(badges);

                // The usage line appears only with a positive limit and a non-negative count,
                // which also keeps the division below off zero.
                if (me.ScansLimit > 0 && me.ScansLeft >= 0)
                {
                    account.Add(Layouts.Spacer(2));
                    var line = new Row { Gap = UI.P(8) };
                    line.Add(Layouts.Flex(UI.LS("Scans this month")));
                    line.Add(UI.L(me.ScansLeft + " of " + me.ScansLimit + " left · resets " + me.ScansResetAt.ToString("MMM d"), 9f, false, UI.Muted));
                    account.Add(line);
                    // The bar shows the percentage left, rounded. For example, 2 of 3 scans left
                    // gives 66.67, shown as 67.
                    account.Add(new Bar { Value = (int)Math.Round(me.ScansLeft * 100.0 / me.ScansLimit) });
                }
                if (me.PassExpiresAt.HasValue)
                    account.Add(UI.L("Fix Pass ends " + me.PassExpiresAt.Value.ToString("MMM d, yyyy 'at' h:mm tt"), 9f, false, UI.Muted));
                if (me.RenewsAt.HasValue)
                    account.Add(UI.L((me.CancelsAtPeriodEnd ? "Ends " : "Renews ") + me.RenewsAt.Value.ToString("MMM d, yyyy"), 9f, false, UI.Muted));
                if (me.IsPaidPlan && !me.PaidOnThisPc)
                    account.Add(UI.L("Your plan isn't active on this PC because it already covers the most PCs it allows. Unlink an old PC below, then sign in again here.", 9f, false, UI.C.Amber));

                var actions = new Row { Gap = UI.P(10), Padding = new Padding(0, UI.P(6), 0, 0) };
                var plans = actions.Add(new Btn("Plans", Btn.Kind.Secondary)); plans.Click += delegate { ShowUpgrade(0); };
                var dash = actions.Add(new Btn("Dashboard", Btn.Kind.Secondary, "external")); dash.Click += delegate { Api.OpenUrl(config.Url("dashboard", "/dashboard")); };
                actions.Add(Layouts.Filler());
                var sign = actions.Add(new Btn("Sign out", Btn.Kind.Ghost)); sign.Click += delegate { SignOut(); };
                account.Add(actions);

                // The devices card is added only for signed-in users, since its request needs the
                // account.
                left.Add(DevicesCard());
            }
            else
            {
                account.Add(UI.L("Not signed in", 12f, true));
                account.Add(UI.L("Scanning is free without an account (" + config.FreeScansPerMonth + " scans a month on this PC). Sign in to use your Fix Pass or Pro plan.", 9.5f, false, UI.Muted));
                var actions = new Row { Gap = UI.P(10), Padding = new Padding(0, UI.P(6), 0, 0) };
                actions.Add(new Btn("Sign in", Btn.Kind.Primary)).Click += delegate { ShowSignIn(); };
                actions.Add(new Btn("See plans", Btn.Kind.Secondary)).Click += delegate { ShowUpgrade(0); };
                account.Add(actions);
            }

            // How it works / privacy
            var how = right.Add(new Card { Gap = UI.P(6), Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(16)) });
            how.Add(UI.Kicker("How it works"));
            foreach (var line in new[] {
                "The scan reads Windows logs, drivers, disk health, startup apps and security settings. It never reads your documents, photos or passwords.",
                "The scan file is sent over an encrypted connection to scanhelp.example for analysis and deleted right afterwards.",
                "The “This PC right now” overview on Home is read on your PC only and never uploaded.",
                "Findings are likely causes, not certainties.",
                "Fixes run only after you approve them. A restore point is attempted first; Windows can skip it, and restore points never cover personal files." })
                how.Add(Bullet(line));

            var help = right.Add(new Card { Gap = UI.P(8), Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(16)) });
            help.Add(UI.Kicker("Support"));
            help.Add(UI.L("Questions or problems? Email support@scanhelp.example. Refunds are available within " + config.RefundDays + " days.", 9.5f));
            var rlinks = new Row { Gap = UI.P(14) };
            rlinks.Add(new Btn("Help center", Btn.Kind.Ghost, "external")).Click += delegate { Api.OpenUrl(config.Url("support", "/support")); };
            rlinks.Add(new Btn("Guides", Btn.Kind.Ghost, "external")).Click += delegate { Api.OpenUrl(AppInfo.Site + "/guides"); };
            rlinks.Add(new Btn("Privacy", Btn.Kind.Ghost, "external")).Click += delegate { Api.OpenUrl(AppInfo.Site + "/privacy"); };
            rlinks.Add(new Btn("Terms", Btn.Kind.Ghost, "external")).Click += delegate { Api.OpenUrl(AppInfo.Site + "/terms"); };
            help.Add(rlinks);
            var email = new Btn("Email support", Btn.Kind.Secondary);
            // Any failure to start a mail handler is ignored. The subject is escaped so it stays a
            // valid mailto query.
            email.Click += delegate { try { Process.Start("mailto:support@scanhelp.example?subject=" + Uri.EscapeDataString("TaldeTec 3.0.1")); } catch { } };
            help.Add(email);

            p.Add(grid);
            p.Add(UI.L("TaldeTec 3.0.1 · Signed by Sample Developer · Anytown, USA", 8.5f, false, UI.Muted));
            EndPage();
        }

        static Row Bullet(string text)
        {
            // CenterV is off, and the text is wrapped in Flex so it takes the width left after the
            // bullet.
            var r = new Row { Gap = UI.P(8), CenterV = false };
            r.Add(UI.L("•", 10f, true, UI.C.Link));
            r.Add(Layouts.Flex(UI.L(text, 9f, false, UI.C.Text2)));
            return r;
        }

        Card DevicesCard()
        {
            var card = new Card { Gap = 0, Padding = new Padding(UI.P(22), UI.P(16), UI.P(22), UI.P(12)) };
            var header = new Row { Gap = UI.P(8), Padding = new Padding(0, 0, 0, UI.P(6)) };
            // The "used of limit" count is shown only when the plan reports a positive device
            // limit.
            header.Add(Layouts.Flex(UI.Kicker("Your PCs" + (me.DevicesLimit > 0 ? " · " + me.DevicesUsed + " of " + me.DevicesLimit : string.Empty))));
            card.Add(header);
            // This placeholder stays until the request returns, and the callback then removes and
            // disposes it.
            var loading = card.Add(UI.L("Loading…", 9f, false, UI.Muted));

            // Bg runs the request and passes its result to the callback, which fills the card and
            // calls Relayout.
            Bg(() => Api.Call("GET", "/api/app/devices", null, 20, true), (r) =>
            {
                // The page may have been replaced before the response arrived. A disposed card is
                // then left untouched.
                if (card.IsDisposed) return;
                card.Controls.Remove(loading); loading.Dispose();
                // A 404 response points the user to the dashboard. Other failures show the server
                // message.
                if (!r.Ok) { card.Add(UI.L(r.Status == 404 ? "Manage your PCs on the dashboard." : "Couldn't load your PCs: " + r.Message, 9f, false, UI.Muted)); Relayout(); return; }
                // An object body is read through its devices key. Any other body is first wrapped
                // with Api.Body under the key x and then read back from that key.
                var devices = r.Body is IDictionary<string, object> ? J.A(r.Body, "devices") : J.A(Api.Body("x", r.Body), "x");
                if (devices.Count == 0) card.Add(UI.L("No PCs linked yet.", 9f, false, UI.Muted));
                bool first = true;
                // This PC sorts first, then the most recently seen. Devices with no lastSeenAt
                // count as MinValue and sort last.
                foreach (var device in devices.OrderByDescending((x) => J.B(x, "isThisPc", false)).ThenByDescending((x) => J.Date(x, "lastSeenAt") ?? DateTime.MinValue))
                {
                    // Dividers go only between entries, never above the first.
                    if (!first) card.Add(new Divider());
                    first = false;
                    bool mine = J.B(device, "isThisPc", false);
                    var seen = J.Date(device, "lastSeenAt");
                    // For other PCs the subtitle is "Last seen …" when a time exists, else the
                    // linked date, else empty. This PC shows "This PC", plus " · active now" when
                    // it has a last-seen time.
                    string sub = mine ? "This PC" + (seen != null ? " · active now" : string.Empty)
                               : (seen != null ? "Last seen " + Widgets.Ago(seen.Value) : (J.Date(device, "linkedAt") != null ? "Linked " + J.Date(device, "linkedAt").Value.ToString("MMM d, yyyy") : string.Empty));
                    // id, name and mine are captured per device, so each Unlink button acts on its
                    // own entry.
                    string id = J.S(device, "id");
                    string name = J.S(device, "deviceName", "Windows PC");
                    var unlink = new Btn("Unlink", Btn.Kind.Ghost);
                    unlink.Click += delegate { UnlinkDevice(id, name, mine); };
                    card.Add(Widgets.InfoLine("pc", mine ? UI.C.Link : UI.Muted, mine ? UI.C.BlueSoft : UI.C.GraySoft, name, sub, unlink));
                }
                Relayout();
            });
            return card;
        }

        void UnlinkDevice(string id, string name, bool thisPc)
        {
            // An entry without an id has nothing to send, so the click does nothing.
            if (id.Length == 0) return;
            string message = thisPc
                ? "Unlink this PC from your account?\n\nYou'll be signed out here. Your history on this PC stays."
                : "Unlink “" + name + "” from your account?\n\nThat PC is signed out and frees up a spot on your plan.";
            if (!Confirm(message, "Unlink PC")) return;
            Bg(() => Api.Call("DELETE", "/api/app/devices", Api.Body("id", id), 20, true), (r) =>
            {
                // A 401 is not shown as an error; it is handled as a sign-out below.
                if (!r.Ok && r.Status != 401) { ShowError("That PC couldn't be unlinked: " + r.Message); return; }
                // Local sign-out happens when this PC is unlinked or when the server rejects the
                // session with 401.
                if (thisPc || r.Status == 401) SignedOutLocally();
                // The account page is reopened only after the refresh completes, so the device
                // list and counts reflect the unlink.
                RefreshAccount(delegate { Go("account"); });
            });
        }
    }
}
