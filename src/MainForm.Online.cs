namespace ModernPos;

// Placeholders until the online orders and reservations issues land.
public partial class MainForm : Form
{
    private void OpenOnlineOrders(long? orderId = null) { }
    private void OpenReservations() { }
}
