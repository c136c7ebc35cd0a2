using ModernPos.Models;

namespace ModernPos;

// Placeholders until the customers issue lands.
public partial class MainForm : Form
{
    private void ApplyCustomer(Customer customer) { }
    private void UpdateSaveButtonState() { }
    private void OpenCustomerList() { }
    private void WireCustomerFields(Button searchButton, Button clearButton) { }
}
