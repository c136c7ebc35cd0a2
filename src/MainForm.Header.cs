/*
 * Builds the main window's top bar as a four-column table, keeps its clock running, and opens the
 * menu editor. BuildHeader creates the controls and stores them in fields such as _callLed, the
 * three source lines, the clock labels, _modeSelector, the badges, the checks and _callBanner.
 * Other parts of MainForm update those fields later. The small static factories give each kind of
 * control its look. StartClock fills the clock labels once a second. OpenMenuEditor shows the
 * editor as a modal dialog and then calls ReloadMenu, which redraws the menu through LoadProducts
 * and LoadExtras.
 */
using System.Globalization;
using ModernPos.Controls;
using ModernPos.Forms;
using ModernPos.Services;

namespace ModernPos;

public partial class MainForm : Form
{
    /// <summary>
    /// The top bar: call monitor with its LED and source lines, clock and date, mode selector with
    /// the licence text, and the online and reservation badges with their checks. The call banner
    /// lies over the badges while it shows.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Theme.HeaderBg,
            Margin = new Padding(0),
            Padding = new Padding(14, 8, 14, 8)
        };
        // The first three columns are fixed at 270, 170 and 330 pixels, and the fourth column
        // takes whatever width is left.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330f));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // Call monitor: title with LED, then one line per call source.
        var monitor = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HeaderBg };
        _callLed = new Panel { Size = new Size(12, 12), Location = new Point(0, 5), BackColor = Theme.Danger };
        // A radius of 6 on a 12-pixel square turns the LED into a round dot; the region is
        // computed from the current size, which is why Size is set in the initializer first.
        ApplyRoundedRegion(_callLed, 6);
        monitor.Controls.Add(_callLed);
        monitor.Controls.Add(HeaderLabel(L10n.T("CallMonitorLabel"), 20, 0, 9f, FontStyle.Bold, Theme.TextDim));
        // The three source lines start from the messages already held in _fritzMsg, _voipMsg and
        // _capiMsg, stacked 20 pixels apart below the title.
        _fritzLine = HeaderLabel(_fritzMsg, 0, 24, 9f, FontStyle.Regular, Theme.TextDim);
        _voipLine = HeaderLabel(_voipMsg, 0, 44, 9f, FontStyle.Regular, Theme.TextDim);
        _capiLine = HeaderLabel(_capiMsg, 0, 64, 9f, FontStyle.Regular, Theme.TextDim);
        monitor.Controls.AddRange([_fritzLine, _voipLine, _capiLine]);
        header.Controls.Add(monitor, 0, 0);
        // UpdateCallLed runs only after _callLed has been assigned and added above.
        UpdateCallLed();

        var clock = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HeaderBg };
        // Both labels start empty; StartClock writes the time and date into them.
        _clockLabel = HeaderLabel("", 0, 0, 24f, FontStyle.Bold, Color.White);
        _dateLabel = HeaderLabel("", 2, 50, 9.5f, FontStyle.Regular, Theme.TextDim);
        clock.Controls.AddRange([_clockLabel, _dateLabel]);
        header.Controls.Add(clock, 1, 0);

        var mode = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HeaderBg };
        // The segment order matters: the Till code casts SelectedIndex straight to OrderMode, so
        // these three captions must stay in the order of that enum's values.
        _modeSelector = new SegmentedControl(L10n.T("Lieferung"), L10n.T("Abholung"), L10n.T("Restaurant"))
        {
            Location = new Point(0, 4),
            Size = new Size(310, 44)
        };
        mode.Controls.Add(_modeSelector);
        // The licence label is not kept in a field; it shows the result of a single Check at the
        // moment the header is built.
        mode.Controls.Add(HeaderLabel(new AppLicenseManager(_settings).Check().Message, 2, 60, 9f, FontStyle.Bold, Theme.PrimaryPale));
        header.Controls.Add(mode, 2, 0);

        // Badges above, checks below, both from the right; the banner covers them while a call is
        // announced.
        var right = new Panel { Dock = DockStyle.Fill, BackColor = Theme.HeaderBg };
        // RightToLeft flow puts the first added control at the right edge; the badges row is
        // docked Top at 44 pixels and the checks fill the space below it.
        var badges = RightFlow(DockStyle.Top);
        var checks = RightFlow(DockStyle.Fill);
        _onlineBadge = BadgeLabel();
        _onlineBadge.Click += (_, _) => { if (IsOnlineConfigured()) OpenOnlineOrders(); };
        _onlinePickupCheck = AvailabilityCheck();
        // true toggles pickup and false toggles delivery; the returned task is discarded, so the
        // click handler does not wait for it.
        _onlinePickupCheck.Click += (_, _) => _ = ToggleOnlineAvailabilityAsync(true);
        _onlineDeliveryCheck = AvailabilityCheck();
        _onlineDeliveryCheck.Click += (_, _) => _ = ToggleOnlineAvailabilityAsync(false);
        // The checks belong to the badge: they show while online orders are configured.
        _onlineBadge.VisibleChanged += (_, _) => _onlinePickupCheck.Visible = _onlineDeliveryCheck.Visible = _onlineBadge.Visible;
        _reservationBadge = BadgeLabel();
        _reservationBadge.Click += (_, _) => { if (IsReservationConfigured()) OpenReservations(); };
        _reservationActiveCheck = AvailabilityCheck();
        _reservationActiveCheck.Click += (_, _) => _ = ToggleReservationAvailabilityAsync();
        // The online badge sits rightmost, with the reservation badge to its left.
        badges.Controls.AddRange([_onlineBadge, _reservationBadge]);
        checks.Controls.AddRange([_onlineDeliveryCheck, _onlinePickupCheck, _reservationActiveCheck]);
        // The availability toggles start disabled.
        SetOnlineAvailabilityButtonsEnabled(false);
        SetReservationAvailabilityButtonEnabled(false);

        _callBanner = new RoundedPanel { Dock = DockStyle.Fill, BackColor = Theme.Danger, Radius = 14, Visible = false, Cursor = Cursors.Hand };
        _callBannerText = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font(Theme.FontFamilyBold, 14f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand
        };
        // Both the banner and its label take the click, because the label fills the banner and
        // would otherwise swallow clicks.
        _callBanner.Click += (_, _) => UseCallBannerEntry();
        _callBannerText.Click += (_, _) => UseCallBannerEntry();
        _callBanner.Controls.Add(_callBannerText);
        // The checks are added before the badges, so the Fill-docked checks get only the space
        // left under the Top-docked badges.
        right.Controls.Add(checks);
        right.Controls.Add(badges);
        right.Controls.Add(_callBanner);
        header.Controls.Add(right, 3, 0);
        return header;
    }

    /// <summary>
    /// A bold style picks the bold font family, and any other style picks the regular one.
    /// </summary>
    private static Label HeaderLabel(string text, int x, int y, float size, FontStyle style, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(x, y),
        ForeColor = color,
        BackColor = Color.Transparent,
        Font = new Font(style == FontStyle.Bold ? Theme.FontFamilyBold : Theme.FontFamily, size, style)
    };

    /// <summary>
    /// The 44-pixel height only has an effect when the panel is docked Top.
    /// </summary>
    private static FlowLayoutPanel RightFlow(DockStyle dock) => new()
    {
        Dock = dock,
        Height = 44,
        FlowDirection = FlowDirection.RightToLeft,
        WrapContents = false,
        BackColor = Theme.HeaderBg
    };

    /// <summary>
    /// Badges start hidden.
    /// </summary>
    private static Label BadgeLabel() => new()
    {
        AutoSize = true,
        Visible = false,
        Margin = new Padding(6, 6, 0, 0),
        Padding = new Padding(8, 8, 8, 8),
        BackColor = Color.FromArgb(34, 46, 68),
        ForeColor = Color.White,
        Font = new Font(Theme.FontFamilyBold, 9.5f, FontStyle.Bold),
        Cursor = Cursors.Hand
    };

    private static CheckBox AvailabilityCheck()
    {
        // Appearance.Button draws the check box as a toggle button; it starts hidden.
        var check = new CheckBox
        {
            Appearance = Appearance.Button,
            Visible = false,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            Margin = new Padding(6, 6, 0, 0),
            Padding = new Padding(4, 2, 4, 2),
            Font = new Font(Theme.FontFamilyBold, 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        check.FlatAppearance.BorderSize = 0;
        return check;
    }

    private void StartClock()
    {
        // The de-CH culture gives German weekday names in the date line.
        var culture = CultureInfo.GetCultureInfo("de-CH");
        void Tick()
        {
            var now = DateTime.Now;
            // Each tick writes the time as, for example, "14:05:09"; a label that does not exist
            // yet is skipped.
            if (_clockLabel != null) _clockLabel.Text = now.ToString("HH:mm:ss", culture);
            if (_dateLabel != null) _dateLabel.Text = now.ToString("dddd, dd.MM.yyyy", culture);
        }
        // The first Tick runs immediately, so the labels are not empty for the first second.
        Tick();
        // A Windows Forms timer raises Tick on the UI thread, so the labels can be set directly.
        _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _clockTimer.Tick += (_, _) => Tick();
        _clockTimer.Start();
    }

    /// <summary>
    /// Clips the control to a rounded rectangle of its current size; call again after the size
    /// changes.
    /// </summary>
    private static void ApplyRoundedRegion(Control control, int radius)
    {
        // A zero or negative size leaves the region unchanged.
        if (control.Width <= 0 || control.Height <= 0) return;
        using var path = IconHelper.RoundedRect(new Rectangle(0, 0, control.Width, control.Height), radius);
        var old = control.Region;
        control.Region = new Region(path);
        // The old region is disposed only after the new one is in place.
        old?.Dispose();
    }

    /// <summary>
    /// Tabs 0 to 3 of the menu editor are products, categories, groups and extras.
    /// </summary>
    private void OpenProductEditor() => OpenMenuEditor(0);
    private void OpenCategoryEditor() => OpenMenuEditor(1);
    private void OpenGroupEditor() => OpenMenuEditor(2);
    private void OpenExtraEditor() => OpenMenuEditor(3);

    /// <summary>
    /// Opens the menu editor on the given tab and shows the changed menu afterwards.
    /// </summary>
    private void OpenMenuEditor(int tab)
    {
        using (var editor = new ProductEditorForm(_menuRepo, tab))
            editor.ShowDialog(this);
        // Runs after the dialog closes, whatever its result, so edits that were saved show on the
        // main screen.
        ReloadMenu();
    }

    /// <summary>
    /// Shows the stored menu on the main screen; a category that no longer exists gives way to the
    /// first one.
    /// </summary>
    private void ReloadMenu()
    {
        _categories = _menuRepo.GetCategories();
        // When the active category is gone, the first category takes over, or 0 when there are
        // none.
        if (!_categories.Any(c => c.Id == _activeCategoryId))
            _activeCategoryId = _categories.FirstOrDefault()?.Id ?? 0;
        LoadProducts();
        LoadExtras();
    }
}
