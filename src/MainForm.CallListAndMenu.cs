/*
 * Builds the main window's menu bar, its three-row layout and the horizontal call-list strip, and
 * handles clicks on chat chips, call entries and the call banner. Picking a call marks the entry
 * as opened, fills the customer fields from the repository or clears them, and redraws the list
 * through RefreshCallList. The banner takes the same path through _callBannerEntry. A chat chip
 * resets the unread bookkeeping kept in three per-order collections before the online-orders view
 * opens. ShowCallBanner does nothing while the banner or its text label is still null.
 */
using ModernPos.Controls;
using ModernPos.Data;
using ModernPos.Models;
using ModernPos.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ModernPos;

public partial class MainForm : Form
{
    private Control MakeChatChip(OnlineOrder order)
    {
        // The header falls back to the numeric Id when OrderNumber is empty or whitespace, so an
        // order with OrderNumber "" and Id 17 shows "#17". The second line is the last message
        // passed through Shorten with a limit of 34.
        var text = $"💬 #{(string.IsNullOrWhiteSpace(order.OrderNumber) ? order.Id.ToString() : order.OrderNumber)} · {order.CustomerName}\n{Shorten(order.LastMessage, 34)}";
        var b = new Button
        {
            Text = text,
            Width = 280,
            Height = 52,
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(254, 226, 226),
            ForeColor = Color.FromArgb(153, 27, 27),
            Font = new Font(Theme.FontFamilyBold, 9.3f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0),
            Padding = new Padding(12, 0, 8, 0)
        };
        b.FlatAppearance.BorderColor = Theme.Danger;
        b.FlatAppearance.BorderSize = 1;
        // The handler captures this order object, so the chip always opens the order it was built
        // from and must be rebuilt to reflect newer data.
        b.Click += (_, _) => OpenChatOrder(order);
        return b;
    }

    private void OpenChatOrder(OnlineOrder order)
    {
        // The current unread count is stored as known and the order is dropped from both tracking
        // collections before the summary and call list are redrawn. The order view opens last and
        // receives this order's id.
        _knownOnlineUnread[order.Id] = order.UnreadMessages;
        _unseenChatOrders.Remove(order.Id);
        _alertedChatUnread.Remove(order.Id);
        UpdateOnlineChatSummary();
        RefreshCallList();
        OpenOnlineOrders(order.Id);
    }

    private void UseCallEntry(CallEntry entry)
    {
        _currentCall = entry;
        // The status is set before RefreshCallList runs, so the redrawn list already shows the
        // entry as opened.
        entry.Status = CallStatus.Geoeffnet;
        _phoneBox.Text = entry.Phone;
        // The lookup uses the caller's number as received. A match fills the form through
        // ApplyCustomer.
        var existing = _custRepo.FindByPhone(entry.Phone);
        if (existing != null)
        {
            ApplyCustomer(existing);
            // Bekannter Kunde: Liste zeigt direkt seinen echten Namen
            entry.CustomerName = existing.Name;
        }
        else
        {
            // For an unknown number, the address fields and the customer id are cleared so the
            // previous customer's data is not carried into this call. The phone box keeps the new
            // number, and the save button state is then re-evaluated against the cleared fields.
            _nameBox.Text = "";
            _streetBox.Text = "";
            _floorBox.Text = "";
            _zipBox.Text = "";
            _cityBox.Text = "";
            _currentCustomerId = null;
            UpdateSaveButtonState();
        }
        RefreshCallList();
        // This is a reference comparison, so the banner hides only when it shows this very entry
        // object. A banner for a different, newer call stays visible.
        if (ReferenceEquals(_callBannerEntry, entry) && _callBanner != null)
            _callBanner.Visible = false;
    }

    private void ShowCallBanner(CallEntry entry, string text)
    {
        if (_callBanner == null || _callBannerText == null) return;
        _callBannerEntry = entry;
        _callBannerText.Text = text;
        _callBanner.Visible = true;
        _callBanner.BringToFront();
        // The previous timer is stopped before it is replaced, so an older banner's timeout cannot
        // hide the new one early. For example, banners at 0 s and 5 s hide at 13 s, not at 8 s.
        _bannerTimer?.Stop();
        _bannerTimer = new System.Windows.Forms.Timer { Interval = 8000 };
        _bannerTimer.Tick += (_, _) =>
        {
            _bannerTimer?.Stop();
            if (_callBanner != null) _callBanner.Visible = false;
        };
        _bannerTimer.Start();
    }

    private void UseCallBannerEntry()
    {
        // The tick only hides the banner and never clears _callBannerEntry, so this still uses the
        // last bannered call after the banner has disappeared.
        if (_callBannerEntry == null) return;
        UseCallEntry(_callBannerEntry);
    }

