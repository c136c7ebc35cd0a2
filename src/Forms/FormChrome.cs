namespace ModernPos.Forms;

/// <summary>
/// Common title bar setup of the program's dialogs.
/// </summary>
public static class FormChrome
{
    /// <summary>
    /// Dialogs never minimise. A resizable dialog gets a sizable border and a maximise button; any
    /// other a fixed dialog border without one.
    /// </summary>
    public static void ApplyDialogButtons(Form form, bool resizable)
    {
        form.FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        form.MinimizeBox = false;
        form.MaximizeBox = resizable;
    }

    /// <summary>
    /// The frame of the program's resizable dialogs: title, centred on the owner, no taskbar entry,
    /// the given client size and the light content colours.
    /// </summary>
    public static void ApplyDialog(Form form, string title, Size size)
    {
        form.Text = title;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ShowInTaskbar = false;
        ApplyDialogButtons(form, true);
        form.ClientSize = size;
        form.BackColor = Theme.CenterBg;
        form.Font = new Font(Theme.FontFamily, 10f);
    }

    /// <summary>The dark title bar at the top of a dialog, as the customer list has it.</summary>
    public static Label DialogTitle(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        BackColor = Theme.HeaderBg,
        ForeColor = Color.White,
        Font = new Font(Theme.FontFamily, 16f, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(20, 0, 0, 0)
    };

    /// <summary>Aktualisieren and Schliessen at the right of a dialog's button bar.</summary>
    public static void AddRefreshAndClose(Control bar, Form form, Action refresh)
    {
        var close = ProductEditorForm.MakeButton(L10n.T("Close"), Color.FromArgb(226, 232, 240), Theme.TextBody, 110);
        close.Dock = DockStyle.Right;
        close.Click += (_, _) => form.Close();
        var reload = ProductEditorForm.MakeButton(L10n.T("Refresh"), Color.FromArgb(226, 232, 240), Theme.TextBody, 130);
        reload.Dock = DockStyle.Right;
        reload.Click += (_, _) => refresh();
        bar.Controls.Add(reload);
        bar.Controls.Add(close);
    }
}
