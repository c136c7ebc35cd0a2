/*
 * Paints one call entry as a rounded chip whose fill, border, text color and glyph all depend on
 * Entry.Status. The chip shows the phone number on top and, below it, the time together with
 * either the customer name or a source text. Hovering lightens the fill, and a click raises
 * Activated before the normal Click event. RefreshState only invalidates the chip, so callers use
 * it to get a repaint after the entry's data changes.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ModernPos.Models;

namespace ModernPos.Controls;

public class CallChip : Control
{
    private bool _hover;
    public CallEntry Entry { get; }

    public CallChip(CallEntry entry)
    {
        Entry = entry;
        Size = new Size(220, 52);
        Cursor = Cursors.Hand;
        // The 8-pixel right margin leaves a gap between chips when a layout panel places them next
        // to each other.
        Margin = new Padding(0, 0, 8, 0);
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
    }

    public void RefreshState() => Invalidate();

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); }
    /// <summary>
    /// Activated is raised before base.OnClick, so its handlers run before any Click subscribers.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        Activated?.Invoke(this, EventArgs.Empty);
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // Paints the parent's color under the rounded shape so the corners blend in, falling back
        // to Theme.WindowBg.
        using (var bgBrush = new SolidBrush(Parent?.BackColor ?? Theme.WindowBg))
            g.FillRectangle(bgBrush, ClientRectangle);

        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using var path = IconHelper.RoundedRect(rect, 10);

        Color fill;
        Color stroke;
        Color text;
        // Only Geoeffnet and Bestellt have palettes of their own; every other status uses the
        // default palette built on Theme.Danger.
        switch (Entry.Status)
        {
            case CallStatus.Geoeffnet:
                fill = Color.FromArgb(254, 243, 199);
                stroke = Theme.Warning;
                text = Color.FromArgb(146, 64, 14);
                break;
            case CallStatus.Bestellt:
                fill = Color.FromArgb(220, 252, 231);
                stroke = Theme.Success;
                text = Theme.SuccessDark;
                break;
            default:
                fill = Color.FromArgb(254, 226, 226);
                stroke = Theme.Danger;
                text = Color.FromArgb(153, 27, 27);
                break;
        }
        // Hover lightens only the fill; the border and text colors stay the same.
        if (_hover) fill = ControlPaint.Light(fill, 0.05f);
        using (var brush = new SolidBrush(fill)) g.FillPath(brush, path);
        using (var pen = new Pen(stroke, 1.5f)) g.DrawPath(pen, path);

        // The glyph follows the same split as the colors, with a shared glyph for every status
        // other than the two named ones.
        string icon = Entry.Status switch
        {
            CallStatus.Geoeffnet => "\uE70F",
            CallStatus.Bestellt => "\uE73E",
            _ => "\uE717"
        };
        // The 18-pixel icon sits at x = 12 and is centred vertically; at the default height of 52
        // its top is at y = 17.
        IconHelper.Draw(g, icon, 12, Height / 2f - 9, 18, text);

        using var font = new Font(Theme.FontFamilyBold, 11, FontStyle.Bold);
        using var textBrush = new SolidBrush(text);
        // The text column starts at 38, just right of the icon, and ends 6 pixels before the right
        // edge; a long number is cut off with an ellipsis.
        var phoneRect = new RectangleF(38, 4, Width - 44, 22);
        g.DrawString(Entry.Phone, font, textBrush, phoneRect, new StringFormat { Trimming = StringTrimming.EllipsisCharacter });

        using var sub = new Font(Theme.FontFamily, 8.5f);
        // Alpha 180 draws the second line as a translucent version of the main text color.
        using var sb = new SolidBrush(Color.FromArgb(180, text));
        // A non-blank customer name is shown first; failing that comes Source, and "Anruf" when
        // Source is empty, giving for example "14:05 · Anruf".
        string subText = !string.IsNullOrWhiteSpace(Entry.CustomerName)
            ? $"{Entry.Time:HH:mm} · {Entry.CustomerName}"
            : $"{Entry.Time:HH:mm} · {(Entry.Source.Length > 0 ? Entry.Source : "Anruf")}";
        var subRect = new RectangleF(38, 26, Width - 44, 18);
        g.DrawString(subText, sub, sb, subRect, new StringFormat { Trimming = StringTrimming.EllipsisCharacter });
    }

    public event EventHandler? Activated;
}
