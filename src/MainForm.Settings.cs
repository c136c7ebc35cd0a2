using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos;

public partial class MainForm : Form
{
    private void OpenSettings()
    {
        using var form = CreateSettingsForm();
        form.ShowDialog(this);
    }

    /// <summary>
    /// The settings dialog as the menu opens it: saving applies at once what MainForm reads while it
    /// runs; the backup button saves first, so a folder just entered is used.
    /// </summary>
    private SettingsForm CreateSettingsForm()
    {
        var form = new SettingsForm(_settings, L10n.T("Settings"));
        form.Saved += ApplySettings;
        form.AddButton("Liefergebiete", () => { using var areas = new DeliveryAreasForm(_deliveryAreas); areas.ShowDialog(form); });
        form.AddButton("Backup erstellen", () =>
        {
            form.Save();
            var result = new BackupService(_db, _settings).CreateLocalBackup("Manuell");
            MessageBox.Show(form, result.Success ? "Backup erstellt:\n" + result.FilePath : result.Message, "Backup",
                MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        });
        return form;
    }

    private void ApplySettings()
    {
        StartSelectedCallSource();
        StartOnlineIfEnabled();
        StartReservationsIfEnabled();
        // StartOnlineIfEnabled loads the online availability itself.
        _ = LoadReservationAvailabilityAsync();
        UpdateTotals();
    }
}
