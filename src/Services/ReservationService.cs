namespace ModernPos.Services;

/// <summary>
/// The reservation service of the web shop (its own URL and token): polls the reservations in the
/// background and raises ReservationsFetched, Updated (pending count and a summary) and
/// ConnectionChanged after each poll, on the thread that started it.
/// </summary>
public sealed class ReservationService : ShopPollingService
{
    public event Action<int, string?>? Updated;
    public event Action<bool, string>? ConnectionChanged;
    public event Action<IReadOnlyList<Reservation>>? ReservationsFetched;

    public override async Task PollAsync(CancellationToken ct = default)
    {
        try
        {
            var reservations = await GetReservationsAsync();
            if (ct.IsCancellationRequested) return;
            ReservationsFetched?.Invoke(reservations);
            var pending = reservations.Where(r => r.Status.Equals("pending", StringComparison.OrdinalIgnoreCase)).ToList();
            Updated?.Invoke(pending.Count, pending.Count == 0 ? null : $"{pending[0].ReservationDate} {pending[0].ReservationTime} · {pending[0].CustomerName}");
            // MainForm's badge shows either the pending count or the connection; while some are
            // pending the count stays.
            if (pending.Count == 0) ConnectionChanged?.Invoke(true, DateTime.Now.ToString("HH:mm:ss"));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ConnectionChanged?.Invoke(false, ex.Message);
        }
    }

    public Task<List<Reservation>> GetReservationsAsync() => Api.GetAsync<List<Reservation>>("reservations/list.php", "reservations");

    /// <summary>Status "confirmed" or "declined" (or back to "pending").</summary>
    public Task UpdateStatusAsync(long id, string status) =>
        Api.PostAsync("reservations/status.php", new { reservation_id = id, status });

    /// <summary>Whether the service takes reservations online.</summary>
    public Task<bool?> GetAvailabilityAsync() => Api.GetAsync<bool?>("reservations/availability.php", "enabled");

    public Task UpdateAvailabilityAsync(bool enabled) => Api.PostAsync("reservations/availability.php", new { enabled });
}
