namespace ModernPos.Data;

/// <summary>
/// The DeliveryAreas table. An area is known by its zip, city and street (the table's UNIQUE key);
/// the address completion reads only the active ones.
/// </summary>
public sealed class DeliveryAreaRepository
{
    private readonly PosDatabase _db;
    public DeliveryAreaRepository(PosDatabase db) { _db = db; }

    /// <summary>Every area with its active flag, ordered by zone, zip and street.</summary>
    public List<(DeliveryArea Area, bool IsActive)> GetAll()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Zone, Zip, City, Street, IsActive FROM DeliveryAreas ORDER BY Zone, Zip, Street";
        var list = new List<(DeliveryArea, bool)>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add((new DeliveryArea(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)), r.GetInt32(4) == 1));
        return list;
    }

    public List<DeliveryArea> GetActive() => GetAll().Where(a => a.IsActive).Select(a => a.Area).ToList();

    /// <summary>Active areas whose street starts with the text, ignoring case; blank text finds none.</summary>
    public List<DeliveryArea> FindByStreet(string prefix)
    {
        prefix = (prefix ?? "").Trim();
        return prefix.Length == 0 ? [] : GetActive()
            .Where(a => a.Street.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Street, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The first active area with this zip, or null: then OpenPLZ may know the city.</summary>
    public DeliveryArea? FindByZip(string zip) => GetActive().FirstOrDefault(a => a.Zip == (zip ?? "").Trim());

    /// <summary>Adds the area, or sets zone and active flag of the one with the same zip, city and street.</summary>
    public void Save(DeliveryArea area, bool isActive = true)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
    INSERT INTO DeliveryAreas (Zone, Zip, City, Street, IsActive) VALUES ($zone, $zip, $city, $street, $a)
    ON CONFLICT(Zip, City, Street) DO UPDATE SET Zone=excluded.Zone, IsActive=excluded.IsActive
    """;
        cmd.Parameters.AddWithValue("$zone", area.Zone);
        cmd.Parameters.AddWithValue("$zip", area.Zip);
        cmd.Parameters.AddWithValue("$city", area.City);
        cmd.Parameters.AddWithValue("$street", area.Street);
        cmd.Parameters.AddWithValue("$a", isActive ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    public void Delete(DeliveryArea area)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM DeliveryAreas WHERE Zip=$zip AND City=$city AND Street=$street";
        cmd.Parameters.AddWithValue("$zip", area.Zip);
        cmd.Parameters.AddWithValue("$city", area.City);
        cmd.Parameters.AddWithValue("$street", area.Street);
        cmd.ExecuteNonQuery();
    }
}
