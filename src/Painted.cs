/*
 * Abstract base for controls that draw themselves into a double buffer over a transparent
 * background, and repaint when resized, hovered or enabled or disabled.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaldeTec
{
    // A double-buffered, self-painted Control that tracks hover and repaints on state changes.
    internal abstract class Painted : Control
    {
        /// <summary>
        /// Set on mouse enter and cleared on mouse leave, so subclasses can read it while painting.
        /// </summary>
        protected bool hover;

        protected Painted()
        {
            // Background erase and painting both happen in WM_PAINT into an off-screen buffer,
            // avoiding flicker; ResizeRedraw repaints the whole control on any resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected static Graphics Smooth(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            return e.Graphics;
        }
    }
}
