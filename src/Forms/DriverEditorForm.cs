using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Forms;

/// <summary>
/// The drivers: add, rename, switch active and delete. Changed follows every change, so the caller
/// can refresh its driver choice.
/// </summary>
public sealed class DriverEditorForm : Form
{
    private readonly DriverRepository _repo;
    private readonly DataGridView _grid = ProductEditorForm.MakeGrid();
    private readonly TextBox _name = new() { Width = 320, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Theme.FontFamily, 11f), PlaceholderText = "Name des Fahrers..." };

    public List<Driver> Drivers { get; private set; } = [];
    public event Action? Changed;

    public DriverEditorForm(DriverRepository repo)
    {
        _repo = repo;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Active", HeaderText = "Aktiv", Width = 80 });
        // The chosen driver's name goes into the field, ready to be changed for Umbenennen.
        _grid.SelectionChanged += (_, _) => { if (Selected is { } d) _name.Text = d.Name; };

        var nameBar = new FlowLayoutPanel { BackColor = Color.White, Padding = new Padding(20, 12, 20, 8) };
        nameBar.Controls.Add(new Label { Text = "Name", AutoSize = true, ForeColor = Theme.TextDark, Margin = new Padding(0, 4, 10, 0) });
        nameBar.Controls.Add(_name);

        BackOfficeLayout.Build(this, L10n.T("Drivers"), new Size(760, 520), [(nameBar, 56), (_grid, 0)],
            ("Neu", Theme.Primary, () => Add(_name.Text)),
            ("Umbenennen", Theme.Info, () => { if (Selected is { } d) Rename(d, _name.Text); }),
            ("Aktiv an/aus", Theme.Primary, () => { if (Selected is { } d) SetActive(d, !d.Active); }),
            ("Loeschen", Theme.Danger, DeleteSelected));
        Reload();
    }

    private Driver? Selected => _grid.CurrentRow?.DataBoundItem as Driver;

    public void Add(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        _repo.Insert(new Driver { Name = name.Trim() });
        Reload(true);
    }

    public void Rename(Driver driver, string name)
    {
        // A name another driver has is refused, as Neu ignores it (the names are unique).
        if (string.IsNullOrWhiteSpace(name) || Drivers.Any(d => d.Id != driver.Id && d.Name == name.Trim())) return;
        driver.Name = name.Trim();
        _repo.Update(driver);
        Reload(true);
    }

    public void SetActive(Driver driver, bool active)
    {
        driver.Active = active;
        _repo.Update(driver);
        Reload(true);
    }

    public void Delete(Driver driver)
    {
        _repo.Delete(driver.Id);
        Reload(true);
    }

    private void DeleteSelected()
    {
        if (Selected is not { } d) return;
        if (MessageBox.Show(this, $"Fahrer '{d.Name}' wirklich loeschen?", "Loeschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Delete(d);
    }

    private void Reload(bool changed = false)
    {
        Drivers = _repo.GetAll();
        _grid.DataSource = Drivers;
        if (changed) Changed?.Invoke();
    }
}
