namespace ModernPos.Services;

// Placeholder until the online orders issue lands.
public sealed class OnlineOrderService
{
    public event Action<int, string?>? Updated;
    public event Action<bool, string>? ConnectionChanged;
    public event Action<IReadOnlyList<OnlineOrder>>? OrdersFetched;

    public void Start(string url, string token, int seconds) { }
    public void Stop() { }
    public Task<OnlineAvailability?> GetAvailabilityAsync() => Task.FromResult<OnlineAvailability?>(null);
    public Task UpdateAvailabilityAsync(bool pickupEnabled, bool deliveryEnabled) => Task.CompletedTask;
    public Task<List<OnlineOrder>> GetOrdersAsync(string status) => Task.FromResult(new List<OnlineOrder>());
    public Task UpdateStatusAsync(long id, string status) => Task.CompletedTask;
}

public sealed record OnlineAvailability(bool PickupEnabled, bool DeliveryEnabled);
