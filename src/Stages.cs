/*
 * Draws a row of numbered stages in equal-width cells. Stages before Current show a green check,
 * the stage at Current is blue, and later stages are grey with their number. Each cell has a title
 * over a subtitle and, except for the last cell, a connector line toward the next cell. Subs is
 * indexed like Titles.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>The three-step strip — done, current, then what's coming.</summary>
    internal class Stages : Painted
    {
        public readonly string[] Titles;
        public readonly string[] Subs;
        public int Current;
        public string CurrentSub;

        public Stages(string[] titles, string[] subs)
        {
            Titles = titles;
            Subs = subs;
            Height = UI.P(46);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Smooth(e);
            Palette C = UI.C;
            int n = Titles.Length;
            // For example, a width of 600 with three titles gives 200-pixel cells.
            int cell = Width / n;
            int dot = UI.P(28);

            for (int i = 0; i < n; i++)
            {
                int x = i * cell;
                Rectangle dotRect = new Rectangle(x, (Height - dot) / 2, dot, dot);
                bool done = i < Current, on = i == Current;

                using (SolidBrush fill = new SolidBrush(done ? C.Green : on ? C.Blue : C.GraySoft))
                    g.FillEllipse(fill, dotRect);
                if (done)
                    Icons.Draw(g, "check", new RectangleF(dotRect.X + dot * 0.25f, dotRect.Y + dot * 0.25f, dot * 0.5f, dot * 0.5f), Color.White, 3f);
                else
                    TextRenderer.DrawText(g, (i + 1).ToString(), UI.F(8.5f, true), dotRect,
                        on ? Color.White : C.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                Font titleFont = UI.F(9.5f, false, true);
                Font small = UI.F(8.5f);
                int tx = x + dot + UI.P(10);
                Color label = done || on ? C.Text : C.Muted;
                Size titleSize = TextRenderer.MeasureText(Titles[i], titleFont);
                // The title's bottom sits just above the vertical midline, and the subtitle starts
                // just below it.
                TextRenderer.DrawText(g, Titles[i], titleFont, new Point(tx, Height / 2 - titleSize.Height + UI.P(1)), label);
                // The current stage shows CurrentSub when it is set and its own entry in Subs
                // otherwise. Finished stages read "Done".
                string sub = on && !string.IsNullOrEmpty(CurrentSub) ? CurrentSub : done ? "Done" : Subs[i];
                TextRenderer.DrawText(g, sub, small, new Point(tx, Height / 2 + UI.P(1)), on ? C.Link : C.Muted);

                if (i < n - 1)
                {
                    // The connector starts UI.P(12) after the wider of the title and the subtitle
                    // and stops UI.P(12) before the next cell. It is omitted when the text leaves
                    // no room, and drawn green once this stage is done.
                    int lineX = tx + Math.Max(titleSize.Width, TextRenderer.MeasureText(sub, small).Width) + UI.P(12);
                    int end = (i + 1) * cell - UI.P(12);
                    if (end > lineX)
                        using (Pen line = new Pen(done ? C.Green : C.Border, UI.P(2)))
                            g.DrawLine(line, lineX, Height / 2, end, Height / 2);
                }
            }
        }
    }
}
