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
        form.AddButton("Menue-Import", () => RunMenuSync(form, "Menue-Import", s => s.ImportFromWebAsync(), true));
        form.AddButton("Menue-Export", () => RunMenuSync(form, "Menue-Export", s => s.ExportToWebAsync(), false));
        form.AddButton("Menue-Sync", () => RunMenuSync(form, "Menue-Sync", s => s.SyncToWebAsync(), false));
        return form;
    }

    /// <summary>
    /// A menu sync button: saves first, so switches just changed count; with MenuSyncConflictMode
    /// "Vorher fragen" an import asks before it replaces the menu; then shows what the sync reports.
    /// </summary>
    private async void RunMenuSync(SettingsForm form, string title, Func<MenuSyncService, Task<MenuSyncResult>> sync, bool import)
    {
        form.Save();
        if (import && _settings.Get("MenuSyncConflictMode", "Vorher fragen").Trim() == "Vorher fragen"
            && MessageBox.Show(form, "Das Web-Menue ersetzt alle Kategorien und Produkte. Fortfahren?", title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        MessageBox.Show(form, await SyncMenuAsync(sync, import), title);
    }

    /// <summary>
    /// Runs one menu sync and returns the text to show: the result's message and counts, or the
    /// error. After an import the main screen shows the imported menu.
    /// </summary>
    private async Task<string> SyncMenuAsync(Func<MenuSyncService, Task<MenuSyncResult>> sync, bool import)
    {
        try
        {
            var result = await sync(new MenuSyncService(_settings, _menuRepo));
            if (import) ReloadMenu();
            return $"{result.Message}\n{result.Categories} Kategorien, {result.Products} Produkte.";
        }
        catch (Exception ex)
        {
            return ex.GetBaseException().Message;
        }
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
