/*
 * Shows a centered message whose opacity pulses over time, then takes itself down when the
 * supplied callback returns false. A 40 ms timer, started in the constructor, checks the callback
 * on each tick and repaints while it stays true. OnPaint works out the opacity from the time
 * elapsed since construction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec
{
    // In-window overlay whose message fades in and out (a slow sine fade)
    // until the app signals it no longer needs to be shown.
    class UnlockOverlay : Panel
    {
        const string Message =
            "Unlocking your fixes… this takes about a minute.";
        readonly Timer tick = new Timer() { Interval = 40 };
        readonly DateTime start = DateTime.Now;
        readonly Font font = UI.F(14f, true);

        public UnlockOverlay(Func<bool> stillShow)
        {
            BackColor = UI.Bg;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            // Self-timed so the fade keeps running on its own. Repaint until
            // the app stops showing the overlay, then remove and dispose it.
            tick.Tick += delegate
            {
                if (!stillShow())
                {
                    tick.Stop();
                    // Parent is null if the overlay was never added to a container.
                    if (Parent != null)
                    {
                        Parent.Controls.Remove(this);
                    }
                    Dispose();
                    return;
                }
                Invalidate();
            };
            tick.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(UI.Bg);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint
                .AntiAliasGridFit;
            double secs = (DateTime.Now - start).TotalSeconds;
            // t rises from 0 to 1 and falls back over 2.4 seconds: at 0 s cos is 1, so t is 0; at
            // 1.2 s t is 1.
            double t = 0.5 - 0.5 * Math.Cos(secs * 2 * Math.PI / 2.4);
            // Maps t onto alpha 40..255, so the text never fully disappears; at t = 0.5 alpha is
            // 147.
            int alpha = (int)(40 + 215 * t);
            // Leaves a 24-unit margin on each side; Max keeps the width at least 1 when the panel
            // is narrower than both margins.
            RectangleF box = new RectangleF(UI.P(24), 0,
                Math.Max(1, ClientSize.Width - UI.P(48)), ClientSize.Height);
            using (SolidBrush sb = new SolidBrush(
                Color.FromArgb(alpha, UI.Text)))
            using (StringFormat sf = new StringFormat()
            { Alignment = StringAlignment.Center,
              LineAlignment = StringAlignment.Center })
            {
                g.DrawString(Message, font, sb, box, sf);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer and the font are created per instance, so they are released here.
            if (disposing)
            {
                tick.Stop();
                tick.Dispose();
                font.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
