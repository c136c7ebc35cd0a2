using ModernPos.Forms;

namespace ModernPos;

public partial class MainForm : Form
{
    private OnlineOrdersForm? _onlineOrdersForm;
    private ReservationsForm? _reservationsForm;

    /// <summary>
    /// Shows the online orders window (one, modeless, so chat chips and the popup stay usable)
    /// and loads the orders; with orderId that order and its chat are selected.
    /// </summary>
    private void OpenOnlineOrders(long? orderId = null)
    {
        if (_onlineOrdersForm is null || _onlineOrdersForm.IsDisposed)
        {
            _onlineOrdersForm = new OnlineOrdersForm(_online, _onlineRepo, _printer);
            _onlineOrdersForm.Show(this);
        }
        _onlineOrdersForm.Activate();
        _ = _onlineOrdersForm.ReloadAsync(orderId);
    }

    /// <summary>Shows the reservations window (one, modeless) and loads the reservations.</summary>
    private void OpenReservations()
    {
        if (_reservationsForm is null || _reservationsForm.IsDisposed)
        {
            _reservationsForm = new ReservationsForm(_reservations, _custRepo, _settings);
            _reservationsForm.Show(this);
        }
        _reservationsForm.Activate();
        _ = _reservationsForm.ReloadAsync();
    }
}
