/*
 * Sizes controls to the width a container hands them. Fit decides, by control type and by the Tag
 * string set through Flex or Natural, whether a control gets the width, keeps its own size or only
 * re-runs its layout. WrapLabel measures its text for the assigned width and resizes itself. When
 * it changes size on its own, it asks its parent to lay out again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec
{
    internal static class Layouts
    {
        /// <summary>
        /// Branch order matters: a WrapLabel is caught first, so even a flex- or natural-tagged
        /// label gets FitTo. A "natural" Stack or Row keeps its width and only re-lays itself out.
        /// The listed fixed-size controls are left alone, and everything else takes width w.
        /// </summary>
        public static void Fit(Control c, int w)
        {
            // A zero or negative width is ignored, so controls in a container that has no width
            // yet keep their current size.
            if (w <= 0) return;
            if (c is WrapLabel label) label.FitTo(w);
            else if (c.Tag as string == "natural") { if (c is Stack || c is Row) c.PerformLayout(); return; } // Eigenmaß: passt in den Abschnitt
            else if (c is Btn || c is Badge || c is Ring || c is Toggle || c is CheckMark || c is IconBox || c is Segmented || c is Dropdown) return; // Eigenmaß
            else if (c.Width != w) c.Width = w;
            // Containers re-run their layout even when their width did not change, so content that
            // changed inside them is placed again.
            if (c is Stack || c is Row || c is Grid) c.PerformLayout();
        }

        /// <summary>
        /// Flex and Natural overwrite any existing Tag; only Flex is an extension method.
        /// </summary>
        public static T Flex<T>(this T c) where T : Control { c.Tag = "flex"; return c; }
        public static T Natural<T>(T c) where T : Control { c.Tag = "natural"; return c; } // Eigenmaß, kein flex
        /// <summary>
        /// A Tag that is not a string counts as not flex.
        /// </summary>
        public static bool IsFlex(Control c) { return "flex".Equals(c.Tag as string); }
        /// <summary>
        /// The spacer is not flex-tagged, so Fit gives it the container width while its height
        /// stays fixed.
        /// </summary>
        public static Control Spacer(int h) { return new Panel { Height = UI.P(h), Width = 1, BackColor = Color.Transparent }; }
        /// <summary>
        /// The one-pixel-high flex panel takes a share of the leftover width in a Row and so pushes
        /// later controls aside.
        /// </summary>
        public static Control Filler() { var p = new Panel { Height = 1, BackColor = Color.Transparent }; return Flex(p); }
    }

    // Text, das sich der Container-Breite anpasst und bei Bedarf umbricht
    // oder mit "…" kappt. Container weist ihm die Breite zu.
    internal class WrapLabel : Label
    {
        /// <summary>
        /// Stays 0 until FitTo runs, and Recalc treats 0 as no width limit.
        /// </summary>
        private int maxW;
        public bool Ellipsis = false;

        public WrapLabel()
        {
            AutoSize = false;
            BackColor = Color.Transparent;
            UseMnemonic = false; // "&" im Text ist normal, kein Mnemonic-Zeichen
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        private bool Fill { get { return "flex".Equals(Tag as string); } }

        private bool Centered { get { return TextAlign == ContentAlignment.MiddleCenter || TextAlign == ContentAlignment.TopCenter || TextAlign == ContentAlignment.BottomCenter; } }
        private bool RightAligned { get { return TextAlign == ContentAlignment.MiddleRight || TextAlign == ContentAlignment.TopRight || TextAlign == ContentAlignment.BottomRight; } }
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        /// <summary>
        /// Set only during FitTo, so Recalc does not call the parent's PerformLayout while that
        /// parent is already laying out.
        /// </summary>
        private bool fitting;

        public void FitTo(int w)
        {
            maxW = w; fitting = true;
            try { Recalc(); } finally { fitting = false; }
        }

        private void Recalc()
        {
            // Empty text is measured as a space so the label keeps the height of one line.
            string t = string.IsNullOrEmpty(Text) ? " " : Text;
            int ph = Padding.Horizontal, pv = Padding.Vertical;
            Size sz;
            if (Ellipsis) {
                // 1 Zeile, Breite = Text (max. maxW), „…" bei Überlauf.
                Size nat = TextRenderer.MeasureText(t, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // For example, with maxW 200, a text 120 wide, no padding and left alignment, the
                // width is the smaller of 200 and 120 + UI.P(4). Centered, right-aligned or flex
                // labels take all of maxW so the alignment has room.
                sz = new Size(maxW > 0 ? ((Centered || RightAligned || Fill) ? maxW : Math.Min(maxW, nat.Width + UI.P(4) + ph)) : (nat.Width + UI.P(4) + ph), nat.Height + pv);
            } else if (maxW > 0) {
                // Wraps at the width left after padding, but never measures narrower than 10.
                Size wrapped = TextRenderer.MeasureText(t, Font, new Size(Math.Max(10, maxW - ph), int.MaxValue), Flags);
                sz = new Size((Centered || RightAligned || Fill) ? maxW : Math.Min(maxW, wrapped.Width + UI.P(4) + ph), wrapped.Height + pv);
            } else {
                Size nat = TextRenderer.MeasureText(t, Font, new Size(int.MaxValue, int.MaxValue), Flags);
                sz = new Size(nat.Width + UI.P(4) + ph, nat.Height + pv);
            }
            // Empty text keeps its line height but shrinks to at most 2 wide.
            if (string.IsNullOrEmpty(Text)) sz.Width = Math.Min(sz.Width, 2); // reiner Spacer: fast unsichtbar
            if (Size != sz)
            {
                var old = Bounds;
                Size = sz;
                // The old area of the parent is repainted because the label is transparent and
                // would otherwise leave its old pixels behind.
                if (Parent != null) Parent.Invalidate(old);
                if (!fitting && Parent != null) Parent.PerformLayout();  // auf eigene Faust Größe geändert (SetText)
            }
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Recalc(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Recalc(); }
        protected override void OnTextAlignChanged(EventArgs e) { base.OnTextAlignChanged(e); Recalc(); } // Fill/Wrap hängt am Ausrichtungswert
        protected override void OnPaddingChanged(EventArgs e) { base.OnPaddingChanged(e); Recalc(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The flags match those used for measuring in Recalc: a single line with an end
            // ellipsis, or word wrapping, plus the horizontal alignment taken from TextAlign.
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (Ellipsis ? (TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine) : TextFormatFlags.WordBreak) | (Centered ? TextFormatFlags.HorizontalCenter : RightAligned ? TextFormatFlags.Right : 0);
            var area = new Rectangle(Padding.Left, Padding.Top, Math.Max(1, Width - Padding.Horizontal), Math.Max(1, Height - Padding.Vertical));
            // A disabled label draws in UI.Muted instead of ForeColor.
            TextRenderer.DrawText(e.Graphics, Text, Font, area, Enabled ? ForeColor : UI.Muted, flags);
        }
    }
}
