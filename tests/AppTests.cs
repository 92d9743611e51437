/*
 * End-to-end tests that drive the real MainForm through reflection, reading and invoking its
 * private fields and methods by name. The message loop is pumped by hand until a condition holds,
 * and a timer catches each dialog the window opens, records its text, and answers or closes it.
 * Each test makes its own window and Dispose signs out and tears it down. The tests still share
 * settings, history and the token store on disk, which is why the class belongs to the "history"
 * collection, whose tests xUnit never runs in parallel, and why several tests restore what they
 * change. What the app sent is read back through the test site's received endpoint.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TaldeTec.Tests
{
    /// <summary>
    /// The jobs as the program joins them: the main window (under Xvfb) driven through its own
    /// methods against the stand-in site. Dialogs that open are recorded, then answered or closed.
    /// </summary>
    [Collection("history")]
    public class AppTests : IDisposable
    {
        /// <summary>
        /// Each test sets this field so that Dispose can sign out and close the window even when an
        /// assertion fails partway through.
        /// </summary>
        private MainForm form;

        /// <summary>Signs out and closes the window, also after a failed test.</summary>
        public void Dispose() { if (form != null) Close(form); }

        /// <summary>
        /// NonPublic makes private members reachable. Static is not included, so only instance
        /// fields and methods are found.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// A name that matches no field makes GetField return null, and the GetValue call that
        /// follows then throws.
        /// </summary>
        private static object Field(MainForm f, string name) { return typeof(MainForm).GetField(name, Members).GetValue(f); }
        /// <summary>
        /// Exceptions thrown by the called method arrive wrapped in TargetInvocationException. A
        /// method name with overloads makes GetMethod throw AmbiguousMatchException.
        /// </summary>
        private static object Call(MainForm f, string name, params object[] args) { return typeof(MainForm).GetMethod(name, Members).Invoke(f, args); }
        private static string Current(MainForm f) { return (string)Field(f, "current"); }

        /// <summary>
        /// Lets the window's timers, Invoke callbacks and dialogs make progress on the test thread
        /// by calling DoEvents, then checks the condition and sleeps 20 ms before the next pass. It
        /// returns false once the time limit (30 s by default) has passed, so callers wrap it in
        /// Assert.True.
        /// </summary>
        private static bool Pump(Func<bool> until, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) { Application.DoEvents(); if (until()) return true; Thread.Sleep(20); }
            return false;
        }

        /// <summary>
        /// Yields every descendant depth-first, each control before its children. The starting
        /// control itself is never yielded.
        /// </summary>
        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
        }

        /// <summary>Records each dialog that opens with its text; answer handles it, else it is closed.</summary>
        private sealed class Dialogs : IDisposable
        {
            /// <summary>
            /// Seen and Texts grow together, so Texts[i] describes Seen[i].
            /// </summary>
            public readonly List<Form> Seen = new List<Form>();
            /// <summary>
            /// Each entry is the dialog's title followed by the Text of every descendant control,
            /// all separated by "|". This is why assertions look for whole words such as "|Pro|".
            /// </summary>
            public readonly List<string> Texts = new List<string>();
            /// <summary>
            /// A Windows Forms timer ticks on the UI thread and only while messages are being
            /// pumped, either inside Pump or inside a modal dialog's own loop. That is why it can
            /// still reach a dialog shown with ShowDialog.
            /// </summary>
            private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 };

            public Dialogs(Form main, Action<Form> answer = null)
            {
                timer.Tick += delegate
                {
                    // ToList takes a copy first, because closing or answering a form changes
                    // OpenForms during the loop. Skipping forms already in Seen means each dialog
                    // is handled once, even if closing it takes longer than one tick.
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != main && x.Visible && !Seen.Contains(x)).ToList())
                    {
                        Seen.Add(d);
                        Texts.Add(d.Text + "|" + string.Join("|", All(d).Select(c => c.Text)));
                        // An answer callback is expected to close the dialog itself, for example
                        // by clicking one of its buttons.
                        if (answer != null) answer(d); else d.Close();
                    }
                };
                timer.Start();
            }

            /// <summary>
            /// Once this runs, dialogs that open later are no longer caught.
            /// </summary>
            public void Dispose() { timer.Dispose(); }
        }

        /// <summary>
        /// Returns only after the window shows its home page and has reached the site. Otherwise
        /// the assertion fails after Pump's 30 s.
        /// </summary>
        private static MainForm Open()
        {
            var form = new MainForm();
            form.Show();
            Assert.True(Pump(() => Current(form) == "home" && (bool?)Field(form, "siteReachable") == true));
            return form;
        }

        /// <summary>Signs out and closes; the window's timers are stopped, as ending the app would.</summary>
        private static void Close(MainForm form)
        {
            // Signing out first means no token is left in the store for the next test.
            Call(form, "SignedOutLocally");
            form.Close();
            // Every field of the Windows Forms Timer type is disposed, and the null-conditional
            // skips timers that were never created.
            foreach (FieldInfo t in typeof(MainForm).GetFields(Members).Where(x => x.FieldType == typeof(System.Windows.Forms.Timer)))
                ((IDisposable)t.GetValue(form))?.Dispose();
            form.Dispose();
        }

        /// <summary>
        /// Returns the site's raw record of requests of the given kind, and tests just search it
        /// with Contains.
        /// </summary>
        private static string Received(string kind)
        {
            using (var web = new WebClient()) return web.DownloadString(TestSite.Url + "/__test__/received?kind=" + kind);
        }

        /// <summary>A scan of this PC made of the given collector files, analysed by the site.</summary>
        private static ScanResult Analysed(string token, string file, string json)
        {
            // The zip holds a scan.json describing the scan plus the one collector file under
            // test.
            string zip = TestSite.Zip("scan.json", "{\"computerName\":\"TEST-PC\",\"daysBack\":7,\"elevated\":true}", file, json);
            // Follows the app's upload order: ask for an upload URL, PUT the zip there, then ask
            // for analysis of the returned storage path.
            ApiResult link = Api.Call("POST", "/api/app/upload-url", Api.Body("deviceHash", Device.Hash), 20, true, token);
            // Put returns null when the upload succeeds.
            Assert.Null(Api.Put(J.S(link.Body, "uploadUrl"), zip, J.S(link.Body, "contentType"), null));
            ApiResult res = Api.Call("POST", "/api/app/analyze", Api.Body("cloud_storage_path", J.S(link.Body, "cloud_storage_path"),
                "deviceHash", Device.Hash, "deviceName", Device.Name, "issue", "printing stopped"), 60, true, token);
            Assert.True(res.Ok);
            // Built only from the response, the current time and the issue text. Nothing is saved
            // to history here.
            return new ScanResult { Response = res.Body, When = DateTime.Now, YouSaid = "printing stopped" };
        }

        [Fact]
        public void StartOpensHomeConnectedWithTheUpdateBanner()
        {
            form = Open();
            // The badge only appears after the window has checked the site, so the test waits for
            // it.
            Assert.True(Pump(() => All(form).OfType<Badge>().Any(b => b.Text == "Connected to taldetec.com")));
            // The Windows, Security and Network lines leave "Checking…" once this PC has been read.
            Row net = (Row)Field(form, "netLine");
            Assert.True(Pump(() => !All(net).Any(l => l.Text == "Checking…")));
            // The stand-in offers a newer build.
            Assert.True(Pump(() => ((Panel)Field(form, "banner")).Visible));
            Assert.Contains(All((Panel)Field(form, "banner")), c => c.Text.Contains("3.1.0 is available"));
            // Not now hides that version.
            All((Panel)Field(form, "banner")).OfType<Btn>().First(b => b.Text == "Not now").PerformClick();
            Assert.False(((Panel)Field(form, "banner")).Visible);
            // "Not now" saves the skipped version to the settings file.
            Assert.Equal("3.1.0", Settings.Load().SkippedVersion);
            // Clearing it again lets other tests see the update banner.
            Settings.Current.SkippedVersion = string.Empty;
            Settings.Current.Save();
        }

        [Fact]
        public void SignInPageLeavesNothingBehindAndSignsIn()
        {
            form = Open();
            Call(form, "ShowSignIn");
            All(form).OfType<Header>().Single().Back.PerformClick();
            // Back returns to results when a previous scan is held in "last", otherwise to home.
            Assert.Equal(Field(form, "last") != null ? "results" : "home", Current(form));
            Assert.Empty(All(form).OfType<Header>());

            Call(form, "ShowSignIn");
            Label code = null;
            // The assignment inside the lambda keeps the matching label, which shows a code in the
            // form XXXX-XXXX of capitals and digits, for use below.
            Assert.True(Pump(() => (code = All(form).OfType<Label>().FirstOrDefault(l => Regex.IsMatch(l.Text, "^[A-Z0-9]{4}-[A-Z0-9]{4}$"))) != null));
            // The browser's part: the person approves the code shown in the app.
            using (var browser = new WebClient())
                browser.UploadValues(TestSite.Url + "/verify", new NameValueCollection { { "code", code.Text }, { "email", SiteTests.Unique("ui") + "@example.com" } });
            // Approval reaches the app by polling, so the test waits until it is signed in and has
            // left the sign-in page.
            Assert.True(Pump(() => (bool)Field(form, "signedIn") && Current(form) != "signin"));
            Assert.Empty(All(form).OfType<Header>());
            Assert.Equal(Api.Token, TokenStore.Load());
        }

        [Fact]
        public void WebsiteLinkOpensItsScanAndStartsTheFix()
        {
            // The scan is saved first so that the link naming analysisId link-1 can find it.
            History.SaveScan(new ScanResult
            {
                When = DateTime.Now,
                Response = J.Parse("{\"analysisId\":\"link-1\",\"result\":{\"healthScore\":70,\"issues\":[{\"title\":\"Spooler stopped\",\"severity\":\"warning\"," +
                                   "\"detailedResolution\":{\"steps\":[{\"title\":\"Restart\",\"actions\":[{\"id\":\"restart-service\",\"params\":{\"name\":\"Spooler\"}}]}]}}]}}")
            });
            // A link given at start for a report not scanned here: Home and a message.
            Assert.True(OpenLink.Put("taldetec://fix?analysisId=not-here&title=x"));
            form = new MainForm();
            using (var dialogs = new Dialogs(form))
            {
                form.Show();
                // Seen[0] is the message about the unknown analysisId not-here, shown while the
                // window settles on home.
                Assert.True(Pump(() => dialogs.Seen.Count == 1 && Current(form) == "home"));
                Assert.True(Pump(() => ((SiteConfig)Field(form, "config")).Loaded));
                // A second start hands its link to the running window (this process) and exits: that
                // scan's results, then the fix of the named finding, unpaid the Upgrade dialog.
                File.WriteAllText(Path.Combine(TestSite.DataDir, "app.pid"), Process.GetCurrentProcess().Id.ToString());
                using (Process second = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location +
                    "\" \"taldetec://fix?analysisId=link-1&title=Spooler%20stopped\"") { UseShellExecute = false }))
                    Assert.True(second.WaitForExit(30000));
                Assert.True(Pump(() => dialogs.Seen.OfType<UpgradeDialog>().Any()));
                // Texts[1] is the second dialog caught, the Upgrade dialog, whose buttons include
                // Fix Pass and Pro.
                Assert.Contains("|Fix Pass|", dialogs.Texts[1]);
                Assert.Contains("|Pro|", dialogs.Texts[1]);
                Assert.Equal("results", Current(form));
                Assert.Equal("link-1", ((ScanResult)Field(form, "last")).AnalysisId);
                Assert.False(OpenLink.Pending);
            }
        }

        [Fact]
        public void PaidFixRunsAfterApprovalIsSavedAndReported()
        {
            string email = SiteTests.Unique("fix") + "@example.com", token = SiteTests.Token(email);
            ScanResult scan = Analysed(token, "services.json", "{\"stoppedAutomatic\":[{\"name\":\"Spooler\",\"displayName\":\"Print Spooler\"}]}");
            object issue = scan.Issues.Single(i => Issue.Id(i) == "stopped-services");
            // The plan is raised to pro only after the analysis, so the scan itself was analysed
            // on the free plan.
            TestSite.SetPlan(email, "pro");
            TokenStore.Save(token);
            form = Open();
            Assert.True(Pump(() => ((Account)Field(form, "me")).PaidOnThisPc));
            // Puts the analysed scan in place as the current results without showing them.
            typeof(MainForm).GetField("last", Members).SetValue(form, scan);
            // Each dialog is answered by clicking its first button whose text starts with "Run".
            using (var dialogs = new Dialogs(form, d => All(d).OfType<Btn>().First(b => b.Text.StartsWith("Run")).PerformClick()))
            {
                Call(form, "StartFix", new List<object> { issue });
                Assert.True(Pump(() => Current(form) == "fixed", 90));
                // Single shows that the confirmation was the only dialog that opened.
                Assert.IsType<FixConfirmDialog>(dialogs.Seen.Single());
            }
            // Restart-Service doesn't exist off Windows, so this step fails; what ran is kept and sent.
            HistoryItem fix = History.List(10).First(h => h.Kind == "fix");
            Assert.Equal("failed", fix.Outcome);
            Assert.Contains("Restart", J.S(History.Load(fix.File), "log"));
            Assert.True(Pump(() => Received("fix-result").Contains(scan.AnalysisId)));
            Call(form, "Go", "fixes");
            Assert.Contains(All(form), c => c.Text == fix.Title);
        }

        [Fact]
        public void FreeScanIsSavedThenUnlockedOncePaidWithoutANewScan()
        {
            string email = SiteTests.Unique("unlock") + "@example.com", token = SiteTests.Token(email);
            TokenStore.Save(token);
            form = Open();
            Assert.True(Pump(() => (bool)Field(form, "signedIn")));
            // Starts a real scan with the issue text "My PC is slow" over 7 days and allows up to
            // 120 s for it to finish.
            Call(form, "StartScan", "My PC is slow", 7);
            Assert.True(Pump(() => Current(form) == "results", 120));
            var free = (ScanResult)Field(form, "last");
            Assert.False(free.IsPro);
            Assert.True(free.Issues.Count > 0);
            Assert.Contains(History.List(10), h => h.Kind == "scan" && h.AnalysisId == free.AnalysisId);

            // Paying is seen on the next account refresh; the overlay covers the window while the
            // kept scan file is sent again.
            bool overlay = false;
            ((Panel)Field(form, "host")).ControlAdded += (o, e) => overlay |= e.Control is UnlockOverlay;
            TestSite.SetPlan(email, "pro");
            Call(form, "RefreshAccount", (Action)null);
            Assert.True(Pump(() => ((ScanResult)Field(form, "last")).IsPro && !All(form).OfType<UnlockOverlay>().Any(), 60));
            Assert.True(overlay);
            // The unchanged When shows that the saved scan was upgraded and no new scan was made.
            Assert.Equal(free.When, ((ScanResult)Field(form, "last")).When);
        }

        [Fact]
        public void ScanErrorsShowTheirPages()
        {
            form = Open();
            // Takes the first label in the window as the page title.
            Func<string> title = () => All(form).OfType<Label>().First().Text;
            // A PC's fourth free scan in a month: the site refuses the upload.
            string hash = SiteTests.Unique("pc"), zip = TestSite.Zip("scan.json", "{\"daysBack\":7}");
            ApiResult link = null;
            // Uses a fresh device hash without signing in. It stops at the first refused upload
            // request and otherwise runs four times.
            for (int i = 0; i < 4; i++)
            {
                link = Api.Call("POST", "/api/app/upload-url", Api.Body("deviceHash", hash), 20, false);
                if (!link.Ok) break;
                Api.Put(J.S(link.Body, "uploadUrl"), zip, "application/zip", null);
                Api.Call("POST", "/api/app/analyze", Api.Body("cloud_storage_path", J.S(link.Body, "cloud_storage_path"), "deviceHash", hash), 20, false);
            }
            // The refusal must be a 429, which ScanServerError is then given.
            Assert.Equal(429, link.Status);
            Call(form, "ScanServerError", link, "slow", 7);
            Assert.Equal("You're out of scans for now", title());
            // The test expects this error code to lead to the "Permission wasn't given" page.
            Call(form, "ScanCollectFailed", new System.ComponentModel.Win32Exception(1223), "slow", true, 7);
            Assert.Equal("Permission wasn't given", title());
            Call(form, "ScanCollectFailed", new FileNotFoundException("PowerShell (pwsh) wasn't found on this computer."), "slow", true, 7);
            Assert.Equal("The scan didn't finish", title());
            // Cancelling shows no error page and returns to home.
            Call(form, "ScanCollectFailed", new OperationCanceledException(), "slow", true, 7);
            Assert.Equal("home", Current(form));
        }

        [Fact]
        public void SignedInPagesListThisPcAndWebsiteHistoryThenSignOutEndsTheToken()
        {
            string token = SiteTests.Token(SiteTests.Unique("acct") + "@example.com");
            // Analysing on the site first gives the history page exactly one website scan to list.
            Analysed(token, "storage.json", "{\"volumes\":[{\"name\":\"C:\",\"sizeGb\":200,\"freeGb\":3}]}");
            TokenStore.Save(token);
            form = Open();
            Assert.True(Pump(() => (bool)Field(form, "signedIn")));
            Call(form, "Go", "account");
            Assert.True(Pump(() => All(form).Any(c => c.Text == "This PC · active now")));
            Call(form, "Go", "history");
            Assert.True(Pump(() => ((List<HistoryItem>)Field(form, "websiteScans")).Count == 1));
            // The sign-out confirmation is answered by clicking its button that contains "Yes".
            using (new Dialogs(form, d => All(d).OfType<Button>().First(b => b.Text.Contains("Yes")).PerformClick()))
            {
                Call(form, "SignOut");
                Assert.True(Pump(() => !(bool)Field(form, "signedIn")));
            }
            Assert.Null(TokenStore.Load());
            // The site now rejects the old token with 401, so signing out also ended it on the
            // server.
            Assert.Equal(401, Api.Call("GET", "/api/app/me", null, 20, true, token).Status);
        }

        [Fact]
        public void ThemeSettingSwitchesTheWindowAndIsKept()
        {
            form = Open();
            Call(form, "Go", "settings");
            Segmented theme = All(form).OfType<Segmented>().First(s => s.Items.Contains("Dark"));
            try
            {
                // Index 2 is the entry this test expects to switch on the dark theme.
                theme.Selected = 2;
                Assert.True(UI.C.Dark);
                Assert.Equal("dark", Settings.Load().Theme);
                // The old Segmented no longer has a handle, showing the page was rebuilt with new
                // controls while staying on settings.
                Assert.True(Pump(() => form.BackColor == UI.C.Bg && Current(form) == "settings" && !theme.IsHandleCreated));
            }
            finally
            {
                // The theme is restored even when an assertion fails, so later tests start from
                // the system theme.
                Settings.Current.Theme = "system";
                Settings.Current.Save();
                UI.ApplyTheme("system");
            }
        }

        [Fact]
        public void ReportDetailsAndCompareShowTheFindings()
        {
            Func<string, string, object> finding = (title, cmd) => J.Parse("{\"title\":\"" + title + "\",\"severity\":\"critical\",\"description\":\"d\"," +
                "\"detailedResolution\":{\"steps\":[{\"title\":\"s\",\"commands\":[\"" + cmd + "\"]}]}}");
            string id = SiteTests.Unique("cmp");
            // Both scans share one fresh analysisId, which is what the compare list filters on
            // below.
            Func<DateTime, object[], ScanResult> scan = (when, issues) => new ScanResult { When = when, Response = Api.Body("analysisId", id, "result", Api.Body("issues", issues)) };
            ScanResult older = scan(DateTime.Now.AddDays(-2), new[] { finding("Disk full", "sfc /scannow"), finding("Old driver", "sfc /scannow") });
            // The C# text "C:\\\\Temp" becomes "C:\\Temp" in the JSON and parses to C:\Temp. The
            // Remove-Item command then gives the "deletes files" reason checked below.
            ScanResult newer = scan(DateTime.Now.AddDays(-1), new[] { finding("Disk full", "Remove-Item -Recurse C:\\\\Temp\\\\*") });

            // Export (HTML and text) marks what was fixed.
            var fixedKeys = new HashSet<string> { Issue.Key(newer.Issues[0]) };
            Assert.Contains("✓ Fixed", ReportExport.Html(newer, fixedKeys));
            Assert.Contains("[SERIOUS] Disk full  (fixed)", ReportExport.Text(newer, fixedKeys));

            // Details give the reason a command is held back.
            using (var details = new DetailsDialog(newer.Issues[0], false))
                Assert.Contains(All(details), c => c.Text.Contains("because it deletes files"));

            History.SaveScan(older);
            History.SaveScan(newer);
            using (var compare = new CompareDialog(History.List(200).Where(h => h.AnalysisId == id).ToList()))
            {
                // "Old driver" appears only in the older scan, so it is listed as gone, while
                // "Disk full" is in both and so is still there.
                Assert.Contains(All(compare), c => c.Text == "GONE SINCE " + older.When.ToString("MMM d").ToUpperInvariant() + " · 1");
                Assert.Contains(All(compare), c => c.Text == "STILL THERE · 1");
            }
        }

        [Fact]
        public void ReminderTaskIsKeptAndTheRemindStartShowsOnlyWhenDue()
        {
            string stubs = Path.Combine(TestSite.Root, "stubs"), data = Path.Combine(TestSite.DataDir, SiteTests.Unique("remind"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("TALDETEC_STUB_LOG", Path.Combine(data, "stubs.log"));
            // Putting the stubs directory first on PATH makes stub programs run instead of the
            // system's. They log to TALDETEC_STUB_LOG and keep their task list in tasks.json.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Apply returns null on success. A value of 7 adds the reminder task, and 0 removes it
            // again.
            Assert.Null(Reminders.Apply(7));
            Assert.Contains("--remind", File.ReadAllText(Path.Combine(data, "tasks.json")));
            Assert.Null(Reminders.Apply(0));
            Assert.DoesNotContain(Reminders.TaskName, File.ReadAllText(Path.Combine(data, "tasks.json")));

            // What the scheduled task runs: a start of the app with --remind, here with no scan yet.
            string settings = Path.Combine(data, "settings.json");
            File.WriteAllText(settings, "{\"reminderDays\":7}");
            // Runs the app as the scheduled task would, against this test's own data directory,
            // and returns the lastReminder it saved.
            Func<string> remind = () =>
            {
                var si = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --remind") { UseShellExecute = false };
                si.EnvironmentVariables["TALDETEC_DATA"] = data;
                using (Process p = Process.Start(si)) Assert.True(p.WaitForExit(60000));
                return J.S(J.Parse(File.ReadAllText(settings)), "lastReminder");
            };
            string shown = remind();
            Assert.NotEqual(string.Empty, shown);
            // Shown a moment ago, so not again now.
            Assert.Equal(shown, remind());
        }

        [Fact]
        public void UnhandledErrorIsLoggedAndReportedOnlyWithTheSettingOn()
        {
            string id = SiteTests.Unique("crash");
            // The setting is saved here and restored in finally, so other tests keep their value.
            bool was = Settings.Current.CrashReports;
            try
            {
                Settings.Current.CrashReports = false;
                Program.Crashed(new InvalidOperationException("off-" + id));
                Settings.Current.CrashReports = true;
                Program.Crashed(new InvalidOperationException("on-" + id));
            }
            finally { Settings.Current.CrashReports = was; }
            string sent = Received("crash-report");
            Assert.Contains("on-" + id, sent);
            Assert.DoesNotContain("off-" + id, sent);
            // The error is written to the log even when the setting is off and nothing is sent.
            Assert.Contains("off-" + id, File.ReadAllText(Log.FilePath));
        }

        [Fact]
        public void UpdateIsDownloadedAndRefusedWhenItsHashDiffers()
        {
            UpdateInfo info = UpdateInfo.From(new SiteConfig(Api.Call("GET", "/api/app/config", null, 20, false).Body));
            Assert.True(info.Available);
            string installer = Updater.DownloadAndVerify(info, null, () => false);
            // The downloaded installer matches the site's file byte for byte as text.
            Assert.Equal(File.ReadAllText(TestSite.UpdateFile), File.ReadAllText(installer));
            info.Sha256 = new string('0', 64);
            var e = Assert.Throws<InvalidOperationException>(() => Updater.DownloadAndVerify(info, null, () => false));
            Assert.Contains("didn't match", e.Message);
            // After the hash mismatch the download folder is left empty, so the rejected file is
            // not kept.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(installer)));
        }

        [Fact]
        public void DemoFixWritesTheFixScriptsLogAndStopsAtTheCancelFile()
        {
            string log = Path.Combine(TestSite.DataDir, SiteTests.Unique("demo") + ".log");
            // Join waits for the demo thread to finish. The parse expects two commands.
            Demo.StartFix(log, new[] { "a", "b" }, true).Join();
            FixState s = FixState.Parse(File.ReadAllText(log), 2);
            Assert.True(s.Ended && !s.Cancelled);
            Assert.Equal("done", s.Restore);
            Assert.Equal(new[] { "done", "done" }, s.Cmd);

            // The cancel file is the log path plus ".cancel". Created before the start, it stops
            // the run before its only command, which therefore stays waiting.
            File.WriteAllText(log + "2.cancel", "");
            Demo.StartFix(log + "2", new[] { "a" }, false).Join();
            s = FixState.Parse(File.ReadAllText(log + "2"), 1);
            Assert.True(s.Ended && s.Cancelled);
            Assert.Equal("waiting", s.Cmd[0]);
        }
    }
}
