using System.Text;
using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Forms;

/// <summary>
/// The report of a date range (today at first): the paid orders with count, total, totals per mode
/// and the VAT contained per rate; cancelled orders apart and not counted; the open orders with a
/// button to mark them paid; the online orders and reservations of the range.
/// </summary>
public sealed class ReportsForm : Form
{
    private readonly OrderRepository _orders;
    private readonly OnlineOrderRepository _online;
    private readonly ReservationRepository _reservations;
    private readonly DateTimePicker _fromPicker = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", Width = 130 };
    private readonly DateTimePicker _toPicker = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", Width = 130 };
    private readonly Label _summary = new() { BackColor = Color.White, ForeColor = Theme.TextDark, Font = new Font(Theme.FontFamily, 10.5f), Padding = new Padding(14) };
    private readonly DataGridView _ordersGrid = BackOfficeLayout.OrderGrid();
    private readonly DataGridView _cancelledGrid = BackOfficeLayout.OrderGrid();
    private readonly DataGridView _onlineGrid = ProductEditorForm.MakeGrid();
    private readonly DataGridView _reservationGrid = ProductEditorForm.MakeGrid();
    private DateTime _from;
    private DateTime _to;

    /// <summary>Paid and not cancelled: the orders the sums count.</summary>
    public List<Order> Paid { get; private set; } = [];
    public List<Order> Cancelled { get; private set; } = [];
    public int OpenCount { get; private set; }
    public decimal Total { get; private set; }
    public Dictionary<OrderMode, decimal> TotalsByMode { get; private set; } = [];
    /// <summary>Per rate: the gross amount at that rate and the VAT it contains.</summary>
    public SortedDictionary<decimal, (decimal Gross, decimal Vat)> VatByRate { get; private set; } = [];
    public List<OnlineOrderReportRow> OnlineOrders { get; private set; } = [];
    public List<ReservationReportRow> Reservations { get; private set; } = [];

