using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaldeTec
{
    // Horizontale Reihe: Feste Teile (Buttons, Badges, Ringe) bleiben auf Eigenmaß,
    // FLEX-Teile (Text-Labels, Spacer, Füller) teilen den Rest gleichmäßig. Ein Titel
    // (ein einziges Label) bekommt so die restliche Breite und schrumpft bei engem Fenster
    // von selbst.
    internal class Row : Panel
    {
        public int Gap = 12; public bool CenterV = true, Equalize = false, AlignRight = false, Center = false;

        public Row() { DoubleBuffered = true; BackColor = Color.Transparent; SetStyle(ControlStyles.SupportsTransparentBackColor, true); }

        public T Add<T>(T c) where T : Control { Controls.Add(c); return c; }

        protected override void OnLayout(LayoutEventArgs e)
        {
            // Mehrere Layout-Durchläufe ohne Inhaltsänderung dürfen
            // nicht jedes Mal voll neu zeichnen.
            var snap = Controls.Cast<Control>().Select(c => c.Bounds).ToList();
            DoLayout();
            var after = Controls.Cast<Control>().Select(c => c.Bounds).ToList();
            if (!snap.SequenceEqual(after)) Invalidate();
        }

        private void DoLayout()
        {
            int cw = ClientSize.Width - Padding.Horizontal;
            int fixedW = 0, flex = 0, n = 0;
            foreach (Control c in Controls) {
                if (!c.Visible) continue;
                n++;
                if (Layouts.IsFlex(c)) flex++;
                else { if (c is Stack || c is Row) c.PerformLayout(); fixedW += c.Width; } // Eigenmaß frisch
            }
            int gaps = Math.Max(0, n - 1) * Gap;
            // Each flex child gets an equal share of what is left, but never less than UI.P(40),
            // so in a narrow row the children can overflow to the right. Example: cw 500, fixed
            // 200, three children with gap 12 give two flex children (500-200-24)/2 = 138 each.
            int flexW = flex > 0 ? Math.Max(UI.P(40), (cw - fixedW - gaps) / flex) : 0;
            foreach (Control c in Controls) if (c.Visible && Layouts.IsFlex(c)) Layouts.Fit(c, flexW);

            // Gleichhohe Spalten: jeder Stack auf Eigenmaß, alle auf der Zeilenhöhe.
            int rowH = 0;
            if (Equalize) {
                // MinHeight is reset first; otherwise the stretch from the previous pass would
                // count as natural height and the row could never shrink.
                foreach (Control c in Controls) if (c is Stack s && s.MinHeight != 0) { s.MinHeight = 0; s.PerformLayout(); }
                foreach (Control c in Controls) if (c.Visible) rowH = Math.Max(rowH, c.Height);
                // Every Stack is stretched to the tallest column, including hidden ones.
                foreach (Control c in Controls) if (c is Stack s) { s.MinHeight = rowH; s.PerformLayout(); }
            }
            foreach (Control c in Controls) if (c.Visible) rowH = Math.Max(rowH, c.Height);

            int x = Padding.Left;
            if (flex == 0 && (AlignRight || Center)) // feste Gruppe: an den Rand oder die Mitte
                x = Padding.Left + Math.Max(0, cw - fixedW - gaps) / (AlignRight ? 1 : 2);
            foreach (Control c in Controls) {
                if (!c.Visible) continue;
                int cy = Padding.Top + (CenterV ? (rowH - c.Height) / 2 : 0);
                c.Location = new Point(x, cy); x += c.Width + Gap;
            }
            int need = rowH + Padding.Vertical;
            if (Height != need) Height = need;
        }
    }

    // Raster mit festen Spaltengewichten: jede Zeile so hoch wie ihr höchstes Element,
    // alle Stacks der Zeile auf diese Höhe gestreckt (MinHeight).
    internal class Grid : Panel
    {
        /// <summary>
        /// RowGap -1 means the row gap uses Gap.
        /// </summary>
        public int Columns = 2, Gap = 14, RowGap = -1;
        public float[] Weights = null;
        private bool inLayout;

        public Grid() { DoubleBuffered = true; BackColor = Color.Transparent; SetStyle(ControlStyles.SupportsTransparentBackColor, true); }

        /// <summary>
        /// Adds a tile and makes its later resizes trigger a new layout of the grid.
        /// </summary>
        public T Add<T>(T c) where T : Control
        {
            Controls.Add(c);
            // Größenänderungen einer Kachel lösen einen Raster-Layoutpass aus — so bekommt
            // sie auch dann ihre echte Höhe, wenn ihr Inhalt nachgeladen wird, ohne dass
            // sich die Kachel-Breite ändert.
            c.SizeChanged += (s, e) => { if (!inLayout && IsHandleCreated) BeginInvoke(new Action(() => { if (!IsDisposed) PerformLayout(); })); };
            return c;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            inLayout = true;
            // The flag is cleared in finally so that an exception in layout does not disable
            // relayout for good.
            try { DoLayout(); } finally { inLayout = false; }
        }

        private void DoLayout()
        {
            var kids = Controls.Cast<Control>().Where(c => c.Visible).ToList();
            int avail = ClientSize.Width - Padding.Horizontal - Gap * (Columns - 1);
            float total = Weights != null && Weights.Length == Columns ? Weights.Sum() : Columns;
            // Weights are used only when there is exactly one per column, otherwise all columns
            // are equal. The int cast truncates, so a few pixels can be left at the right edge.
            // Example: avail 600 with weights 2,1 gives 400 and 200.
            int[] cw = Enumerable.Range(0, Columns).Select(i => (int)(avail * (Weights != null && Weights.Length == Columns ? Weights[i] : 1f) / total)).ToArray();
            int y = Padding.Top, rgap = RowGap < 0 ? Gap : RowGap;
            for (int i = 0; i < kids.Count; i += Columns) {
                var row = kids.Skip(i).Take(Columns).ToList();
                // MinHeight is cleared before measuring so each row is sized from natural heights
                // and not from last pass's stretch.
                for (int k = 0; k < row.Count; k++) { if (row[k] is Stack s) s.MinHeight = 0; Layouts.Fit(row[k], cw[k]); }
                int rowH = row.Max(c => c.Height);
                int x = Padding.Left;
                for (int k = 0; k < row.Count; k++) {
                    // Only Stacks are stretched; other shorter tiles stay at their own height,
                    // aligned to the top.
                    if (row[k] is Stack s && s.Height < rowH) { s.MinHeight = rowH; s.PerformLayout(); }
                    row[k].Location = new Point(x, y); x += cw[k] + Gap;
                }
                y += rowH + rgap;
            }
            int need = Math.Max(0, y - (kids.Count > 0 ? rgap : 0)) + Padding.Bottom;
            if (Height != need) Height = need;
            Invalidate();
        }
    }
}
