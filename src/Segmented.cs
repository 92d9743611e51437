/*
 * Draws a row of tabs inside a pill. Measure lays out one rectangle per item, widened for a count
 * badge when one exists, and sizes the control to fit. OnPaint draws text and badges into those
 * same rectangles and reads hits[i] for every item, so Measure must run after Items, Counts or
 * Compact change. A click or the Left/Right keys change the selection through the Selected setter,
 * which ignores unchanged or out-of-range indexes and raises Changed. Pointer movement tracks a
 * hot index for the hover fill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec {

// Segmented nav tabs -- a row of item buttons in a pill, active item WHITE with navy
// text, optional per-item count badge.
internal class Segmented : Painted {
    public readonly List<string> Items = new List<string>();
    public readonly List<int> Counts = new List<int>();
    public bool OnNavy;     // hero tabs: sit directly on navy
    public bool Compact;    // header variant: tighter height
    private int selected;
    /// <summary>
    /// Rebuilt by Measure, one per item; used for both hit testing and painting.
    /// </summary>
    private readonly List<Rectangle> hits = new List<Rectangle>();
    /// <summary>
    /// -1 means the pointer is over no item.
    /// </summary>
    private int hot = -1;

    public Segmented(params string[] items) {
        Items.AddRange(items);
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Measure();
    }

    public int Selected {
        get { return selected; }
        set {
            // A repeated or out-of-range index changes nothing and raises no event.
            if (value == selected || value < 0 || value >= Items.Count) return;
            selected = value; Invalidate();
            if (Changed != null) Changed(value);
        }
    }
    public event Action<int> Changed;

    /// <summary>
    /// Counts pair with Items by index; items past the last count get no badge. Returns this so
    /// calls can be chained.
    /// </summary>
    public Segmented WithCounts(params int[] counts) {
        Counts.Clear(); Counts.AddRange(counts); Measure(); return this;
    }

    /// <summary>
    /// The selected item gets a different font variant from the others.
    /// </summary>
    private Font ItemFont(int i) {
        return i == selected ? UI.F(9f, false, true) : UI.F(9f);
    }

    public void Measure() {
        hits.Clear();
        int pad = UI.P(4), x = pad, gap = UI.P(2);
        int h = UI.P(Compact ? 30 : 36);
        for (int i = 0; i < Items.Count; i++) {
            // Every item is measured with the selected-item font, so a tab keeps its width when
            // selection moves.
            int w = TextRenderer.MeasureText(Items[i], UI.F(9f, false, true)).Width
                  + UI.P(Compact ? 18 : 24);
            if (i < Counts.Count)
                w += TextRenderer.MeasureText(Counts[i].ToString(), UI.F(7.5f, true)).Width + UI.P(14);
            // Each rectangle is inset by pad at top and bottom; at the full height of 36 with pad
            // 4, that gives y 4 and height 28.
            hits.Add(new Rectangle(x, pad, w, h - pad * 2));
            x += w + gap;
        }
        // The loop leaves a trailing gap, so two items of widths 60 and 80 give x = 4, 66, 148 and
        // a width of 148 + 4 - 2 = 150.
        Size = new Size(x + pad - gap, h);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        int h = hits.FindIndex(r => r.Contains(e.Location));
        if (h != hot) { hot = h; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseClick(MouseEventArgs e) {
        int h = hits.FindIndex(r => r.Contains(e.Location));
        // Taking focus lets the arrow keys work right after a click.
        if (h >= 0) { Focus(); Selected = h; }
        base.OnMouseClick(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Left && selected > 0) Selected = selected - 1;
        if (e.KeyCode == Keys.Right && selected < Items.Count - 1) Selected = selected + 1;
        base.OnKeyDown(e);
    }
    /// <summary>
    /// Left and Right are otherwise treated as navigation keys and would not reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) {
        return k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = Painted.Smooth(e);
        Palette p = UI.C;
        Rectangle bnd = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var pill = UI.Round(bnd, UI.P(9))) {
            using (var fill = new SolidBrush(OnNavy ? Color.FromArgb(18, 255, 255, 255) : p.Card))
                g.FillPath(fill, pill);
            using (var pen = new Pen(OnNavy ? Color.FromArgb(40, 255, 255, 255) : p.Border))
                g.DrawPath(pen, pill);
            if (Focused && ShowFocusCues)
                using (var fp = new Pen(p.Blue2, UI.P(2))) g.DrawPath(fp, pill);
        }
        for (int i = 0; i < Items.Count; i++) {
            Rectangle r = hits[i];
            bool sel = i == selected;
            // Only the selected or hovered item gets an inner pill.
            if (sel || i == hot) {
                using (var pill = UI.Round(r, UI.P(7)))
                using (var fill = new SolidBrush(sel ? (OnNavy ? Color.White : p.BlueSoft)
                    : (OnNavy ? Color.FromArgb(14, 255, 255, 255) : (p.Dark ? p.CardHover : p.GraySoft))))
                    g.FillPath(fill, pill);
            }
            Color tc = sel ? (OnNavy ? p.Navy : p.Link) : (OnNavy ? p.NavyText : p.Muted);
            Font f = ItemFont(i);
            int tw = TextRenderer.MeasureText(Items[i], f).Width;
            int cw = 0;
            Font fc = UI.F(7.5f, true);
            if (i < Counts.Count) cw = TextRenderer.MeasureText(Counts[i].ToString(), fc).Width + UI.P(10);
            // Text and badge are centered together: width 100, tw 50 and cw 20 give tx = r.X +
            // (100 - 50 - 24) / 2 = r.X + 13.
            int tx = r.X + (r.Width - tw - (cw > 0 ? cw + UI.P(4) : 0)) / 2;
            TextRenderer.DrawText(g, Items[i], f, new Rectangle(tx, r.Y, tw + 2, r.Height),
                tc, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (cw > 0) {
                Rectangle br = new Rectangle(tx + tw + UI.P(4), r.Y + (r.Height - UI.P(16)) / 2, cw, UI.P(16));
                // accent only a Serious item that has findings
                bool serious = Items[i].StartsWith("Serious") && Counts[i] > 0;
                // A radius of half the height makes the badge a capsule.
                using (var pill = UI.Round(br, br.Height / 2))
                using (var fill = new SolidBrush(serious ? p.RedSoft
                    : (sel ? p.Card : p.GraySoft)))
                    g.FillPath(fill, pill);
                TextRenderer.DrawText(g, Counts[i].ToString(), fc, br,
                    serious ? p.Red : p.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

}
