/*
 * Owner-drawn WinForms controls in one visual style: a rounded container card, buttons, pill
 * badges, icon tiles, a completeness ring, a thin progress bar, step dots and step rows, a toggle
 * switch and a check box. Every class except StepRow draws itself, Card in OnPaintBackground and
 * the rest in OnPaint, using rounded paths from UI.Round and colours from UI.C or from nullable
 * per-instance overrides that fall back to it. Buttons and badges size themselves from their
 * measured text and measure again whenever Text changes. Card and Btn both walk up the parent
 * chain to the first Card or fully opaque ancestor, Card to find what shows behind its corners and
 * Btn to detect a dark surface. StepRow passes one state string to its StepDot and also uses it to
 * pick its label colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>
    /// Rounded, filled container. The Settings page's "card" style.
    /// A Card stacks its children vertically by default because almost every
    /// card in the mockups is a vertical flow (heading, rows, footer action).
    /// </summary>
    internal class Card : Stack
    {
        /// <summary>
        /// Base colour of the body; when null FillColor falls back to UI.Card, and nested cards
        /// clear their corners to this value through BehindColor.
        /// </summary>
        public Color? Fill;
        /// <summary>
        /// When set, the body becomes a 20-degree gradient from FillColor to this colour, and the
        /// outline is not drawn.
        /// </summary>
        public Color? Fill2;
        /// <summary>
        /// Outline colour, used only when Fill2 is null; it defaults to UI.Border.
        /// </summary>
        public Color? Edge;
        /// <summary>
        /// Drawn as a strip UI.P(4) wide, clipped to the rounded path so the card's corners stay
        /// rounded.
        /// </summary>
        public Color? Accent;       // left accent strip, for "flagged" cards
        /// <summary>
        /// When true, painting returns right after the gradient and glow, so Fill, Fill2, Accent
        /// and Edge have no effect.
        /// </summary>
        public bool Hero;           // the navy diagnosis card: vertical gradient + radial glow
        /// <summary>
        /// Passed through UI.P before the rounded path is built.
        /// </summary>
        public int Radius = 12;

        public Card()
        {
            Padding = new Padding(UI.P(20), UI.P(16), UI.P(20), UI.P(16));
            Gap = UI.P(8);
        }

        /// <summary>
        /// Read both when painting and by descendants in BehindColor and Btn.OnDark, so those
        /// lookups see the same colour the card paints.
        /// </summary>
        public Color FillColor { get { return Fill ?? UI.Card; } }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Clear the whole control before anything else can show through.
            // Not every Card stacks edge-to-edge (Setup's progress card wraps
            // its host in a rounded-corner Panel), and a corner pixel left
            // unpainted shows the parent's colour as a white/grey corner.
            g.SmoothingMode = SmoothingMode.None;
            g.Clear(BehindColor());
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel smaller than the client area so the outline pen's right and bottom edges
            // land inside the control rather than just past it.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UI.Round(rect, UI.P(Radius)))
            {
                if (Hero)
                {
                    // Fills the rounded shape with a 25-degree gradient from UI.C.Navy2 to
                    // UI.C.Navy before the glow is added on top.
                    using (var b = new LinearGradientBrush(rect, UI.C.Navy2, UI.C.Navy, 25f))
                        g.FillPath(b, path);
                    // radial glow pulled off the top-right corner
                    var state = g.Clip;
                    g.SetClip(path);
                    using (var gp = new GraphicsPath())
                    {
                        // For a 300 by 100 card the ellipse runs from x 150 to 450 and y -100 to
                        // 100, so its centre, the brightest point, sits on the top-right corner at
                        // (300, 0).
                        var r = new Rectangle(Width - Width / 2, -Height, Width, Height * 2);
                        gp.AddEllipse(r);
                        // The glow fades from alpha 60 when UI.C.Dark is set, or 90 otherwise, at
                        // the centre down to alpha 0 at the ellipse edge.
                        using (var pb = new PathGradientBrush(gp)
                        {
                            CenterColor = Color.FromArgb(UI.C.Dark ? 60 : 90, 27, 58, 134),
                            SurroundColors = new[] { Color.FromArgb(0, 27, 58, 134) }
                        })
                            g.FillPath(pb, gp);
                    }
                    // The saved clip is restored before the early return so nothing painted
                    // afterwards stays limited to this card's shape.
                    g.Clip = state;
                    return;
                }

                if (Fill2 != null)
                    using (var b = new LinearGradientBrush(rect, FillColor, Fill2.Value, 20f))
                        g.FillPath(b, path);
                else
                    using (var b = new SolidBrush(FillColor))
                        g.FillPath(b, path);

                // Drawn after the body fill so the strip covers it; the clip is saved and restored
                // the same way as for the hero glow.
                if (Accent != null)
                {
                    var state = g.Clip;
                    g.SetClip(path);
                    using (var b = new SolidBrush(Accent.Value))
                        g.FillRectangle(b, 0, 0, UI.P(4), Height);
                    g.Clip = state;
                }

                // Gradient cards get no outline; only solid-fill cards are stroked.
                if (Fill2 == null)
                    using (var pen = new Pen(Edge ?? UI.Border))
                        g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Finds the colour behind this card. The first ancestor that is a Card returns its fill,
        /// or UI.C.Navy2 for a hero card, the colour its gradient starts from. Otherwise the first
        /// ancestor with a fully opaque BackColor wins. UI.Bg is used when there is no parent or
        /// none qualifies.
        /// </summary>
        internal Color BehindColor()
        {
            for (Control p = Parent; p != null; p = p.Parent)
            {
                var c = p as Card;
                if (c != null) return c.Hero ? UI.C.Navy2 : c.FillColor;
                // Ancestors with alpha below 255, such as Transparent, are skipped because their
                // own BackColor is not what actually shows through.
                if (p.BackColor.A == 255) return p.BackColor;
            }
            return UI.Bg;
        }
    }

    /// <summary>
    /// Hand-painted button with six looks chosen by Style; it takes keyboard focus and clicks on
    /// Enter or Space.
    /// </summary>
    internal class Btn : Painted
    {
        public enum Kind { Primary, Secondary, Ghost, Dark, Danger, Success }

        /// <summary>
        /// Style, Icon, Large, Small and MinWidth all feed SizeToText, so changing any of them
        /// after construction needs another SizeToText call before the size matches.
        /// </summary>
        public Kind Style;
        public string Icon;
        public bool Large;
        public bool Small;
        public int MinWidth;

        /// <summary>
        /// The constructor sizes the button at once, before any object initializer runs, so Small
        /// or MinWidth set in an initializer only apply after SizeToText is called again.
        /// </summary>
        public Btn(string text, Kind kind = Kind.Primary, string icon = null, bool large = false)
        {
            Text = text;
            Style = kind;
            Icon = icon;
            Large = large;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            SizeToText();
        }

        /// <summary>
        /// Chip sets Small in an initializer and then calls SizedToText, because the constructor
        /// has already sized the button at normal height.
        /// </summary>
        public static Btn Chip(string text) { return new Btn(text, Kind.Dark) { Small = true }.SizedToText(); }
        private Btn SizedToText() { SizeToText(); return this; }

        public Font TextFont
        {
            get
            {
                // Large takes precedence over Small when both are set.
                return Large ? UI.F(11.5f, false, true) : Small ? UI.F(8.5f, false, false) : UI.F(9.5f, false, true);
            }
        }

        /// <summary>
        /// Writing UI.P values as plain numbers: a normal button with 60-wide text and an icon gets
        /// max(MinWidth, 60 + 15 + 8 + 16*2 - 2) = 113 by 36. A Ghost button ignores MinWidth and
        /// gets only 8 of padding in each direction, keeping the text's height plus 8.
        /// </summary>
        public void SizeToText()
        {
            var sz = TextRenderer.MeasureText(Text ?? "", TextFont);
            int icon = Icon != null ? UI.P(Large ? 18 : 15) + UI.P(8) : 0;
            if (Style == Kind.Ghost)
                Size = new Size(sz.Width + icon + UI.P(8), sz.Height + UI.P(8));
            else
            {
                int padX = Large ? UI.P(24) : Small ? UI.P(11) : UI.P(16);
                int h = Large ? UI.P(48) : Small ? UI.P(28) : UI.P(36);
                Size = new Size(Math.Max(MinWidth, sz.Width + icon + padX * 2 - UI.P(2)), h);
            }
        }

        /// <summary>
        /// Goes through OnClick, so Click handlers run exactly as for a mouse click, and nothing
        /// happens while the button is disabled.
        /// </summary>
        public void PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        /// <summary>
        /// A text change alters the size, so the parent is asked to lay out again so that siblings
        /// can move.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            SizeToText();
            Invalidate();
            if (Parent != null) Parent.PerformLayout();
        }

        /// <summary>
        /// Repaints so the focus ring appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space both click, and the key is marked handled before the base handler
            // runs.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                PerformClick();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// The Click event is raised only while Enabled, whichever path calls OnClick.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Enabled) base.OnClick(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            var p = UI.C;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);

            // back and border stay Empty for Ghost, which draws no shape.
            Color fore, back = Color.Empty, border = Color.Empty;

            switch (Style)
            {
                case Kind.Primary:
                    // Only Primary turns grey when disabled; Success and Dark keep their colours
                    // and show no disabled state.
                    back = !Enabled ? p.Gray : (hover ? p.BlueHover : p.Blue);
                    border = back;
                    fore = Color.White;
                    break;
                case Kind.Success:
                    back = hover ? UI.Mix(p.Green, Color.Black, 0.12f) : p.Green;
                    border = back;
                    fore = Color.White;
                    break;
                case Kind.Dark:
                    // a frosted chip on a gradient banner, never a solid patch
                    back = Color.FromArgb(hover ? 40 : 20, 255, 255, 255);
                    border = Color.FromArgb(hover ? 70 : 45, 255, 255, 255);
                    fore = Color.White;
                    break;
                case Kind.Danger:
                    back = hover ? p.RedSoft : p.Card;
                    border = p.Border;
                    fore = Enabled ? p.Red : p.Gray;
                    break;
                case Kind.Ghost:
                    fore = !Enabled ? p.Gray : (hover ? UI.Mix(p.Link, p.Text, .35f) : p.Link);
                    // on a dark surface the link colour gives way to the lighter blue
                    if (OnDark()) fore = hover ? Color.White : p.Blue2;
                    break;
                default: // Secondary
                    back = hover ? (p.Dark ? p.CardHover : p.GraySoft) : p.Card;
                    border = p.Border;
                    fore = Enabled ? p.Text : p.Gray;
                    break;
            }

            if (Style != Kind.Ghost)
            {
                using (var path = UI.Round(rect, UI.P(Large ? 10 : 8)))
                {
                    using (var b = new SolidBrush(back)) g.FillPath(b, path);
                    using (var pen = new Pen(border)) g.DrawPath(pen, path);
                    // The 2-unit Blue2 ring is drawn over the border, and only when ShowFocusCues
                    // is true.
                    if (Focused && ShowFocusCues)
                        using (var pen = new Pen(p.Blue2, UI.P(2))) g.DrawPath(pen, path);
                }
            }
            else if (Focused && ShowFocusCues)
            {
                // a focus ring alone would be invisible on a light surface
                using (var pen = new Pen(p.Blue2) { DashStyle = DashStyle.Dot })
                    g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }

            var font = TextFont;
            var sz = TextRenderer.MeasureText(Text ?? "", font);
            int iconSz = Icon != null ? UI.P(Large ? 18 : 15) : 0;
            int gap = Icon != null ? UI.P(8) : 0;
            int contentW = sz.Width + iconSz + gap;
            // Ghost text starts at 4 from the left; other styles centre the icon and text
            // together, for example (113 - 83) / 2 = 15.
            int x = Style == Kind.Ghost ? UI.P(4) : (Width - contentW) / 2;

            if (Icon != null)
            {
                Icons.Draw(g, Icon,
                    new RectangleF(x, (Height - iconSz) / 2f, iconSz, iconSz),
                    fore, Icon == "play" ? 1.9f : 2.1f);
            }

            // The text box is at least the measured width plus 4 wide, so the text keeps its full
            // width even when the remaining space is narrower; NoPrefix shows '&' literally.
            TextRenderer.DrawText(g, Text, font,
                new Rectangle(x + iconSz + gap, 0, Math.Max(sz.Width + UI.P(4), Width - (x + iconSz + gap)), Height),
                fore, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Walks ancestors like Card.BehindColor does. A Card counts as dark if it is a hero card
        /// or its fill brightness is below 0.25. A fully opaque plain ancestor counts as dark only
        /// when below 0.25 and UI.C.Dark is false. With no qualifying ancestor the result is false.
        /// </summary>
        private bool OnDark()
        {
            for (Control p = Parent; p != null; p = p.Parent)
            {
                var c = p as Card;
                if (c != null) return c.Hero || c.FillColor.GetBrightness() < .25f;
                if (p.BackColor.A == 255)
                    return p.BackColor.GetBrightness() < .25f && !UI.C.Dark; // Card colour comes from UI.Card (white in light)
            }
            return false;
        }
    }

    /// <summary>
    /// Pill-shaped label with an optional icon, sized to its text.
    /// </summary>
    internal class Badge : Painted
    {
        public Color Fore, Back;
        public string Icon;

        public Badge(string text, Color fore, Color back, string icon = null, float size = 8f)
        {
            Text = text; Fore = fore; Back = back; Icon = icon;
            Font = UI.F(size, true, false);
            Measure();
        }

        /// <summary>
        /// Width is the text plus 18, plus 14 with an icon; height is the text plus 6. For 40 by 15
        /// text that gives 58 by 21, or 72 by 21 with an icon.
        /// </summary>
        public void Measure()
        {
            var sz = TextRenderer.MeasureText(Text, Font);
            Size = new Size(sz.Width + UI.P(18) + (Icon != null ? UI.P(14) : 0), sz.Height + UI.P(6));
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (Font != null) Measure();   // base ctor sets Text before Font exists
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            // A radius of half the height gives fully round ends.
            using (var path = UI.Round(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2))
                using (var b = new SolidBrush(Back)) g.FillPath(b, path);

            int x = UI.P(7);
            // The icon is 10 square at x 7, and the text is pushed 14 to the right to make room
            // for it.
            if (Icon != null)
            {
                int s = UI.P(10);
                Icons.Draw(g, Icon, new RectangleF(x, (Height - s) / 2f, s, s), Fore, 3f);
                x += UI.P(14);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x, Height),
                Fore, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Square tile, or a circle when Circle is set, with an icon centred on it.
    /// </summary>
    internal class IconBox : Painted
    {
        public string Icon;
        public Color Fore, Back;
        public bool Circle;

        /// <summary>
        /// The size is in the same units as UI.P and makes a square.
        /// </summary>
        public IconBox(string icon, Color fore, Color back, int size = 30)
        {
            Icon = icon; Fore = fore; Back = back;
            Size = new Size(UI.P(size), UI.P(size));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(Back))
            {
                if (Circle) g.FillEllipse(b, rect);
                else using (var path = UI.Round(rect, UI.P(8))) g.FillPath(b, path);
            }
            // The icon covers 56% of the width, for example 16.8 on a 30-wide tile, centred on
            // both axes.
            float sz = Width * .56f;
            Icons.Draw(g, Icon, new RectangleF((Width - sz) / 2, (Height - sz) / 2, sz, sz), Fore, 2f);
        }
    }

    /// <summary>
    /// The diagnosis ring. Per the UI rules it never encodes pass/fail:
    /// colour lives inside the number (red/amber/green/blue), the arc is just
    /// "how much of the checklist is complete".
    /// </summary>
    internal class Ring : Painted
    {
        public int Value;                       // 0–100 completeness
        /// <summary>
        /// When null these fall back to UI.C.GraySoft, UI.C.Blue, UI.Text and UI.Muted.
        /// </summary>
        public Color? Track, Bar, TextColor, SubColor;
        public bool Gradient;                   // blue arc for "scan in progress"
        public string Center = "";
        public string Sub = "";
        public float CenterSize = 20f;
        /// <summary>
        /// The pen width for both the track and the arc, passed through UI.P.
        /// </summary>
        public int Thickness = 12;

        public Ring(int size = 64) { Size = new Size(UI.P(size), UI.P(size)); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            int w = UI.P(Thickness);
            // The ellipse is inset by half the pen width plus 1 so the stroke, centred on that
            // line, stays inside: at size 64 with width 12 the rect is (7, 7, 50, 50) and the
            // stroke covers 1 to 63.
            var rect = new Rectangle(w / 2 + 1, w / 2 + 1, Width - w - 2, Height - w - 2);

            using (var track = new Pen(Track ?? UI.C.GraySoft, w)) g.DrawEllipse(track, rect);

            // With a Value of zero or below only the track is drawn.
            if (Value > 0)
            {
                Brush stroke = Gradient
                    ? (Brush)new LinearGradientBrush(ClientRectangle, UI.C.Blue2, UI.C.Blue3, 45f)
                    : new SolidBrush(Bar ?? UI.C.Blue);
                // The using disposes whichever brush was built, gradient or solid.
                using (stroke)
                using (var pen = new Pen(stroke, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(pen, rect, -90f, 360f * Math.Min(100, Value) / 100f);
            }

            var big = UI.F(CenterSize, true);
            var small = UI.F(8.5f, false);
            var bs = TextRenderer.MeasureText(Center, big);
            int h = Sub.Length > 0 ? TextRenderer.MeasureText(Sub, small).Height : 0;
            // The centre text and the optional Sub line are centred vertically as one block;
            // without Sub, h is 0 and the centre text alone is centred.
            int y = (Height - bs.Height - h) / 2;
            TextRenderer.DrawText(g, Center, big, new Rectangle(0, y, Width, bs.Height),
                TextColor ?? UI.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            if (Sub.Length > 0)
                TextRenderer.DrawText(g, Sub, small, new Rectangle(0, y + bs.Height, Width, h),
                    SubColor ?? UI.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>A thin progress bar. Solid fill, no sweep animation.</summary>
    internal class Bar : Painted
    {
        public int Value;
        public Color? Track, Fill;
        public bool Gradient;

        /// <summary>
        /// Only the height is set here; the width comes from layout.
        /// </summary>
        public Bar(int height = 6) { Height = UI.P(height); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UI.Round(rect, Height / 2))
                using (var b = new SolidBrush(Track ?? UI.C.GraySoft)) g.FillPath(b, path);

            // Value is clamped to 0..100 and scaled to the usable width: Width 201 with Value 25
            // gives 50.
            int w = (int)((Width - 1) * Math.Min(100, Math.Max(0, Value)) / 100f);
            // Any positive value fills at least one Height, so Value 1 on a 201-wide, 6-high bar
            // draws 6 wide instead of 2.
            if (w < Height && Value > 0) w = Height;      // keep the rounded caps legible at low values
            // w is 0 or less only when Value is 0 or below or the control is too narrow; then just
            // the track shows.
            if (w <= 0) return;
            using (var path = UI.Round(new Rectangle(0, 0, w, Height - 1), Height / 2))
            {
                Brush b = Gradient
                    ? new LinearGradientBrush(new Rectangle(0, 0, Math.Max(2, w), Height), UI.C.Blue2, UI.C.Blue3, 0f)
                    : (Brush)new SolidBrush(Fill ?? UI.C.Blue);
                using (b) g.FillPath(b, path);
            }
        }
    }

    /// <summary>
    /// The numbered circle at the left of a step row. The state is the colour and
    /// icon, per the UI rules: check for done, x for failed, a hyphen for skipped.
    /// </summary>
    internal class StepDot : Painted
    {
        /// <summary>
        /// Recognised states are done, working, failed, skipped, stopped and active; any other
        /// value, including the initial "waiting", is drawn grey with the Number text.
        /// </summary>
        private string state = "waiting";
        public string Number = "";

        public StepDot(int size = 26) { Size = new Size(UI.P(size), UI.P(size)); }

        public string State
        {
            get { return state; }
            // Setting the state repaints the dot at once.
            set { state = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            var p = UI.C;
            Color fore, back;
            switch (state)
            {
                case "done": back = p.GreenSoft; fore = p.Green; break;
                case "working": back = p.BlueSoft; fore = p.Blue; break;
                case "failed": back = p.RedSoft; fore = p.Red; break;
                case "skipped":
                case "stopped": back = p.AmberSoft; fore = p.Amber; break;
                case "active": back = p.Blue; fore = Color.White; break;
                default: back = p.GraySoft; fore = p.Muted; break;
            }

            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var b = new SolidBrush(back)) g.FillEllipse(b, rect);

            // The check and x marks fill the middle 50% of the dot.
            float inner = Width * .5f;
            var mark = new RectangleF((Width - inner) / 2, (Height - inner) / 2, inner, inner);
            if (state == "done") Icons.Draw(g, "check", mark, fore, 3f);
            else if (state == "failed") Icons.Draw(g, "x", mark, fore, 3f);
            else if (state == "working")
            {
                // The working state shows a solid dot 30% of the width across.
                float d = Width * .3f;
                using (var b = new SolidBrush(fore)) g.FillEllipse(b, (Width - d) / 2, (Height - d) / 2, d, d);
            }
            else if (state == "skipped" || state == "stopped")
                using (var pen = new Pen(fore, UI.P(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLine(pen, Width * .32f, Height / 2f, Width * .68f, Height / 2f);
            else
                TextRenderer.DrawText(g, Number, UI.F(8, true), rect, fore,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// One step in a progress or summary list: dot, title + subtitle in a
    /// flexing column, and an optional timestamp. The column is what keeps the
    /// timestamp tight to its text rather than floating at the row's far edge.
    /// </summary>
    internal class StepRow : Row
    {
        public readonly Label Title, Sub, Time;
        public readonly StepDot Dot;
        /// <summary>
        /// Mirrors Dot.State and is changed only through SetState, so the row and the dot cannot
        /// disagree.
        /// </summary>
        private string state = "waiting";

        /// <summary>
        /// compact trims the vertical padding from 8 to 5 and the dot from 26 to 24.
        /// </summary>
        public StepRow(string title, string sub, string number = "", bool compact = false)
        {
            Padding = new Padding(0, UI.P(compact ? 5 : 8), 0, UI.P(compact ? 5 : 8));
            Gap = UI.P(12);

            Dot = Add(new StepDot(compact ? 24 : 26) { Number = number });

            var col = new Stack { Gap = UI.P(1) };
            Title = col.Add(UI.LS(title, 9.5f));
            Sub = col.Add(UI.L(sub, 8.5f, false, UI.Muted));
            // The subtitle label is always created but hidden when empty, so SetSub can show it
            // later.
            Sub.Visible = !string.IsNullOrEmpty(sub);

            Add(Layouts.Flex(col));
            // The timestamp label starts empty and is filled in by callers through the public Time
            // field.
            Time = Add(UI.L("", 8.5f, false, UI.Muted));
            SetState("waiting");
        }

        public string State { get { return state; } }

        /// <summary>
        /// Stores the state, passes it to the dot and recolours both labels: the title is muted
        /// only while waiting, and the subtitle uses the link colour while working, red on failed
        /// and muted otherwise.
        /// </summary>
        public void SetState(string s)
        {
            state = s;
            Dot.State = s;
            Title.ForeColor = s == "waiting" ? UI.Muted : UI.Text;
            // the subtitle carries the only signal that matters while progress is
            // in flight, so it has to be unmistakable against the surrounding text
            Sub.ForeColor = s == "working" ? UI.C.Link : (s == "failed" ? UI.C.Red : UI.Muted);
        }

        /// <summary>
        /// null is treated as empty; the label is hidden when empty and the row lays out again
        /// because its visibility may have changed.
        /// </summary>
        public void SetSub(string text)
        {
            Sub.Text = text ?? "";
            Sub.Visible = Sub.Text.Length > 0;
            PerformLayout();
        }
    }

    internal class Toggle : Painted
    {
        private bool on;
        /// <summary>
        /// The size is fixed at 40 by 22; the control can take focus so Space can flip it.
        /// </summary>
        public Toggle(bool value) { on = value; Size = new Size(UI.P(40), UI.P(22)); Cursor = Cursors.Hand; SetStyle(ControlStyles.Selectable, true); TabStop = true; }

        public event Action<bool> Changed;
        public bool On
        {
            get { return on; }
            // Changed fires only on a real change, and equally for clicks, keys and assignments
            // from code.
            set { if (on == value) return; on = value; Invalidate(); if (Changed != null) Changed(on); }
        }

        /// <summary>
        /// The value flips only while Enabled, but the base Click still runs.
        /// </summary>
        protected override void OnClick(EventArgs e) { if (Enabled) On = !On; base.OnClick(e); }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) On = !On; base.OnKeyDown(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UI.Round(rect, Height / 2))
                using (var b = new SolidBrush(on ? UI.C.Blue : UI.C.BorderStrong)) g.FillPath(b, path);
            // The knob is Height minus 6 across with a 3 margin: at 22 high it is 16 across, at x
            // 3 when off and 40 - 16 - 3 - 1 = 20 when on.
            int d = Height - UI.P(6);
            using (var b = new SolidBrush(Color.White))
                g.FillEllipse(b, on ? Width - d - UI.P(3) - 1 : UI.P(3), UI.P(3), d, d);
            // The focus ring traces the pill outline in Blue2 and shows only with ShowFocusCues.
            if (Focused && ShowFocusCues)
                using (var path = UI.Round(rect, Height / 2))
                    using (var pen = new Pen(UI.C.Blue2, UI.P(2))) g.DrawPath(pen, path);
        }
    }

    internal class CheckMark : Painted
    {
        private bool on;
        /// <summary>
        /// A fixed 20 by 20 box that can take focus so Space can flip it.
        /// </summary>
        public CheckMark(bool value = false) { on = value; Size = new Size(UI.P(20), UI.P(20)); Cursor = Cursors.Hand; SetStyle(ControlStyles.Selectable, true); TabStop = true; }

        public event Action<bool> Changed;
        public bool Checked
        {
            get { return on; }
            // Same rule as Toggle.On: Changed fires only when the value actually changes.
            set { if (on == value) return; on = value; Invalidate(); if (Changed != null) Changed(on); }
        }

        protected override void OnClick(EventArgs e) { if (Enabled) Checked = !Checked; base.OnClick(e); }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) Checked = !Checked; base.OnKeyDown(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = Smooth(e);
            // Inset by 1 on each side so the 1.5 and 2 unit pens stay inside the control.
            var rect = new Rectangle(1, 1, Width - 3, Height - 3);
            using (var path = UI.Round(rect, UI.P(5)))
            {
                if (on)
                    using (var b = new SolidBrush(UI.C.Blue)) g.FillPath(b, path);
                else
                {
                    using (var b = new SolidBrush(UI.Card)) g.FillPath(b, path);
                    // The hover colour applies only to the unchecked outline; a checked box shows
                    // no hover.
                    using (var pen = new Pen(hover ? UI.C.Blue : UI.C.BorderStrong, UI.P(1.5f))) g.DrawPath(pen, path);
                }
                if (Focused && ShowFocusCues)
                    using (var pen = new Pen(UI.C.Blue2, UI.P(2))) g.DrawPath(pen, path);
            }
            // The white check covers the middle 60% of the box.
            if (on) Icons.Draw(g, "check",
                new RectangleF(Width * .2f, Height * .2f, Width * .6f, Height * .6f), Color.White, 3.2f);
        }
    }
}
