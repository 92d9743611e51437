/*
 * Lays visible children top to bottom at the left padding, separated by Gap. Each child is fitted
 * to the inner width through Layouts.Fit. With AutoHeight on, the stack sets its own height to its
 * content, never below MinHeight, which Row and Grid set to stretch stacks to a shared height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec
{
    // Flex-Stack — vertikaler Stapel: jede Zeile wählt ihre eigene Höhe,
    // die Breite kommt von außen (Host setzt Bounds).
    internal class Stack : Panel
    {
        public int Gap = 12, MinHeight = 0;
        public bool AutoHeight = true;

        public Stack() { DoubleBuffered = true; BackColor = Color.Transparent; SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true); }

        public T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

        protected override void OnLayout(LayoutEventArgs e)
        {
            int cw = ClientSize.Width - Padding.Horizontal;
            int y = Padding.Top; bool dirty = false;
            foreach (Control c in Controls) {
                if (!c.Visible) continue;
                var before = c.Bounds;
                Layouts.Fit(c, cw);
                c.Location = new Point(Padding.Left, y);
                if (c.Bounds != before) dirty = true;
                y += c.Height + Gap;
            }
            if (dirty) Invalidate();
            // For example, with no padding, children 30 and 40 high and Gap 12, y ends at 94 and
            // the trailing gap is removed, giving 82.
            if (AutoHeight) { int need = Math.Max(MinHeight, Math.Max(0, y - Gap) + Padding.Bottom); if (Height != need) Height = need; }
        }
    }
}
