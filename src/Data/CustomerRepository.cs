using ModernPos.Models;

namespace ModernPos.Data;

// Placeholder until the customers issue lands.
public sealed class CustomerRepository
{
    private readonly PosDatabase _db;
    public CustomerRepository(PosDatabase db) { _db = db; }

    public Customer? FindByPhone(string phone) => null;
    public static string NormalizePhone(string phone) => phone;
    public List<Customer> GetAll() => [];
    public int Save(Customer customer) => 0;
    public void Delete(int id) { }
}
