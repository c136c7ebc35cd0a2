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
}
