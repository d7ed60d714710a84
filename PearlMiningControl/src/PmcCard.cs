/*
 * Draws a panel as a rounded white card with a border, using double-buffered user painting. It
 * also attaches a hover-motion helper to the panel.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class PmcCard : Panel
{
    private readonly PmcHoverMotion motion;

    public PmcCard()
    {
        motion = new PmcHoverMotion(this);
        BackColor = Color.White;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = new Padding(20);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The corners outside the rounded shape are filled with the parent's colour so they blend
        // in, or with Paper when there is no parent.
        e.Graphics.Clear(Parent == null ? PmcStyle.Paper : Parent.BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int radius = PmcDpi.U(this, 12);
        // Inset by one pixel and shrunk by three so the one-pixel border stroke stays inside the
        // client area.
        using (GraphicsPath path = PmcStyle.Round(new RectangleF(1, 1, Width - 3, Height - 3), radius))
        {
            using (SolidBrush fill = new SolidBrush(BackColor))
            {
                e.Graphics.FillPath(fill, path);
            }

            using (Pen stroke = new Pen(PmcStyle.Border))
            {
                e.Graphics.DrawPath(stroke, path);
            }
        }
    }
}