    private void BuildUi()
    {
        var menu = BuildMenuStrip();
        MainMenuStrip = menu;
        Controls.Add(menu);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.WindowBg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Row heights are 104 px for the header and 80 px for the call strip, and the main grid
        // gets the remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildCallListStrip(), 0, 1);
        root.Controls.Add(BuildMainGrid(), 0, 2);
        Controls.Add(root);
        // In front of the menu, so the fill takes only the room below the menu bar.
        root.BringToFront();
    }

    private Control BuildCallListStrip()
    {
        // The 8 px top and 4 px bottom padding leave 68 px of the 80 px row for the rounded dark
        // panel.
        var root = new Panel { Dock = DockStyle.Fill, BackColor = Theme.WindowBg, Padding = new Padding(14, 8, 14, 4) };
        var panel = new RoundedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(20, 30, 48),
            Radius = 12,
            Padding = new Padding(0)
        };
        root.Controls.Add(panel);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // The title takes a fixed 170 px column, and the calls take all remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.Controls.Add(layout);

        var titleHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(18, 0, 0, 0)
        };
        var titleLbl = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font(Theme.FontFamilyBold, 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(30, 0, 0, 22),
            Text = L10n.T("CallList")
        };
        // The glyph is drawn at x 0 during Paint. The label's 30 px left padding keeps the text
        // clear of the 22 px icon, and its 22 px bottom padding lifts the text to sit level with
        // the icon drawn at half height minus 22.
        titleLbl.Paint += (s, e) => ModernPos.Controls.IconHelper.Draw(e.Graphics, "\uE717",
            0, titleLbl.Height / 2f - 22f, 22f, Theme.Primary);
        titleHost.Controls.Add(titleLbl);
        layout.Controls.Add(titleHost, 0, 0);

        // With WrapContents off and AutoScroll on, all entries stay on one row and scroll sideways
        // instead of growing the 80 px strip.
        _callListPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(8, 12, 12, 12),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            Margin = new Padding(0)
        };
        // Saemtliche Anrufe stehen ohne jegliches Drumrum (kein Border/Card,
        // kein Header-Box, kein RoundedPanel) direkt im dunklen Panel.
        _callListEmpty = new Label
        {
            Text = L10n.T("NoCalls"),
            Dock = DockStyle.Fill,
            ForeColor = Theme.TextDim,
            BackColor = Color.Transparent,
            Font = new Font(Theme.FontFamily, 9.5f, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 22)
        };
        // Both the list and the empty label fill the same host panel, so only one of them may be
        // visible at a time.
        var pad = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        pad.Controls.Add(_callListPanel);
        pad.Controls.Add(_callListEmpty);
        // The strip starts in its empty state; switching to the list is done elsewhere by toggling
        // these two Visible flags.
        _callListPanel.Visible = false;
        _callListEmpty.Visible = true;
        layout.Controls.Add(pad, 1, 0);

        return root;
    }

    private MenuStrip BuildMenuStrip()
    {
        var ms = new MenuStrip
        {
            Dock = DockStyle.Top,
            BackColor = Theme.HeaderDk,
            ForeColor = Color.White,
            Renderer = new DarkMenuRenderer(),
            // Explizite Kontrolle statt WinForms-Autosize: die urspruengliche
            // Unterkante der Menuleiste bleibt gesperrt, nur oben werden ein paar
            // Pixel Luft zugegeben, ohne Logo/Menue unten zu verschieben.
            Padding = new Padding(8, 4, 0, 4)
        };

        // Each Mi call takes a title and any number of (text, action) pairs, and each pair becomes
        // one dropdown entry.
        ms.Items.Add(Mi("📋 " + L10n.T("Settings"),
            (L10n.T("Settings"), OpenSettings),
            ("Datenbank-Pfad anzeigen", () => MessageBox.Show(this, _db.DatabasePath, "Datenbank"))));
        ms.Items.Add(Mi(L10n.T("Products"),
            (L10n.T("Products") + "...", OpenProductEditor),
            ("Kategorien verwalten...", OpenCategoryEditor),
            ("Gruppen verwalten...", OpenGroupEditor),
            (L10n.T("Extras") + "...", OpenExtraEditor)));
        ms.Items.Add(Mi("👥 " + L10n.T("Customers"), (L10n.T("Customers") + "...", OpenCustomerList)));
        ms.Items.Add(Mi("🚴 " + L10n.T("Drivers"), (L10n.T("Drivers") + "...", OpenDriverEditor)));
        ms.Items.Add(Mi("FritzBox / VoIP",
            ("FritzBox / VoIP / CAPI Einstellungen...", OpenTelephonySettings)));
        // These configuration checks run once, while the menu is built, so the online-orders and
        // reservation menus appear only if they were configured at that moment.
        if (IsOnlineConfigured())
            ms.Items.Add(Mi(L10n.T("OnlineOrders"), (L10n.T("OnlineOrders") + "...", () => OpenOnlineOrders())));
        if (IsReservationConfigured())
            ms.Items.Add(Mi("Reservierungen", ("Reservierungen...", () => OpenReservations())));
        ms.Items.Add(Mi("📊 " + L10n.T("Reports"),
            (L10n.T("Reports") + "...", OpenReports),
            ("Offene Bestellungen...", OpenOpenOrders)));
        ms.Items.Add(Mi("ℹ " + L10n.T("Help"),
            (L10n.T("Manual"), OpenUserManual),
            ("Über IxroNor", ShowAbout)));
        return ms;
    }

    private void OpenUserManual()
    {
        // The stored "Language" setting wins over the current L10n.Lang and is normalised before
        // the check, so " FR " becomes "fr" and the manual file name ends in _FR.pdf.
        var lang = _settings.Get("Language", L10n.Lang).Trim().ToLowerInvariant();
        // Only de, fr and en manuals exist; any other language falls back to de, e.g. "it" gives
        // IXRONOR_USER_MANUAL_DE.pdf.
        if (lang is not ("de" or "fr" or "en")) lang = "de";
        var fileName = "IXRONOR_USER_MANUAL_" + lang.ToUpperInvariant() + ".pdf";
        var path = Path.Combine(AppContext.BaseDirectory, "Docs", "UserManual", fileName);
        // The search order is the Docs folder under the base directory, then the project folder
        // three levels up, then the German manual under the base directory, and finally a warning.
        if (!File.Exists(path))
        {
            // Entwicklungsstart aus bin/Debug/net48:
            // drei Ordner nach oben liegt das Projektverzeichnis.
            path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "Docs", "UserManual", fileName));
        }
        if (!File.Exists(path))
        {
            // Fallback: deutsche Anleitung
            path = Path.Combine(AppContext.BaseDirectory, "Docs", "UserManual", "IXRONOR_USER_MANUAL_DE.pdf");
        }
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "Anleitung wurde nicht gefunden.", L10n.T("Help"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // UseShellExecute opens the PDF with the system's associated viewer; without it starting a
        // .pdf path fails. Mono cannot shell-execute a document, so on Linux xdg-open opens it.
        Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + path + "\"")
            : new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void ShowAbout()
    {
        MessageBox.Show(this,
            "IxroNor\n" +
            "Version 2.0.0\n\n" +
            "Evritia – BRILALIN Group GmbH\n" +
            "Musterstrasse 1\n" +
            "8000 Musterstadt\n" +
            "Schweiz\n\n" +
            "Evritia ist ein Schweizer Unternehmen mit Sitz in Musterstadt, spezialisiert auf " +
            "moderne und benutzerfreundliche Kassensysteme für Gastronomie, Einzelhandel und " +
            "Dienstleister.\n\n" +
            "Mit über 25 Jahren Erfahrung bietet Evritia einfache, sichere und gesetzeskonforme " +
            "POS-Lösungen. Wir begleiten Kunden von der Beratung über Installation und Einrichtung " +
            "bis zum laufenden Support.\n\n" +
            "Leistungen:\n" +
            "• Kassensysteme für Gastronomie\n" +
            "• POS-Systeme für Einzelhandel\n" +
            "• Backoffice und Reporting\n" +
            "• Installation, Schulung, Wartung und Support\n\n" +
            "Kontakt:\n" +
            "Telefon: +41 00 000 00 00\n" +
            "E-Mail: info@pos-vendor.example\n" +
            "Website: www.pos-vendor.example\n\n" +
            "Evritia steht für Qualität, Verlässlichkeit und persönlichen Service – made in " +
            "Switzerland.",
            "Über IxroNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private ToolStripMenuItem Mi(string title, params (string Text, Action Act)[] items)
    {
        // The top-level header is white and bold; its children are white in the default font.
        var m = new ToolStripMenuItem(title) { ForeColor = Color.White, Font = new Font(Theme.FontFamilyBold, 9.5f, FontStyle.Bold) };
        foreach (var (text, act) in items)
        {
            var it = new ToolStripMenuItem(text) { ForeColor = Color.White };
            // Each loop iteration deconstructs a fresh act, so every item's handler runs its own
            // action rather than the last one in the list.
            it.Click += (_, _) => act();
            m.DropDownItems.Add(it);
        }
        return m;
    }
}
