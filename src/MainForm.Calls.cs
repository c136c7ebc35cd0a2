using ModernPos.Controls;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos;

public partial class MainForm : Form
{
    /// <summary>The settings the call sources read, in the order the dialog lists them.</summary>
    private static readonly string[] TelephonyKeys =
        ["CallSource", "FritzBoxIp", "VoipRegistrar", "VoipProxyPort", "VoipUsername", "VoipPassword",
         "CapiBridgePath", "CapiDllPath", "VoipEnabled", "CapiEnabled"];

    private void OpenTelephonySettings()
    {
        using var form = CreateTelephonySettingsForm();
        form.ShowDialog(this);
    }

    /// <summary>
    /// The settings dialog over the telephony keys; saving restarts the chosen call source. The
    /// button fills CapiDllPath with the CAPI2 DLL found on this machine.
    /// </summary>
    private SettingsForm CreateTelephonySettingsForm()
    {
        var form = new SettingsForm(_settings,
            "FritzBox / VoIP / CAPI Einstellungen — CallSource: FritzBox Caller ID, VoIP SIP oder CAPI2", TelephonyKeys);
        form.Saved += StartSelectedCallSource;
        form.AddButton("CAPI-DLL suchen", () =>
        {
            var dll = Capi2BridgeService.AutoDetectCapiDll();
            if (dll.Length > 0) form.SetValue("CapiDllPath", dll);
            else MessageBox.Show(form, "Keine CAPI2-DLL (capi2032.dll) gefunden.", "CAPI2", MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
        return form;
    }

    private Models.CallEntry? _newestListedCall;

    /// <summary>
    /// Brings into view, after the call list is rebuilt, the chip of a call that has just landed
    /// (the newest, listed first), else the chip of the call being served (the one taken last).
    /// </summary>
    private void RefreshHereChip()
    {
        var newest = _calls.FirstOrDefault();
        var shown = ReferenceEquals(newest, _newestListedCall) ? _currentCall : newest;
        _newestListedCall = newest;
        var chip = _callListPanel?.Controls.OfType<CallChip>().FirstOrDefault(c => ReferenceEquals(c.Entry, shown));
        if (chip != null) _callListPanel!.ScrollControlIntoView(chip);
    }
}
