/*
 * Drives the main form's communication strip: unread online-order chats, the online and
 * reservation availability switches, new-order sound and popup, and the incoming-call sources.
 * Chat orders in _unseenChatOrders are filtered by one rule and shown both as the badge text and
 * as chips, which RefreshCallList rebuilds together with the call entries. Availability is fetched
 * asynchronously and applied on the UI thread through BeginInvoke. Toggles ask before switching
 * off, block re-entry with a busy flag and change local state only after the service call
 * succeeds. One call source is picked from settings, and StartSelectedCallSource stops all three
 * sources before starting that one. Status callbacks from any thread are posted back to the UI
 * thread, where they update the LED.
 */
using ModernPos.Controls;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos;

public partial class MainForm : Form
{
    /// <summary>
    /// Lists up to four chats with a line for each, such as "#A123 (3)". The order number is used
    /// when present, otherwise the Id. Either one is cut to 12 characters by Shorten.
    /// </summary>
    void UpdateOnlineChatSummary()
    {
        // With chat switched off, all tracked chat state is dropped and the badge is left as it
        // is.
        if (!IsOnlineChatEnabled())
        {
            ClearOnlineChatState();
            return;
        }

        // The filter and order match RefreshCallList, so the badge and the chips name the same
        // chats in the same order: newest message first, then newest order. The chat open in
        // OnlineOrdersForm is skipped so it does not alert about itself.
        var chats = _unseenChatOrders.Values
            .Where(o => !ShouldIgnoreOnlineChat(o))
            .Where(o => OnlineOrdersForm.ActiveChatOrderId != o.Id)
            .OrderByDescending(o => o.LastMessageAt)
            .ThenByDescending(o => o.CreatedAt)
            .Take(4)
            .Select(o => $"#{Shorten(string.IsNullOrWhiteSpace(o.OrderNumber) ? o.Id.ToString() : o.OrderNumber, 12)} ({o.UnreadMessages})")
            .ToList();

        // An empty summary means nothing to show, and the early return below relies on this.
        _onlineChatSummary = chats.Count == 0
            ? ""
            : "Chat: " + string.Join(", ", chats);

        // Runs even when the summary is empty, so chips for chats that are now read or ignored
        // disappear.
        RefreshCallList();

        // With no summary the badge is neither hidden nor changed here, and the pulse is not
        // started.
        if (_onlineBadge == null || string.IsNullOrWhiteSpace(_onlineChatSummary)) return;
        _onlineBadge.Visible = true;
        _onlineBadge.Text = _onlineChatSummary;
        // While the pulse timer runs, OnOnlineConnectionChanged leaves the badge alone, so the
        // chat text stays visible.
        EnsureOnlinePulse();
    }

    void ShowPendingChatAlertIfNeeded(bool force)
    {
        // Keine Chat-Popups mehr: neue Textnachrichten landen nur als Chip in der Kommunikations-Leiste.
        UpdateOnlineChatSummary();
    }

