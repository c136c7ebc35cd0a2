/*
 * Runs the online order feature against a local fake web shop. ShopPeer records every HTTP request
 * as one line and answers with a script. OnlineOrderTests sets the online settings on a fresh
 * database, builds MainForm and waits for its first poll. Each test then changes the scripted
 * order list and calls OnlineOrderService.PollAsync by hand, or drives the orders window. The long
 * poll interval keeps the form's own timer from polling in between. Dispose stops the service,
 * closes owned windows and releases the test thread before shutting the peer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos.Tests;

/// <summary>
/// The web shop as tests play it: an HttpListener on a free loopback port that records every
/// request ("METHOD path?query body token") and answers Respond(request) with Status.
/// </summary>
internal sealed class ShopPeer : IDisposable
{
    /// <summary>
    /// The listener is served by a background loop started in the constructor and is closed in
    /// Dispose.
    /// </summary>
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<string> Requests { get; } = [];
    public Func<string, string> Respond { get; set; } = _ => "{\"ok\":true}";
    public int Status { get; set; } = 200;

    public ShopPeer()
    {
        // Binding a TcpListener to port 0 lets the system pick a free port. The probe is stopped
        // so that the HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await _listener.GetContextAsync();
                // Substring(5) drops the "/api/" prefix, so recorded paths read like
                // "orders/list.php?status=on_delivery".
                var path = Uri.UnescapeDataString(ctx.Request.Url.PathAndQuery.Substring(5));
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var request = $"{ctx.Request.HttpMethod} {path} {body} {ctx.Request.Headers["Authorization"]}";
                // The loop runs on a pool thread while tests read Requests, so every access goes
                // through the same lock, as Got does.
                lock (Requests) Requests.Add(request);
                // The request is recorded before Respond runs, so a script that changes state,
                // like the availability one, still leaves the request visible to Got.
                var bytes = Encoding.UTF8.GetBytes(Respond(request));
                ctx.Response.StatusCode = Status;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        });
    }

    public bool Got(string text) { lock (Requests) return Requests.Any(r => r.Contains(text)); }

    public void Dispose() => _listener.Close();
}

public sealed class OnlineOrderTests : IDisposable
{
    private readonly ShopPeer _peer = new();
    private PosDatabase _db = null!;
    private MainForm? _form;
    private string _orders = "";
    private bool _chatClosed;
    private bool _pickup;

    public OnlineOrderTests()
    {
        // The leading space in " orders/list.php" matches the path just after the method. The
        // availability POST branch assigns _pickup inside its condition, so the pickup flag sent
        // in a POST is what later availability GETs report. A POST without pickup_enabled true
        // sets it false and falls through to the flags answer.
        _peer.Respond = request =>
            request.Contains(" orders/list.php") ? $"{{\"ok\":true,\"orders\":[{_orders}]}}" :
            request.Contains(" orders/messages.php") ? $"{{\"ok\":true,\"chat_closed\":{(_chatClosed ? "true" : "false")},\"messages\":[{{\"id\":1,\"sender\":\"customer\",\"message\":\"Bitte klingeln\",\"created_at\":\"2025-05-01T18:05:00\"}}]}}" :
            request.StartsWith("POST availability.php") && (_pickup = request.Contains("\"pickup_enabled\":true")) ? "{\"ok\":true}" :
            request.Contains(" availability.php") ? $"{{\"ok\":true,\"pickup_enabled\":{(_pickup ? "true" : "false")},\"delivery_enabled\":true}}" :
            "{\"ok\":true}";
    }

    /// <summary>
    /// One delivery order of 2 × 18 = 36 plus a delivery fee of 5, giving 41, with its unread chat
    /// count as a parameter.
    /// </summary>
    private static string Order(long id, string status, int unread = 0) =>
        $"{{\"id\":{id},\"order_number\":\"W{id}\",\"status\":\"{status}\",\"order_type\":\"delivery\",\"created_at\":\"2025-05-01T18:00:00\"," +
        $"\"customer_name\":\"Kunde {id}\",\"subtotal\":36,\"delivery_fee\":5,\"final_total\":41,\"unread_messages\":{unread},\"last_message\":\"Bitte klingeln\"," +
        "\"items\":[{\"quantity\":2,\"name\":\"Pizza Margherita\",\"price\":18,\"total\":36}]}";

    /// <summary>MainForm with the online settings pointing at the peer; its first poll is done.</summary>
    private MainForm StartForm(string orders)
    {
        _orders = orders;
        _db = TestEnv.FreshDatabase();
        // UseTestThread is released again in Dispose.
        TestEnv.UseTestThread();
        var settings = new SettingsRepository(_db);
        settings.Set("OnlineEnabled", "true");
        settings.Set("OnlineApiUrl", _peer.Url);
        settings.Set("OnlineApiToken", "tok");
        // A 600-second poll interval keeps the form's timer from polling during a test, so only
        // the first poll and explicit Poll calls happen.
        settings.Set("OnlinePollSec", "600");
        _form = new MainForm();
        // Reading Handle creates the window handle, which the form needs before polling results
        // can be marshalled back to it.
        _ = _form.Handle;
        // The first poll only records the pending orders it finds; later polls compare against
        // this snapshot.
        TestEnv.Until(() => TestEnv.Get<bool>(_form, "_onlinePendingSnapshotReady"));
        return _form;
    }

    private void Poll(string orders)
    {
        _orders = orders;
        TestEnv.Wait(TestEnv.Get<OnlineOrderService>(_form!, "_online").PollAsync());
    }

    private OnlineOrdersForm OpenWindow(long id)
    {
        TestEnv.Call(_form!, "OpenOnlineOrders", (long?)id);
        // The window counts as open only once it has made this order the active chat and loaded
        // the scripted message.
        TestEnv.Until(() => OnlineOrdersForm.ActiveChatOrderId == id && TestEnv.Get<TextBox>(OpenWindowOf(_form!), "_chat").Text.Contains("Bitte klingeln"));
        return OpenWindowOf(_form!);
    }

    private static OnlineOrdersForm OpenWindowOf(MainForm form) => TestEnv.Get<OnlineOrdersForm>(form, "_onlineOrdersForm");

    public void Dispose()
    {
        if (_form != null)
        {
            TestEnv.Get<OnlineOrderService>(_form, "_online").Stop();
            foreach (var owned in _form.OwnedForms) owned.Close();
            _form.Dispose();
        }
        TestEnv.Release();
        _peer.Dispose();
    }

    [Fact]
    public void PollStoresTheOrdersAndShowsTheConnection()
    {
        var form = StartForm(Order(1001, "accepted"));

        Assert.True(_peer.Got("GET orders/list.php  Bearer tok"));
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT CustomerName || ' ' || Status || ' ' || printf('%.2f', FinalTotal) FROM OnlineOrders WHERE ExternalId = 1001";
        // FinalTotal is printed with printf '%.2f', so 41 reads "41.00".
        Assert.Equal("Kunde 1001 accepted 41.00", cmd.ExecuteScalar());
        Assert.StartsWith("Online API OK · ", TestEnv.Get<Label>(form, "_onlineBadge").Text);
    }

    [Fact]
    public void NewPendingOrderAfterTheFirstPollAlertsOnce()
    {
        // The order pending at the first poll is part of the snapshot and raises no alert.
        var form = StartForm(Order(1001, "pending"));
        Assert.False(TestEnv.Get<bool>(form, "_mainOnlineAlertOpen"));

        Poll(Order(1001, "pending") + "," + Order(1002, "pending"));
        Assert.True(TestEnv.Get<bool>(form, "_mainOnlineAlertOpen"));
        Assert.True(TestEnv.Get<System.Windows.Forms.Timer>(form, "_onlinePulseTimer").Enabled);
        // The prefix ends at "Kunde 100" so it holds for either order being shown on the badge.
        Assert.StartsWith("2 Online · Lieferung · Kunde 100", TestEnv.Get<Label>(form, "_onlineBadge").Text);
        var popup = form.OwnedForms.Single();
        Assert.Equal(L10n.T("NewOnlineOrderTitle"), popup.Text);
        popup.Close();

        // The same two orders again: 1002 is already known, so the alert stays closed this time.
        Poll(Order(1001, "pending") + "," + Order(1002, "pending"));
        Assert.False(TestEnv.Get<bool>(form, "_mainOnlineAlertOpen"));
    }

    [Fact]
    public void RisingUnreadCountAddsAChatChipExceptForTheChatOpenInTheWindow()
    {
        var form = StartForm(Order(1001, "accepted"));
        // The dictionary is read once and checked after each poll, so the assertions see the
        // form's live collection.
        var unseen = TestEnv.Get<Dictionary<long, OnlineOrder>>(form, "_unseenChatOrders");

        Poll(Order(1001, "accepted", unread: 1));
        Assert.Equal([1001L], unseen.Keys);
        Assert.Contains("Chat: #W1001 (1)", TestEnv.Get<Label>(form, "_onlineBadge").Text);

        var window = OpenWindow(1001);
        Assert.True(OnlineOrdersForm.IsOpen);
        // A rising unread count for the chat open in the window adds no chip.
        Poll(Order(1001, "accepted", unread: 2));
        Assert.Empty(unseen);

        window.Close();
        Assert.False(OnlineOrdersForm.IsOpen);
        // Closing the window clears the static open flag and the active chat id.
        Assert.Null(OnlineOrdersForm.ActiveChatOrderId);
    }

    [Fact]
    public void WindowShowsTheTicketAndSendsStatusesAndRepliesToTheShop()
    {
        StartForm(Order(1001, "pending"));
        var window = OpenWindow(1001);
        var details = TestEnv.Get<TextBox>(window, "_details").Text;
        Assert.Contains(L10n.T("OnlineReceiptTitle"), details);
        Assert.Contains("2x Pizza Margherita", details);
        Assert.Contains("CHF 41.00", details);
        Assert.Contains(L10n.T("NotInvoice"), details);

        TestEnv.Wait(TestEnv.Call(window, "SetStatusAsync", "accepted"));
        Assert.True(_peer.Got("POST orders/status.php {\"order_id\":1001,\"status\":\"accepted\"}"));
        Assert.Equal(L10n.T("AcceptedOk"), TestEnv.Get<Label>(window, "_statusLine").Text);

        TestEnv.Get<TextBox>(window, "_reply").Text = "Kommt in 20 Minuten";
        TestEnv.Wait(TestEnv.Call(window, "SendReplyAsync"));
        Assert.True(_peer.Got("\"order_id\":1001,\"message\":\"Kommt in 20 Minuten\",\"close_chat\":false"));

        // The peer now reports the chat as closed, which the window must show after cancelling.
        _chatClosed = true;
        TestEnv.Wait(TestEnv.Call(window, "SetStatusAsync", "cancelled"));
        Assert.True(_peer.Got("POST orders/status.php {\"order_id\":1001,\"status\":\"cancelled\"}"));
        // Cancelling also posts the closing chat message with close_chat true.
        Assert.True(_peer.Got($"\"message\":\"{L10n.T("ClosedChatMessage")}\",\"close_chat\":true"));
        Assert.Equal(L10n.T("RejectedOk"), TestEnv.Get<Label>(window, "_statusLine").Text);
        Assert.Equal(L10n.T("ChatClosed"), TestEnv.Get<Label>(window, "_chatTitle").Text);
        Assert.False(TestEnv.Get<TextBox>(window, "_reply").Enabled);
    }

    [Fact]
    public void HeaderChecksShowTheShopFlagsAndSwitchingOnSendsThem()
    {
        // No orders; the peer's pickup flag starts false, so the header check reads as offline
        // until it is switched on.
        var form = StartForm("");
        var pickup = TestEnv.Get<CheckBox>(form, "_onlinePickupCheck");
        TestEnv.Until(() => pickup.Enabled);
        Assert.Equal("Offline Abholung", pickup.Text);

        TestEnv.Wait(TestEnv.Call(form, "ToggleOnlineAvailabilityAsync", true));
        Assert.True(_peer.Got("POST availability.php {\"pickup_enabled\":true,\"delivery_enabled\":true}"));
        Assert.Equal("Online Abholung", pickup.Text);
    }

    [Fact]
    public void EndOfDayCallsReadOrdersOfAStatusAndSetThemDelivered()
    {
        _orders = Order(1001, "on_delivery");
        var service = new OnlineOrderService();
        // Start then Stop leaves the service pointed at the peer with no timer running, so only
        // the direct calls below reach the peer.
        service.Start(_peer.Url, "tok", 600);
        service.Stop();

        var orders = service.GetOrdersAsync("on_delivery").GetAwaiter().GetResult();
        service.UpdateStatusAsync(1001, "delivered").GetAwaiter().GetResult();

        Assert.Equal("Pizza Margherita", orders.Single().Items.Single().Name);
        Assert.True(_peer.Got("GET orders/list.php?status=on_delivery"));
        Assert.True(_peer.Got("POST orders/status.php {\"order_id\":1001,\"status\":\"delivered\"}"));
    }

    [Theory]
    [InlineData(200, "{\"ok\":false,\"error\":\"Shop geschlossen\"}", "Shop geschlossen")]
    [InlineData(500, "Datenbankfehler", "HTTP 500: Datenbankfehler")]
    public void FailuresReachTheBadgeAndTheAvailabilitySwitch(int status, string body, string error)
    {
        // Both a 200 answer with ok false and an HTTP 500 must end as the same error text.
        _peer.Status = status;
        _peer.Respond = _ => body;
        var service = new OnlineOrderService();
        service.Start(_peer.Url, "tok", 600);
        service.Stop();
        var changes = new List<string>();
        // The handler is attached after Stop, so only PollAsync's outcome is recorded.
        service.ConnectionChanged += (ok, info) => changes.Add($"{ok} {info}");

        TestEnv.Wait(service.PollAsync());
        // UpdateAvailabilityAsync throws InvalidOperationException carrying the same text the
        // badge gets.
        var thrown = Assert.Throws<InvalidOperationException>(() => service.UpdateAvailabilityAsync(false, true).GetAwaiter().GetResult());

        Assert.Equal([$"False {error}"], changes);
        Assert.Equal(error, thrown.Message);
    }
}
