/*
 * Runs the main window's browser sign-in and unlocks a saved free scan once the account is paid. A
 * free scan's .zip is moved to PendingZip and kept for at most 110 minutes. MaybeUnlock waits for
 * Paid, ends the plan watch and any open upgrade window, and then calls Unlock. Unlock uploads the
 * .zip and requests an analysis marked as an unlock on a task, then hands the outcome to
 * UnlockDone. UnlockDone either replaces last with the paid result or records unlockError, sharing
 * the busy, unlocking, last and current fields with the rest of the window. ShowSignIn runs a
 * device-code sign-in with a spinner and a poll timer, and Header and DialogBase supply a page bar
 * and a self-sizing dialog frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TaldeTec
{
    /// <summary>
    /// The main window: signing in with the browser, unlocking a saved scan once the account is paid,
    /// and watching for an upgrade to complete.
    /// </summary>
    internal partial class MainForm : Form
    {
        /// <summary>The fixes already sent.</summary>
        private static readonly HashSet<String> fixesSent = new HashSet<String>();
        /// <summary>How long a saved .zip may wait to be unlocked before it is thrown away.</summary>
        private static readonly TimeSpan PendingLife = TimeSpan.FromMinutes(110);

        /// <summary>
        /// Keeps the .zip as the one waiting to be unlocked, or deletes it.
        /// </summary>
        private static void KeepOrDeleteZip(String zip, bool keep)
        {
            try
            {
                // A null or missing zip does nothing, and no exception is raised.
                if (zip == null || !File.Exists(zip))
                {
                    return;
                }
                if (keep)
                {
                    // Any earlier pending file is removed first because File.Move throws when the
                    // destination already exists.
                    String pending = PendingZip;
                    if (File.Exists(pending))
                    {
                        File.Delete(pending);
                    }
                    File.Move(zip, pending);
                    // File.Move keeps the source's timestamp, so the time is reset here to start
                    // the PendingLife clock.
                    File.SetLastWriteTime(pending, DateTime.Now);
                }
                else
                {
                    File.Delete(zip);
                }
            }
            catch (Exception e)
            {
                // On any failure the error is logged and the source .zip is deleted, ignoring a
                // second failure, so no half-kept file is left.
                Log.Error(e, "keep zip");
                try { File.Delete(zip); } catch { }
            }
        }

        /// <summary>Whether a kept .zip is on disk and not too old; an old one is deleted.</summary>
        private static Boolean HasPendingZip()
        {
            // Any error while checking counts as no pending .zip.
            try
            {
                FileInfo f = new FileInfo(PendingZip);
                if (!f.Exists)
                {
                    return false;
                }
                // For example, a file written 2 hours ago is over the 110 minute limit, so it is
                // deleted and false is returned.
                if (DateTime.Now - f.LastWriteTime > PendingLife)
                {
                    f.Delete();
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void DeletePendingZip()
        {
            // Does nothing when no file is there, and ignores any failure to delete.
            try { if (File.Exists(PendingZip)) File.Delete(PendingZip); }
            catch { }
        }

        /// <summary>Whether the saved .zip can still be sent to be unlocked: a free scan that reported problems and whose .zip is still on disk.</summary>
        private Boolean CanUnlock
        {
            get
            {
                // && short-circuits, so HasPendingZip, which can delete an expired file, runs only
                // for a free scan that reported issues.
                return last != null && !last.IsPro && last.Issues.Count > 0 && HasPendingZip();
            }
        }

        /// <summary>Unlocks the fixes once an upgrade completes, without making the person scan again.</summary>
        private void MaybeUnlock()
        {
            // Nothing happens until the account is paid.
            if (!Paid)
            {
                return;
            }
            // The watch and upgrade window are closed before the busy check, so payment ends them
            // even when no unlock follows.
            StopPlanWatch();
            if (openUpgrade != null && !openUpgrade.IsDisposed)
            {
                try { openUpgrade.Close(); } catch { }
            }
            // No second unlock starts while a scan or unlock runs, or when there is nothing to
            // unlock.
            if (busy || unlocking || !CanUnlock)
            {
                return;
            }
            Unlock();
        }

        /// <summary>Sends the saved diagnostic .zip again, marked as an unlock.</summary>
        private void Unlock()
        {
            // The flags are set before ShowResults, so the page is rebuilt with unlocking already
            // true. busy also stops the plan timer from refreshing the account during the upload.
            unlocking = true;
            unlockError = null;
            busy = true;
            if (current == "results" || current == "home")
            {
                ShowResults();
            }
            // Covers the window while the upload runs; it removes itself once unlocking ends.
            UnlockOverlay overlay = new UnlockOverlay(() => unlocking) { Dock = DockStyle.Fill };
            host.Controls.Add(overlay);
            overlay.BringToFront();
            // The issue text and path are read here, before the task starts, so the task does not
            // touch last or PendingZip.
            String issue = last.YouSaid ?? String.Empty;
            String zip = PendingZip;
            Task.Factory.StartNew(delegate
            {
                ApiResult res = null;
                String err = null;
                try
                {
                    // Three calls run in turn: get an upload url, put the file there, then ask for
                    // the analysis. A failure in either of the first two leaves res null and err
                    // set, while a failed analyze call leaves err null and res not Ok.
                    ApiResult link = Api.Call("POST", "/api/app/upload-url",
                        Api.Body("deviceHash", Device.Hash), 30, true, null);
                    if (!link.Ok)
                    {
                        err = link.Message;
                    }
                    else
                    {
                        err = Api.Put(J.S(link.Body, "uploadUrl", String.Empty), zip,
                            J.S(link.Body, "contentType", "application/zip"), delegate(int pct) { }, null);
                        if (err == null)
                        {
                            // The storage path returned with the upload url is sent back, together
                            // with the unlock flag, so the analysis refers to the file just
                            // uploaded.
                            Dictionary<String, Object> body = Api.Body(
                                "cloud_storage_path", J.S(link.Body, "cloud_storage_path", String.Empty),
                                "deviceHash", Device.Hash,
                                "deviceName", Device.Name,
                                "issue", issue,
                                "unlock", true);
                            res = Api.Call("POST", "/api/app/analyze", body, 180, true, null);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "unlock");
                    err = e.Message;
                }
                Ui(delegate { UnlockDone(res, err); });
            });
        }

        private void UnlockDone(ApiResult res, String err)
        {
            // Both flags are cleared first, whatever the outcome.
            unlocking = false;
            busy = false;
            // Success needs an Ok response whose body also has isPro true. An Ok response without
            // it falls to the failure branch.
            if (res != null && res.Ok && J.B(res.Body, "isPro", false))
            {
                DeletePendingZip();
                ScanResult original = last;
                // The new result takes the server's body, falls back to the earlier youSaid, and
                // keeps When, BasicMode and DaysBack from the free scan.
                last = new ScanResult
                {
                    Response = res.Body,
                    YouSaid = J.S(res.Body, "youSaid", original.YouSaid),
                    When = original.When,
                    BasicMode = original.BasicMode,
                    DaysBack = original.DaysBack
                };
                try
                {
                    History.SaveScan(last);
                    // The free scan's own file is deleted only after SaveScan returns. If saving
                    // throws, the delete is skipped and the error logged.
                    if (original.File != null && File.Exists(original.File))
                    {
                        File.Delete(original.File);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "save unlocked scan");
                }
                HistoryChanged();
                if (current == "results" || current == "home")
                {
                    ShowResults();
                }
                RefreshAccount(null);
            }
            else
            {
                // A 401 signs the window out locally.
                if (res != null && res.Status == 401)
                {
                    SignedOutLocally();
                }
                // These statuses delete the pending .zip, so CanUnlock turns false. Other
                // failures, such as a 500 or no response at all, keep it on disk while PendingLife
                // lasts.
                if (res != null && (res.Status == 400 || res.Status == 403 || res.Status == 409 || res.Status == 422 || res.Status == 429))
                {
                    DeletePendingZip();
                }
                // Only a 429 with code limit_reached gets the monthly-limit message; every other
                // failure gets the generic one.
                unlockError = res != null && res.Status == 429 && res.Code == "limit_reached"
                    ? "You've used all your scans for this month, so these results can't be unlocked."
                    : "We couldn't unlock these results automatically. Scan again to get fixes.";
                // The log shows err if there is one, else "no response", else the status and
                // message.
                Log.Info("Unlock failed: " + (err ?? (res == null ? "no response" : res.Status + " " + res.Message)));
                // On failure only the results page is rebuilt, whereas success also rebuilds the
                // home page.
                if (current == "results")
                {
                    ShowResults();
                }
            }
        }

        /// <summary>Rechecks the plan every ten seconds, for up to half an hour, while waiting for an upgrade to complete.</summary>
        private void StartPlanWatch()
        {
            // The plan watch does not start for someone who is not signed in.
            if (!signedIn)
            {
                return;
            }
            // The deadline is reset even when the timer already runs, so calling this again
            // extends the watch to 30 minutes from now without adding a second timer.
            watchPlanUntil = DateTime.Now.AddMinutes(30);
            if (planTimer != null)
            {
                return;
            }
            // Ticks every 10000 ms, which is the ten seconds in the summary.
            planTimer = new Timer { Interval = 10000 };
            planTimer.Tick += delegate(object sender, EventArgs e)
            {
                // Stops itself once the deadline passes or the account is paid.
                if (DateTime.Now > watchPlanUntil || Paid)
                {
                    StopPlanWatch();
                    return;
                }
                // A tick that arrives while busy is skipped rather than queued.
                if (!busy)
                {
                    RefreshAccount(null);
                }
            };
            planTimer.Start();
        }

        private void StopPlanWatch()
        {
            // Nulling the field lets StartPlanWatch create a new timer later, and a second call
            // here does nothing.
            if (planTimer != null)
            {
                planTimer.Stop();
                planTimer.Dispose();
                planTimer = null;
            }
        }

        /// <summary>The Back / Home bar of a page opened on its own.</summary>
        private Header PageHeader()
        {
            Header head = new Header();
            head.Home.Click += delegate { Go("home"); };
            return head;
        }

        /// <summary>The card a page opened on its own lays its content in.</summary>
        private Panel Workspace()
        {
            return new Card { Padding = new Padding(UI.P(28), UI.P(24), UI.P(28), UI.P(24)) };
        }

        /// <summary>
        /// The sign-in screen: shows a code, opens the browser and checks until the sign-in is
        /// approved, fails or expires.
        /// </summary>
        private void ShowSignIn()
        {
            // Set first: both timers and both result handlers compare current with "signin" to
            // stop once another page is shown.
            current = "signin";

            Header head = PageHeader();
            head.Back.Visible = true;
            head.HomeVisible = false;
            NewPage("signin", string.Empty).Add(head);

            Panel area = Workspace();
            Stack stack = new Stack { Margin = new Padding(UI.P(24), UI.P(24), UI.P(24), UI.P(24)) };

            Stack column = new Stack { Width = UI.P(560) };

            Label headline = UI.L("Sign in to get your fixes", 18f, true);
            column.Add(headline);
            column.Add(UI.L("One click on the website and you're back here — no email or password to type in this app, and nothing runs until you ask.", 10f, false, UI.C.Muted));

            Ring spin = column.Add(new Ring());

            Label info = UI.L("Preparing…", 10f, false, UI.C.Text2);
            info.BackColor = area.BackColor;
            column.Add(info);

            Row codeRow = new Row { Gap = UI.P(12), CenterV = true, Visible = false, Margin = new Padding(0, UI.P(12), 0, UI.P(8)) };
            WrapLabel code = new WrapLabel { Text = "", ForeColor = UI.C.Link, Font = UI.F(26f, true), AutoEllipsis = false };
            codeRow.Add(code);
            Btn copy = new Btn("Copy", Btn.Kind.Ghost, "copy-during");
            // The label stays "Copied" after the first click.
            copy.Click += delegate { Widgets.CopyToClipboard(code.Text); copy.Text = "Copied"; };
            codeRow.Add(copy);
            column.Add(codeRow);

            Btn again = new Btn("Open the sign-in page again", Btn.Kind.Secondary, "external");
            again.BackColor = area.BackColor;
            again.Visible = false;
            column.Add(again);

            stack.Add(column);
            area.Controls.Add(stack);
            page.Add(area);
            EndPage();

            Boolean done = false;
            System.Windows.Forms.Timer poll = null;
            System.Windows.Forms.Timer spinT = null;
            int angle = 0;
            // stop sets done and disposes both timers, nulling them, so calling it more than once
            // does nothing further.
            Action stop = delegate
            {
                done = true;
                if (poll != null) { poll.Stop(); poll.Dispose(); poll = null; }
                if (spinT != null) { spinT.Stop(); spinT.Dispose(); spinT = null; }
            };
            spinT = new System.Windows.Forms.Timer { Interval = 50 };
            spinT.Tick += delegate
            {
                if (current != "signin") { stop(); return; }
                // angle steps by 6 and wraps below 100, and Math.Abs(50 - angle) / 2 runs from 25
                // down to 0 and back. Value therefore swings between 40 and 15; for example, angle
                // 30 gives 15 + 10 = 25.
                angle = (angle + 6) % 100;
                spin.Value = 15 + (Math.Abs(50 - angle) / 2);
                spin.Invalidate();
            };
            spinT.Start();

            // Timers are stopped before leaving, so they cannot tick against a page that is gone.
            head.Back.Click += delegate { stop(); Go(last != null ? "results" : "home"); };

            String verifyUrl = null;
            String deviceCode = null;
            Boolean failed = false;

            head.Forward.Visible = false;
            // The header is made at least tall enough to hold the Back button plus 12 below it.
            head.Height = Math.Max(head.Height, head.Back.Bottom + UI.P(12));
            head.PerformLayout();

            // failed switches the again button from reopening the browser to restarting the whole
            // sign-in.
            Action<String, String> fail = delegate(String title, String message)
            {
                stop();
                headline.Text = title;
                info.Text = message;
                codeRow.Visible = false;
                failed = true;
                again.Text = "Try again";
                again.Icon = "refresh";
                again.SizeToText();
                again.Visible = true;
                Relayout();
            };

            // After a failure this rebuilds the page and asks the server for a new code, instead
            // of reopening an old verifyUrl.
            again.Click += delegate
            {
                if (failed)
                {
                    ShowSignIn();
                }
                else
                {
                    Api.OpenUrl(verifyUrl);
                }
            };

            Bg<ApiResult>(delegate
            {
                return Api.Call("POST", "/api/app/auth/start", null, 30, false, null);
            }, delegate(ApiResult r)
            {
                // The start reply is ignored if stop already ran or the person left the page while
                // it was in flight.
                if (done || current != "signin")
                {
                    return;
                }
                if (!r.Ok)
                {
                    fail("Couldn't start sign-in", r.Message);
                    return;
                }
                verifyUrl = J.S(r.Body, "verifyUrl", String.Empty);
                deviceCode = J.S(r.Body, "deviceCode", String.Empty);
                code.Text = J.S(r.Body, "userCode", String.Empty);
                // Server values are floored: the poll interval is at least 3 (default 5) and the
                // lifetime at least 60 (default 600). A server interval of 1 therefore polls every
                // 3 seconds.
                int interval = Math.Max(3, J.I(r.Body, "interval", 5));
                DateTime expires = DateTime.Now.AddSeconds(Math.Max(60, J.I(r.Body, "expiresIn", 600)));

                headline.Text = "Finish in your browser";
                info.Text = "We opened helpdesk-app.example in your default browser. Sign in or create a free account there, then come back — this screen updates by itself.";
                codeRow.Visible = true;
                again.Visible = true;
                Relayout();
                // The browser opens only after the code is on screen, so it can be compared with
                // the one the website shows.
                Api.OpenUrl(verifyUrl);

                // inFlight stops a new poll from starting while the previous request is still
                // running, for example when a reply takes longer than the interval.
                Boolean inFlight = false;
                poll = new System.Windows.Forms.Timer { Interval = interval * 1000 };
                poll.Tick += delegate
                {
                    if (done || current != "signin")
                    {
                        stop();
                        return;
                    }
                    // Expiry is checked locally before each poll, so an expired code fails even if
                    // the server never says so.
                    if (DateTime.Now > expires)
                    {
                        fail("The sign-in code expired", "Codes last 10 minutes. Start again to get a new one.");
                        return;
                    }
                    if (inFlight)
                    {
                        return;
                    }
                    inFlight = true;
                    Bg<ApiResult>(delegate
                    {
                        return Api.Call("POST", "/api/app/auth/poll", Api.Body("deviceCode", deviceCode), 20, false, null);
                    }, delegate(ApiResult pr)
                    {
                        inFlight = false;
                        if (done || current != "signin")
                        {
                            return;
                        }
                        String status = J.S(pr.Body, "status", String.Empty);
                        // Approval counts only with a non-empty token; an approved reply without
                        // one just keeps polling.
                        if (status == "approved" && J.S(pr.Body, "token", String.Empty).Length > 0)
                        {
                            stop();
                            // The token is set on Api before saving. A failed save is logged, and
                            // the session goes on with the token in memory.
                            Api.Token = J.S(pr.Body, "token", String.Empty);
                            try { TokenStore.Save(Api.Token); }
                            catch (Exception e) { Log.Error(e, "save token"); }
                            signedIn = true;
                            me = new Account(pr.Body);
                            // Reset for the new account, and the account box is redrawn.
                            websiteHistoryLoaded = false;
                            accountBox.Invalidate();
                            try { Activate(); } catch { }
                            // Once the account is refreshed, the results are shown if a scan
                            // exists, otherwise the home page.
                            RefreshAccount(delegate
                            {
                                if (last != null)
                                {
                                    ShowResults();
                                }
                                else
                                {
                                    Go("home");
                                }
                            });
                        }
                        else if (status == "expired" || (pr.Status == 410 && status != "used"))
                        {
                            // Reached on an "expired" status, or on a 410 whose status is not
                            // "used"; a used 410 goes to the next branch. Any status these
                            // branches don't name leaves polling running.
                            fail("The sign-in code expired", "Codes last 10 minutes. Start again to get a new one.");
                        }
                        else if (status == "used" || status == "invalid" || pr.Status == 404)
                        {
                            fail("Sign-in didn't finish", "This code can't be used any more. Start again to get a new one.");
                        }
                    });
                };
                poll.Start();
            });
        }
    }

    /// <summary>The bar above a page opened on its own, such as sign-in: Back, Forward and Home.</summary>
    internal class Header : Row
    {
        public readonly Btn Back, Forward, Home;

        public Header()
        {
            // Home is visible by default, while Back and Forward start hidden.
            Gap = UI.P(8);
            // Back and Forward show only where a page asks for them.
            Back = Add(new Btn("← Back", Btn.Kind.Ghost) { Visible = false });
            Forward = Add(new Btn("Forward", Btn.Kind.Ghost, "arrow-right") { Visible = false });
            Add(Layouts.Filler());
            Home = Add(new Btn("Home", Btn.Kind.Ghost, "home"));
        }

        public Boolean HomeVisible
        {
            get { return Home.Visible; }
            set { Home.Visible = value; }
        }
    }

    /// <summary>A dialog with a bar of buttons at the bottom and scrollable, centred content.</summary>
    internal class DialogBase : Form
    {
        /// <summary>Where the content lives: a narrow column, never all the width of a large window.</summary>
        protected readonly Stack Body;
        /// <summary>The bar at the bottom: the action buttons, not floating off on their own.</summary>
        protected readonly Row Footer;

        private readonly Panel scroller;
        private readonly Panel footerPanel;
        private readonly int width;

        public DialogBase(String title, int width = 620)
        {
            // Stored already passed through UI.P, so Fit uses it as it is.
            this.width = UI.P(width);
            Text = title;
            Font = UI.F(9.5f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Manual placement lets the Location that Fit computes take effect.
            StartPosition = FormStartPosition.Manual;
            BackColor = UI.Card;
            // If the executable's icon cannot be read, the window keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            footerPanel = new Panel { Dock = DockStyle.Bottom, BackColor = UI.C.Footer, Height = UI.P(64) };
            // Draws a one-pixel border line along the top edge of the footer bar.
            footerPanel.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen line = new Pen(UI.Border))
                {
                    e.Graphics.DrawLine(line, 0, 0, footerPanel.Width, 0);
                }
            };
            Footer = new Row
            {
                Padding = new Padding(UI.P(24), UI.P(12), UI.P(24), UI.P(12)), Gap = UI.P(10),
                Dock = DockStyle.Fill, BackColor = UI.C.Footer
            };
            footerPanel.Controls.Add(Footer);

            scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UI.Card };
            Body = new Stack
            {
                Padding = new Padding(UI.P(28), UI.P(24), UI.P(28), UI.P(20)), Gap = UI.P(10),
                BackColor = UI.Card
            };
            // Body is not docked inside the scroller: Fit sets its width, and AutoScroll lets the
            // scroller scroll when Body is taller than it.
            scroller.Controls.Add(Body);

            // The fill panel is added before the footer, so WinForms docks the footer first and
            // the scroller gets only the space above it. Swapping the two would let the content
            // run under the footer.
            Controls.Add(scroller);
            Controls.Add(footerPanel);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The title bar can only be styled once the window handle exists.
            UI.StyleTitleBar(this);
        }

        protected Label Section(String text)
        {
            Label l = UI.Kicker(text);
            // The 8 of top padding separates each heading from the content above it.
            l.Padding = new Padding(0, UI.P(8), 0, 0);
            return Body.Add(l);
        }

        /// <summary>
        /// Adds to target when given, else to Body. With an icon the row shows a round icon in that
        /// colour, defaulting to the link colour, and otherwise a plain bullet character.
        /// </summary>
        protected Control Bullet(String text, Stack target = null, String icon = null, Color? iconColor = null)
        {
            Row row = new Row { Gap = UI.P(10), CenterV = false };
            if (icon != null)
            {
                row.Add(new IconBox(icon, iconColor ?? UI.C.Link,
                    UI.Mix(iconColor ?? UI.C.Link, UI.Card, 0.85f), 22) { Circle = true });
            }
            else
            {
                row.Add(UI.L("•", 10f, true, UI.C.Link));
            }
            row.Add(Layouts.Flex(UI.L(text)));
            return (target ?? Body).Add(row);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after the constructors of derived dialogs have added all their content.
            Fit();
        }

        protected override Boolean ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape closes the dialog with Cancel before any child control sees the key. In
            // DetailsDialog and FixConfirmDialog this leaves WantsFix and Approved false.
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sizes the window to its content — narrow, and never taller than the screen — then centres
        /// it over its owner. The content scrolls; the buttons stay on the bar underneath.
        /// </summary>
        protected void Fit()
        {
            Body.Width = width;
            // Forcing layout here makes Body.Height and Footer.Height reflect the current content.
            Body.PerformLayout();
            Footer.PerformLayout();
            // The footer is at least UI.P(60) tall, and taller when its buttons need more room.
            footerPanel.Height = Math.Max(UI.P(60), Footer.Height);

            Form owner = Owner;
            // Uses the owner's screen, or the dialog's own screen when it has no owner.
            Rectangle area = Screen.FromControl(owner ?? (Control)this).WorkingArea;
            // frame is the height of the title bar and borders, so the limit below applies to the
            // client area.
            int frame = this.Height - ClientSize.Height;
            // The client area may take up to 90% of the working area minus the frame, with a floor
            // of UI.P(240). For example, a working height of 1000 and a frame of 40 allow 860.
            int maximum = Math.Max(UI.P(240), (int)(area.Height * 0.9) - frame);

            int wanted = Body.Height + footerPanel.Height;
            // With that limit, a Body of 700 and a footer of 64 want 764 and fit without
            // scrolling. A Body of 900 scrolls, so the scroll bar's width is added to the client
            // width.
            Boolean scrolls = wanted > maximum;
            ClientSize = new Size(
                Math.Min(width + (scrolls ? SystemInformation.VerticalScrollBarWidth : 0), area.Width - UI.P(20)),
                Math.Min(wanted, maximum));

            int left = owner != null ? owner.Left + (owner.Width - this.Width) / 2
                                     : area.Left + (area.Width - this.Width) / 2;
            int top = owner != null ? owner.Top + (owner.Height - this.Height) / 2
                                    : area.Top + (area.Height - this.Height) / 2;
            // Centred over the owner or the working area, then clamped so the window stays inside
            // the working area, as long as it is no larger than that area.
            left = Math.Max(area.Left, Math.Min(left, area.Right - this.Width));
            top = Math.Max(area.Top, Math.Min(top, area.Bottom - this.Height));
            Location = new Point(left, top);
        }
    }
}
