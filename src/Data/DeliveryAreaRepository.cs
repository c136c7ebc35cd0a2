namespace ModernPos.Data;

// Placeholder until the customers issue lands.
public sealed class DeliveryAreaRepository
{
    private readonly PosDatabase _db;
    public DeliveryAreaRepository(PosDatabase db) { _db = db; }
}
