/*
 * Shows the stored customers in a searchable grid that works as a modal picker, and lets the user
 * delete, export and import them as CSV. Every change goes to the repository first, and Reload
 * then pulls the full list again and reapplies the search text, so the grid never edits data
 * itself. A row is handed back through Selected together with DialogResult.OK, either by
 * double-click or by the select button. Import works out the delimiter, header and column order
 * from the file itself, then saves one customer for each row that has a phone number.
 */
using System.Text;
using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Forms;

public sealed class CustomerListForm : Form
{
    private readonly CustomerRepository _repo;
    private readonly DataGridView _grid;
    private readonly TextBox _filter;
    /// <summary>
    /// Full list from the last Reload. ApplyFilter reads only from it, and the grid is bound either
    /// to this list itself or to a filtered copy of it.
    /// </summary>
    private List<Customer> _items;

    /// <summary>
    /// Stays null unless SelectAndClose ran while a customer row was current.
    /// </summary>
    public Customer? Selected { get; private set; }

    public CustomerListForm(CustomerRepository repo)
    {
        _repo = repo;
        Text = "Kundenliste";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        FormChrome.ApplyDialogButtons(this, true);
        ClientSize = new Size(860, 540);
        BackColor = Theme.CenterBg;
        Font = new Font(Theme.FontFamily, 10f);

        // EINZIGE TableLayoutPanel: Kopf | Suche | Tabelle | Buttons
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            BackColor = Theme.CenterBg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));   // Header
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));   // Suche
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // Tabelle
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));   // Buttons
        Controls.Add(root);

        // Zeile 0: Header
        root.Controls.Add(FormChrome.DialogTitle("Kunden"), 0, 0);

        // Zeile 1: Suche
        var searchPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20, 10, 20, 10) };
        _filter = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Theme.FontFamily, 11f), PlaceholderText = "Suchen (Name oder Telefon)..." };
        // Filtering runs on every keystroke against the in-memory list, with no repository call.
        _filter.TextChanged += (_, _) => ApplyFilter();
        searchPanel.Controls.Add(_filter);
        root.Controls.Add(searchPanel, 0, 1);

        // Zeile 2: Tabelle
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            AllowUserToAddRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            RowHeadersVisible = false,
            EnableHeadersVisualStyles = false,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(248, 250, 252),
                ForeColor = Theme.TextMuted,
                Font = new Font(Theme.FontFamilyBold, 9f, FontStyle.Bold),
                Padding = new Padding(6, 0, 6, 0)
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Padding = new Padding(6, 0, 6, 0),
                Font = new Font(Theme.FontFamily, 10f),
                ForeColor = Theme.TextDark,
                SelectionBackColor = Color.FromArgb(219, 234, 254),
                SelectionForeColor = Theme.TextDark
            },
            RowTemplate = { Height = 32 }
        };
        // DataPropertyName binds each column to the Customer property of that name.
        // AutoGenerateColumns is off, so Id and Note are not shown.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Phone", HeaderText = "Telefon", Width = 130 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Name", Width = 180 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Street", HeaderText = "Strasse", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Floor", HeaderText = "Stockwerk", Width = 95 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Zip", HeaderText = "PLZ", Width = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "City", HeaderText = "Ort", Width = 140 });
        _grid.DoubleClick += (_, _) => SelectAndClose();
        root.Controls.Add(_grid, 0, 2);

        // Zeile 3: Buttons
        var bottom = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 10, 16, 10) };
        var btnDelete = MakeBtn("Loeschen", Theme.Danger, Color.White, 110);
        btnDelete.Dock = DockStyle.Left;
        btnDelete.Click += (_, _) => DeleteSelected();
        var btnImport = MakeBtn("Import CSV", Theme.Info, Color.White, 120);
        btnImport.Dock = DockStyle.Left;
        btnImport.Margin = new Padding(8, 0, 0, 0);
        btnImport.Click += (_, _) => ImportCsv();
        var btnExport = MakeBtn("Export CSV", Theme.Primary, Color.White, 120);
        btnExport.Dock = DockStyle.Left;
        btnExport.Margin = new Padding(8, 0, 0, 0);
        btnExport.Click += (_, _) => ExportCsv();
        var btnClose = MakeBtn("Schliessen", Color.FromArgb(226, 232, 240), Theme.TextBody, 110);
        btnClose.Dock = DockStyle.Right;
        btnClose.Click += (_, _) => Close();
        var btnSelect = MakeBtn("Auswaehlen", Theme.Success, Color.White, 130);
        btnSelect.Dock = DockStyle.Right;
        btnSelect.Margin = new Padding(0, 0, 8, 0);
        btnSelect.Click += (_, _) => SelectAndClose();
        bottom.Controls.Add(btnClose);
        bottom.Controls.Add(btnSelect);
        bottom.Controls.Add(btnExport);
        bottom.Controls.Add(btnImport);
        bottom.Controls.Add(btnDelete);
        root.Controls.Add(bottom, 0, 3);

        _items = new List<Customer>();
        Reload();
    }

    private void Reload()
    {
        // Called at construction and again after delete and import, so the grid matches the
        // repository while the current filter text stays applied.
        _items = _repo.GetAll();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The query is lowercased once, and name, street, floor and city are lowercased too, so
        // matching ignores case; zip and note are not compared. For phone, spaces are removed on
        // both sides: the query "079 12" becomes "07912" and matches a stored "0791234". Null
        // fields count as "" so Contains is never called on null.
        var q = _filter.Text.Trim().ToLowerInvariant();
        var view = string.IsNullOrEmpty(q)
            ? _items
            : _items.Where(c =>
                (c.Name ?? "").ToLowerInvariant().Contains(q) ||
                (c.Street ?? "").ToLowerInvariant().Contains(q) ||
                (c.Floor ?? "").ToLowerInvariant().Contains(q) ||
                (c.City ?? "").ToLowerInvariant().Contains(q) ||
                (c.Phone ?? "").Replace(" ", "").Contains(q.Replace(" ", ""))).ToList();
        // With an empty query the grid binds the same _items list; otherwise it binds a new
        // filtered list.
        _grid.DataSource = view;
    }

    private void SelectAndClose()
    {
        // Does nothing when no row is current, for example on an empty grid, so the dialog stays
        // open.
        if (_grid.CurrentRow?.DataBoundItem is Customer c)
        {
            Selected = c;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void DeleteSelected()
    {
        // Acts only on the current row and only after a Yes. The row leaves the grid through
        // Reload, not by editing the bound list.
        if (_grid.CurrentRow?.DataBoundItem is not Customer c) { return; }
        if (MessageBox.Show(this, $"Kunde '{c.Name}' wirklich loeschen?", "Loeschen", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        _repo.Delete(c.Id);
        Reload();
    }

    private void ExportCsv()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Kunden exportieren",
            Filter = "CSV Datei (*.csv)|*.csv",
            FileName = $"IxroNor-Kunden-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }

        var sb = new StringBuilder();
        // These header names are all aliases HeaderMap knows after normalization, so an exported
        // file re-imports with its header detected and all seven columns mapped by name, Notiz
        // included.
        sb.AppendLine("Telefon;Name;Strasse;Stockwerk;PLZ;Ort;Notiz");
        // Writes every stored customer and ignores the current search filter.
        foreach (var c in _repo.GetAll())
        {
            sb.AppendLine(string.Join(";", Csv(c.Phone), Csv(c.Name), Csv(c.Street), Csv(c.Floor), Csv(c.Zip), Csv(c.City), Csv(c.Note)));
        }

        // UTF8Encoding(true) writes a byte order mark; NormalizeHeader strips a leading U+FEFF
        // from header names on import.
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        MessageBox.Show(this, "Kunden wurden exportiert.", "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ImportCsv()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Kunden importieren",
            Filter = "CSV Datei (*.csv)|*.csv|Text Datei (*.txt)|*.txt|Alle Dateien (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) { return; }

        if (MessageBox.Show(this, "Kunden aus dieser Datei importieren?\n\nGleiche Telefonnummern werden aktualisiert.", "Import CSV", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Blank lines are dropped before the first line is used to detect the delimiter and the
        // header. A quoted field may hold line breaks, as the export writes a note: a line that
        // leaves a quote open goes on with the next one.
        var lines = new List<string>();
        foreach (var line in File.ReadAllLines(dlg.FileName, Encoding.UTF8))
        {
            // The quote check runs before the blank test, so an empty line inside an open quoted
            // field is kept as part of that field. Example: the line "1";"first part has three
            // quotes, an odd count, so the next line part two" is appended after a newline, and
            // the joined line then has four.
            if (lines.Count > 0 && lines[^1].Count(ch => ch == '"') % 2 == 1) lines[^1] += Environment.NewLine + line;
            else if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
        }

        if (lines.Count == 0)
        {
            MessageBox.Show(this, "Die Datei ist leer.", "Import CSV", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Semicolon wins when the first line has at least as many semicolons as commas, so a tie,
        // including none of either, gives ';'. Example: Telefon,Name,Ort has 0 against 2, so ','
        // is used.
        char delimiter = lines[0].Count(ch => ch == ';') >= lines[0].Count(ch => ch == ',') ? ';' : ',';
        var headerLine = ParseCsvLine(lines[0], delimiter);
        var normalizedHeader = headerLine.Select(NormalizeHeader).ToList();
        // Only a telefon or phone column marks the first line as a header. A first line that has
        // just tel or nummer is read as data and mapped by position.
        bool hasHeader = normalizedHeader.Contains("telefon") || normalizedHeader.Contains("phone");
        // A header is mapped by column names. Without one, the fixed layout is chosen by the
        // column count of the first line.
        var columnMap = hasHeader ? HeaderMap(normalizedHeader) : NoHeaderMap(headerLine.Count);

        int imported = 0;
        int skipped = 0;

        foreach (var line in lines.Skip(hasHeader ? 1 : 0))
        {
            var cols = ParseCsvLine(line, delimiter);
            string phone = Get(cols, columnMap, "phone").Trim();
            // A row with a blank phone is counted as skipped and is not saved.
            if (string.IsNullOrWhiteSpace(phone))
            {
                skipped++;
                continue;
            }

            // Every field is trimmed. A field missing from the map, or a row too short for it,
            // gives an empty string through Get.
            _repo.Save(new Customer
            {
                Phone = phone,
                Name = Get(cols, columnMap, "name").Trim(),
                Street = Get(cols, columnMap, "street").Trim(),
                Floor = Get(cols, columnMap, "floor").Trim(),
                Zip = Get(cols, columnMap, "zip").Trim(),
                City = Get(cols, columnMap, "city").Trim(),
                Note = Get(cols, columnMap, "note").Trim()
            });
            imported++;
        }

        // Reloads once after all rows are saved, so the grid and the filter see the whole import.
        Reload();
        MessageBox.Show(this, $"{imported} Kunde(n) importiert.\n{skipped} Zeile(n) uebersprungen.", "Import CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static string Csv(string? value)
    {
        value ??= "";
        // Every value is quoted, and inner quotes are doubled: say "hi" becomes "say ""hi""".
        // Delimiters and line breaks in a note therefore stay inside one field. Null is written as
        // "".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Splits one logical line into fields. A quote toggles quoted mode, a doubled quote inside
    /// quotes gives one literal quote, and the delimiter splits only outside quotes. The last field
    /// is always added, so a; gives two fields and an empty line gives one empty field. Example:
    /// "x;""y""";z gives x;"y" and z.
    /// </summary>
    private static List<string> ParseCsvLine(string line, char delimiter)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];

            if (ch == '"')
            {
                // The bounds check lets a closing quote at the very end of the line toggle the
                // mode without reading past the line.
                if (inQuotes && i < line.Length - 1 && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == delimiter && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Maps each known field to the first column whose normalized name is one of its aliases.
    /// Unknown names and later duplicates are ignored. Example: Name;Tel;Ort;Tel gives name 0,
    /// phone 1, city 2.
    /// </summary>
    private static Dictionary<string, int> HeaderMap(List<string> header)
    {
        var map = new Dictionary<string, int>();

        for (int i = 0; i < header.Count; i++)
        {
            string key = header[i] switch
            {
                "telefon" or "tel" or "phone" or "nummer" => "phone",
                "kunde" or "name" or "kundenname" => "name",
                "strasse" or "adresse" or "street" => "street",
                "stock" or "etage" or "floor" or "stockwerk" => "floor",
                "plz" or "zip" => "zip",
                "ort" or "city" => "city",
                "notiz" or "note" or "bemerkung" => "note",
                _ => ""
            };

            if (!string.IsNullOrWhiteSpace(key) && !map.ContainsKey(key))
            {
                map[key] = i;
            }
        }

        return map;
    }

    /// <summary>
    /// Positional layout when there is no header. Seven or more columns put floor at 3. Fewer
    /// columns use a six-column layout with no floor, so zip is at 3 and every imported floor is
    /// empty.
    /// </summary>
    private static Dictionary<string, int> NoHeaderMap(int columnCount)
    {
        if (columnCount >= 7)
        {
            return new Dictionary<string, int>
            {
                ["phone"] = 0,
                ["name"] = 1,
                ["street"] = 2,
                ["floor"] = 3,
                ["zip"] = 4,
                ["city"] = 5,
                ["note"] = 6
            };
        }

        return new Dictionary<string, int>
        {
            ["phone"] = 0,
            ["name"] = 1,
            ["street"] = 2,
            ["zip"] = 3,
            ["city"] = 4,
            ["note"] = 5
        };
    }

    /// <summary>
    /// Lowercasing happens before the umlaut replacements, so Straße, STRASSE and strasse all
    /// become strasse, and an uppercase Ä ends up as ae.
    /// </summary>
    private static string NormalizeHeader(string value)
    {
        return value.Trim()
            .TrimStart('\uFEFF')
            .ToLowerInvariant()
            .Replace("ß", "ss")
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue");
    }

    /// <summary>
    /// Returns "" for a key that is not in the map or an index past the end of this row, so short
    /// rows never throw.
    /// </summary>
    private static string Get(List<string> columns, Dictionary<string, int> map, string key)
    {
        if (!map.TryGetValue(key, out int index)) { return ""; }
        if (index < 0 || index >= columns.Count) { return ""; }
        return columns[index];
    }

    /// <summary>
    /// Shared flat style only; each caller sets Dock, Margin and the Click handler.
    /// </summary>
    private static Button MakeBtn(string text, Color bg, Color fg, int width)
    {
        var btn = new Button { Text = text, Width = width, Height = 38, FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = fg, Font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold), Cursor = Cursors.Hand };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }
}
