/*
 * Provides a painted select control holding an integer chosen from label/value pairs, the themed
 * renderer its popup menu uses, and a small history chart. A click, Enter or Space builds a fresh
 * ContextMenuStrip with one item per option, with the option's value kept in the item's Tag.
 * Picking an item stores that value, repaints and raises Changed. MenuRenderer and its nested
 * color table restyle that popup from UI colors and draw a check glyph. Sparkline keeps a bounded
 * list of pushed integers and draws them as a filled line scaled to 0..Max.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TaldeTec {

// Dropdown: rounded 8px select with a chevron; opens a native popup menu listing the
// options, the current one checked.
internal class Dropdown : Painted {
    /// <summary>
    /// The current selection; it may be a number no option carries, in which case Label is empty.
    /// </summary>
    private int value;
    private readonly List<KeyValuePair<string, int>> options = new List<KeyValuePair<string, int>>();

    /// <summary>
    /// Arguments alternate string label and int value, so ("Low", 1, "High", 2) gives two options;
    /// a trailing unpaired item is skipped, and a wrongly typed item throws InvalidCastException.
    /// </summary>
    public Dropdown(int value, params object[] labelValuePairs) {
        for (int i = 0; i + 1 < labelValuePairs.Length; i += 2)
            options.Add(new KeyValuePair<string, int>((string)labelValuePairs[i],
                (int)labelValuePairs[i + 1]));
        this.value = value;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.Selectable, true);   // reached by Tab -- a real field
        TabStop = true;
        // width = WIDEST label + chevron box + chrome
        int mw = options.Max(o => TextRenderer.MeasureText(
            o.Key, UI.F(9f, false)).Width);
        // The 44 scaled pixels cover the 12 px text inset plus the 12 px chevron and its 11 px
        // right margin that OnPaint draws, with the rest as slack.
        Size = new Size(mw + UI.P(44), UI.P(34));
    }

    public event Action<int> Changed;
    public int Value { get { return value; } }
    private string Label { get {
        // When no option matches, FirstOrDefault returns a default pair whose Key is null, hence
        // the empty-string fallback.
        return options.FirstOrDefault(x => x.Value == value).Key ?? string.Empty; } }

    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        // A new menu is built on every open, so the checked item always reflects the value at that
        // moment.
        ContextMenuStrip menu = new ContextMenuStrip { Renderer = new MenuRenderer(),
            Font = UI.F(9f, false), ShowImageMargin = false, ShowCheckMargin = true };
        foreach (KeyValuePair<string, int> o in options) {
            ToolStripMenuItem it = new ToolStripMenuItem(o.Key) {
                Checked = o.Value == value, ForeColor = UI.Text, Tag = o.Value };
            // The value comes from the sender's Tag, which was set per item, rather than from the
            // loop variable.
            it.Click += (s, a) => { value = (int)((ToolStripMenuItem)s).Tag;
                Invalidate(); if (Changed != null) Changed(value); };
            menu.Items.Add(it);
        }
        menu.BackColor = UI.Card;
        // dispose later, so the item Click still runs after the menu closes
        menu.Closed += (s, a) =>
            BeginInvoke(new Action(menu.Dispose));
        // Anchored at the control's left edge, 2 scaled px below its bottom.
        menu.Show(this, new Point(0, Height + UI.P(2)));
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        // keyboard-openable with Enter/Space
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
        base.OnKeyDown(e);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = Painted.Smooth(e);
        // One pixel is taken off width and height so the border stroke stays inside the client
        // area.
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var p = UI.Round(r, UI.P(8)))
        using (var fill = new SolidBrush(hover ? (UI.C.Dark ? UI.C.CardHover : UI.C.GraySoft) : UI.Card))
            g.FillPath(fill, p);
        using (var p = UI.Round(r, UI.P(8)))
        using (var pen = new Pen(Focused && ShowFocusCues
            ? UI.C.Blue2 : UI.Border))
            g.DrawPath(pen, p);
        TextRenderer.DrawText(g, Label, UI.F(9f, false), new Rectangle(UI.P(12), 0, Width, Height),
            UI.Text, TextFormatFlags.VerticalCenter);
        int s = UI.P(12);
        // The chevron is a 12 px square, 11 px from the right edge, centered vertically.
        Icons.Draw(g, "chevron-down", new RectangleF(Width - s - UI.P(11), (Height - s) / 2f,
            s, s), UI.Muted, 2.4f);
    }
}

internal class MenuRenderer : ToolStripProfessionalRenderer {
    /// <summary>
    /// RoundedEdges false gives the popup square corners.
    /// </summary>
    public MenuRenderer() : base(new MenuColors()) { RoundedEdges = false; }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
        // Forces the themed text color for every item, whatever the item's ForeColor says.
        e.TextColor = UI.Text;
        base.OnRenderItemText(e);
    }
    // a blue check glyph in the check margin
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
        Rectangle ic = e.ImageRectangle;
        // Shrinks the check area by 2 scaled px on each side.
        ic.Inflate(-UI.P(2), -UI.P(2));
        Icons.Draw(e.Graphics, "check", ic, UI.C.Blue, 2.6f);
    }
    /// <summary>
    /// Maps the professional renderer's colors onto the palette: backgrounds and margins use Card,
    /// while selection and pressed or selected check backgrounds use BlueSoft.
    /// </summary>
    private class MenuColors : ProfessionalColorTable {
        public override Color ToolStripDropDownBackground { get { return UI.Card; } }
        public override Color MenuItemSelected { get { return UI.C.BlueSoft; } }
        public override Color MenuItemBorder { get { return UI.C.BlueSoft; } }
        public override Color MenuBorder { get { return UI.Border; } }
        public override Color ImageMarginGradientBegin { get { return UI.Card; } }
        public override Color ImageMarginGradientMiddle { get { return UI.Card; } }
        public override Color ImageMarginGradientEnd { get { return UI.Card; } }
        public override Color CheckBackground { get { return UI.Card; } }
        public override Color CheckSelectedBackground { get { return UI.C.BlueSoft; } }
        public override Color CheckPressedBackground { get { return UI.C.BlueSoft; } }
    }
}

// A data spark line (CPU/RAM history) drawn as an owner-drawn track.
internal class Sparkline : Painted {
    /// <summary>
    /// Oldest value first; Push trims from the front.
    /// </summary>
    public readonly List<int> Values = new List<int>();
    public int Max = 100;
    public Color? Color;
    public Sparkline() { Height = UI.P(28); }

    /// <summary>
    /// With keep 40 and 40 stored values, pushing one more removes index 0, so the count stays at
    /// 40.
    /// </summary>
    public void Push(int v, int keep = 40) {
        Values.Add(v); while (Values.Count > keep) Values.RemoveAt(0); Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e) {
        // A line needs at least two points, and the X formula divides by n - 1.
        if (Values.Count < 2) return;
        Graphics g = Painted.Smooth(e);
        int n = Values.Count, pad = UI.P(2);
        // X spreads evenly, so Width 100, pad 2, n 5, i 1 gives 2 + 96 * 1 / 4 = 26. Y clamps v to
        // 0..Max and inverts it, so Height 28, Max 100, v 50 gives 2 + 24 * 0.5 = 14.
        PointF[] pts = Values.Select((v, i) => new PointF(
            pad + (Width - pad * 2) * i / (float)(n - 1),
            pad + (Height - pad * 2) * (1f - Math.Min(Max, Math.Max(0, v)) / (float)Max))).ToArray();
        Color c = Color ?? UI.C.Blue;
        // The path follows the points, drops to the bottom edge, runs back to the first X, and is
        // filled with the line color at alpha 22.
        using (GraphicsPath area = new GraphicsPath()) {
            area.AddLines(pts);
            area.AddLine(pts[n - 1], new PointF(pts[n - 1].X, Height));
            area.AddLine(new PointF(pts[n - 1].X, Height), new PointF(pts[0].X, Height));
            using (var fill = new SolidBrush(System.Drawing.Color.FromArgb(22, c))) g.FillPath(fill, area);
        }
        using (var pen = new Pen(c, UI.P(2)) { LineJoin = LineJoin.Round })
            g.DrawLines(pen, pts);
    }
}

}
