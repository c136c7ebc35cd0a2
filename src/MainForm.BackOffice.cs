namespace ModernPos;

// Placeholders until the back office issue lands.
public partial class MainForm : Form
{
    private void OpenDriverEditor() { }
    private void OpenOpenOrders() { }
    private void OpenReports() { }
}
