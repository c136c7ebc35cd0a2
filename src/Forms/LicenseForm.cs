using ModernPos.Services;

namespace ModernPos.Forms;

/// <summary>
/// Shown at start when neither the demo nor a licence is valid. DialogResult becomes OK only
/// after a key was installed successfully.
/// </summary>
public sealed class LicenseForm : Form
{
    private readonly AppLicenseManager _license;
    private readonly TextBox _keyBox;

    public LicenseForm(AppLicenseManager license, LicenseState state)
    {
        _license = license;
        Text = "IxroNor Lizenz";
        StartPosition = FormStartPosition.CenterScreen;
        FormChrome.ApplyDialogButtons(this, false);
        ClientSize = new Size(560, 330);
        BackColor = Theme.CenterBg;
        Font = new Font(Theme.FontFamily, 10f);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(22) };
        Controls.Add(layout);
        layout.Controls.Add(Line(state.Message, 15f, FontStyle.Bold, Theme.Danger));
        layout.Controls.Add(Line(state.DetailMessage, 10f, FontStyle.Regular, Theme.TextBody));
        layout.Controls.Add(Line("Computer-ID", 9f, FontStyle.Bold, Theme.TextMuted));
        layout.Controls.Add(new TextBox { Text = MachineLock.CurrentMachineId(), ReadOnly = true, Dock = DockStyle.Fill });
        layout.Controls.Add(Line("Lizenzschluessel", 9f, FontStyle.Bold, Theme.TextMuted));
        _keyBox = new TextBox { Dock = DockStyle.Fill };
        layout.Controls.Add(_keyBox);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Height = 48 };
        var close = new Button { Text = "Schliessen", Width = 120, Height = 36, DialogResult = DialogResult.Cancel };
        var install = new Button { Text = "Aktivieren", Width = 120, Height = 36, BackColor = Theme.Success, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        install.Click += (_, _) => Install();
        buttons.Controls.AddRange([close, install]);
        layout.Controls.Add(buttons);
        ActiveControl = _keyBox;
        AcceptButton = install;
        CancelButton = close;
    }

    private void Install()
    {
        var result = _license.InstallLicense(_keyBox.Text);
        if (!result.IsValid)
        {
            MessageBox.Show(this, result.Message, "Lizenz", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private static Label Line(string text, float size, FontStyle style, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(510, 0),
        Margin = new Padding(0, 4, 0, 4),
        ForeColor = color,
        Font = new Font(style == FontStyle.Bold ? Theme.FontFamilyBold : Theme.FontFamily, size, style)
    };
}
