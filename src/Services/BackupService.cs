/*
 * Packs a copy of the SQLite database, a settings dump with secret values masked, an info text
 * and, if enabled, the log files into a timestamped zip in the configured backup folder.
 * CreateLocalBackup stages these files in a temp folder and zips that folder. It then records the
 * result under the Backup* settings keys and deletes surplus old archives. RunAutomaticIfDue calls
 * it only when backups are enabled, the provider is local and the interval has passed since the
 * timestamp CreateLocalBackup stored. Every failed result comes from Fail, which stores its
 * message in BackupLastError; a successful backup resets that key to empty.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using ModernPos.Data;

namespace ModernPos.Services;

public sealed class BackupService
{
    private readonly PosDatabase _db;
    private readonly SettingsRepository _settings;

    public BackupService(PosDatabase db, SettingsRepository settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// Fails before touching the disk when the trimmed target setting is blank or names a missing
    /// folder. Only after both checks is the temp folder created, and the finally block removes it
    /// whether zipping succeeds or not.
    /// </summary>
    public BackupResult CreateLocalBackup(string reason)
    {
        var target = _settings.Get("BackupTargetPath", "").Trim();
        if (string.IsNullOrWhiteSpace(target))
            return Fail("Bitte zuerst einen Backup-Ordner auswaehlen.");
        if (!Directory.Exists(target))
            return Fail("Backup-Ziel nicht erreichbar.");

        var now = DateTime.Now;
        // Invariant culture keeps the digits and separators fixed. For example, 14:05:09 becomes
        // the time part 14-05-09, so two backups in the same second produce the same archive name.
        var stamp = now.ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        var baseName = $"IxroNorBackup_{stamp}";
        // The staging folder shares the archive's base name and lives under the system temp path,
        // so only its contents end up in the zip.
        var tempDir = Path.Combine(Path.GetTempPath(), baseName);
        Directory.CreateDirectory(tempDir);

        try
        {
            CopySqliteDatabase(_db.DatabasePath, Path.Combine(tempDir, "modernpos.db"));
            File.WriteAllText(Path.Combine(tempDir, "settings.txt"), BuildSettingsText(), Encoding.UTF8);
            File.WriteAllText(Path.Combine(tempDir, "backup-info.txt"),
                $"IxroNor Backup\r\nErstellt: {now:yyyy-MM-dd HH:mm:ss}\r\nGrund: {reason}\r\nDatenbank: {_db.DatabasePath}\r\n",
                Encoding.UTF8);
            if (_settings.GetBool("BackupIncludeLogs", true))
                CopyLogs(tempDir);

            var zipPath = Path.Combine(target, baseName + ".zip");
            // ZipFile.CreateFromDirectory throws if the destination file already exists, so an
            // archive with the same name from the same second is deleted first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            // Passing false leaves the staging folder's own name out of the entry paths, so the
            // database, texts and logs folder sit at the archive root.
            ZipFile.CreateFromDirectory(tempDir, zipPath, CompressionLevel.Optimal, false);

            // Round-trip format "O" is exactly what RunAutomaticIfDue parses back with
            // RoundtripKind to measure the interval.
            _settings.Set("BackupLastUtc", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            _settings.Set("BackupLastPath", zipPath);
            _settings.Set("BackupLastError", "");
            // Pruning runs after the new archive is written, so the new archive counts as the
            // newest of the kept copies.
            PruneOldBackups(target);
            return new(true, zipPath, "");
        }
        catch (Exception ex)
        {
            // Any exception from copying, writing, zipping or pruning ends up here and is recorded
            // as the last error.
            return Fail(ex.Message);
        }
        finally
        {
            TryDelete(tempDir);
        }
    }

    public BackupResult RunAutomaticIfDue()
    {
        if (!_settings.GetBool("BackupEnabled", false)) return new(true, "", "Backup deaktiviert.");
        if (!_settings.Get("BackupProvider", "LocalUsb").Equals("LocalUsb", StringComparison.OrdinalIgnoreCase))
            return Fail("Aktuell ist nur Lokal/USB Backup aktiv.");

        // The decimal setting is truncated, then clamped to 1–720 hours. For example, 0.5 becomes
        // 0 and then 1, and 1000 becomes 720.
        var hours = Math.Clamp((int)_settings.GetDecimal("BackupIntervalHours", 24), 1, 24 * 30);
        // A missing or unparsable timestamp makes the parse fail, so a backup runs immediately.
        // While not due, the last archive path is returned as a success.
        if (DateTimeOffset.TryParse(_settings.Get("BackupLastUtc", ""), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var last) && DateTimeOffset.UtcNow - last < TimeSpan.FromHours(hours))
        {
            return new(true, _settings.Get("BackupLastPath", ""), "Noch nicht faellig.");
        }

        return CreateLocalBackup("Automatisch");
    }

    private BackupResult Fail(string message)
    {
        _settings.Set("BackupLastError", message);
        return new(false, "", message);
    }

    /// <summary>
    /// VACUUM INTO lets SQLite write a consistent copy of the open database. If that step throws
    /// for any reason, a plain file copy replaces it and overwrites the destination.
    /// </summary>
    private static void CopySqliteDatabase(string sourcePath, string destinationPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ?? ".");
        try
        {
            using var conn = new SqliteConnection("Data Source=" + sourcePath);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "VACUUM INTO $dest";
            cmd.Parameters.AddWithValue("$dest", destinationPath);
            cmd.ExecuteNonQuery();
        }
        catch
        {
            File.Copy(sourcePath, destinationPath, true);
        }
    }

    private string BuildSettingsText()
    {
        var sb = new StringBuilder();
        foreach (var kv in _settings.GetAll().OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Keys are matched case-insensitively, so for example "SmtpPassword" or "apiToken" are
            // written as "***". Output is sorted by key, ignoring case.
            var value = kv.Key.Contains("Token", StringComparison.OrdinalIgnoreCase) ||
                        kv.Key.Contains("Password", StringComparison.OrdinalIgnoreCase) ||
                        kv.Key.Contains("LicenseKey", StringComparison.OrdinalIgnoreCase)
                ? "***"
                : kv.Value;
            sb.Append(kv.Key).Append('=').AppendLine(value);
        }
        return sb.ToString();
    }

    private static void CopyLogs(string tempDir)
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModernPos");
        if (!Directory.Exists(baseDir)) return;
        // Only *.log files directly in the folder are copied. The logs subfolder is created only
        // when at least one such file exists.
        foreach (var log in Directory.GetFiles(baseDir, "*.log", SearchOption.TopDirectoryOnly))
        {
            var dir = Path.Combine(tempDir, "logs");
            Directory.CreateDirectory(dir);
            File.Copy(log, Path.Combine(dir, Path.GetFileName(log)), true);
        }
    }

    private void PruneOldBackups(string targetRoot)
    {
        var keep = Math.Clamp((int)_settings.GetDecimal("BackupKeepCount", 30), 1, 365);
        // Only archives matching the backup name pattern are considered, newest write time first.
        // With keep = 30 and 32 archives, the two oldest are deleted. A file that can't be deleted
        // is skipped silently.
        foreach (var file in Directory.GetFiles(targetRoot, "IxroNorBackup_*.zip")
                     .Select(path => new FileInfo(path))
                     .OrderByDescending(file => file.LastWriteTimeUtc)
                     .Skip(keep))
        {
            try { file.Delete(); } catch { }
        }
    }

    private static void TryDelete(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { }
    }
}

public sealed record BackupResult(bool Success, string FilePath, string Message);
