using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var db = new PosDatabase(null);
        db.Initialize();
        var settings = new SettingsRepository(db);
        Theme.ApplyDesign(settings.Get("UiDesign", "Maxi Dark"));
        L10n.Lang = settings.Get("Language", "de");
        // Drop-down menus under Mono paint with the manager's renderer, not with the menu bar's.
        ToolStripManager.Renderer = new Controls.DarkMenuRenderer();

        // Without a valid demo or licence only the licence dialog opens; closing it without a
        // valid licence ends the program.
        var license = new AppLicenseManager(settings);
        var state = license.Check();
        if (!state.IsValid)
        {
            using var dialog = new LicenseForm(license, state);
            if (dialog.ShowDialog() != DialogResult.OK) return;
        }

        Application.Run(new MainForm());
    }
}
