using ModernPos.Models;

namespace ModernPos.Forms;

/// <summary>
/// The frame the back-office dialogs share, in the style of CustomerListForm: a title bar, the given
/// rows and a button bar, and the order columns of their grids.
/// </summary>
internal static class BackOfficeLayout
{
    /// <summary>
    /// Sets the dialog up and fills it: title, the rows (a height of 0 takes the rest), then the
    /// buttons from the left with Schliessen last.
    /// </summary>
    public static void Build(Form form, string title, Size size, (Control Control, int Height)[] rows, params (string Text, Color Back, Action Click)[] buttons)
    {
        FormChrome.ApplyDialog(form, title, size);

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = rows.Length + 2, ColumnCount = 1, BackColor = Theme.CenterBg, Margin = new Padding(0), Padding = new Padding(0) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        root.Controls.Add(FormChrome.DialogTitle(title), 0, 0);
        foreach (var (control, height) in rows)
        {
            root.RowStyles.Add(height > 0 ? new RowStyle(SizeType.Absolute, height) : new RowStyle(SizeType.Percent, 100));
            control.Dock = DockStyle.Fill;
            root.Controls.Add(control, 0, root.RowStyles.Count - 1);
        }

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
        foreach (var (text, back, click) in buttons)
        {
            var btn = ProductEditorForm.MakeButton(text, back, Color.White, 130);
            btn.AutoSize = true;
            btn.Click += (_, _) => click();
            bar.Controls.Add(btn);
        }
        var close = ProductEditorForm.MakeButton(L10n.T("Close"), Color.FromArgb(226, 232, 240), Theme.TextBody, 120);
        close.Click += (_, _) => form.Close();
        bar.Controls.Add(close);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        root.Controls.Add(bar, 0, rows.Length + 1);
        form.Controls.Add(root);
    }

    /// <summary>A grid of orders: number, time, mode, customer and total.</summary>
    public static DataGridView OrderGrid()
    {
        var grid = ProductEditorForm.MakeGrid();
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "OrderNumber", HeaderText = L10n.T("OrderNo"), Width = 80 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CreatedAt", HeaderText = L10n.T("Time"), Width = 150, DefaultCellStyle = new DataGridViewCellStyle { Format = "dd.MM.yyyy HH:mm" } });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Mode", HeaderText = L10n.T("Type"), Width = 120 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CustomerName", HeaderText = L10n.T("Customer"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Total", HeaderText = L10n.T("Total"), Width = 100, DefaultCellStyle = ProductEditorForm.MoneyCell() });
        grid.CellFormatting += (_, e) =>
        {
            if (e.Value is OrderMode mode) { e.Value = ModeLabel(mode); e.FormattingApplied = true; }
        };
        return grid;
    }

    /// <summary>The mode as the mode selector names it; TakeAway, the fallback, keeps its name.</summary>
    public static string ModeLabel(OrderMode mode) => L10n.T(mode == OrderMode.Delivery ? "Lieferung" : mode.ToString());
}
