/*
 * Runs the reservation feature against the same ShopPeer web shop. The fixture stores reservation
 * settings pointed at the peer on a fresh database, builds MainForm and waits for its first
 * reservation poll. Tests then change the scripted list and poll through ReservationService by
 * hand. They also drive ReservationsForm and the header switch, and check what reached the peer,
 * the repositories and the badge. Dispose stops the service and closes owned windows before
 * releasing the test thread and the peer.
 */
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos.Tests;

public sealed class ReservationTests : IDisposable
{
    private readonly ShopPeer _peer = new();
    private PosDatabase _db = null!;
    private MainForm? _form;
    private string _reservations = "";

    public ReservationTests()
    {
        // The availability endpoint always reports the service as off; only list answers change,
        // through _reservations.
        _peer.Respond = request =>
            request.Contains(" reservations/list.php") ? $"{{\"ok\":true,\"reservations\":[{_reservations}]}}" :
            request.Contains(" reservations/availability.php") ? "{\"ok\":true,\"enabled\":false}" :
            "{\"ok\":true}";
    }

    /// <summary>
    /// The phone number ends in the reservation id, so each guest can be looked up as a customer by
    /// id.
    /// </summary>
    private static string Reservation(long id, string status) =>
        $"{{\"id\":{id},\"status\":\"{status}\",\"reservation_date\":\"2025-05-02\",\"reservation_time\":\"19:30\",\"people_count\":2," +
        $"\"customer_name\":\"Muster {id}\",\"customer_phone\":\"079 555 {id}\"}}";

    /// <summary>MainForm with the reservation settings pointing at the peer; its first poll is done.</summary>
    private MainForm StartForm(string reservations)
    {
        _reservations = reservations;
        _db = TestEnv.FreshDatabase();
        TestEnv.UseTestThread();
        var settings = new SettingsRepository(_db);
        settings.Set("ReservationEnabled", "true");
        settings.Set("ReservationApiUrl", _peer.Url);
        settings.Set("ReservationApiToken", "rtok");
        // As with online orders, the 600-second interval leaves polling to the test.
        settings.Set("ReservationPollSec", "600");
        _form = new MainForm();
        _ = _form.Handle;
        TestEnv.Until(() => TestEnv.Get<bool>(_form, "_reservationPendingSnapshotReady"));
        return _form;
    }

    private ReservationsForm OpenWindow()
    {
        TestEnv.Call(_form!, "OpenReservations");
        var window = TestEnv.Get<ReservationsForm>(_form!, "_reservationsForm");
        // The window loads its rows on its own, so a test only goes on once the grid has at least
        // one row.
        TestEnv.Until(() => TestEnv.Get<DataGridView>(window, "_grid").RowCount > 0);
        return window;
    }

    public void Dispose()
    {
        if (_form != null)
        {
            TestEnv.Get<ReservationService>(_form, "_reservations").Stop();
            foreach (var owned in _form.OwnedForms) owned.Close();
            _form.Dispose();
        }
        TestEnv.Release();
        _peer.Dispose();
    }

    [Fact]
    public void PollStoresTheReservationsAndShowsTheConnection()
    {
        var form = StartForm(Reservation(501, "confirmed"));

        Assert.True(_peer.Got("GET reservations/list.php  Bearer rtok"));
        // The reservation is stored and can be found in the day range it falls in.
        Assert.Equal("Muster 501", new ReservationRepository(_db).GetBetween(new DateTime(2025, 5, 2), new DateTime(2025, 5, 3)).Single().Kunde);
        TestEnv.Until(() => TestEnv.Get<Label>(form, "_reservationBadge").Text.StartsWith("Reservierung API OK · "));
    }

    [Fact]
    public void NewPendingReservationIsRecordedWithoutAQuestionWhileTheWindowIsOpen()
    {
        var form = StartForm(Reservation(501, "pending"));
        var window = OpenWindow();
        Assert.True(ReservationsForm.IsOpen);

        _reservations = Reservation(501, "pending") + "," + Reservation(502, "pending");
        TestEnv.Wait(TestEnv.Get<ReservationService>(form, "_reservations").PollAsync());

        // With the window open, the new pending id is only added to the known set; no question is
        // asked.
        Assert.Contains(502L, TestEnv.Get<HashSet<long>>(form, "_knownReservationPendingIds"));
        Assert.StartsWith("2 Reservierung · 2025-05-02 19:30 · Muster 50", TestEnv.Get<Label>(form, "_reservationBadge").Text);
        TestEnv.Until(() => TestEnv.Get<DataGridView>(window, "_grid").RowCount == 2);
        window.Close();
        Assert.False(ReservationsForm.IsOpen);
    }

    [Theory]
    [InlineData("declined", false)]
    [InlineData("confirmed", true)]
    public void StatusReachesTheServiceAndAConfirmedGuestBecomesACustomer(string status, bool customer)
    {
        StartForm(Reservation(501, "pending"));
        var window = OpenWindow();
        // The grid is bound to Reservation objects, so the first row's DataBoundItem is the stored
        // reservation.
        var reservation = (Reservation)TestEnv.Get<DataGridView>(window, "_grid").Rows[0].DataBoundItem;

        TestEnv.Wait(TestEnv.Call(window, "SetStatusAsync", reservation, status));

        Assert.True(_peer.Got($"POST reservations/status.php {{\"reservation_id\":501,\"status\":\"{status}\"}}"));
        // Only a confirmed reservation creates a customer under the guest's phone number.
        Assert.Equal(customer ? "Muster 501" : null, new CustomerRepository(_db).FindByPhone("079 555 501")?.Name);
    }

    [Fact]
    public void HeaderCheckShowsTheServiceStateAndSwitchingOnSendsIt()
    {
        var form = StartForm("");
        var check = TestEnv.Get<CheckBox>(form, "_reservationActiveCheck");
        TestEnv.Until(() => check.Enabled);
        // The check starts off because the peer reports the service as disabled.
        Assert.Equal("Reservierung aus", check.Text);

        // Toggling sends enabled true and relabels the check; the peer's later answers still
        // report it off.
        TestEnv.Wait(TestEnv.Call(form, "ToggleReservationAvailabilityAsync"));
        Assert.True(_peer.Got("POST reservations/availability.php {\"enabled\":true}"));
        Assert.Equal("Reservierung aktiv", check.Text);
    }
}
