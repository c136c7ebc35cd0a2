using System.Drawing.Drawing2D;

namespace ModernPos.Controls;

/// <summary>
/// A row of equally wide segments of which exactly one is selected, like a group of radio buttons.
/// </summary>
public class SegmentedControl : Control
{
    private readonly string[] _items;
    private int _selectedIndex;

    public SegmentedControl(params string[] items)
    {
        _items = items;
        Height = 40;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public event EventHandler? SelectedIndexChanged;

    /// <summary>
    /// Setting a value outside the segments throws; setting the current value raises nothing.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (value < 0 || value >= _items.Length) throw new ArgumentOutOfRangeException(nameof(value));
            if (_selectedIndex == value) return;
            _selectedIndex = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_items.Length == 0 || Width <= 0) return;
        SelectedIndex = Math.Min(_items.Length - 1, Math.Max(0, e.X * _items.Length / Width));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var bg = new SolidBrush(Parent?.BackColor ?? Theme.HeaderBg))
            g.FillRectangle(bg, ClientRectangle);
        using (var track = IconHelper.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 10))
        using (var trackBrush = new SolidBrush(Theme.Tile))
            g.FillPath(trackBrush, track);
        if (_items.Length == 0) return;

        float w = (float)Width / _items.Length;
        using var font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (int i = 0; i < _items.Length; i++)
        {
            var cell = new Rectangle((int)(i * w) + 3, 3, (int)w - 6, Height - 7);
            bool selected = i == _selectedIndex;
            if (selected)
            {
                using var pill = IconHelper.RoundedRect(cell, 8);
                using var fill = new SolidBrush(Theme.Primary);
                g.FillPath(fill, pill);
            }
            using var text = new SolidBrush(selected ? Color.White : Theme.TextDim);
            g.DrawString(_items[i], font, text, cell, format);
        }
    }
}
