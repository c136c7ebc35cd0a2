namespace ModernPos.Services;

// Placeholder until the reservations issue lands.
public sealed class ReservationService
{
    public event Action<int, string?>? Updated;
    public event Action<bool, string>? ConnectionChanged;
    public event Action<IReadOnlyList<Reservation>>? ReservationsFetched;

    public void Start(string url, string token, int seconds) { }
    public void Stop() { }
    public Task<bool?> GetAvailabilityAsync() => Task.FromResult<bool?>(null);
    public Task UpdateAvailabilityAsync(bool enabled) => Task.CompletedTask;
}
