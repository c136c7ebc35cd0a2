/*
 * Keeps drivers in the SQLite Drivers table. Each method opens its own connection from PosDatabase
 * and disposes it before returning, so no connection is held between calls. Active is stored as 1
 * or 0.
 */
using Microsoft.Data.Sqlite;
using ModernPos.Models;

namespace ModernPos.Data;

public sealed class DriverRepository
{
    private readonly PosDatabase _db;
    public DriverRepository(PosDatabase db) { _db = db; }

    public List<Driver> GetAll()
    {
        using SqliteConnection c = _db.Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Active FROM Drivers ORDER BY Name";
        List<Driver> list = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Driver { Id = r.GetInt32(0), Name = r.GetString(1), Active = r.GetInt32(2) == 1 });
        return list;
    }

    public int Insert(Driver d)
    {
        using SqliteConnection c = _db.Open();
        using SqliteCommand cmd = c.CreateCommand();
        // The Id comes from a lookup by name, not from the insert itself. If the insert is
        // ignored, the Id of an existing row with that name is returned.
        cmd.CommandText = "INSERT OR IGNORE INTO Drivers (Name, Active) VALUES ($n, $a); SELECT Id FROM Drivers WHERE Name=$n;";
        cmd.Parameters.AddWithValue("$n", d.Name);
        cmd.Parameters.AddWithValue("$a", d.Active ? 1 : 0);
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// An Id that matches no row changes nothing and raises no error.
    /// </summary>
    public void Update(Driver d)
    {
        using SqliteConnection c = _db.Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Drivers SET Name=$n, Active=$a WHERE Id=$id";
        cmd.Parameters.AddWithValue("$n", d.Name);
        cmd.Parameters.AddWithValue("$a", d.Active ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", d.Id);
        cmd.ExecuteNonQuery();
    }
    public void Delete(int id)
    {
        using SqliteConnection c = _db.Open();
        using SqliteCommand cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Drivers WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
