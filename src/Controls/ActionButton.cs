/*
 * Draws a clickable rounded button entirely by hand, with a label and an optional icon. Mouse
 * events update hover and pressed flags and call Invalidate, and OnPaint reads those flags to
 * choose the fill color. Activated is the click signal: it fires on mouse-up only when the press
 * began on this control and the release point lies inside it.
 */
using System.Drawing.Drawing2D;

namespace ModernPos.Controls;

public class ActionButton : Control
{
    /// <summary>
    /// These flags are the only state OnPaint uses to choose between Fill, FillHover and the
    /// darkened pressed color.
    /// </summary>
    private bool _hover, _pressed;
    public string Label { get; set; }
    public string? Icon { get; set; }
    public Color Fill { get; set; }
    public Color FillHover { get; set; }
    public Color TextColor { get; set; }
    public int Radius { get; set; } = 10;
    public float FontSize { get; set; } = 10f;
    public bool BoldText { get; set; } = true;

    public ActionButton(string label, Color fill, Color textColor, string? icon = null)
    {
        Label = label;
        Fill = fill;
        // FillHover is computed once here, 8% lighter than fill, so assigning Fill later leaves
        // the hover color based on the original fill.
        FillHover = ControlPaint.Light(fill, 0.08f);
        TextColor = textColor;
        Icon = icon;
        Height = 40;
        Width = 120;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and ResizeRedraw
        // repaints the control after every size change.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
    /// <summary>
    /// Clearing _pressed here means a press dragged out of the control cannot raise Activated, even
    /// if the pointer comes back before release, because MouseEnter does not set it again.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        var wasPressed = _pressed;
        _pressed = false;
        Invalidate();
        // Both checks must hold: a press released outside the client area, for example at x = -5,
        // raises nothing.
        if (wasPressed && ClientRectangle.Contains(e.Location))
            Activated?.Invoke(this, EventArgs.Empty);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Fills the whole client area with the parent's color first, so the corners outside the
        // rounded shape match the surface behind the button, or SystemColors.Control when there is
        // no parent.
        using (var bgBrush = new SolidBrush(Parent?.BackColor ?? SystemColors.Control))
            g.FillRectangle(bgBrush, ClientRectangle);

        // Shrinking by one pixel keeps the right and bottom edges of the path inside the drawable
        // area.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = IconHelper.RoundedRect(rect, Radius);
        // The pressed state takes priority over hover.
        using (var brush = new SolidBrush(_pressed ? ControlPaint.Dark(Fill, 0.05f) :
                                          _hover ? FillHover : Fill))
            g.FillPath(brush, path);

        using var font = new Font(BoldText ? Theme.FontFamilyBold : Theme.FontFamily, FontSize,
            BoldText ? FontStyle.Bold : FontStyle.Regular);
        bool hasIcon = !string.IsNullOrEmpty(Icon);
        // The icon scales with the text, so the default 10f font gives a 14-pixel icon.
        float iconSize = FontSize * 1.4f;
        if (hasIcon)
        {
            var sz = g.MeasureString(Label, font);
            // The icon, an 8-pixel gap and the text are centred as one group; with Width 120, icon
            // 14 and text width 60 the total is 82, startX is 19 and the text starts at 41.
            float total = iconSize + 8 + sz.Width;
            float startX = (Width - total) / 2f;
            IconHelper.Draw(g, Icon!, startX, Height / 2f - iconSize / 2, iconSize, TextColor);
            using var brush = new SolidBrush(TextColor);
            g.DrawString(Label, font, brush, startX + iconSize + 8, Height / 2f - sz.Height / 2);
        }
        else
        {
            // Without an icon the label is centred both ways inside the rounded rectangle.
            using var brush = new SolidBrush(TextColor);
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(Label, font, brush, rect, sf);
        }
    }

    public event EventHandler? Activated;
}
