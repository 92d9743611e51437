/*
 * Plots timestamped values between From and To as a filled line, with green triangles for the
 * Fixes dates. Points sets the drawing order, and Counts, Times, Mins and Maxs are read at the
 * same index as Points to build the hover tooltip. Callers fill these public fields and then
 * repaint. Mouse movement picks the point nearest the pointer horizontally and stores it in
 * hotIndex. OnPaint reads hotIndex to fill that point's dot and draw a guide line and a tooltip
 * box beside it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>Health over time for one PC — a line, the fix runs, and a readout on hover.</summary>
    internal class LineChart : Painted
    {
        /// <summary>
        /// X maps From to the plot's left edge and To to its right edge. Later dates fall past the
        /// right edge, because nothing clips them.
        /// </summary>
        public DateTime From, To;
        /// <summary>
        /// Points are joined in list order, so they should be sorted by date for the line to run
        /// left to right.
        /// </summary>
        public List<KeyValuePair<DateTime, int>> Points =
            new List<KeyValuePair<DateTime, int>>();
        public List<DateTime> Fixes = new List<DateTime>();
        /// <summary>
        /// A count above 1 turns the tooltip header into a date plus a scan count. An index past
        /// the end of the list counts as 1.
        /// </summary>
        public List<int> Counts = new List<int>();
        /// <summary>
        /// Mins and Maxs are read only when the count is above 1. The tooltip footer appears only
        /// when the two values differ.
        /// </summary>
        public List<int> Mins = new List<int>();
        public List<int> Maxs = new List<int>();
        /// <summary>
        /// Times supplies the tooltip's timestamp. When the list is shorter than Points, the
        /// point's own date is used instead.
        /// </summary>
        public List<DateTime> Times = new List<DateTime>();
        /// <summary>
        /// -1 means no point is hovered.
        /// </summary>
        int hotIndex = -1;

        public LineChart()
        {
            Height = UI.P(200);
        }

        Rectangle Plot
        {
            // Leaves UI.P(34) on the left for value labels, UI.P(14) at the top, UI.P(16) on the
            // right and UI.P(30) below for date labels.
            get { return new Rectangle(UI.P(34), UI.P(14), Width - UI.P(34) - UI.P(16), Height - UI.P(14) - UI.P(30)); }
        }

        float X(DateTime d)
        {
            Rectangle p = Plot;
            // The span is at least one second, so equal From and To don't divide by zero. All
            // dates then land relative to the left edge.
            double span = Math.Max(1, (To - From).TotalSeconds);
            // For example, From at day 0, To at day 10 and a date at day 5 give a ratio of 0.5, so
            // X is p.X + p.Width/2.
            return p.X + (float)((d - From).TotalSeconds / span) * p.Width;
        }

        float Y(int v)
        {
            Rectangle p = Plot;
            // Values are clamped to 0–100. For example, 75 sits 75% of the plot height above the
            // bottom, and 120 is drawn at the top.
            return p.Bottom - (float)Math.Max(0, Math.Min(100, v)) / 100f * p.Height;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hot = -1;
            // Starting at UI.P(40) means a pointer further than that from every point clears the
            // hover. The strict comparison keeps the earlier index on a tie.
            float best = UI.P(40);
            for (int i = 0; i < Points.Count; i++)
            {
                float d = Math.Abs(X(Points[i].Key) - e.X);
                if (d < best) { best = d; hot = i; }
            }
            // Repaints only when the hovered point changes, not on every mouse move.
            if (hot != hotIndex) { hotIndex = hot; Invalidate(); }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hotIndex = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = Smooth(e);
            Palette C = UI.C;
            Rectangle plot = Plot;

            Font small = UI.F(8f);
            using (Pen grid = new Pen(C.Border), baseline = new Pen(C.BorderStrong))
            {
                // Draws gridlines at 0, 25, 50, 75 and 100, with the stronger pen on the 0
                // baseline.
                for (int v = 0; v <= 100; v += 25)
                {
                    float y = Y(v);
                    g.DrawLine(v == 0 ? baseline : grid, plot.X, y, plot.Right, y);
                    // Each label is right-aligned in a 16-high strip centred on its gridline,
                    // ending UI.P(6) before the plot.
                    TextRenderer.DrawText(g, v.ToString(), small,
                        new Rectangle(0, (int)y - UI.P(8), plot.X - UI.P(6), UI.P(16)),
                        C.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                }
            }

            // With no data, only the grid and a prompt are drawn. The return skips the ticks, the
            // line, the fix markers and the dots.
            if (Points.Count == 0)
            {
                TextRenderer.DrawText(g, "Scan this PC to start tracking its health over time.",
                    UI.F(9f), plot, C.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }

            // Date ticks — first and last always; the middle ones thin out to stay legible.
            int lastRight = int.MinValue;
            for (int i = 0; i < Points.Count; i++)
            {
                bool edge = i == 0 || i == Points.Count - 1;
                string label = Points[i].Key.ToString("MMM d");
                int w = TextRenderer.MeasureText(label, small).Width;
                int x = (int)X(Points[i].Key) - w / 2;
                // The last label is dropped if the previously drawn label ends within UI.P(6) of
                // its start.
                if (i == Points.Count - 1 && lastRight > x - UI.P(6)) continue;
                if (!edge && x < lastRight + UI.P(10)) continue;
                // Reserves room for the last label, estimating its width from this label's width.
                if (!edge && Points.Count - 1 > i && X(Points[Points.Count - 1].Key) - w < x + w + UI.P(10)) continue;
                // Clamps the label so it starts no further left than UI.P(10) before the plot and
                // no further right than Width - w. lastRight still uses the unclamped x.
                TextRenderer.DrawText(g, label, small,
                    new Point(Math.Max(plot.X - UI.P(10), Math.Min(Width - w, x)), plot.Bottom + UI.P(8)), C.Muted);
                lastRight = x + w;
            }

            PointF[] pts = Points.Select(p => new PointF(X(p.Key), Y(p.Value))).ToArray();

            // A single point has no line or area; only its dot and number are drawn.
            if (pts.Length > 1)
            {
                using (GraphicsPath area = new GraphicsPath())
                {
                    // The outline runs along the line, down to the bottom at the last point, then
                    // back along the bottom to the first point's x. The fill closes it back up to
                    // the first point.
                    area.AddLines(pts);
                    area.AddLine(pts[pts.Length - 1], new PointF(pts[pts.Length - 1].X, plot.Bottom));
                    area.AddLine(new PointF(pts[pts.Length - 1].X, plot.Bottom), new PointF(pts[0].X, plot.Bottom));
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(C.Dark ? 30 : 18, C.Blue)))
                        g.FillPath(fill, area);
                }
                using (Pen line = new Pen(C.Blue, UI.P(2)) { LineJoin = LineJoin.Round })
                    g.DrawLines(line, pts);
            }

            // Fix markers — green triangles capped onto the date row.
            using (SolidBrush mark = new SolidBrush(C.Green))
                foreach (DateTime f in Fixes)
                {
                    // Fixes outside From..To are skipped; both ends of the range are included.
                    if (f < From || f > To) continue;
                    float x = X(f);
                    float s = UI.P(5);
                    // The triangle is 2s wide, its base one pixel above the plot bottom and its
                    // apex 1.8s above it.
                    g.FillPolygon(mark, new[] { new PointF(x - s, plot.Bottom - 1), new PointF(x + s, plot.Bottom - 1), new PointF(x, plot.Bottom - s * 1.8f) });
                }

            int dot = UI.P(5);
            for (int i = 0; i < pts.Length; i++)
            {
                bool latest = i == pts.Length - 1;
                // Each dot is drawn in three passes: a card-coloured halo one pixel larger, a fill
                // (blue only for the latest or hovered point), then a blue ring.
                using (Pen halo = new Pen(C.Card, UI.P(2)))
                    g.DrawEllipse(halo, pts[i].X - dot - 1, pts[i].Y - dot - 1, dot * 2 + 2, dot * 2 + 2);
                using (SolidBrush fill = new SolidBrush(latest || i == hotIndex ? C.Blue : C.Card))
                    g.FillEllipse(fill, pts[i].X - dot, pts[i].Y - dot, dot * 2, dot * 2);
                using (Pen ring = new Pen(C.Blue, UI.P(2)))
                    g.DrawEllipse(ring, pts[i].X - dot, pts[i].Y - dot, dot * 2, dot * 2);
            }

            // The first and latest readings carry their numbers; hovering a point reads it.
            Font value = UI.F(8.5f, true);
            // Distinct stops a single-point chart from labelling its only point twice.
            foreach (int i in new[] { 0, pts.Length - 1 }.Distinct())
            {
                string s = Points[i].Value.ToString();
                Size ls = TextRenderer.MeasureText(s, value);
                TextRenderer.DrawText(g, s, value,
                    new Point((int)pts[i].X - ls.Width / 2, (int)pts[i].Y - dot - ls.Height - UI.P(2)), C.Text2);
            }

            // The bounds check ignores a hotIndex left over from a longer Points list.
            if (hotIndex >= 0 && hotIndex < pts.Length)
            {
                PointF p = pts[hotIndex];
                using (Pen guide = new Pen(C.BorderStrong) { DashStyle = DashStyle.Dash })
                    g.DrawLine(guide, p.X, plot.Y, p.X, plot.Bottom);

                int n = hotIndex < Counts.Count ? Counts[hotIndex] : 1;
                DateTime at = hotIndex < Times.Count ? Times[hotIndex] : Points[hotIndex].Key;
                string head = n > 1 ? at.ToString("MMM d, yyyy") + " · " + n + " scans" : at.ToString("MMM d, yyyy · h:mm tt");
                string mid = "Health " + Points[hotIndex].Value + " · " + Health.Word(Points[hotIndex].Value);
                // The footer shows only for a multi-scan day whose lowest and highest readings
                // differ.
                string foot = n > 1 && hotIndex < Mins.Count && Mins[hotIndex] != Maxs[hotIndex]
                    ? "Last scan of the day · lowest " + Mins[hotIndex] + ", highest " + Maxs[hotIndex] : string.Empty;

                Font tipLine = UI.F(8f);
                Font tipValue = UI.F(9f, true);
                Size s1 = TextRenderer.MeasureText(head, tipLine);
                Size s2 = TextRenderer.MeasureText(mid, tipValue);
                Size s3 = foot.Length > 0 ? TextRenderer.MeasureText(foot, tipLine) : Size.Empty;
                // The box is the widest line plus UI.P(20) of side padding, and the line heights
                // plus UI.P(14).
                int w = Math.Max(Math.Max(s1.Width, s2.Width), s3.Width) + UI.P(20);
                int h = s1.Height + s2.Height + s3.Height + UI.P(14);
                int tx = (int)p.X + UI.P(12);
                // The box flips to the left of the point when it would overrun the right edge.
                if (tx + w > Width) tx = (int)p.X - w - UI.P(12);
                // The box is centred vertically on the point but never starts above the top.
                int ty = Math.Max(0, (int)p.Y - h / 2);
                Rectangle box = new Rectangle(tx, ty, w, h);
                using (GraphicsPath pill = UI.Round(box, UI.P(8)))
                using (SolidBrush dark = new SolidBrush(C.Dark ? C.Navy3 : C.Navy))
                    g.FillPath(dark, pill);
                TextRenderer.DrawText(g, head, tipLine, new Point(tx + UI.P(10), ty + UI.P(7)), C.NavyText);
                TextRenderer.DrawText(g, mid, tipValue, new Point(tx + UI.P(10), ty + UI.P(7) + s1.Height), Color.White);
                if (foot.Length > 0)
                    TextRenderer.DrawText(g, foot, tipLine, new Point(tx + UI.P(10), ty + UI.P(7) + s1.Height + s2.Height), C.NavyText);
            }
        }
    }
}