    /// <summary>
    /// A chat is ignored if it has no unread messages, is closed, or its status is delivered or
    /// cancelled, compared case-insensitively. For example, status "Delivered" with 2 unread is
    /// ignored.
    /// </summary>
    static bool ShouldIgnoreOnlineChat(OnlineOrder order)
        => order.UnreadMessages <= 0
            || order.ChatClosed
            || order.Status.Equals("delivered", StringComparison.OrdinalIgnoreCase)
            || order.Status.Equals("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing setting counts as enabled.
    /// </summary>
    bool IsOnlineChatEnabled() => _settings.GetBool("OnlineChatEnabled", true);

    /// <summary>
    /// Empties both the unseen-order map and the alerted-unread map, then rebuilds the call list so
    /// chat chips vanish.
    /// </summary>
    void ClearOnlineChatState()
    {
        _onlineChatSummary = "";
        _unseenChatOrders.Clear();
        _alertedChatUnread.Clear();
        RefreshCallList();
    }

    void EnsureOnlinePulse()
    {
        // The timer is created once and reused. It flips the badge colour every 650 ms.
        _onlinePulseTimer ??= new System.Windows.Forms.Timer { Interval = 650 };
        // Removing the handler before adding it keeps exactly one subscription however often this
        // runs. With two handlers, each tick would flip the colour twice and cancel the flash.
        _onlinePulseTimer.Tick -= OnlinePulseTick;
        _onlinePulseTimer.Tick += OnlinePulseTick;
        _onlinePulseTimer.Start();
    }

    /// <summary>
    /// Called from the online service, possibly off the UI thread, so the call re-posts itself
    /// through BeginInvoke.
    /// </summary>
    void OnOnlineConnectionChanged(bool ok, string info)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => OnOnlineConnectionChanged(ok, info))); return; }
        // A running pulse means the badge shows chat alerts, and connection status must not
        // overwrite them.
        if (_onlineBadge == null || (_onlinePulseTimer?.Enabled ?? false)) return;
        if (!IsOnlineConfigured())
        {
            _onlineBadge.Visible = false;
            return;
        }
        _onlineBadge.Visible = true;
        _onlineBadge.BackColor = ok ? Theme.Success : Theme.Danger;
        _onlineBadge.ForeColor = Color.White;
        // Error text is cut to 32 characters, and line breaks become spaces.
        _onlineBadge.Text = ok ? $"Online API OK · {info}" : $"Online API Fehler · {Shorten(info, 32)}";
        ApplyRoundedRegion(_onlineBadge, 14);
    }

    /// <summary>
    /// Reads pickup and delivery availability. Not configured, or any exception, disables both
    /// switches. A null result leaves everything unchanged.
    /// </summary>
    async Task LoadOnlineAvailabilityAsync()
    {
        if (IsDisposed || !IsOnlineConfigured())
        {
            // BeginInvoke needs a window handle, so the call is skipped before the handle exists.
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => SetOnlineAvailabilityButtonsEnabled(false)));
            return;
        }

        try
        {
            var availability = await _online.GetAvailabilityAsync();
            // The form may have been disposed while awaiting, so this is checked again before
            // posting.
            if (availability == null || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                // The fields are written inside the posted action, so they change only on the UI
                // thread.
                _onlinePickupEnabled = availability.PickupEnabled;
                _onlineDeliveryEnabled = availability.DeliveryEnabled;
                SetOnlineAvailabilityButtonsEnabled(true);
                UpdateOnlineAvailabilityButtons();
            }));
        }
        catch
        {
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => SetOnlineAvailabilityButtonsEnabled(false)));
        }
    }

    /// <summary>
    /// Same pattern for reservations. The service returns a nullable flag, and null leaves the
    /// switch as it is.
    /// </summary>
    async Task LoadReservationAvailabilityAsync()
    {
        if (IsDisposed || !IsReservationConfigured())
        {
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => SetReservationAvailabilityButtonEnabled(false)));
            return;
        }

        try
        {
            var enabled = await _reservations.GetAvailabilityAsync();
            if (enabled == null || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                _reservationOnlineEnabled = enabled.Value;
                SetReservationAvailabilityButtonEnabled(true);
                UpdateReservationAvailabilityButton();
            }));
        }
        catch
        {
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(() => SetReservationAvailabilityButtonEnabled(false)));
        }
    }

    /// <summary>
    /// pickupCheck chooses which flag flips. With both on and pickupCheck true, pickup becomes
    /// false, delivery stays true, and the prompt names "Abholung".
    /// </summary>
    async Task ToggleOnlineAvailabilityAsync(bool pickupCheck)
    {
        // Drops repeat clicks while an update is in flight.
        if (_onlineAvailabilityBusy) return;
        var pickup = _onlinePickupEnabled;
        var delivery = _onlineDeliveryEnabled;
        if (pickupCheck) pickup = !pickup;
        else delivery = !delivery;

        // Only switching something off asks for confirmation. Switching on goes straight to the
        // service.
        var disablePickup = _onlinePickupEnabled && !pickup;
        var disableDelivery = _onlineDeliveryEnabled && !delivery;
        if (disablePickup || disableDelivery)
        {
            var which = disablePickup && disableDelivery ? "Abholung und Lieferung" : disablePickup ? "Abholung" : "Lieferung";
            var ask = MessageBox.Show(this,
                $"{which} wird online deaktiviert.\n\nTrotzdem ausschalten?",
                "Online-Bestellungen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ask != DialogResult.Yes)
            {
                // On cancel the switches are redrawn from the stored fields, which undo the visual
                // toggle.
                UpdateOnlineAvailabilityButtons();
                return;
            }
        }

        _onlineAvailabilityBusy = true;
        SetOnlineAvailabilityButtonsEnabled(false);
        try
        {
            // Fields change only after the service accepts the update. On failure they keep their
            // old values.
            await _online.UpdateAvailabilityAsync(pickup, delivery);
            _onlinePickupEnabled = pickup;
            _onlineDeliveryEnabled = delivery;
            UpdateOnlineAvailabilityButtons();
            ShowCartNotice($"Online: Abholung {(pickup ? "ein" : "aus")} · Lieferung {(delivery ? "ein" : "aus")}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Online API", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _onlineAvailabilityBusy = false;
            // Re-enabling follows the configuration. Because the helper redraws from the fields, a
            // failed update shows the previous state again.
            SetOnlineAvailabilityButtonsEnabled(IsOnlineConfigured());
        }
    }

    /// <summary>
    /// One-flag version of the online toggle, with the same confirm, busy and commit-after-success
    /// rules.
    /// </summary>
    async Task ToggleReservationAvailabilityAsync()
    {
        if (_reservationAvailabilityBusy) return;
        var next = !_reservationOnlineEnabled;
        if (_reservationOnlineEnabled && !next)
        {
            var ask = MessageBox.Show(this,
                "Online-Reservierung wird deaktiviert.\n\nTrotzdem ausschalten?",
                "Reservierungen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (ask != DialogResult.Yes)
            {
                UpdateReservationAvailabilityButton();
                return;
            }
        }

        _reservationAvailabilityBusy = true;
        SetReservationAvailabilityButtonEnabled(false);
        try
        {
            await _reservations.UpdateAvailabilityAsync(next);
            _reservationOnlineEnabled = next;
            UpdateReservationAvailabilityButton();
            ShowCartNotice($"Reservierung online: {(next ? "ein" : "aus")}");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Reservierung API", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _reservationAvailabilityBusy = false;
            SetReservationAvailabilityButtonEnabled(IsReservationConfigured());
        }
    }

    /// <summary>
    /// Also redraws the switches, so text and colours always match the fields.
    /// </summary>
    void SetOnlineAvailabilityButtonsEnabled(bool enabled)
    {
        if (_onlinePickupCheck != null) _onlinePickupCheck.Enabled = enabled;
        if (_onlineDeliveryCheck != null) _onlineDeliveryCheck.Enabled = enabled;
        UpdateOnlineAvailabilityButtons();
    }

    void SetReservationAvailabilityButtonEnabled(bool enabled)
    {
        if (_reservationActiveCheck != null)
        {
            // Visibility is re-evaluated from configuration on every call, independent of the
            // enabled flag.
            _reservationActiveCheck.Visible = IsReservationConfigured();
            _reservationActiveCheck.Enabled = enabled;
        }
        UpdateReservationAvailabilityButton();
    }

    void UpdateOnlineAvailabilityButtons()
    {
        UpdateOnlineAvailabilityCheck(_onlinePickupCheck, "Abholung", _onlinePickupEnabled);
        UpdateOnlineAvailabilityCheck(_onlineDeliveryCheck, "Lieferung", _onlineDeliveryEnabled);
    }

    void UpdateReservationAvailabilityButton()
    {
        if (_reservationActiveCheck == null) return;
        _reservationActiveCheck.Visible = IsReservationConfigured();
        // The visual handler is detached while Checked is set in code and colours are set directly
        // instead. Removing it first also prevents double subscription when it is re-attached.
        _reservationActiveCheck.CheckedChanged -= OnlineAvailabilityCheckVisualChanged;
        _reservationActiveCheck.Text = _reservationOnlineEnabled ? "Reservierung aktiv" : "Reservierung aus";
        _reservationActiveCheck.Checked = _reservationOnlineEnabled;
        _reservationActiveCheck.BackColor = _reservationOnlineEnabled ? Theme.Success : Theme.Danger;
        _reservationActiveCheck.ForeColor = Color.White;
        _reservationActiveCheck.CheckedChanged += OnlineAvailabilityCheckVisualChanged;
        ApplyRoundedRegion(_reservationActiveCheck, 10);
    }

    /// <summary>
    /// Static and null-tolerant, so it can run before the check boxes exist. For example, enabled
    /// false with "Lieferung" gives the text "Offline Lieferung" on the Danger colour.
    /// </summary>
    static void UpdateOnlineAvailabilityCheck(CheckBox? check, string text, bool enabled)
    {
        if (check == null) return;
        check.CheckedChanged -= OnlineAvailabilityCheckVisualChanged;
        check.Text = enabled ? $"Online {text}" : $"Offline {text}";
        check.Checked = enabled;
        check.BackColor = enabled ? Theme.Success : Theme.Danger;
        check.ForeColor = Color.White;
        check.CheckedChanged += OnlineAvailabilityCheckVisualChanged;
    }

    /// <summary>
    /// Runs on user clicks and recolours by the new Checked state only. The text updates later,
    /// when the stored state is redrawn.
    /// </summary>
    static void OnlineAvailabilityCheckVisualChanged(object? sender, EventArgs e)
    {
        if (sender is not CheckBox check) return;
        check.BackColor = check.Checked ? Theme.Success : Theme.Danger;
        check.ForeColor = Color.White;
        ApplyRoundedRegion(check, 10);
    }

    /// <summary>
    /// Alternates between the Warning and Danger colours on each tick. Invalidate forces the
    /// repaint.
    /// </summary>
    void OnlinePulseTick(object? s, EventArgs e)
    {
        if (_onlineBadge == null) return;
        _onlinePulseState = !_onlinePulseState;
        _onlineBadge.BackColor = _onlinePulseState ? Theme.Warning : Theme.Danger;
        _onlineBadge.Invalidate();
    }

    void StartOnlineSound()
    {
        if (!_settings.GetBool("OnlineSoundEnabled", true)) return;
        // Repeat seconds are truncated to an int and clamped to 2–600. A setting of 1 becomes 2000
        // ms, 900 becomes 600000 ms, and 2.9 becomes 2000 ms.
        var repeat = (int)_settings.GetDecimal("OnlineSoundRepeatSec", 10);
        repeat = Math.Clamp(repeat, 2, 600);
        // The interval is set before the Enabled check, so new settings also reach a timer that is
        // already running.
        _onlineSoundTimer.Interval = repeat * 1000;
        _onlineSoundTimer.Tick -= OnlineSoundTimerTick;
        _onlineSoundTimer.Tick += OnlineSoundTimerTick;
        // An already running timer is not replayed at once, so repeated starts do not stack extra
        // plays.
        if (_onlineSoundTimer.Enabled) return;
        PlayOnlineSound();
        _onlineSoundTimer.Start();
    }

    void StopOnlineSound() => _onlineSoundTimer.Stop();

    void OnlineSoundTimerTick(object? sender, EventArgs e) => PlayOnlineSound();

    /// <summary>
    /// Plays nothing without a sound device. The configured file is resolved through the catalog,
    /// and the system exclamation sound is used if that file is missing or playback throws.
    /// </summary>
    void PlayOnlineSound()
    {
        if (!OnlineSoundCatalog.DeviceAvailable) return;
        try
        {
            var file = OnlineSoundCatalog.Resolve(_settings.Get("OnlineSoundFile", OnlineSoundCatalog.DefaultFile));
            if (File.Exists(file))
            {
                using var player = new System.Media.SoundPlayer(file);
                player.Play();
                return;
            }

            System.Media.SystemSounds.Exclamation.Play();
        }
        catch
        {
            System.Media.SystemSounds.Exclamation.Play();
        }
    }

    /// <summary>
    /// Only one alert window at a time. The flag is reset when the window closes. Show is modeless,
    /// so the main form stays usable.
    /// </summary>
    void ShowMainOnlineNewOrderAlert(int count, OnlineOrder first)
    {
        if (_mainOnlineAlertOpen || IsDisposed) return;
        _mainOnlineAlertOpen = true;
        var box = new Form
        {
            Text = L10n.T("NewOnlineOrderTitle"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = true,
            MinimizeBox = false,
            ClientSize = new Size(430, 180),
            BackColor = Color.White,
            Font = new Font(Theme.FontFamily, 10f)
        };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1,
            Padding = new Padding(22), BackColor = Color.White
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        box.Controls.Add(layout);
        // A count of 1 uses the singular text, otherwise the formatted plural with the count.
        layout.Controls.Add(new Label
        {
            Text = count == 1 ? L10n.T("NewOrderArrived") : L10n.F("NewOrdersArrived", count),
            Dock = DockStyle.Fill,
            ForeColor = Theme.Danger,
            Font = new Font(Theme.FontFamilyBold, 16f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 0);
        // Only the first order is described. The total uses two decimals, so 42.5 shows as "CHF
        // 42.50".
        layout.Controls.Add(new Label
        {
            Text = $"{first.TypeLabel} · {first.CustomerName}\nCHF {first.FinalTotal:0.00}",
            Dock = DockStyle.Fill,
            ForeColor = Theme.TextBody,
            Font = new Font(Theme.FontFamilyBold, 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        }, 0, 1);
        var go = new Button
        {
            Text = L10n.T("GoToNewOrder"),
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Success,
            ForeColor = Color.White,
            Font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        go.FlatAppearance.BorderSize = 0;
        // Closing first fires FormClosed, which clears _mainOnlineAlertOpen before the order list
        // opens.
        go.Click += (_, _) =>
        {
            box.Close();
            OpenOnlineOrders();
        };
        layout.Controls.Add(go, 0, 2);
        box.FormClosed += (_, _) => _mainOnlineAlertOpen = false;
        box.Show(this);
    }

    void ShowMainOnlineChatAlert(OnlineOrder order)
    {
        OpenChatOrder(order);
    }

    /// <summary>
    /// Null becomes empty, CR and LF become spaces, and the value is trimmed, then cut to max
    /// characters plus "...". With max 12, "Bestellung 123456789" gives "Bestellung 1...".
    /// </summary>
    static string Shorten(string value, int max)
    {
        value ??= "";
        value = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= max ? value : value[..max] + "...";
    }

    /// <summary>
    /// An explicit CallSource setting wins, then the VoIP flag, then the CAPI flag, else FritzBox.
    /// An unrecognised CallSource value is returned as is.
    /// </summary>
    string GetCallSource()
    {
        var configured = _settings.Get("CallSource", "").Trim();
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        if (_settings.GetBool("VoipEnabled", false)) return "VoIP SIP";
        if (_settings.GetBool("CapiEnabled", false)) return "CAPI2";
        return "FritzBox Caller ID";
    }

    /// <summary>
    /// All three sources are stopped and their status reset to off, so the LED and status lines
    /// never show a stale connection.
    /// </summary>
    void StopCallSources()
    {
        _fritz.Stop();
        _voip.Stop();
        _capi.Stop();
        OnFritzStatus(false, "FritzBox · aus");
        OnVoipStatus(false, "VoIP · aus");
        OnCapiStatus(false, "CAPI2 · aus");
    }

    /// <summary>
    /// Stopping everything first keeps at most one source running. Any value other than VoIP or
    /// CAPI2 goes to the Fritz path.
    /// </summary>
    void StartSelectedCallSource()
    {
        StopCallSources();
        var source = GetCallSource();
        if (source.Equals("VoIP SIP", StringComparison.OrdinalIgnoreCase))
            StartVoipIfEnabled();
        else if (source.Equals("CAPI2", StringComparison.OrdinalIgnoreCase))
            StartCapiIfEnabled();
        else
            StartFritzIfEnabled();
    }

    void StartFritzIfEnabled()
    {
        // An unrecognised source reaches this method but is not the exact Fritz name, so it
        // reports "aus" instead of starting. A missing IP setting falls back to the default
        // address, while a blank one reports "IP fehlt".
        var fritzSelected = GetCallSource().Equals("FritzBox Caller ID", StringComparison.OrdinalIgnoreCase);
        var ip = _settings.Get("FritzBoxIp", "192.168.178.1").Trim();
        if (fritzSelected && !string.IsNullOrWhiteSpace(ip))
        {
            try { _fritz.Start(ip); }
            catch (Exception ex) { OnFritzStatus(false, "FritzBox · " + ex.Message); }
        }
        else OnFritzStatus(false, fritzSelected ? "FritzBox · IP fehlt" : "FritzBox · aus");
    }
    void StartVoipIfEnabled()
    {
        if (!GetCallSource().Equals("VoIP SIP", StringComparison.OrdinalIgnoreCase))
        { OnVoipStatus(false, "VoIP · aus"); return; }
        var host = _settings.Get("VoipRegistrar", "").Trim();
        // Falls back to the VoipSipUsername setting when VoipUsername is absent, and the password
        // does the same.
        var user = _settings.Get("VoipUsername", _settings.Get("VoipSipUsername", "")).Trim();
        var password = _settings.Get("VoipPassword", _settings.Get("VoipSipPassword", ""));
        var port = (int)_settings.GetDecimal("VoipProxyPort", 5060);
        // The registrar may include a port: "host:5070" gives host "host" and port 5070. A
        // non-numeric port keeps the configured one. Empty parts are dropped, so ":5070" leaves
        // host "5070" with the port unchanged.
        if (host.Contains(':'))
        {
            var parts = host.Split(':').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length >= 1) host = parts[0];
            if (parts.Length >= 2 && int.TryParse(parts[1], out var parsedPort)) port = parsedPort;
        }
        // The password is not trimmed, only checked for being blank.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
        { OnVoipStatus(false, "VoIP · Konto fehlt"); return; }
        try { _voip.Start(host, port, user, password); }
        catch (Exception ex) { OnVoipStatus(false, "VoIP · " + ex.Message); }
    }
    void StartCapiIfEnabled()
    {
        // Startet nur, wenn CAPI2 als Quelle gewählt ist.
        if (!GetCallSource().Equals("CAPI2", StringComparison.OrdinalIgnoreCase))
        { OnCapiStatus(false, "CAPI2 · aus"); return; }
        // Both paths are passed untrimmed, with no checks here.
        var path = _settings.Get("CapiBridgePath", "");
        var dll = _settings.Get("CapiDllPath", "");
        try { _capi.Start(path, dll); }
        catch (Exception ex) { OnCapiStatus(false, "CAPI2 · " + ex.Message); }
    }

    /// <summary>
    /// Source callbacks may come from worker threads. The flag and message are stored on the UI
    /// thread, then the LED is redrawn.
    /// </summary>
    void OnFritzStatus(bool connected, string msg)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => OnFritzStatus(connected, msg))); return; }
        _fritzOk = connected; _fritzMsg = msg; UpdateCallLed();
    }

    void OnVoipStatus(bool connected, string msg)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => OnVoipStatus(connected, msg))); return; }
        _voipOk = connected; _voipMsg = msg; UpdateCallLed();
    }

    void OnCapiStatus(bool connected, string msg)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => OnCapiStatus(connected, msg))); return; }
        _capiOk = connected; _capiMsg = msg; UpdateCallLed();
    }

    /// <summary>
    /// The LED shows only the selected source's state, and unrecognised sources use the Fritz
    /// state. The status lines of the sources that are not selected are dimmed.
    /// </summary>
    void UpdateCallLed()
    {
        if (_callLed == null) return;
        var source = GetCallSource();
        bool fritzSelected = source.Equals("FritzBox Caller ID", StringComparison.OrdinalIgnoreCase);
        bool voipSelected = source.Equals("VoIP SIP", StringComparison.OrdinalIgnoreCase);
        bool capiSelected = source.Equals("CAPI2", StringComparison.OrdinalIgnoreCase);
        bool selectedOk = voipSelected ? _voipOk : capiSelected ? _capiOk : _fritzOk;
        _callLed.BackColor = selectedOk ? Theme.Success : Theme.Danger;
        if (_fritzLine != null) { _fritzLine.Text = _fritzMsg; _fritzLine.ForeColor = fritzSelected ? Color.White : Theme.TextDim; }
        if (_voipLine != null)  { _voipLine.Text = _voipMsg;   _voipLine.ForeColor = voipSelected ? Color.White : Theme.TextDim; }
        if (_capiLine != null)  { _capiLine.Text = _capiMsg;   _capiLine.ForeColor = capiSelected ? Color.White : Theme.TextDim; }
    }

    // Eingehender Anruf: erscheint in der Anrufliste. Bei bekanntem Kunden markiert, bei Unbekanntem als "Neukunde".
    void OnIncomingCall(string caller, string source = "Anruf")
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => OnIncomingCall(caller, source))); return; }
        // No match means the caller is shown as "Neukunde".
        var cust = _custRepo.FindByPhone(caller);
        // Eine Rufnummer, die schon in der Liste steht und noch nicht bearbeitet wurde: nur auffrischen.
        var existing = _calls.FirstOrDefault(x => x.Phone == caller && x.Status == CallStatus.Neu);
        if (existing != null)
        {
            RefreshCallList();
            // A repeated ring of an open entry still raises the banner, but no duplicate entry is
            // added.
            ShowCallBanner(existing, cust == null ? $"📞 {caller} · Neukunde — klicken zum Übernehmen" : $"📞 {caller} · {cust.Name} — klicken zum Übernehmen");
            return;
        }

        var entry = new CallEntry { Phone = caller, Source = source, CustomerName = cust?.Name ?? "", Status = CallStatus.Neu };
        _calls.Insert(0, entry);            // zuletzt angekommen steht oben
        while (_calls.Count > 20) _calls.RemoveAt(_calls.Count - 1);
        RefreshCallList();
        ShowCallBanner(entry, cust == null ? $"📞 {caller} · Neukunde — klicken zum Übernehmen" : $"📞 {caller} · {cust.Name} — klicken zum Übernehmen");
    }

    // Baut die Chip-Zeile der Anrufliste neu auf (Chats und Anrufe).
    void RefreshCallList()
    {
        if (_callListPanel == null) return;
        // Controls.Clear does not dispose, so old chips are disposed first. ToArray is needed
        // because disposing removes controls from the collection during the loop.
        foreach (var c in _callListPanel.Controls.OfType<Control>().ToArray()) c.Dispose();
        _callListPanel.Controls.Clear();
        // Same filter and order as the badge summary, but without the limit of four.
        var pendingChats = _unseenChatOrders.Values
            .Where(o => !ShouldIgnoreOnlineChat(o))
            .Where(o => OnlineOrdersForm.ActiveChatOrderId != o.Id)
            .OrderByDescending(o => o.LastMessageAt)
            .ThenByDescending(o => o.CreatedAt)
            .ToList();
        foreach (var o in pendingChats) _callListPanel.Controls.Add(MakeChatChip(o));
        foreach (var entry in _calls)
        {
            var chip = new CallChip(entry);
            // Each chip's handler captures its own entry, because the foreach variable is fresh on
            // each iteration.
            chip.Activated += (_, _) => UseCallEntry(entry);
            _callListPanel.Controls.Add(chip);
        }
        bool hasAny = _calls.Count > 0 || pendingChats.Count > 0;
        // With no chats and no calls, the panel hides and the empty placeholder shows instead.
        _callListPanel.Visible = hasAny;
        if (_callListEmpty != null) _callListEmpty.Visible = !hasAny;
        RefreshHereChip();
    }

}
