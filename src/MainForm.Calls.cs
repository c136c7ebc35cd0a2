namespace ModernPos;

// Placeholders until the calls issue lands.
public partial class MainForm : Form
{
    private void OpenTelephonySettings() { }
    private void RefreshHereChip() { }
}
