namespace ModernPos.Controls;

/// <summary>
/// Paints the menu bar and its drop-downs in the dark header colours of Theme.
/// </summary>
public class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    public DarkMenuRenderer() : base(new DarkColors()) { RoundedEdges = false; }

    // Painted here as well, because Mono's renderer does not take these colours from the table.
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(e.ToolStrip is ToolStripDropDown ? Theme.HeaderSub : Theme.HeaderDk);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Theme.HeaderSub);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (!e.Item.Selected && !e.Item.Pressed) return;
        using var brush = new SolidBrush(e.Item.Pressed ? Theme.Tile : Theme.TileHover);
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = Color.White;
        base.OnRenderItemText(e);
    }

    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color MenuStripGradientBegin => Theme.HeaderDk;
        public override Color MenuStripGradientEnd => Theme.HeaderDk;
        public override Color ToolStripDropDownBackground => Theme.HeaderSub;
        public override Color ImageMarginGradientBegin => Theme.HeaderSub;
        public override Color ImageMarginGradientMiddle => Theme.HeaderSub;
        public override Color ImageMarginGradientEnd => Theme.HeaderSub;
        public override Color MenuItemSelected => Theme.TileHover;
        public override Color MenuItemSelectedGradientBegin => Theme.TileHover;
        public override Color MenuItemSelectedGradientEnd => Theme.TileHover;
        public override Color MenuItemPressedGradientBegin => Theme.Tile;
        public override Color MenuItemPressedGradientEnd => Theme.Tile;
        public override Color MenuItemBorder => Theme.Border;
        public override Color MenuBorder => Theme.Border;
        public override Color SeparatorDark => Theme.Border;
    }
}
