namespace ModernPos;

// Placeholder until the settings issue lands.
public partial class MainForm : Form
{
    private void OpenSettings() { }
}
