using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModernPos.Services;

/// <summary>
/// The web shop's orders: polls the open orders in the background and raises, after each poll,
/// OrdersFetched, Updated (pending count and a summary) and ConnectionChanged. Started on the UI
/// thread, the events come on it too.
/// </summary>
public sealed class OnlineOrderService : ShopPollingService
{
    /// <summary>Every status an order can have, as the online orders window lists them.</summary>
    public const string AllStatuses = "pending,accepted,preparing,ready,assigned_to_courier,on_delivery,delivered,cancelled";

    public event Action<int, string?>? Updated;
    public event Action<bool, string>? ConnectionChanged;
    public event Action<IReadOnlyList<OnlineOrder>>? OrdersFetched;

    /// <summary>One poll: the shop's open orders (all not yet delivered or cancelled).</summary>
    public override async Task PollAsync(CancellationToken ct = default)
    {
        try
        {
            var orders = await GetOrdersAsync("");
            if (ct.IsCancellationRequested) return;
            OrdersFetched?.Invoke(orders);
            var pending = orders.Where(o => o.Status.Equals("pending", StringComparison.OrdinalIgnoreCase)).OrderByDescending(o => o.CreatedAt).ToList();
            Updated?.Invoke(pending.Count, pending.Count == 0 ? null : $"{pending[0].TypeLabel} · {pending[0].CustomerName}");
            ConnectionChanged?.Invoke(true, DateTime.Now.ToString("HH:mm:ss"));
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            ConnectionChanged?.Invoke(false, ex.Message);
        }
    }

    /// <summary>Orders of one status or of a comma separated list; empty gives the open ones.</summary>
    public Task<List<OnlineOrder>> GetOrdersAsync(string status) =>
        Api.GetAsync<List<OnlineOrder>>(string.IsNullOrEmpty(status) ? "orders/list.php" : "orders/list.php?status=" + Uri.EscapeDataString(status), "orders");

    public Task UpdateStatusAsync(long id, string status) =>
        Api.PostAsync("orders/status.php", new { order_id = id, status });

    public async Task<OnlineAvailability?> GetAvailabilityAsync() =>
        (await Api.GetAsync("availability.php").ConfigureAwait(false)).Deserialize<OnlineAvailability>(ShopApi.Json);

    public Task UpdateAvailabilityAsync(bool pickupEnabled, bool deliveryEnabled) =>
        Api.PostAsync("availability.php", new { pickup_enabled = pickupEnabled, delivery_enabled = deliveryEnabled });

    /// <summary>The order's chat; reading it marks the customer's messages read at the shop.</summary>
    public async Task<OnlineChat> GetMessagesAsync(long orderId) =>
        (await Api.GetAsync("orders/messages.php?order_id=" + orderId).ConfigureAwait(false)).Deserialize<OnlineChat>(ShopApi.Json)!;

    /// <summary>Sends a reply to the customer; closeChat closes the chat after it.</summary>
    public Task SendMessageAsync(long orderId, string message, bool closeChat = false) =>
        Api.PostAsync("orders/message-send.php", new { order_id = orderId, message, close_chat = closeChat });
}

public sealed record OnlineAvailability(bool PickupEnabled, bool DeliveryEnabled);

/// <summary>
/// A service of the web shop polled in the background: Start polls at once and then every
/// seconds (at least 1) until Stop. The awaits keep the caller's context, so started on the UI
/// thread the polls raise their events there.
/// </summary>
public abstract class ShopPollingService
{
    private ShopApi? _api;
    private CancellationTokenSource? _cts;

    public void Start(string url, string token, int seconds)
    {
        Stop();
        _api = new ShopApi(url, token);
        _cts = new CancellationTokenSource();
        _ = PollLoopAsync(seconds, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    public abstract Task PollAsync(CancellationToken ct = default);

    internal ShopApi Api => _api ?? throw new InvalidOperationException("Web-Shop API ist nicht gestartet.");

    private async Task PollLoopAsync(int seconds, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await PollAsync(ct);
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, seconds)), ct); }
            catch (OperationCanceledException) { return; }
        }
    }
}

/// <summary>
/// Talks to the web shop as MenuSyncService does: endpoints relative to the base URL, Bearer
/// token, JSON with snake_case names, an HTTP error or "ok": false as failure (its "error" or
/// "message" text).
/// </summary>
internal sealed class ShopApi(string baseUrl, string token)
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { { "User-Agent", "IxroNorModern/2.0 Online" } }
    };

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    public Task<JsonElement> GetAsync(string endpoint) => SendAsync(HttpMethod.Get, endpoint, null);

    public async Task<T> GetAsync<T>(string endpoint, string property) =>
        (await GetAsync(endpoint).ConfigureAwait(false)).GetProperty(property).Deserialize<T>(Json)!;

    public Task PostAsync(string endpoint, object payload) => SendAsync(HttpMethod.Post, endpoint, payload);

    private async Task<JsonElement> SendAsync(HttpMethod method, string endpoint, object? payload)
    {
        var root = baseUrl.Trim().EndsWith("/") ? baseUrl.Trim() : baseUrl.Trim() + "/";
        using var req = new HttpRequestMessage(method, new Uri(new Uri(root), endpoint));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (payload != null) req.Content = JsonContent.Create(payload);
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {body}");
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var json = doc.RootElement.Clone();
        if (json.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
            throw new InvalidOperationException(json.TryGetProperty("error", out var e) || json.TryGetProperty("message", out e) ? e.ToString() : body);
        return json;
    }
}
