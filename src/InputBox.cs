using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TaldeTec {

// Rounded input with leading icon: the rounded container (border, focus glow) owns the
// chrome and the padding, while the inner TextBox is chromeless, its BackColor matching
// the field so the corners stay seamless.
internal class InputBox : Panel {
    public readonly TextBox Box;
    public string Icon;
    public bool OnNavy;     // dark-navy inputs sit directly on navy2
    private string placeholder = string.Empty;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public InputBox(string placeholder, string icon = null, bool onNavy = false) {
        this.placeholder = placeholder;
        Icon = icon; OnNavy = onNavy;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Height = UI.P(onNavy ? 44 : 38);

        Box = new TextBox {
            BorderStyle = BorderStyle.None,
            Font = UI.F(onNavy ? 10.5f : 9.5f),
        };
        Box.BackColor = FieldColor;
        Box.ForeColor = onNavy ? Color.White : UI.Text;
        // Native watermark "cue banner" rather than setting Text, so the placeholder
        // is never read back as real input.
        Box.HandleCreated += (s, e) => {
            // This is sent on every handle creation, because a recreated native handle loses the
            // banner.
            try { SendMessage(Box.Handle, 0x1501, (IntPtr)1, this.placeholder); } catch { }
        };
        // Border colour and width depend on Box.Focused, so the container must repaint when the
        // inner box gains or loses focus.
        Box.GotFocus += (s, e) => Invalidate();
        Box.LostFocus += (s, e) => Invalidate();
        Controls.Add(Box);

        Cursor = Cursors.IBeam;
        Click += (s, e) => Box.Focus();   // whole field surface focuses the input
    }

    private Color FieldColor { get { return OnNavy ? Palette.Hex("0A1430") : UI.C.Input; } }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Setting Height in the constructor can trigger layout before Box is assigned.
        if (Box == null) return;
        // The left inset is P(14), plus P(22) when there is an icon. The right inset is the
        // RightText width plus P(16), or P(12) when RightText is empty. Box is never narrower than
        // 10.
        int lead = UI.P(14) + (Icon != null ? UI.P(22) : 0);
        int right = RightText.Length > 0
            ? TextRenderer.MeasureText(RightText, UI.F(8.5f)).Width + UI.P(16) : UI.P(12);
        Box.Width = Math.Max(10, Width - lead - right);
        // The borderless TextBox keeps its font-driven height, so it is centred vertically rather
        // than stretched.
        Box.Location = new Point(lead, (Height - Box.Height) / 2);
    }

    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (GraphicsPath p = UI.Round(r, UI.P(9)))
        using (var fill = new SolidBrush(FieldColor))
            g.FillPath(fill, p);
        Color border = Box.Focused ? UI.C.Blue2 : (OnNavy ? Palette.Hex("2A3F78") : UI.Border);
        using (GraphicsPath p = UI.Round(r, UI.P(9)))
        using (var pen = new Pen(border, Box.Focused ? UI.P(1.5f) : 1))
            g.DrawPath(pen, p);
        if (Icon != null) {
            int s = UI.P(15);
            Icons.Draw(g, Icon, new RectangleF(UI.P(13), (Height - s) / 2f, s, s), UI.Muted, 2f);
        }
        if (RightText.Length > 0)
            TextRenderer.DrawText(g, RightText, UI.F(8.5f),
                new Rectangle(0, 0, Width - UI.P(12), Height), OnNavy ? UI.C.NavyMuted : UI.Muted,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        // blend the rounded edges into whichever surface sits behind (card or page)
        Color bg = UI.Bg;
        // The nearest Card wins; otherwise the first fully opaque ancestor is used. Transparent
        // ancestors are skipped, and UI.Bg is used when none matches.
        for (Control c = Parent; c != null; c = c.Parent) {
            Card cc = c as Card;
            if (cc != null) { bg = cc.Hero ? UI.C.Navy2 : cc.FillColor; break; }
            if (c.BackColor.A == 255) { bg = c.BackColor; break; }
        }
        e.Graphics.Clear(bg);
    }

    public string RightText = string.Empty;
    /// <summary>
    /// Layout comes first because the Box width depends on RightText.
    /// </summary>
    public void SetRight(string text) { RightText = text; PerformLayout(); Invalidate(); }
}

}
