using ModernPos.Forms;

namespace ModernPos;

public partial class MainForm : Form
{
    private void OpenDriverEditor()
    {
        using var form = CreateDriverEditor();
        form.ShowDialog(this);
    }

    /// <summary>
    /// The drivers editor as the menu opens it: each change reloads the drivers, so the main
    /// screen's driver choice offers the active ones.
    /// </summary>
    private DriverEditorForm CreateDriverEditor()
    {
        var form = new DriverEditorForm(_drvRepo);
        form.Changed += () =>
        {
            _drivers = _drvRepo.GetAll();
            FillDriverCombo();
        };
        return form;
    }

    private void OpenOpenOrders()
    {
        using var form = CreateOpenOrders();
        form.ShowDialog(this);
    }

    private OpenOrdersForm CreateOpenOrders() => new(_ordRepo, _kitchenPrinter);

    private void OpenReports()
    {
        using var form = CreateReports();
        form.ShowDialog(this);
    }

    private ReportsForm CreateReports() => new(_ordRepo, _onlineRepo, _reservationRepo);
}
