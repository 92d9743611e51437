/*
 * Draws named outline icons straight onto a caller's Graphics, with no image assets. Draw saves
 * the Graphics state and maps a 24×24 design space onto the target rectangle. It then picks the
 * shapes by name, drawing outlines with one round-capped pen and filled parts with a brush of the
 * same color. The helpers Pts, Line, Dot, RoundRect and Star build the coordinates and shapes used
 * by the cases. A name with no matching case draws nothing, and the saved state is restored
 * afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TaldeTec
{
    // Dünne, monoline Outline-Icons — eigene Zeichnung, kein Asset: werden direkt aufs
    // GDI+-Canvas gepinselt, daher in jeder Zoomstufe scharf und in jeder Farbe. Gezeichnet
    // wird in 0..24 auf eine Zielfläche skaliert.
    internal static class Icons
    {
        public static void Draw(Graphics g, string name, RectangleF r, Color color, float stroke = 1.9f)
        {
            // Only the width is checked here, so an empty or null name or a non-positive width
            // leaves the Graphics untouched and skips Save and Restore.
            if (string.IsNullOrEmpty(name) || r.Width <= 0) return;
            // Save captures the transform and smoothing mode changed below, so the Restore at the
            // end returns the caller's Graphics to how it was before.
            var st = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(r.X, r.Y);
            // The scale also applies to the pen, so stroke is measured in design units. For
            // example, with r at 48×48 the scale is 2, design point (12,12) lands at (r.X+24,
            // r.Y+24), and a 1.9 stroke is drawn 3.8 pixels wide. Unequal width and height stretch
            // the icon.
            g.ScaleTransform(r.Width / 24f, r.Height / 24f);
            // Round caps and joins give line ends and corners the soft monoline look; the brush is
            // used only by cases that fill shapes or draw dots.
            using (var p = new Pen(color, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var fill = new SolidBrush(color)) switch (name)
            {
                case "home":
                    g.DrawPolygon(p, Pts(3,10.5f, 12,3, 21,10.5f, 21,20, 15,20, 15,14, 9,14, 9,20, 3,20));
                    break;
                case "list":
                    Line(g,p, 8,6f,21,6f); Line(g,p, 8,12f,21,12f); Line(g,p, 8,18f,21,18f);
                    Dot(g,fill, 3.5f,6, 1.3f); Dot(g,fill, 3.5f,12, 1.3f); Dot(g,fill, 3.5f,18, 1.3f);
                    break;
                case "wrench":
                    // GDI+ measures arc angles in degrees clockwise from the positive x-axis, so a
                    // 290° sweep from 100° leaves a 70° opening where the handle line joins.
                    g.DrawArc(p, 11.5f, 3.5f, 9, 9, 100, 290);
                    Line(g,p, 13.2f,10.8f, 4.5f,19.5f); Line(g,p, 15.5f,8.5f, 18.5f,5.5f);
                    break;
                case "clock":
                    g.DrawEllipse(p, 3,3,18,18);
                    g.DrawLines(p, Pts(12,7, 12,12, 15.5f,14));
                    break;
                case "gear":
                    g.DrawEllipse(p, 9,9,6,6); g.DrawEllipse(p, 5,5,14,14);
                    for (int i = 0; i < 8; i++) {
                        // Eight spokes at 45° steps run from radius 7.2 to 9.6 around (12,12),
                        // just outside the 14-unit ring of radius 7; for i = 0 the spoke goes from
                        // (19.2,12) to (21.6,12).
                        double a = i * Math.PI / 4;
                        Line(g,p, 12+(float)Math.Cos(a)*7.2f,12+(float)Math.Sin(a)*7.2f, 12+(float)Math.Cos(a)*9.6f,12+(float)Math.Sin(a)*9.6f);
                    }
                    break;
                case "help":
                    g.DrawEllipse(p, 3,3,18,18);
                    g.DrawArc(p, 9.5f, 7, 5, 5, 180, 250);
                    Line(g,p, 12,12.2f, 12,13.8f); Dot(g,fill, 12,17, 1.2f);
                    break;
                case "info":
                    g.DrawEllipse(p, 3,3,18,18);
                    Line(g,p, 12,11, 12,16.5f); Dot(g,fill, 12,7.8f, 1.2f);
                    break;
                case "alert":
                    g.DrawPolygon(p, Pts(12,3.5f, 21.5f,20, 2.5f,20));
                    Line(g,p, 12,9.5f, 12,14); Dot(g,fill, 12,17, 1.2f);
                    break;
                case "logo":
                    // The rounded frame path is disposed right after drawing by the using
                    // statement.
                    using (GraphicsPath frame = RoundRect(3.2f,4,17.6f,11.6f,1.6f)) g.DrawPath(p, frame);
                    Line(g,p, 12,15.6f, 12,19.4f); Line(g,p, 8.6f,19.6f, 15.4f,19.6f);
                    g.DrawLines(p, Pts(5.6f,10.4f, 8.2f,10.4f, 9.6f,7.6f, 11.8f,13.2f, 13.6f,9, 14.6f,10.4f, 18.4f,10.4f));
                    break;
                case "pulse":
                    g.DrawLines(p, Pts(3,12, 7,12, 9,7, 13,17, 15,12, 21,12));
                    break;
                case "cpu":
                    g.DrawRectangle(p, 6,6,12,12); g.DrawRectangle(p, 9.5f,9.5f,5,5);
                    // The two positions 9 and 15 give two pins on each of the four sides of the
                    // chip outline.
                    foreach (float x in new float[]{9,15}) {
                        Line(g,p, x,2.5f, x,6); Line(g,p, x,18, x,21.5f);
                        Line(g,p, 2.5f,x, 6,x); Line(g,p, 18,x, 21.5f,x);
                    }
                    break;
                case "memory":
                    g.DrawRectangle(p, 3,7,18,10);
                    Line(g,p, 7,10.5f,7,13.5f); Line(g,p, 11,10.5f,11,13.5f); Line(g,p, 15,10.5f,15,13.5f);
                    Line(g,p, 7,17,7,20); Line(g,p, 17,17,17,20);
                    break;
                case "disk": // gestapelte Scheiben
                    g.DrawEllipse(p, 4,3,16,6);
                    Line(g,p, 4,6, 4,18); Line(g,p, 20,6, 20,18);
                    g.DrawArc(p, 4,15,16,6, 0,180);
                    g.DrawArc(p, 4,9,16,6, 0,180);
                    break;
                case "shield":
                    using (var sp = new GraphicsPath()) {
                        sp.AddLine(12,3, 20,6); sp.AddLine(20,6, 20,12);
                        sp.AddBezier(20,12, 20,16.5f, 16.5f,19.8f, 12,21);
                        sp.AddBezier(12,21, 7.5f,19.8f, 4,16.5f, 4,12);
                        sp.AddLine(4,12, 4,6); sp.CloseFigure();
                        g.DrawPath(p, sp);
                    }
                    g.DrawLines(p, Pts(9,12, 11,14, 15,10));
                    break;
                case "windows": // vier Segmente
                    g.FillPolygon(fill, Pts(3,5.5f, 10.5f,4.5f, 10.5f,11.4f, 3,11.4f));
                    g.FillPolygon(fill, Pts(11.6f,4.3f, 21,3, 21,11.4f, 11.6f,11.4f));
                    g.FillPolygon(fill, Pts(3,12.6f, 10.5f,12.6f, 10.5f,19.5f, 3,18.5f));
                    g.FillPolygon(fill, Pts(11.6f,12.6f, 21,12.6f, 21,21, 11.6f,19.7f));
                    break;
                // Both names share one drawing, an open arc with an arrowhead at its start.
                case "restore": case "refresh":
                    g.DrawArc(p, 3.5f,3.5f,17,17, 200,300);
                    g.DrawLines(p, Pts(3.2f,3.5f, 3.8f,8.6f, 8.8f,8));
                    break;
                case "check":
                    g.DrawLines(p, Pts(5,12.5f, 9.5f,17, 19,7));
                    break;
                case "x":
                    Line(g,p, 6,6, 18,18); Line(g,p, 18,6, 6,18);
                    break;
                case "search":
                    g.DrawEllipse(p, 4,4,14,14);
                    Line(g,p, 16,16, 20.5f,20.5f);
                    break;
                case "external": // Pfeil aus Box
                    g.DrawLines(p, Pts(14,4, 20,4, 20,10));
                    Line(g,p, 20,4, 11,13);
                    g.DrawLines(p, Pts(18,14, 18,19, 5,19, 5,6, 10,6));
                    break;
                case "download":
                    Line(g,p, 12,4, 12,15);
                    g.DrawLines(p, Pts(7,10, 12,15, 17,10));
                    Line(g,p, 5,20, 19,20);
                    break;
                case "play":
                    g.FillPolygon(fill, Pts(7,4.5f, 19.5f,12, 7,19.5f));
                    break;
                case "wifi":
                    g.DrawArc(p, 2,6,20,20, 225,90);
                    g.DrawArc(p, 5.5f,9.5f,13,13, 225,90);
                    g.DrawArc(p, 9,13,6,6, 225,90);
                    Dot(g,fill, 12,19.5f, 1.3f);
                    break;
                case "lock":
                    g.DrawRectangle(p, 5,11,14,10);
                    g.DrawArc(p, 8,4,8,9, 180,180);
                    Line(g,p, 8,8.5f, 8,11); Line(g,p, 16,8.5f, 16,11);
                    break;
                case "chevron-down":
                    g.DrawLines(p, Pts(6,9, 12,15, 18,9));
                    break;
                case "chevron-right":
                    g.DrawLines(p, Pts(9,6, 15,12, 9,18));
                    break;
                case "arrow-right":
                    Line(g,p, 5,12, 19,12);
                    g.DrawLines(p, Pts(13,6, 19,12, 13,18));
                    break;
                case "star":
                    g.FillPolygon(fill, Star());
                    break;
                case "user":
                    g.DrawEllipse(p, 8,3.5f,8,8);
                    g.DrawArc(p, 4,13.5f,16,14, 180,180);
                    break;
                case "monitor": case "pc":
                    g.DrawRectangle(p, 3,4,18,12);
                    Line(g,p, 12,16, 12,20); Line(g,p, 8,20, 16,20);
                    break;
                case "trash":
                    Line(g,p, 4,6.5f, 20,6.5f);
                    g.DrawLines(p, Pts(9,6.5f, 9,4, 15,4, 15,6.5f));
                    g.DrawLines(p, Pts(6,6.5f, 7,20, 17,20, 18,6.5f));
                    break;
                case "folder":
                    g.DrawPolygon(p, Pts(3,6, 9,6, 11,8.5f, 21,8.5f, 21,19, 3,19));
                    break;
                case "sun":
                    g.DrawEllipse(p, 8,8,8,8);
                    for (int i = 0; i < 8; i++) {
                        double a = i * Math.PI / 4;
                        // The rays start at radius 6.5, leaving a gap to the circle of radius 4,
                        // and end at radius 9.
                        Line(g,p, 12+(float)Math.Cos(a)*6.5f,12+(float)Math.Sin(a)*6.5f, 12+(float)Math.Cos(a)*9,12+(float)Math.Sin(a)*9);
                    }
                    break;
                case "moon":
                    g.DrawArc(p, 4,4,16,16, 60,270);
                    g.DrawArc(p, 10,2,12,12, 100,120);
                    break;
                case "bell":
                    g.DrawLines(p, Pts(5,17, 6.5f,15, 6.5f,10));
                    g.DrawArc(p, 6.5f,4,11,11, 180,180);
                    g.DrawLines(p, Pts(17.5f,10, 17.5f,15, 19,17, 5,17));
                    g.DrawArc(p, 10,17,4,3.5f, 0,180);
                    break;
                case "copy":
                    g.DrawRectangle(p, 8,8,12,12);
                    g.DrawLines(p, Pts(16,8, 16,4, 4,4, 4,16, 8,16));
                    break;
            }
            g.Restore(st);
        }

        /// <summary>
        /// Builds a rectangle with quarter-circle corners of radius r, adding arcs clockwise from
        /// the top-left and closing the figure so the straight edges join them. For
        /// RoundRect(3.2,4,17.6,11.6,1.6) the corner diameter is 3.2 and the top-right arc starts
        /// at x = 17.6. The caller owns the returned path and must dispose it.
        /// </summary>
        private static GraphicsPath RoundRect(float x, float y, float w, float h, float r)
        {
            var gp = new GraphicsPath(); float d = r * 2;
            gp.AddArc(x, y, d, d, 180, 90); gp.AddArc(x + w - d, y, d, d, 270, 90);
            gp.AddArc(x + w - d, y + h - d, d, d, 0, 90); gp.AddArc(x, y + h - d, d, d, 90, 90);
            gp.CloseFigure(); return gp;
        }
        /// <summary>
        /// Turns a flat x,y list into points, for example Pts(1,2,3,4) gives (1,2) and (3,4); with
        /// an odd count the integer division drops the last value.
        /// </summary>
        private static PointF[] Pts(params float[] v)
        {
            var a = new PointF[v.Length / 2];
            for (int i = 0; i < a.Length; i++) a[i] = new PointF(v[i * 2], v[i * 2 + 1]);
            return a;
        }
        /// <summary>
        /// Builds a five-pointed star from 10 vertices 36° apart, starting straight up at -90° and
        /// alternating radius 10 for tips and 4.2 for inner corners. The center sits at y 12.8 so
        /// the shape stays inside the 24-unit box; vertex 0 is (12, 2.8).
        /// </summary>
        private static PointF[] Star()
        {
            var a = new PointF[10];
            for (int i = 0; i < 10; i++) {
                double ang = -Math.PI / 2 + i * Math.PI / 5;
                float rr = (i % 2 == 0) ? 10f : 4.2f;
                a[i] = new PointF(12 + (float)Math.Cos(ang) * rr, 12.8f + (float)Math.Sin(ang) * rr);
            }
            return a;
        }
        private static void Line(Graphics g, Pen p, float x1, float y1, float x2, float y2) { g.DrawLine(p, x1, y1, x2, y2); }
        /// <summary>
        /// Fills a circle centered on (x,y) by turning the radius into the bounding box the ellipse
        /// call expects.
        /// </summary>
        private static void Dot(Graphics g, Brush b, float x, float y, float r) { g.FillEllipse(b, x - r, y - r, r * 2, r * 2); }
    }
}
