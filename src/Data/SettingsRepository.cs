/*
 * Keeps application settings as text key/value pairs in the Settings table. The typed getters all
 * read through Get and parse the stored string, and the typed setters format values before passing
 * them to the string Set, which inserts or overwrites the row for a key.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Globalization;
using ModernPos.Data;

namespace ModernPos.Data;

public sealed class SettingsRepository
{
    private readonly PosDatabase _db;
    public SettingsRepository(PosDatabase db) => _db = db;

    public string Get(string key, string defaultValue = "")
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        var result = cmd.ExecuteScalar();
        // A missing row or a NULL value both return defaultValue.
        return result is null or DBNull ? defaultValue : result.ToString() ?? defaultValue;
    }

    public decimal GetDecimal(string key, decimal defaultValue = 0m)
    {
        // Parsing uses the invariant culture, so a stored "12.50" reads as 12.5; a missing or
        // unparsable value gives defaultValue.
        var raw = Get(key, "");
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    }

    public bool GetBool(string key, bool defaultValue = false)
    {
        // The default goes in as text, so a missing key returns it, while any stored value other
        // than "true", in any letter case, reads as false.
        return Get(key, defaultValue ? "true" : "false")
            .Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public void Set(string key, string value)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
    INSERT INTO Settings (Key, Value) VALUES ($k, $v)
    ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value;";
        cmd.Parameters.AddWithValue("$k", key);
        // A null value is stored as an empty string.
        cmd.Parameters.AddWithValue("$v", value ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Decimals are rounded to two places on save, so 3.456 is stored as "3.46" and GetDecimal
    /// later reads back 3.46.
    /// </summary>
    public void Set(string key, decimal value) => Set(key, value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
    public void Set(string key, bool value) => Set(key, value ? "true" : "false");

    public Dictionary<string, string> GetAll()
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Key, Value FROM Settings";
        // Lookups in the returned dictionary ignore letter case; if two stored keys differ only in
        // case, the row read later replaces the earlier one.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetString(0)] = r.GetString(1);
        return dict;
    }
}