    public ReportsForm(OrderRepository orders, OnlineOrderRepository online, ReservationRepository reservations)
    {
        _orders = orders;
        _online = online;
        _reservations = reservations;

        var rangeBar = new FlowLayoutPanel { BackColor = Color.White, Padding = new Padding(20, 12, 20, 8) };
        rangeBar.Controls.AddRange([RangeLabel("Von"), _fromPicker, RangeLabel("Bis"), _toPicker]);

        _ordersGrid.Columns.Insert(0, new DataGridViewTextBoxColumn { DataPropertyName = "InvoiceNumber", HeaderText = "Rechnung", Width = 90 });
        _ordersGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsPaid", HeaderText = "Bezahlt", Width = 80 });
        _onlineGrid.AutoGenerateColumns = _reservationGrid.AutoGenerateColumns = true;
        var tabs = new TabControl { Font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold), Padding = new Point(18, 8) };
        foreach (var (title, grid) in new[] { ("Bestellungen", _ordersGrid), (L10n.T("Cancelled"), _cancelledGrid), (L10n.T("OnlineOrders"), _onlineGrid), ("Reservierungen", _reservationGrid) })
        {
            var page = new TabPage(title) { BackColor = Theme.CenterBg, Padding = new Padding(8) };
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
        }
        var body = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, BackColor = Theme.CenterBg, Margin = new Padding(0) };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _summary.Dock = tabs.Dock = DockStyle.Fill;
        body.Controls.Add(_summary, 0, 0);
        body.Controls.Add(tabs, 1, 0);

        BackOfficeLayout.Build(this, L10n.T("Reports"), new Size(1200, 720), [(rangeBar, 56), (body, 0)],
            ("Offene als bezahlt markieren", Theme.Success, MarkOpenPaidAsked));

        // The pickers name whole days, both included; the range passed on ends at the midnight after
        // Bis, exclusive like the repositories' ranges.
        _fromPicker.Value = _toPicker.Value = DateTime.Today;
        _fromPicker.ValueChanged += (_, _) => LoadRange(_fromPicker.Value.Date, _toPicker.Value.Date.AddDays(1));
        _toPicker.ValueChanged += (_, _) => LoadRange(_fromPicker.Value.Date, _toPicker.Value.Date.AddDays(1));
        LoadRange(DateTime.Today, DateTime.Today.AddDays(1));
    }

    /// <summary>Loads everything of [from, to) and shows it.</summary>
    public void LoadRange(DateTime from, DateTime to)
    {
        _from = from;
        _to = to;
        var all = _orders.GetBetween(from, to);
        Paid = all.Where(o => o.IsPaid && !o.IsCancelled).ToList();
        Cancelled = all.Where(o => o.IsCancelled).ToList();
        OpenCount = _orders.CountOpenBetween(from, to);
        Total = Paid.Sum(o => o.Total);
        TotalsByMode = Paid.GroupBy(o => o.Mode).ToDictionary(g => g.Key, g => g.Sum(o => o.Total));
        VatByRate = [];
        foreach (var order in Paid)
        {
            // Items carry their rate; delivery and discount carry none. The order's total, both
            // included, is spread over its rates in proportion to the item lines at each rate.
            var items = _orders.GetItems(order.Id);
            var lines = items.Sum(i => i.LineTotal);
            if (lines == 0) continue;
            foreach (var rate in items.GroupBy(i => i.TaxRate))
            {
                var gross = order.Total * rate.Sum(i => i.LineTotal) / lines;
                VatByRate.TryGetValue(rate.Key, out var sum);
                VatByRate[rate.Key] = (sum.Gross + gross, sum.Vat + gross * rate.Key / (100 + rate.Key));
            }
        }
        OnlineOrders = _online.GetBetween(from, to);
        Reservations = _reservations.GetBetween(from, to);

        _ordersGrid.DataSource = all.Where(o => !o.IsCancelled).ToList();
        _cancelledGrid.DataSource = Cancelled;
        _onlineGrid.DataSource = OnlineOrders;
        _reservationGrid.DataSource = Reservations;
        _summary.Text = SummaryText();
    }

    /// <summary>Marks the range's open orders paid (each takes its day's next invoice number) and reloads.</summary>
    public int MarkOpenPaid()
    {
        var count = _orders.MarkOpenPaidBetween(_from, _to);
        LoadRange(_from, _to);
        return count;
    }

    private void MarkOpenPaidAsked()
    {
        if (OpenCount == 0) return;
        if (MessageBox.Show(this, $"{OpenCount} offene Bestellung(en) als bezahlt markieren?", L10n.T("Reports"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        MarkOpenPaid();
    }

    private string SummaryText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{_from:dd.MM.yyyy} - {_to.AddDays(-1):dd.MM.yyyy}");
        sb.AppendLine();
        sb.AppendLine($"Bezahlt: {Paid.Count} Bestellung(en)");
        sb.AppendLine($"Total: CHF {Total:0.00}");
        foreach (var mode in TotalsByMode.OrderBy(m => m.Key))
            sb.AppendLine($"  {BackOfficeLayout.ModeLabel(mode.Key)}: CHF {mode.Value:0.00}");
        sb.AppendLine();
        foreach (var rate in VatByRate)
            sb.AppendLine($"MwSt. {rate.Key:0.0#} % von CHF {rate.Value.Gross:0.00}: CHF {rate.Value.Vat:0.00}");
        sb.AppendLine();
        sb.AppendLine($"{L10n.T("Cancelled")} (nicht gezaehlt): {Cancelled.Count} · CHF {Cancelled.Sum(o => o.Total):0.00}");
        sb.AppendLine($"Offen: {OpenCount}");
        sb.AppendLine();
        sb.AppendLine($"{L10n.T("OnlineOrders")}: {OnlineOrders.Count} · CHF {OnlineOrders.Sum(o => o.Total):0.00}");
        sb.AppendLine($"Reservierungen: {Reservations.Count}");
        return sb.ToString();
    }

    private static Label RangeLabel(string text) => new() { Text = text, AutoSize = true, ForeColor = Theme.TextDark, Margin = new Padding(0, 6, 10, 0) };
}
