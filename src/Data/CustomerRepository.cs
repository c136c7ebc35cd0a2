using System.Globalization;
using ModernPos.Models;

namespace ModernPos.Data;

public sealed class CustomerRepository
{
    private readonly PosDatabase _db;
    public CustomerRepository(PosDatabase db) { _db = db; }

    /// <summary>
    /// The customer stored under the same number in any of its forms: "079 123 45 67",
    /// "+41791234567" and "0041791234567" match each other (OrderRepository.SamePhone). A blank
    /// phone finds nobody.
    /// </summary>
    public Customer? FindByPhone(string phone)
    {
        var needle = NormalizePhone(phone ?? "");
        return GetAll().FirstOrDefault(c => OrderRepository.SamePhone(needle, c.Phone));
    }

    /// <summary>
    /// Keeps the digits only, so spaces, dashes and a leading + drop out: "+41 79 123 45 67" gives
    /// "41791234567", which OrderRepository.StripSwissPrefix turns into the national "0791234567".
    /// </summary>
    public static string NormalizePhone(string phone) =>
        new(phone.Where(ch => ch is >= '0' and <= '9').ToArray());

    public List<Customer> GetAll()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, Phone, Name, Street, Floor, Zip, City, Note FROM Customers ORDER BY Name COLLATE NOCASE, Id";
        var list = new List<Customer>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Customer
            {
                Id = r.GetInt32(0), Phone = r.GetString(1), Name = r.GetString(2), Street = r.GetString(3),
                Floor = r.GetString(4), Zip = r.GetString(5), City = r.GetString(6), Note = r.GetString(7),
            });
        return list;
    }

    /// <summary>
    /// Writes every field and returns the customer's Id, which is also set on the customer. With Id
    /// 0 a customer already stored under the same number (FindByPhone) is updated, otherwise a new
    /// one is added.
    /// </summary>
    public int Save(Customer customer)
    {
        if (customer.Id == 0) customer.Id = FindByPhone(customer.Phone)?.Id ?? 0;
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = customer.Id == 0
            ? "INSERT INTO Customers (Phone, Name, Street, Floor, Zip, City, Note) VALUES ($p, $n, $s, $f, $z, $c, $note); SELECT last_insert_rowid();"
            : "UPDATE Customers SET Phone=$p, Name=$n, Street=$s, Floor=$f, Zip=$z, City=$c, Note=$note WHERE Id=$id; SELECT $id;";
        cmd.Parameters.AddWithValue("$id", customer.Id);
        cmd.Parameters.AddWithValue("$p", customer.Phone ?? "");
        cmd.Parameters.AddWithValue("$n", customer.Name ?? "");
        cmd.Parameters.AddWithValue("$s", customer.Street ?? "");
        cmd.Parameters.AddWithValue("$f", customer.Floor ?? "");
        cmd.Parameters.AddWithValue("$z", customer.Zip ?? "");
        cmd.Parameters.AddWithValue("$c", customer.City ?? "");
        cmd.Parameters.AddWithValue("$note", customer.Note ?? "");
        customer.Id = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        return customer.Id;
    }

    public void Delete(int id)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Customers WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }
}
