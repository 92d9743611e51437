/*
 * Holds the update download dialog and the painted parts of the dark left sidebar: the header
 * panel, the navigation items and the account box. UpdateDialog starts the download on a worker
 * thread once it is shown. Progress, success and errors are marshalled back to the UI thread with
 * BeginInvoke, and the worker shares a volatile cancel flag with the UI. NavItem and AccountBox
 * draw themselves entirely in OnPaint, from their own fields or from delegates the owner supplies,
 * so any change appears only after a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TaldeTec
{
    /// <summary>
    /// Downloads a signed installer and checks it.
    /// </summary>
    internal class UpdateDialog : DialogBase
    {
        /// <summary>
        /// Path of the verified installer. It stays null unless the download finishes, so after the
        /// dialog closes the caller can tell success from a cancel or a failure.
        /// </summary>
        public string Installer;
        /// <summary>
        /// Set on the UI thread by Cancel and polled by the worker through the lambda passed to the
        /// downloader. It is volatile so the worker thread sees the change.
        /// </summary>
        private volatile bool cancelled;

        public UpdateDialog(UpdateInfo info) : base("Update TaldeTec", 520)
        {
            Body.Add(UI.L("Updating to version " + info.Latest, 14, true));
            Label status = Body.Add(UI.L("Downloading from taldetec.com…", 9.5f, false, UI.Muted));
            Bar bar = Body.Add(new Bar(8) { Gradient = true });
            Body.Add(UI.L("The download is checked against the version published on taldetec.com and must be signed by Jordan Vale. Your history and sign-in are kept. Windows will ask for permission to install.", 8.5f, false, UI.Muted));

            Footer.AlignRight = true;
            Btn cancel = Footer.Add(new Btn("Cancel"));
            cancel.Click += (s, e) => { cancelled = true; Close(); };

            // Work starts only once the window is shown, so its handle exists for the BeginInvoke
            // calls.
            Shown += (s, e) =>
            {
                Task.Factory.StartNew(delegate
                {
                    try
                    {
                        string path = Updater.DownloadAndVerify(info,
                            (pct) =>
                            {
                                // Progress is reported on the worker thread, so the bar is updated
                                // through the UI thread.
                                BeginInvoke((Action)(() => { bar.Value = pct; bar.Invalidate(); }));
                            },
                            () => cancelled);
                        // Installer is set before Close, so it is already in place when the dialog
                        // closes.
                        BeginInvoke((Action)(() =>
                        {
                            Installer = path;
                            status.Text = "Verified. Installing…";
                            Close();
                        }));
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        // Any other error is logged and shown in the status line in red, and the
                        // Cancel button becomes Close.
                        Log.Error(ex, "update");
                        // The inner catch covers BeginInvoke throwing once the dialog has already
                        // been closed and its handle destroyed.
                        try
                        {
                            BeginInvoke((Action)(() =>
                            {
                                status.Text = ex.Message;
                                status.ForeColor = UI.C.Red;
                                cancel.Text = "Close";
                                Fit();
                            }));
                        }
                        catch { }
                    }
                });
            };
        }
    }

    /// <summary>
    /// Paints the sidebar header: a rounded gradient square holding the logo icon, with the app
    /// name in white beside it.
    /// </summary>
    internal class SidebarPanel : Panel
    {
        public SidebarPanel()
        {
            // Double buffering avoids flicker, and ResizeRedraw repaints the whole header whenever
            // its size changes.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle box = new Rectangle(UI.P(22), UI.P(24), UI.P(34), UI.P(34));
            using (GraphicsPath p = UI.Round(box, UI.P(9)))
            using (LinearGradientBrush b = new LinearGradientBrush(box, UI.C.Blue2, UI.C.Blue3, 45f))
            {
                g.FillPath(b, p);
            }
            Icons.Draw(g, "logo", new RectangleF(box.X + UI.P(4), box.Y + UI.P(4), UI.P(26), UI.P(26)), Color.White, 2.1f);

            TextRenderer.DrawText(g, "TaldeTec", UI.F(13, true), new Point(UI.P(66), UI.P(28)), Color.White);
        }
    }

    /// <summary>
    /// One item in the left-hand list.
    /// </summary>
    internal class NavItem : Painted
    {
        public string Key;
        public string Icon;
        private bool active;
        private int count;

        public NavItem(string text, string icon)
        {
            Text = text;
            Icon = icon;
            Height = UI.P(40);
            Cursor = Cursors.Hand;

            // A keyboard can reach it. A screen reader gives it a name and a seat in the menu.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTab;
            AccessibleName = text;
        }

        /// <summary>
        /// Both setters repaint at once, since these values are only read in OnPaint.
        /// </summary>
        public bool Active { get { return active; } set { active = value; Invalidate(); } }
        public int Count { get { return count; } set { count = value; Invalidate(); } }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space act like a mouse click by raising Click. The key still goes on to
            // the base handler.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Repaints on focus changes so the focus ring appears and disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Smooth(e);
            Palette t = UI.C;
            g.Clear(t.Navy);

            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // The active item gets a solid rounded background and a thin accent bar on its left
            // edge. A hovered item gets a lighter blend of the two navy tones.
            if (active || hover)
            {
                using (GraphicsPath p = UI.Round(rect, UI.P(8)))
                using (SolidBrush b = new SolidBrush(active ? t.Navy3 : Color.FromArgb(255, UI.Mix(t.Navy, t.Navy3, .45f))))
                {
                    g.FillPath(b, p);
                }
                if (active)
                {
                    using (SolidBrush b = new SolidBrush(t.Blue2))
                    {
                        g.FillRectangle(b, 0, UI.P(9), UI.P(3), Height - UI.P(18));
                    }
                }
            }

            // A keyboard needs to see where it is.
            if (Focused && ShowFocusCues)
            {
                using (Pen p = new Pen(t.Blue2))
                using (GraphicsPath r = UI.Round(rect, UI.P(8)))
                {
                    g.DrawPath(p, r);
                }
            }

            // White ink and a different font mark the active item. NoPrefix keeps an ampersand in
            // the label from being drawn as a mnemonic underline.
            Color ink = active ? Color.White : t.NavyText;
            int s = UI.P(18);
            Icons.Draw(g, Icon, new RectangleF(UI.P(13), (Height - s) / 2f, s, s), ink, 1.9f);
            TextRenderer.DrawText(g, Text, active ? UI.F(10, false, true) : UI.F(10), new Rectangle(UI.P(43), 0, Width - UI.P(43), Height), ink, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // The count pill appears only for a positive count, and anything above 99 reads 99+.
            // The pill's left edge is Width - textWidth - P(22) and its width is textWidth +
            // P(10), so its right edge always lands at Width - P(12) whatever the text.
            if (count > 0)
            {
                string countText = count > 99 ? "99+" : count.ToString();
                Font f = UI.F(7.5f, true);
                Size m = TextRenderer.MeasureText(countText, f);
                Rectangle r = new Rectangle(Width - m.Width - UI.P(22), (Height - UI.P(18)) / 2, m.Width + UI.P(10), UI.P(18));
                // A corner radius of half the height gives the pill fully round ends.
                using (GraphicsPath p = UI.Round(r, r.Height / 2))
                using (SolidBrush b = new SolidBrush(Palette.Hex("DC2626")))
                {
                    g.FillPath(b, p);
                }
                TextRenderer.DrawText(g, countText, f, r, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>
    /// Account area at the foot of the sidebar. Its text and state come from delegates that are
    /// read afresh on every paint, so the owner must Invalidate after the values behind them
    /// change.
    /// </summary>
    internal class AccountBox : Painted
    {
        /// <summary>
        /// The defaults let it paint before the owner wires anything up: empty lines, a
        /// question-mark initial and signed out.
        /// </summary>
        public Func<string> Line1 = () => string.Empty;
        public Func<string> Line2 = () => string.Empty;
        public Func<string> Initial = () => "?";
        public Func<bool> SignedIn = () => false;
        public Func<bool> Highlight = () => false;

        public AccountBox()
        {
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            AccessibleName = "Account";
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Smooth(e);
            Palette t = UI.C;
            g.Clear(hover ? UI.Mix(t.Navy, t.Navy3, .35f) : t.Navy);

            // Faint divider along the top edge, inset from both sides.
            using (Pen line = new Pen(Color.FromArgb(30, 255, 255, 255)))
            {
                g.DrawLine(line, UI.P(14), 0, Width - UI.P(14), 0);
            }

            Rectangle av = new Rectangle(UI.P(22), (Height - UI.P(34)) / 2, UI.P(34), UI.P(34));
            // Signed-in users get the gradient avatar and others a flat navy circle. The cast lets
            // both brush types share one using block.
            using (Brush b = SignedIn() ? (Brush)new LinearGradientBrush(av, t.Blue2, t.Blue3, 45f) : new SolidBrush(t.Navy3))
            {
                g.FillEllipse(b, av);
            }
            TextRenderer.DrawText(g, Initial(), UI.F(10, true), av, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            int x = UI.P(66);
            int w = Width - x - UI.P(10);
            TextRenderer.DrawText(g, Line1(), UI.F(9, false, true), new Rectangle(x, Height / 2 - UI.P(17), w, UI.P(18)), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

            string two = Line2();
            // A second line starting with ★ is drawn in amber and any other in the accent blue.
            // EndEllipsis trims text too long for the row.
            TextRenderer.DrawText(g, two, UI.F(8.5f, true), new Rectangle(x, Height / 2 + UI.P(1), w, UI.P(18)), two.StartsWith("★") ? Palette.Hex("FBBF24") : t.Blue2, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
