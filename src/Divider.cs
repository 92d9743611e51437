/*
 * Fills a one-pixel-high control with the border colour; all painting happens in the paint
 * message, so the background is never erased separately.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TaldeTec
{
    /// <summary>A 1 px divider stretched by its layout.</summary>
    internal class Divider : Control
    {
        public Divider()
        {
            Height = 1;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UI.Border);
        }
    }
}
