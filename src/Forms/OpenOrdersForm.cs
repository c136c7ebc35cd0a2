using ModernPos.Data;
using ModernPos.Models;
using ModernPos.Printing;

namespace ModernPos.Forms;

/// <summary>
/// The unpaid orders of GetOpenOrders: Bezahlt gives one the day's next invoice number, Stornieren
/// cancels it and prints the kitchen's cancellation ticket, Loeschen removes it.
/// </summary>
public sealed class OpenOrdersForm : Form
{
    private readonly OrderRepository _orders;
    private readonly KitchenTicketPrinter _kitchen;
    private readonly DataGridView _grid = BackOfficeLayout.OrderGrid();

    public List<Order> Orders { get; private set; } = [];

    public OpenOrdersForm(OrderRepository orders, KitchenTicketPrinter kitchen)
    {
        _orders = orders;
        _kitchen = kitchen;
        BackOfficeLayout.Build(this, "Offene Bestellungen", new Size(860, 540), [(_grid, 0)],
            ("Bezahlt", Theme.Success, () => { if (Selected is { } o) Pay(o); }),
            ("Stornieren", Theme.Warning, CancelSelected),
            ("Loeschen", Theme.Danger, DeleteSelected),
            (L10n.T("Refresh"), Theme.Info, Reload));
        Reload();
    }

    private Order? Selected => _grid.CurrentRow?.DataBoundItem as Order;

    public void Pay(Order order)
    {
        _orders.MarkPaid(order.Id);
        Reload();
    }

    /// <summary>
    /// Marks the order cancelled, then prints the cancellation ticket of the full order; false with
    /// the printer's error when printing fails (the order stays cancelled).
    /// </summary>
    public bool Cancel(Order order, out string error)
    {
        _orders.MarkCancelled(order.Id);
        Reload();
        return _kitchen.PrintCancellation(_orders.GetById(order.Id)!, out error);
    }

    public void Delete(Order order)
    {
        _orders.Delete(order.Id);
        Reload();
    }

    private void CancelSelected()
    {
        if (Selected is not { } o) return;
        if (MessageBox.Show(this, L10n.F("RejectQuestion", o.OrderNumber), "Stornieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!Cancel(o, out var error))
            MessageBox.Show(this, L10n.T("KitchenPrintFailed") + " " + error, L10n.T("ErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void DeleteSelected()
    {
        if (Selected is not { } o) return;
        if (MessageBox.Show(this, $"Bestellung {o.OrderNumber} wirklich loeschen?", "Loeschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Delete(o);
    }

    private void Reload()
    {
        Orders = _orders.GetOpenOrders();
        _grid.DataSource = Orders;
    }
}
