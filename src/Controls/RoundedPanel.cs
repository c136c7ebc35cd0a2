using System.Drawing.Drawing2D;

namespace ModernPos.Controls;

/// <summary>
/// A panel painted as a rounded card in its BackColor; the corners take the parent's colour.
/// </summary>
public class RoundedPanel : Panel
{
    public int Radius { get; set; } = 10;

    public RoundedPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Parent?.BackColor ?? Theme.WindowBg))
            g.FillRectangle(bg, ClientRectangle);
        using var path = IconHelper.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var brush = new SolidBrush(BackColor);
        g.FillPath(brush, path);
    }
}
