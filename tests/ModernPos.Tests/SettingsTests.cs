/*
 * Covers the settings dialog and the local backup service on fresh databases. The dialog is made
 * by MainForm's private CreateSettingsForm, so saving both writes the settings and refreshes the
 * form's status texts. BackupService zips the database, a masked settings dump and an info file
 * into the target folder, and keeps only the newest BackupKeepCount backups. Automatic backups are
 * started by MainForm's OnShown and then refused until the interval has passed.
 */
using System.IO.Compression;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos.Tests;

public class SettingsTests
{
    [Fact]
    public void SavingTheSettingsDialogStoresAndAppliesTheChangedValues()
    {
        var settings = new SettingsRepository(TestEnv.FreshDatabase());
        using var form = new MainForm();
        // Using the form's own factory means Save reaches the form and updates its status
        // messages.
        using var dialog = (SettingsForm)TestEnv.Call(form, "CreateSettingsForm")!;

        Assert.Equal("IxroNor", dialog.GetValue("CompanyName"));
        dialog.SetValue("DeliveryFee", "5.00");
        dialog.SetValue("VoipEnabled", "true");
        dialog.Save();

        Assert.Equal(5.00m, settings.GetDecimal("DeliveryFee"));
        Assert.Equal("FritzBox · aus", TestEnv.Get<string>(form, "_fritzMsg"));
        // Switching VoIP on without an account is shown as a missing account rather than as on.
        Assert.Equal("VoIP · Konto fehlt", TestEnv.Get<string>(form, "_voipMsg"));
    }

    [Fact]
    public void ManualBackupZipsDatabaseMaskedSettingsAndInfo()
    {
        var db = TestEnv.FreshDatabase();
        var settings = new SettingsRepository(db);
        var target = NewFolder();
        settings.Set("BackupTargetPath", target);
        // Two sensitive values are set so the dump can be checked for masking.
        settings.Set("OnlineApiToken", "geheim-token");
        settings.Set("VoipPassword", "geheim-pw");

        var result = new BackupService(db, settings).CreateLocalBackup("Manuell");

        Assert.True(result.Success, result.Message);
        Assert.StartsWith(Path.Combine(target, "IxroNorBackup_"), result.FilePath);
        using var zip = ZipFile.OpenRead(result.FilePath);
        Assert.Contains("modernpos.db", zip.Entries.Select(e => e.FullName));
        var text = Read(zip, "settings.txt");
        // Token and password are written as *** and no part of their values appears, while
        // ordinary settings are kept as they are.
        Assert.Contains("OnlineApiToken=***", text);
        Assert.Contains("VoipPassword=***", text);
        Assert.Contains("CompanyName=IxroNor", text);
        Assert.DoesNotContain("geheim", text);
        Assert.Contains("Grund: Manuell", Read(zip, "backup-info.txt"));
    }

    [Fact]
    public void AutomaticBackupRunsOnceAtStartWhenDueAndNotAgainBeforeTheInterval()
    {
        var db = TestEnv.FreshDatabase();
        var settings = new SettingsRepository(db);
        var target = NewFolder();
        settings.Set("BackupEnabled", true);
        settings.Set("BackupTargetPath", target);

        using (var form = new MainForm())
        {
            // OnShown starts the backup in the background, so the loop waits up to 100 × 100 ms,
            // about ten seconds, for the zip to appear.
            TestEnv.Call(form, "OnShown", EventArgs.Empty);
            for (var i = 0; i < 100 && Directory.GetFiles(target, "*.zip").Length == 0; i++) Thread.Sleep(100);
        }

        Assert.Single(Directory.GetFiles(target, "IxroNorBackup_*.zip"));
        // Right after the start-up backup, the interval has not passed, so no second zip is
        // written.
        var again = new BackupService(db, settings).RunAutomaticIfDue();
        Assert.Equal("Noch nicht faellig.", again.Message);
        Assert.Single(Directory.GetFiles(target, "IxroNorBackup_*.zip"));
    }

    [Theory]
    [InlineData("", "Bitte zuerst einen Backup-Ordner auswaehlen.")]
    [InlineData("/nicht/vorhanden/backup", "Backup-Ziel nicht erreichbar.")]
    public void BackupWithoutReachableTargetFailsAndRecordsTheError(string target, string message)
    {
        var db = TestEnv.FreshDatabase();
        var settings = new SettingsRepository(db);
        // One case gives an empty path and one a path that does not exist; both must fail with
        // their own message stored as BackupLastError.
        settings.Set("BackupTargetPath", target);

        var result = new BackupService(db, settings).CreateLocalBackup("Manuell");

        Assert.False(result.Success);
        Assert.Equal(message, result.Message);
        Assert.Equal(message, settings.Get("BackupLastError"));
    }

    [Fact]
    public void BackupKeepsOnlyTheNewestBackupKeepCountZips()
    {
        var db = TestEnv.FreshDatabase();
        var settings = new SettingsRepository(db);
        var target = NewFolder();
        settings.Set("BackupTargetPath", target);
        settings.Set("BackupKeepCount", "2");
        // Three old backups aged one, two and three days. With a keep count of 2, only the
        // one-day-old backup and the new one should remain.
        for (var i = 1; i <= 3; i++)
        {
            var old = Path.Combine(target, $"IxroNorBackup_alt{i}.zip");
            File.WriteAllText(old, "");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-i));
        }
        // A zip not named like a backup must never be pruned.
        File.WriteAllText(Path.Combine(target, "anderes.zip"), "");

        var result = new BackupService(db, settings).CreateLocalBackup("Manuell");

        Assert.Equal(new[] { "IxroNorBackup_alt1.zip", Path.GetFileName(result.FilePath) }.OrderBy(n => n),
            Directory.GetFiles(target, "IxroNorBackup_*.zip").Select(Path.GetFileName).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(target, "anderes.zip")));
    }

    /// <summary>
    /// Each test gets its own empty temp folder, so backup counts are not mixed between tests.
    /// </summary>
    private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modernpos-backup-" + Guid.NewGuid().ToString("N"))).FullName;

    private static string Read(ZipArchive zip, string name)
    {
        using var reader = new StreamReader(zip.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }
}
