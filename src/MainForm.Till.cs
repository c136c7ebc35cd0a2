namespace ModernPos;

// Placeholders until the till issue lands.
public partial class MainForm : Form
{
    private Control BuildMainGrid() => new Panel { Dock = DockStyle.Fill, BackColor = Theme.CenterBg };
    private void LoadProducts() { }
    private void LoadExtras() { }
    private void UpdateTotals() { }
    private void RefreshCart() { }
    private void ShowCartNotice(string text) { }
    private void FillDriverCombo() { }
}
