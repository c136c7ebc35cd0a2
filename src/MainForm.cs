/*
 * The main point-of-sale window. The constructor builds every repository on one shared database
 * and reads the stored settings. It then builds the UI and subscribes to incoming-call events from
 * three telephony sources and to the online order and reservation polling services. Poll results
 * may arrive off the UI thread, so they are re-posted with BeginInvoke. They are then saved
 * locally and compared with snapshots of already-known IDs, so that only newly seen items raise
 * popups, badges or sounds. Timers run an automatic backup every 30 minutes once the window is
 * shown, and a daily sweep from 23:55 that marks still-open online orders as delivered.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using ModernPos.Models;
using ModernPos.Data;
using ModernPos.Services;
using ModernPos.Forms;
using ModernPos.Printing;
using ModernPos.Controls;

namespace ModernPos;

public partial class MainForm : Form
{
    /// <summary>
    /// Single database instance that every repository and printer in the constructor is built on.
    /// </summary>
    private readonly PosDatabase _db = new(null);
    private readonly MenuRepository _menuRepo;
    private readonly CustomerRepository _custRepo;
    private readonly DriverRepository _drvRepo;
    private readonly OrderRepository _ordRepo;
    private readonly OnlineOrderRepository _onlineRepo;
    private readonly ReservationRepository _reservationRepo;
    private readonly DeliveryAreaRepository _deliveryAreas;
    private readonly SettingsRepository _settings;

    private readonly FritzBoxService _fritz = new();
    private readonly VoipSipService _voip = new();
    private readonly Capi2BridgeService _capi = new();
    private readonly OpenPlzService _plz = new();
    private readonly OnlineOrderService _online = new();
    private readonly ReservationService _reservations = new();
    private readonly System.Windows.Forms.Timer _onlineSoundTimer = new();
    /// <summary>
    /// IDs of online orders already seen in "pending" state. The code here only adds to it, so an
    /// ID that was seen once does not raise a second popup.
    /// </summary>
    private readonly HashSet<long> _knownOnlinePendingIds = [];
    /// <summary>
    /// Unread chat message count per online order ID from the previous poll. A later poll alerts
    /// only when an order's count rises above this value.
    /// </summary>
    private readonly Dictionary<long, int> _knownOnlineUnread = [];
    /// <summary>
    /// Orders with chat activity still to be surfaced. Entries are dropped when the chat is ignored
    /// or currently open in the orders form.
    /// </summary>
    private readonly Dictionary<long, OnlineOrder> _unseenChatOrders = [];
    private readonly Dictionary<long, int> _alertedChatUnread = [];
    /// <summary>
    /// Chat text appended to the online badge; empty means no chat alert is shown.
    /// </summary>
    private string _onlineChatSummary = "";
    private readonly HashSet<long> _knownReservationPendingIds = [];
    private bool _onlinePickupEnabled = true;
    private bool _onlineDeliveryEnabled = true;
    private bool _reservationOnlineEnabled = true;
    private readonly ReceiptPrinter _printer;
    private readonly KitchenTicketPrinter _kitchenPrinter;
    private CancellationTokenSource? _plzCts;
    private Label? _onlineBadge;
    private Label? _reservationBadge;
    private CheckBox? _onlinePickupCheck;
    private CheckBox? _onlineDeliveryCheck;
    private CheckBox? _reservationActiveCheck;
    private System.Windows.Forms.Timer? _onlinePulseTimer;
    private bool _onlinePulseState;
    /// <summary>
    /// Each snapshot flag stays false until the first fetch has recorded a baseline, so items that
    /// already exist at startup never trigger alerts.
    /// </summary>
    private bool _onlinePendingSnapshotReady;
    private bool _onlineUnreadSnapshotReady;
    private bool _reservationPendingSnapshotReady;
    private bool _mainOnlineAlertOpen;
    private bool _onlineAvailabilityBusy;
    private bool _reservationAvailabilityBusy;

    // --- Anruf-Liste ------------------------------------------------------
    private readonly List<CallEntry> _calls = [];
    private FlowLayoutPanel? _callListPanel;
    private Label? _callListEmpty;
    private CallEntry? _currentCall;
    private Button? _saveButton;
    private Button? _lastOrderButton;
    private TextBox? _customerSearchBox;
    private List<Category> _categories = [];
    private List<Driver> _drivers = [];
    private int _activeCategoryId;

    // --- UI / state -------------------------------------------------------
    private OrderMode _mode;
    private int? _currentCustomerId;
    private bool _applyingCustomer;
    /// <summary>
    /// BindingList, so any add, remove or change fires ListChanged; the constructor hooks that to
    /// RefreshCart.
    /// </summary>
    private readonly BindingList<OrderLine> _cart = [];
    private OrderLine? _selectedCartLine;
    private string _activeExtraGroup = "Mit";
    private string _orderNote = "";
    private readonly System.Windows.Forms.Timer _cartNoticeTimer = new();
    private readonly System.Windows.Forms.Timer _backupTimer = new();
    private readonly System.Windows.Forms.Timer _onlineEndOfDayTimer = new();
    private bool _onlineEndOfDayBusy;

    // --- Controls ---------------------------------------------------------
    private Panel? _callLed;
    private Label? _fritzLine;
    private Label? _voipLine;
    private Label? _capiLine;
    private string _fritzMsg = "FritzBox · aus";
    private string _voipMsg = "VoIP · aus";
    private string _capiMsg = "CAPI2 · aus";
    private bool _fritzOk;
    private bool _voipOk;
    private bool _capiOk;
    private Panel? _callBanner;
    private Label? _callBannerText;
    private CallEntry? _callBannerEntry;
    private System.Windows.Forms.Timer? _bannerTimer;

    private SegmentedControl? _modeSelector;
    private Label? _clockLabel;
    private Label? _dateLabel;
    private System.Windows.Forms.Timer? _clockTimer;
    private FlowLayoutPanel? _categoriesBar;
    private FlowLayoutPanel? _productsPanel;
    private TextBox? _phoneBox;
    private TextBox? _nameBox;
    private TextBox? _streetBox;
    private TextBox? _floorBox;
    private TextBox? _zipBox;
    private TextBox? _cityBox;
    private FlowLayoutPanel? _cartPanel;
    private Label? _itemCountLabel;
    private Label? _cartNoticeLabel;
    private Label? _subtotalLabel;
    private Label? _deliveryLabel;
    private Label? _discountLabel;
    private Label? _totalLabel;
    private ComboBox? _driverCombo;
    private ComboBox? _discountKindCombo;
    private NumericUpDown? _discountValueBox;
    private FlowLayoutPanel? _extraGroupBar;
    private FlowLayoutPanel? _extrasPanel;

    public MainForm()
    {
        _menuRepo = new MenuRepository(_db);
        _custRepo = new CustomerRepository(_db);
        _drvRepo = new DriverRepository(_db);
        _ordRepo = new OrderRepository(_db);
        _onlineRepo = new OnlineOrderRepository(_db);
        _reservationRepo = new ReservationRepository(_db);
        _deliveryAreas = new DeliveryAreaRepository(_db);
        _settings = new SettingsRepository(_db);
        _printer = new ReceiptPrinter(_settings);
        _kitchenPrinter = new KitchenTicketPrinter(_menuRepo, _settings);

        // Repositories are only constructed above; the database is initialized before any of them
        // is queried below.
        _db.Initialize();

        Text = "IxroNor · Modern";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1280, 760);
        WindowState = FormWindowState.Maximized;
        BackColor = Theme.WindowBg;
        Font = new Font(Theme.FontFamily, 9.5f);
        DoubleBuffered = true;

        // If the stored text does not parse as an OrderMode name or number, Delivery is used.
        _mode = Enum.TryParse<OrderMode>(_settings.Get("DefaultMode", "Lieferung"), out var m) ? m : OrderMode.Delivery;

        _categories = _menuRepo.GetCategories();
        // Falls back to 0 when the menu has no categories.
        _activeCategoryId = _categories.FirstOrDefault()?.Id ?? 0;

        _drivers = _drvRepo.GetAll();
        // Set before BuildUi so texts produced through L10n during the build use the stored
        // language.
        L10n.Lang = _settings.Get("Language", "de");

        // BuildUi must run first: the calls after it and the null-forgiving _modeSelector access
        // rely on the controls it creates.
        BuildUi();
        LoadProducts();
        LoadExtras();
        UpdateTotals();
        RefreshCart();
        RefreshCallList();
        StartClock();
        // The enum's numeric value is used directly as the segment index.
        _modeSelector!.SelectedIndex = (int)_mode;
        // Hooked after the initial load, so every later cart change redraws the cart.
        _cart.ListChanged += (_, _) => RefreshCart();

        // Handlers are attached before the services are started below, so early status changes and
        // calls reach the form.
        _fritz.StatusChanged += OnFritzStatus;
        _fritz.IncomingCall += phone => OnIncomingCall(phone, "FritzBox");
        _voip.StatusChanged += OnVoipStatus;
        _voip.IncomingCall += phone => OnIncomingCall(phone, "VoIP");
        _capi.StatusChanged += OnCapiStatus;
        _capi.IncomingCall += phone => OnIncomingCall(phone, "CAPI2");
        _online.Updated += OnOnlineUpdated;
        _online.ConnectionChanged += OnOnlineConnectionChanged;
        _online.OrdersFetched += OnOnlineOrdersFetched;
        _reservations.Updated += OnReservationsUpdated;
        _reservations.ConnectionChanged += OnReservationsConnectionChanged;
        _reservations.ReservationsFetched += OnReservationsFetched;

        StartSelectedCallSource();
        StartOnlineIfEnabled();
        StartReservationsIfEnabled();
        // Fire-and-forget; the returned tasks are not awaited.
        _ = LoadOnlineAvailabilityAsync();
        _ = LoadReservationAvailabilityAsync();
        StartOnlineEndOfDayTimer();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Backup start is deferred until the window is shown.
        StartBackupAfterWindowReady();
    }

    private void StartBackupAfterWindowReady()
    {
        // Backups are off unless the setting is explicitly true.
        if (!_settings.GetBool("BackupEnabled", false)) return;

        try
        {
            // 30 minutes = 30 × 60 × 1000 = 1,800,000 ms.
            _backupTimer.Interval = 30 * 60 * 1000;
            // Removing before adding keeps a single handler even if this method runs more than
            // once.
            _backupTimer.Tick -= BackupTimerTick;
            _backupTimer.Tick += BackupTimerTick;
            _backupTimer.Start();

            // Runs one backup check immediately on the thread pool instead of waiting for the
            // first tick.
            _ = Task.Run(() => SafeRunAutomaticBackup());
        }
        catch (Exception ex)
        {
            _settings.Set("BackupLastError", ex.Message);
        }
    }

    private void BackupTimerTick(object? sender, EventArgs e)
    {
        _ = Task.Run(SafeRunAutomaticBackup);
    }

    private void SafeRunAutomaticBackup()
    {
        try
        {
            var backup = new BackupService(_db, _settings);
            backup.RunAutomaticIfDue();
        }
        catch (Exception ex)
        {
            // The inner try keeps a failure while recording the error from escaping the background
            // task.
            try { _settings.Set("BackupLastError", ex.Message); } catch { }
        }
    }
    private void StartOnlineIfEnabled()
    {
        // When not configured, polling is stopped and the badge is reset through the normal
        // zero-count path.
        if (!IsOnlineConfigured()) { _online.Stop(); OnOnlineUpdated(0, null); return; }
        var url = _settings.Get("OnlineApiUrl", "").Trim();
        var token = _settings.Get("OnlineApiToken", "");
        // Poll interval in seconds, default 60; the decimal setting is truncated to int.
        var interval = (int)_settings.GetDecimal("OnlinePollSec", 60);
        _online.Start(url, token, interval);
        _ = LoadOnlineAvailabilityAsync();
    }


    private void StartOnlineEndOfDayTimer()
    {
        // Checks once per minute whether the end-of-day window has been reached.
        _onlineEndOfDayTimer.Interval = 60000;
        _onlineEndOfDayTimer.Tick -= OnlineEndOfDayTimerTick;
        _onlineEndOfDayTimer.Tick += OnlineEndOfDayTimerTick;
        _onlineEndOfDayTimer.Start();
    }

    private async void OnlineEndOfDayTimerTick(object? sender, EventArgs e)
    {
        // The busy flag blocks overlapping ticks while the awaited calls below are still running.
        if (_onlineEndOfDayBusy || !IsOnlineConfigured()) return;
        var now = DateTime.Now;
        // Only 23:55 to 23:59 passes. For example, 23:54 returns here while 23:57 continues.
        if (now.Hour != 23 || now.Minute < 55) return;
        var today = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // The stored invariant date makes the sweep run at most once per calendar day.
        if (_settings.Get("OnlineAutoDeliveredDate", "") == today) return;

        _onlineEndOfDayBusy = true;
        try
        {
            var statuses = new[] { "pending", "accepted", "preparing", "ready", "assigned_to_courier", "on_delivery" };
            var orders = new List<OnlineOrder>();
            foreach (var status in statuses)
            {
                // Each status is fetched separately, and a failed fetch is skipped so the others
                // still run.
                try { orders.AddRange(await _online.GetOrdersAsync(status)); } catch { }
            }
            // An order returned under several statuses is updated once; IDs of 0 or less are
            // skipped.
            foreach (var o in orders.GroupBy(o => o.Id).Select(g => g.First()).Where(o => o.Id > 0))
            {
                try { await _online.UpdateStatusAsync(o.Id, "delivered"); } catch { }
            }
            // The date is stored even if some updates failed, so they are not retried that day.
            _settings.Set("OnlineAutoDeliveredDate", today);
        }
        finally
        {
            _onlineEndOfDayBusy = false;
        }
    }

    /// <summary>
    /// Online polling counts as configured only when it is enabled and both URL and token are
    /// non-blank.
    /// </summary>
    private bool IsOnlineConfigured() =>
        _settings.GetBool("OnlineEnabled", false) &&
        !string.IsNullOrWhiteSpace(_settings.Get("OnlineApiUrl", "")) &&
        !string.IsNullOrWhiteSpace(_settings.Get("OnlineApiToken", ""));

    private bool IsReservationConfigured() =>
        _settings.GetBool("ReservationEnabled", false) &&
        !string.IsNullOrWhiteSpace(_settings.Get("ReservationApiUrl", "")) &&
        !string.IsNullOrWhiteSpace(_settings.Get("ReservationApiToken", ""));

    private void StartReservationsIfEnabled()
    {
        if (!IsReservationConfigured())
        {
            _reservations.Stop();
            OnReservationsUpdated(0, null);
            return;
        }

        var url = _settings.Get("ReservationApiUrl", "").Trim();
        var token = _settings.Get("ReservationApiToken", "");
        var interval = (int)_settings.GetDecimal("ReservationPollSec", 60);
        _reservations.Start(url, token, interval);
    }

    private void OnOnlineUpdated(int count, string? summary)
    {
        // Callbacks may come from a polling thread: once disposed they are ignored, otherwise they
        // are re-posted to the UI thread.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => OnOnlineUpdated(count, summary));
            return;
        }

        if (_onlineBadge is null) return;

        // Turning chat off drops any leftover chat summary and the chat tracking state.
        if (!IsOnlineChatEnabled() && !string.IsNullOrWhiteSpace(_onlineChatSummary))
        {
            _onlineChatSummary = "";
            _unseenChatOrders.Clear();
            _alertedChatUnread.Clear();
        }

        // With no open orders but pending chat, the badge still shows the chat text, pulses and
        // plays the sound.
        if (count <= 0)
        {
            if (!string.IsNullOrWhiteSpace(_onlineChatSummary))
            {
                _onlineBadge.Visible = true;
                _onlineBadge.Text = _onlineChatSummary;
                EnsureOnlinePulse();
                StartOnlineSound();
                return;
            }

            _onlinePulseTimer?.Stop();
            if (IsOnlineConfigured())
            {
                _onlineBadge.Visible = true;
                // The waiting text only replaces an empty or "0 Online…" badge, so other text
                // already on the badge stays.
                if (string.IsNullOrWhiteSpace(_onlineBadge.Text) || _onlineBadge.Text.StartsWith("0 Online", StringComparison.OrdinalIgnoreCase))
                    _onlineBadge.Text = "Online API · wartet...";
            }
            else
            {
                _onlineBadge.Visible = false;
                _onlineBadge.Text = L10n.T("OnlineOrders");
                _onlineBadge.BackColor = Color.FromArgb(34, 46, 68);
            }

            StopOnlineSound();
            return;
        }

        _onlineBadge.Visible = true;
        var text = string.IsNullOrWhiteSpace(summary)
            ? $"{count} Online Bestellung(en)"
            : $"{count} Online · {summary}";
        // Example: count 2, summary "Pizza" gives "2 Online · Pizza", followed by "  |  " and the
        // chat summary when one exists.
        _onlineBadge.Text = string.IsNullOrWhiteSpace(_onlineChatSummary) ? text : text + "  |  " + _onlineChatSummary;
        ApplyRoundedRegion(_onlineBadge, 14);
        EnsureOnlinePulse();
        StartOnlineSound();
    }

    private void OnOnlineOrdersFetched(IReadOnlyList<OnlineOrder> orders)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // The list is copied before marshalling to the UI thread.
            BeginInvoke(() => OnOnlineOrdersFetched(orders.ToList()));
            return;
        }

        // Every fetch is saved locally before the alert logic, including the first baseline fetch.
        _onlineRepo.SaveMany(orders);

        if (IsOnlineChatEnabled())
            TrackOnlineChatAlerts(orders);
        else
            ClearOnlineChatState();

        var pending = orders.Where(o => o.Status.Equals("pending", StringComparison.OrdinalIgnoreCase)).ToList();
        // First fetch: known pending orders are recorded as a baseline without any popup.
        if (!_onlinePendingSnapshotReady)
        {
            foreach (var order in pending)
                _knownOnlinePendingIds.Add(order.Id);
            _onlinePendingSnapshotReady = true;
            return;
        }

        // Example: known {5} and pending {5, 7} give newPending {7}; 7 is then added to the known
        // set.
        var newPending = pending.Where(order => !_knownOnlinePendingIds.Contains(order.Id)).ToList();
        foreach (var order in pending)
            _knownOnlinePendingIds.Add(order.Id);

        // The popup is on by default and can be turned off by setting.
        if (newPending.Count == 0 || !_settings.GetBool("OnlinePopupOnMainScreen", true))
            return;

        // Only the first new order is passed, together with the total count of new ones.
        ShowMainOnlineNewOrderAlert(newPending.Count, newPending.First());
    }


    private void OnReservationsUpdated(int count, string? summary)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => OnReservationsUpdated(count, summary));
            return;
        }

        if (_reservationBadge is null) return;

        // When the reservation API is not configured, the badge is hidden regardless of count.
        if (!IsReservationConfigured())
        {
            _reservationBadge.Visible = false;
            return;
        }

        _reservationBadge.Visible = true;
        if (count <= 0)
        {
            _reservationBadge.BackColor = Color.FromArgb(34, 46, 68);
            _reservationBadge.ForeColor = Color.White;
            _reservationBadge.Text = "Reservierung API · wartet...";
            ApplyRoundedRegion(_reservationBadge, 14);
            return;
        }

        _reservationBadge.BackColor = Theme.Warning;
        _reservationBadge.ForeColor = Color.White;
        _reservationBadge.Text = string.IsNullOrWhiteSpace(summary)
            ? $"{count} neue Reservierung(en)"
            : $"{count} Reservierung · {summary}";
        ApplyRoundedRegion(_reservationBadge, 14);
        // The sound plays on every update that reports one or more reservations.
        PlayOnlineSound();
    }

    private void OnReservationsConnectionChanged(bool ok, string info)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => OnReservationsConnectionChanged(ok, info));
            return;
        }

        if (_reservationBadge is null || !IsReservationConfigured()) return;

        _reservationBadge.Visible = true;
        _reservationBadge.BackColor = ok ? Theme.Success : Theme.Danger;
        _reservationBadge.ForeColor = Color.White;
        // Success shows the info text; an error shows the info shortened by Shorten to 32.
        _reservationBadge.Text = ok
            ? "Reservierung API OK · " + info
            : "Reservierung API Fehler · " + Shorten(info, 32);
        ApplyRoundedRegion(_reservationBadge, 14);
    }

    private void OnReservationsFetched(IReadOnlyList<Reservation> reservations)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(() => OnReservationsFetched(reservations.ToList()));
            return;
        }

        _reservationRepo.SaveMany(reservations);

        var pending = reservations.Where(r => r.Status.Equals("pending", StringComparison.OrdinalIgnoreCase)).ToList();
        if (!_reservationPendingSnapshotReady)
        {
            foreach (var reservation in pending)
                _knownReservationPendingIds.Add(reservation.Id);
            _reservationPendingSnapshotReady = true;
            return;
        }

        var newPending = pending.Where(reservation => !_knownReservationPendingIds.Contains(reservation.Id)).ToList();
        foreach (var reservation in pending)
            _knownReservationPendingIds.Add(reservation.Id);

        // No popup while the reservations form is already open.
        if (newPending.Count == 0 || !_settings.GetBool("ReservationPopupOnMainScreen", true) || ReservationsForm.IsOpen)
            return;

        var first = newPending.First();
        var message = $"Neue Reservierung eingegangen:\n\n{first.ReservationDate} {first.ReservationTime}\n{first.CustomerName}\n{first.PeopleCount} Person(en)\n\nReservierungen öffnen?";
        // Answering Yes opens the reservations view.
        if (MessageBox.Show(this, message, "Reservierungen", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            OpenReservations();
    }

    private void TrackOnlineChatAlerts(IReadOnlyList<OnlineOrder> orders)
    {
        if (!IsOnlineChatEnabled())
        {
            ClearOnlineChatState();
            return;
        }

        // First call stores unread counts as a baseline and builds the summary without playing a
        // sound.
        if (!_onlineUnreadSnapshotReady)
        {
            foreach (var order in orders.Where(o => o.Id > 0))
                _knownOnlineUnread[order.Id] = order.UnreadMessages;
            _onlineUnreadSnapshotReady = true;
            UpdateOnlineChatSummary();
            return;
        }

        // An order counts as new unread if it has messages, is not ignored, and is either unknown
        // or has a higher count. For example, 2 before and 3 now is included; 2 now is not. The
        // newest message comes first.
        var newUnread = orders
            .Where(o => o.Id > 0 && o.UnreadMessages > 0)
            .Where(o => !ShouldIgnoreOnlineChat(o))
            .Where(o => !_knownOnlineUnread.TryGetValue(o.Id, out var previous) || o.UnreadMessages > previous)
            .OrderByDescending(o => o.LastMessageAt)
            .ThenByDescending(o => o.CreatedAt)
            .ToList();

        // Counts are stored only after newUnread is computed, so the comparison above uses the
        // previous poll.
        foreach (var order in orders.Where(o => o.Id > 0))
        {
            _knownOnlineUnread[order.Id] = order.UnreadMessages;

            // Chats that are ignored or currently open in the orders form are removed from
            // tracking.
            if (ShouldIgnoreOnlineChat(order) || ModernPos.Forms.OnlineOrdersForm.ActiveChatOrderId == order.Id)
            {
                _unseenChatOrders.Remove(order.Id);
                _alertedChatUnread.Remove(order.Id);
                continue;
            }

            _unseenChatOrders[order.Id] = order;
        }

        UpdateOnlineChatSummary();

        // The sound is skipped while the online orders form is open.
        if (newUnread.Count > 0 && !ModernPos.Forms.OnlineOrdersForm.IsOpen)
            PlayOnlineSound();
    }
}
