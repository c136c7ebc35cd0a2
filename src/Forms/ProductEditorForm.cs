using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Forms;

public sealed class ProductEditorForm : Form
{
    private readonly MenuRepository _repo;
    private readonly TabControl _tabs = new();
    private readonly DataGridView _productsGrid = MakeGrid();
    private readonly DataGridView _categoriesGrid = MakeGrid();
    private readonly DataGridView _groupsGrid = MakeGrid();
    private readonly DataGridView _extrasGrid = MakeGrid();
    private readonly ComboBox _productCategoryFilter = new();
    private readonly TextBox _productSearch = new();
    private readonly ComboBox _extraGroupFilter = new();
    private readonly TextBox _extraSearch = new();
    private readonly TextBox _categorySearch = new();
    private readonly TextBox _groupSearch = new();
    private List<Product> _products = [];
    private List<Category> _categories = [];
    private List<ExtraGroupInfo> _groups = [];
    private List<Extra> _extras = [];

    public ProductEditorForm(MenuRepository repo, int initialTab = 0)
    {
        _repo = repo;
        Text = "Produkte verwalten";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        FormChrome.ApplyDialogButtons(this, true);
        ClientSize = new Size(1160, 720);
        MinimumSize = new Size(1080, 660);
        BackColor = Theme.CenterBg;
        Font = new Font(Theme.FontFamily, 10f);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            BackColor = Theme.CenterBg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(content);

        var header = new Label
        {
            Text = "Produkte, Kategorien, Gruppen und Zusaetze",
            Dock = DockStyle.Fill,
            BackColor = Theme.HeaderBg,
            ForeColor = Color.White,
            Font = new Font(Theme.FontFamily, 16f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(22, 0, 0, 0)
        };
        content.Controls.Add(header, 0, 0);

        _tabs.Dock = DockStyle.Fill;
        _tabs.Font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold);
        _tabs.Padding = new Point(18, 8);
        _tabs.TabPages.Add(BuildProductsTab());
        _tabs.TabPages.Add(BuildCategoriesTab());
        _tabs.TabPages.Add(BuildGroupsTab());
        _tabs.TabPages.Add(BuildExtrasTab());
        content.Controls.Add(_tabs, 0, 1);

        // The grids are filled before the start tab is chosen; an initialTab outside the tab range
        // leaves the first tab selected.
        RefreshAll();
        if (initialTab >= 0 && initialTab < _tabs.TabPages.Count)
        {
            _tabs.SelectedIndex = initialTab;
        }
    }

    private TabPage BuildProductsTab()
    {
        // The hidden column is named "Id" because SelectedId and RestoreSelection look cells up by
        // that name.
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", DataPropertyName = "Id", Visible = false });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Code", HeaderText = "Nr.", Width = 82, MinimumWidth = 70 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Produkt", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 210f, MinimumWidth = 260 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CategoryName", HeaderText = "Kategorie", Width = 145, MinimumWidth = 120 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Delivery", HeaderText = "Lieferung", Width = 86, DefaultCellStyle = MoneyCell() });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Pickup", HeaderText = "Abholung", Width = 86, DefaultCellStyle = MoneyCell() });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Restaurant", HeaderText = "Restaurant", Width = 92, DefaultCellStyle = MoneyCell() });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TaxRate", HeaderText = "MwSt.", Width = 66, DefaultCellStyle = MoneyCell() });
        _productsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "Alcohol", HeaderText = "Alk.", Width = 58 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ExtraSelectionMode", HeaderText = "Zusatz", Width = 88 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ColorHex", HeaderText = "Farbe", Width = 86 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TextColorHex", HeaderText = "Textfarbe", Width = 92 });
        _productsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "Sort", Width = 68 });
        return BuildTab("Produkte", _productsGrid, BuildProductFilterBar(),
            ("Neu", () => EditProduct(null)),
            ("Bearbeiten", EditSelectedProduct),
            ("Hoch", () => MoveSelectedProduct(-1)),
            ("Runter", () => MoveSelectedProduct(1)),
            ("Loeschen", DeleteSelectedProduct));
    }

    private TabPage BuildCategoriesTab()
    {
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", DataPropertyName = "Id", Visible = false });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Kategorie", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Icon", HeaderText = "Icon", Width = 120 });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "Reihenfolge", Width = 120 });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ColorHex", HeaderText = "Farbe", Width = 86 });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TextColorHex", HeaderText = "Textfarbe", Width = 92 });
        _categoriesGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "Aktiv", Width = 80 });
        _categoriesGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "KitchenPrintEnabled", HeaderText = "Kueche", Width = 80 });
        _categoriesGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "KitchenPrinterName", HeaderText = "Kuechendrucker", Width = 180 });
        return BuildTab("Kategorien", _categoriesGrid, BuildSearchBar(_categorySearch, "Kategorie suchen..."),
            ("Neu", () => EditCategory(null)),
            ("Bearbeiten", EditSelectedCategory),
            ("Hoch", () => MoveSelectedCategory(-1)),
            ("Runter", () => MoveSelectedCategory(1)),
            ("Loeschen", DeleteSelectedCategory));
    }

    private TabPage BuildGroupsTab()
    {
        _groupsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", DataPropertyName = "Id", Visible = false });
        _groupsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Gruppe", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _groupsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "Reihenfolge", Width = 120 });
        _groupsGrid.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "IsActive", HeaderText = "Aktiv", Width = 80 });
        return BuildTab("Gruppen", _groupsGrid, BuildSearchBar(_groupSearch, "Gruppe suchen..."),
            ("Neu", () => EditGroup(null)),
            ("Bearbeiten", EditSelectedGroup),
            ("Hoch", () => MoveSelectedGroup(-1)),
            ("Runter", () => MoveSelectedGroup(1)),
            ("Loeschen", DeleteSelectedGroup));
    }

    private TabPage BuildExtrasTab()
    {
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", DataPropertyName = "Id", Visible = false });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Group", HeaderText = "Gruppe", Width = 130 });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Code", HeaderText = "Code", Width = 90 });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Name", HeaderText = "Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Price", HeaderText = "Preis", Width = 95, DefaultCellStyle = MoneyCell() });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "ColorHex", HeaderText = "Farbe", Width = 86 });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "TextColorHex", HeaderText = "Textfarbe", Width = 92 });
        _extrasGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "SortOrder", HeaderText = "Reihenfolge", Width = 95 });
        return BuildTab("Zusaetze", _extrasGrid, BuildExtraFilterBar(),
            ("Neu", () => EditExtra(null)),
            ("Bearbeiten", EditSelectedExtra),
            ("Hoch", () => MoveSelectedExtra(-1)),
            ("Runter", () => MoveSelectedExtra(1)),
            ("Loeschen", DeleteSelectedExtra));
    }

    /// <summary>
    /// Builds one tab with three rows: the filter bar at 48 pixels, the grid filling the rest, and
    /// the button bar at 62 pixels; a close button is always appended after the given buttons.
    /// </summary>
    private TabPage BuildTab(string title, DataGridView grid, Control filterBar, params (string Text, Action Click)[] buttons)
    {
        var page = new TabPage(title) { BackColor = Theme.CenterBg, Padding = new Padding(14) };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            BackColor = Theme.CenterBg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        page.Controls.Add(layout);

        var buttonsPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.White,
            Padding = new Padding(14, 10, 14, 10)
        };
        foreach (var button in buttons)
        {
            // Button colour and width are chosen by the button text: "Loeschen" gets the danger
            // colour, "Bearbeiten" the info colour and a width of 135, all others the primary
            // colour and 110.
            var btn = MakeButton(button.Text,
                button.Text == "Loeschen" ? Theme.Danger : button.Text == "Bearbeiten" ? Theme.Info : Theme.Primary,
                Color.White, button.Text == "Bearbeiten" ? 135 : 110);
            btn.Click += (_, _) => button.Click();
            buttonsPanel.Controls.Add(btn);
        }
        var close = MakeButton("Schliessen", Color.FromArgb(226, 232, 240), Theme.TextBody, 120);
        // Closing from any tab closes the whole form.
        close.Click += (_, _) => page.FindForm()?.Close();
        buttonsPanel.Controls.Add(close);

        layout.Controls.Add(filterBar, 0, 0);
        layout.Controls.Add(grid, 0, 1);
        layout.Controls.Add(buttonsPanel, 0, 2);
        return page;
    }

    private Control BuildProductFilterBar()
    {
        var bar = FilterBar();
        bar.Controls.Add(FilterLabel("Kategorie"));
        ConfigureFilterCombo(_productCategoryFilter);
        _productCategoryFilter.Width = 240;
        _productCategoryFilter.SelectedIndexChanged += (_, _) => RefreshProductGrid();
        bar.Controls.Add(_productCategoryFilter);
        bar.Controls.Add(FilterLabel("Suchen"));
        ConfigureSearch(_productSearch, "Produkt suchen...");
        _productSearch.TextChanged += (_, _) => RefreshProductGrid();
        bar.Controls.Add(_productSearch);
        return bar;
    }

    private Control BuildExtraFilterBar()
    {
        var bar = FilterBar();
        bar.Controls.Add(FilterLabel("Gruppe"));
        ConfigureFilterCombo(_extraGroupFilter);
        _extraGroupFilter.Width = 220;
        _extraGroupFilter.SelectedIndexChanged += (_, _) => RefreshExtraGrid();
        bar.Controls.Add(_extraGroupFilter);
        bar.Controls.Add(FilterLabel("Suchen"));
        ConfigureSearch(_extraSearch, "Zusatz suchen...");
        _extraSearch.TextChanged += (_, _) => RefreshExtraGrid();
        bar.Controls.Add(_extraSearch);
        return bar;
    }

    private Control BuildSearchBar(TextBox search, string placeholder)
    {
        var bar = FilterBar();
        bar.Controls.Add(FilterLabel("Suchen"));
        ConfigureSearch(search, placeholder);
        // Category and group searches refresh all four grids, not only their own.
        search.TextChanged += (_, _) => RefreshAllGrids();
        bar.Controls.Add(search);
        return bar;
    }

    private static FlowLayoutPanel FilterBar() => new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        BackColor = Color.White,
        Padding = new Padding(14, 8, 14, 6)
    };

    private static Label FilterLabel(string text) => new()
    {
        Text = text,
        Width = 80,
        Height = 30,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Theme.TextBody,
        Font = new Font(Theme.FontFamilyBold, 9f, FontStyle.Bold),
        Margin = new Padding(0, 0, 6, 0)
    };

    private static void ConfigureSearch(TextBox box, string placeholder)
    {
        box.Width = 320;
        box.Height = 30;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.PlaceholderText = placeholder;
        box.Margin = new Padding(0, 0, 12, 0);
    }

    private static void ConfigureFilterCombo(ComboBox combo)
    {
        combo.Height = 30;
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.Margin = new Padding(0, 0, 18, 0);
    }

    /// <summary>
    /// Columns are not generated automatically, so only the declared columns appear and each
    /// DataPropertyName must match a property of the row records. Grids are read-only with single
    /// full-row selection; edits go through the dialogs.
    /// </summary>
    internal static DataGridView MakeGrid() => new()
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
        ColumnHeadersHeight = 34,
        RowTemplate = { Height = 32 },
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
        }
    };

    /// <summary>
    /// Two decimals, right-aligned; also used for the tax rate column.
    /// </summary>
    private static DataGridViewCellStyle MoneyCell() => new()
    {
        Format = "0.00",
        Alignment = DataGridViewContentAlignment.MiddleRight
    };

    private void RefreshAll()
    {
        // All four lists are reloaded first, then the filter combos, then the grids, because the
        // grid refreshes read the current combo selection.
        _categories = _repo.GetCategories();
        _groups = _repo.GetExtraGroups();
        _products = _repo.GetProducts();
        _extras = _repo.GetExtras();
        ReloadFilterCombos();
        RefreshAllGrids();
    }

    /// <summary>
    /// Rebuilds both filter combos from the freshly loaded lists while keeping the current choice
    /// where it still exists.
    /// </summary>
    private void ReloadFilterCombos()
    {
        // Kategorie-Filter der Produkte
        int currentCategory = (_productCategoryFilter.SelectedItem as FilterItem)?.Id ?? 0;
        // ProductCategoryFilterChanged is detached while the items are cleared and rebuilt, and
        // reattached only after the selection has been restored.
        _productCategoryFilter.SelectedIndexChanged -= ProductCategoryFilterChanged;
        _productCategoryFilter.Items.Clear();
        _productCategoryFilter.Items.Add(new FilterItem(0, "Alle Kategorien"));
        foreach (var category in _categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
        {
            _productCategoryFilter.Items.Add(new FilterItem(category.Id, category.Name));
        }
        _productCategoryFilter.DisplayMember = "Name";
        _productCategoryFilter.ValueMember = "Id";
        // If the previously chosen category no longer exists, FindIndex returns -1 and Math.Max
        // falls back to index 0, "Alle Kategorien"; otherwise the filter keeps the same category
        // Id across reloads.
        _productCategoryFilter.SelectedIndex = Math.Max(0,
            _productCategoryFilter.Items.Cast<FilterItem>().ToList().FindIndex(x => x.Id == currentCategory));
        _productCategoryFilter.SelectedIndexChanged += ProductCategoryFilterChanged;

        // Gruppen-Filter der Zusaetze
        string currentGroup = (_extraGroupFilter.SelectedItem as FilterTextItem)?.Name ?? "";
        _extraGroupFilter.SelectedIndexChanged -= ExtraGroupFilterChanged;
        _extraGroupFilter.Items.Clear();
        _extraGroupFilter.Items.Add(new FilterTextItem("Alle Gruppen"));
        foreach (var group in _groups.OrderBy(g => g.SortOrder).ThenBy(g => g.Name))
        {
            _extraGroupFilter.Items.Add(new FilterTextItem(group.Name));
        }
        _extraGroupFilter.DisplayMember = "Name";
        int groupIndex = _extraGroupFilter.Items.Cast<FilterTextItem>().ToList()
            .FindIndex(x => string.Equals(x.Name, currentGroup, StringComparison.OrdinalIgnoreCase));
        _extraGroupFilter.SelectedIndex = Math.Max(0, groupIndex);
        _extraGroupFilter.SelectedIndexChanged += ExtraGroupFilterChanged;
    }

    private void ProductCategoryFilterChanged(object? sender, EventArgs e) => RefreshProductGrid();
    private void ExtraGroupFilterChanged(object? sender, EventArgs e) => RefreshExtraGrid();

    private void RefreshAllGrids()
    {
        RefreshProductGrid();
        RefreshCategoryGrid();
        RefreshGroupGrid();
        RefreshExtraGrid();
    }

    /// <summary>
    /// The selected product Id is read before the data source is replaced, so the same row can be
    /// selected again afterwards.
    /// </summary>
    private void RefreshProductGrid()
    {
        int selectedProductId = SelectedId(_productsGrid);
        int categoryId = (_productCategoryFilter.SelectedItem as FilterItem)?.Id ?? 0;
        string query = _productSearch.Text.Trim();
        var rows = _products
            .Where(p => categoryId == 0 || p.CategoryId == categoryId)
            .Where(p => Matches(query, p.Code, p.Name, _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? ""))
            .OrderBy(p => p.CategoryId)
            .ThenBy(p => p.SortOrder)
            .ThenBy(p => p.Name)
            .Select(p => new ProductRow(
                p.Id,
                p.Code,
                p.Name,
                _categories.FirstOrDefault(c => c.Id == p.CategoryId)?.Name ?? "",
                p.PriceDelivery > 0m ? p.PriceDelivery : p.Price,
                p.PricePickup > 0m ? p.PricePickup : p.Price,
                p.PriceRestaurant > 0m ? p.PriceRestaurant : p.Price,
                p.TaxRate,
                p.IsAlcohol,
                p.ExtraSelectionMode,
                p.ColorHex,
                p.TextColorHex,
                p.SortOrder))
            .ToList();
        _productsGrid.DataSource = rows;
        RestoreSelection(_productsGrid, selectedProductId);
    }

    private void RefreshCategoryGrid()
    {
        int selectedCategoryId = SelectedId(_categoriesGrid);
        string query = _categorySearch.Text.Trim();
        var rows = _categories
            .Where(c => Matches(query, c.Name, c.Icon))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .Select(c => new CategoryRow(c.Id, c.Name, c.Icon, c.SortOrder, c.ColorHex, c.TextColorHex, c.IsActive, c.KitchenPrintEnabled, c.KitchenPrinterName))
            .ToList();
        _categoriesGrid.DataSource = rows;
        RestoreSelection(_categoriesGrid, selectedCategoryId);
    }

    private void RefreshGroupGrid()
    {
        int selectedGroupId = SelectedId(_groupsGrid);
        string query = _groupSearch.Text.Trim();
        var rows = _groups
            .Where(g => Matches(query, g.Name))
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.Name)
            .Select(g => new GroupRow(g.Id, g.Name, g.SortOrder, g.IsActive))
            .ToList();
        _groupsGrid.DataSource = rows;
        RestoreSelection(_groupsGrid, selectedGroupId);
    }

    private void RefreshExtraGrid()
    {
        int selectedExtraId = SelectedId(_extrasGrid);
        string group = (_extraGroupFilter.SelectedItem as FilterTextItem)?.Name ?? "";
        string query = _extraSearch.Text.Trim();
        var rows = _extras
            .Where(e => group == "Alle Gruppen" || string.Equals(e.Group, group, StringComparison.OrdinalIgnoreCase))
            .Where(e => Matches(query, e.Group, e.Code, e.Name))
            .OrderBy(e => e.Group)
            .ThenBy(e => e.SortOrder)
            .ThenBy(e => e.Name)
            .Select(e => new ExtraRow(e.Id, e.Group, e.Code, e.Name, e.Price, e.ColorHex, e.TextColorHex, e.SortOrder))
            .ToList();
        _extrasGrid.DataSource = rows;
        RestoreSelection(_extrasGrid, selectedExtraId);
    }

    /// <summary>
    /// An empty or whitespace query matches every row; otherwise any value containing the query,
    /// ignoring case, is a match, and null values count as empty.
    /// </summary>
    private static bool Matches(string query, params string[] values)
    {
        return string.IsNullOrWhiteSpace(query)
            || values.Any(v => (v ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private static void RestoreSelection(DataGridView grid, int id)
    {
        // An Id of zero or less means nothing was selected (SelectedId returns 0 then), so there
        // is nothing to restore.
        if (id <= 0) return;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (Convert.ToInt32(row.Cells["Id"].Value) == id)
            {
                row.Selected = true;
                // The Id column is hidden, and a hidden cell cannot become CurrentCell, so the
                // first visible cell of the row is used.
                grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().FirstOrDefault(cell => cell.Visible);
                return;
            }
        }
    }

    private void EditProduct(Product? source)
    {
        // A product needs a category, so with none loaded the user is sent to the categories tab
        // (index 1) instead.
        if (_categories.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst eine Kategorie anlegen.");
            _tabs.SelectedIndex = 1;
            return;
        }

        // A new product defaults to the category chosen in the filter; with "Alle Kategorien" (Id
        // 0) it takes the first loaded category.
        int filterCategory = (_productCategoryFilter.SelectedItem as FilterItem)?.Id ?? 0;
        var product = source ?? new Product
        {
            CategoryId = filterCategory > 0 ? filterCategory : _categories.First().Id,
            Code = MakeNextProductCode(),
            TaxRate = 2.6m,
            SortOrder = NextProductSort(filterCategory)
        };
        using var dlg = new ProductEditDialog(product, _categories);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        if (source == null)
        {
            // The Id returned by the insert is stored on the result so the saved product carries
            // its database Id.
            dlg.Result.Id = _repo.InsertProduct(dlg.Result);
        }
        else
        {
            _repo.UpdateProduct(dlg.Result);
        }
        // The category-wide updates run after the product is saved, so the product itself is among
        // the rows the bulk update touches.
        if (dlg.ApplyModeToCategory)
        {
            string categoryName = _categories.FirstOrDefault(c => c.Id == dlg.Result.CategoryId)?.Name ?? "";
            if (MessageBox.Show(this,
                    $"Zusatz-Modus '{dlg.Result.ExtraSelectionMode}' auf alle Produkte in Kategorie '{categoryName}' anwenden?",
                    "Zusatz-Modus", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The repository returns how many products were changed, which is shown to the
                // user.
                int changed = _repo.UpdateExtraSelectionModeForCategory(dlg.Result.CategoryId, dlg.Result.ExtraSelectionMode);
                MessageBox.Show(this, $"{changed} Produkte aktualisiert.", "Zusatz-Modus", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        if (dlg.ApplyColorsToCategory)
        {
            string categoryName = _categories.FirstOrDefault(c => c.Id == dlg.Result.CategoryId)?.Name ?? "";
            if (MessageBox.Show(this,
                    "Farben auf alle Produkte in Kategorie '" + categoryName + "' anwenden?",
                    "Farben", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                int changed = _repo.UpdateProductColorsForCategory(dlg.Result.CategoryId, dlg.Result.ColorHex, dlg.Result.TextColorHex);
                MessageBox.Show(this, $"{changed} Produkte aktualisiert.", "Farben", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        // After any change all four lists are reloaded from the repository, because a bulk update
        // or delete can affect rows other than the edited one.
        RefreshAll();
    }

    private void EditSelectedProduct()
    {
        Product? product = _products.FirstOrDefault(x => x.Id == SelectedId(_productsGrid));
        if (product == null) return;
        EditProduct(product);
    }

    private void DeleteSelectedProduct()
    {
        Product? product = _products.FirstOrDefault(x => x.Id == SelectedId(_productsGrid));
        if (product == null) return;
        if (!Confirm($"Produkt '{product.Name}' wirklich loeschen?")) return;
        _repo.DeleteProduct(product.Id);
        RefreshAll();
    }

    private void MoveSelectedProduct(int direction)
    {
        int id = SelectedId(_productsGrid);
        if (id <= 0) return;
        _repo.MoveProduct(id, direction);
        RefreshAll();
        // The moved row is selected again by Id after the reload, as its position in the grid has
        // changed.
        RestoreSelection(_productsGrid, id);
    }

    private void EditCategory(Category? source)
    {
        var category = source ?? new Category { SortOrder = NextCategorySort(), IsActive = true };
        using var dlg = new CategoryEditDialog(category);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (source == null)
        {
            // The new Id from the insert is written back before the colour step, because
            // UpdateProductColorsForCategory below is called with dlg.Result.Id.
            dlg.Result.Id = _repo.InsertCategory(dlg.Result);
        }
        else
        {
            _repo.UpdateCategory(dlg.Result);
        }
        if (dlg.ApplyColorsToProducts)
        {
            // The question uses the name from the dialog, so a category renamed in this edit is
            // asked about under its new name.
            if (MessageBox.Show(this,
                    "Farben auf alle Produkte in Kategorie '" + dlg.Result.Name + "' anwenden?",
                    "Farben", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                int changed = _repo.UpdateProductColorsForCategory(dlg.Result.Id, dlg.Result.ColorHex, dlg.Result.TextColorHex);
                MessageBox.Show(this, $"{changed} Produkte aktualisiert.", "Farben", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        RefreshAll();
    }

    private void EditSelectedCategory()
    {
        Category? category = _categories.FirstOrDefault(x => x.Id == SelectedId(_categoriesGrid));
        if (category == null) return;
        EditCategory(category);
    }

    private void DeleteSelectedCategory()
    {
        Category? category = _categories.FirstOrDefault(x => x.Id == SelectedId(_categoriesGrid));
        if (category == null) return;
        if (!Confirm($"Kategorie '{category.Name}' wirklich loeschen?\nAlle Produkte in dieser Kategorie werden ebenfalls geloescht.")) return;
        _repo.DeleteCategory(category.Id);
        RefreshAll();
    }

    private void MoveSelectedCategory(int direction)
    {
        int id = SelectedId(_categoriesGrid);
        if (id <= 0) return;
        _repo.MoveCategory(id, direction);
        RefreshAll();
        RestoreSelection(_categoriesGrid, id);
    }

    private void EditGroup(ExtraGroupInfo? source)
    {
        // The name is captured before the dialog runs, so UpdateExtraGroup receives the name the
        // group had before editing.
        string oldName = source?.Name ?? "";
        var group = source ?? new ExtraGroupInfo { SortOrder = NextGroupSort(), IsActive = true };
        using var dlg = new ExtraGroupEditDialog(group);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (source == null)
        {
            _repo.InsertExtraGroup(dlg.Result);
        }
        else
        {
            _repo.UpdateExtraGroup(dlg.Result, oldName);
        }
        RefreshAll();
    }

    private void EditSelectedGroup()
    {
        ExtraGroupInfo? group = _groups.FirstOrDefault(x => x.Id == SelectedId(_groupsGrid));
        if (group == null) return;
        EditGroup(group);
    }

    private void DeleteSelectedGroup()
    {
        ExtraGroupInfo? group = _groups.FirstOrDefault(x => x.Id == SelectedId(_groupsGrid));
        if (group == null) return;
        if (!Confirm($"Gruppe '{group.Name}' wirklich loeschen?\nAlle Zusaetze in dieser Gruppe werden ebenfalls geloescht.")) return;
        // Both Id and name are passed because extras refer to their group by name.
        _repo.DeleteExtraGroup(group.Id, group.Name);
        RefreshAll();
    }

    private void MoveSelectedGroup(int direction)
    {
        int id = SelectedId(_groupsGrid);
        if (id <= 0) return;
        _repo.MoveExtraGroup(id, direction);
        RefreshAll();
        RestoreSelection(_groupsGrid, id);
    }

    private void EditExtra(Extra? source)
    {
        // An extra needs a group, so with none loaded the user is sent to the groups tab (index 2)
        // instead.
        if (_groups.Count == 0)
        {
            MessageBox.Show(this, "Bitte zuerst eine Gruppe anlegen.");
            _tabs.SelectedIndex = 2;
            return;
        }
        string filterGroup = (_extraGroupFilter.SelectedItem as FilterTextItem)?.Name ?? "";
        // A new extra defaults to the group chosen in the filter; with "Alle Gruppen" or no
        // selection it takes the first active group, or the first group if none is active.
        string defaultGroup = !string.IsNullOrWhiteSpace(filterGroup) && filterGroup != "Alle Gruppen"
            ? filterGroup
            : (_groups.FirstOrDefault(g => g.IsActive) ?? _groups.First()).Name;
        var extra = source ?? new Extra
        {
            Group = defaultGroup,
            Code = MakeNextExtraCode(),
            Price = 0m,
            SortOrder = NextExtraSort(defaultGroup)
        };
        using var dlg = new ExtraEditDialog(extra, _groups);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (source == null)
        {
            dlg.Result.Id = _repo.InsertExtra(dlg.Result);
        }
        else
        {
            _repo.UpdateExtra(dlg.Result);
        }
        if (dlg.ApplyColorsToGroup)
        {
            if (MessageBox.Show(this,
                    "Farben auf alle Zusaetze in Gruppe '" + dlg.Result.Group + "' anwenden?",
                    "Farben", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Colours are copied to all extras whose group name matches the saved extra's
                // group.
                int changed = _repo.UpdateExtraColorsForGroup(dlg.Result.Group, dlg.Result.ColorHex, dlg.Result.TextColorHex);
                MessageBox.Show(this, $"{changed} Zusaetze aktualisiert.", "Farben", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        RefreshAll();
    }

    private void EditSelectedExtra()
    {
        Extra? extra = _extras.FirstOrDefault(x => x.Id == SelectedId(_extrasGrid));
        if (extra == null) return;
        EditExtra(extra);
    }

    private void DeleteSelectedExtra()
    {
        Extra? extra = _extras.FirstOrDefault(x => x.Id == SelectedId(_extrasGrid));
        if (extra == null) return;
        if (!Confirm($"Zusatz '{extra.Name}' wirklich loeschen?")) return;
        _repo.DeleteExtra(extra.Id);
        RefreshAll();
    }

    private void MoveSelectedExtra(int direction)
    {
        int id = SelectedId(_extrasGrid);
        if (id <= 0) return;
        _repo.MoveExtra(id, direction);
        RefreshAll();
        RestoreSelection(_extrasGrid, id);
    }

    private static int SelectedId(DataGridView grid)
    {
        // A row without an Id value counts as no selection and yields 0, which every caller treats
        // as "nothing selected".
        return grid.CurrentRow?.Cells["Id"].Value != null
            ? Convert.ToInt32(grid.CurrentRow.Cells["Id"].Value)
            : 0;
    }

    private bool Confirm(string text) =>
        MessageBox.Show(this, text, "Loeschen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    /// <summary>
    /// Sort values step by 10, e.g. a highest SortOrder of 30 gives 40; an empty list starts at 10.
    /// </summary>
    private int NextCategorySort() => _categories.Count == 0 ? 10 : _categories.Max(c => c.SortOrder) + 10;
    private int NextGroupSort() => _groups.Count == 0 ? 10 : _groups.Max(g => g.SortOrder) + 10;
    private int NextProductSort(int categoryId)
    {
        IEnumerable<Product> source = categoryId == 0 ? _products : _products.Where(p => p.CategoryId == categoryId);
        // DefaultIfEmpty yields one null element for an empty list, so Max sees 0 and the first
        // product gets 10; with Id 0 the maximum is taken over all products.
        return source.DefaultIfEmpty().Max(p => p?.SortOrder ?? 0) + 10;
    }
    private int NextExtraSort(string group) =>
        _extras.Where(e => string.Equals(e.Group, group, StringComparison.OrdinalIgnoreCase))
            .DefaultIfEmpty().Max(e => e?.SortOrder ?? 0) + 10;
    private string MakeNextProductCode() => MakeNextCode("P", _products.Select(p => p.Code));
    private string MakeNextExtraCode() => MakeNextCode("Z", _extras.Select(e => e.Code));

    private static string MakeNextCode(string prefix, IEnumerable<string> existing)
    {
        var codes = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        // The counter starts at the number of existing codes plus one and counts up until a free
        // code is found, e.g. P001, P002, P005 starts at P004; if P004 were taken it would try
        // P005, then P006. Codes are compared ignoring case.
        int counter = codes.Count + 1;
        while (true)
        {
            // "000" pads to at least three digits; from 1000 on the code simply gets longer, e.g.
            // P1000.
            string candidate = prefix + counter.ToString("000");
            if (!codes.Contains(candidate)) return candidate;
            counter++;
        }
    }

    internal static Button MakeButton(string text, Color bg, Color fg, int width)
    {
        var btn = new Button
        {
            Text = text,
            Width = width,
            Height = 40,
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = fg,
            Font = new Font(Theme.FontFamilyBold, 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 10, 0)
        };
        btn.FlatAppearance.BorderSize = 0;
        return btn;
    }

    /// <summary>
    /// Property names of these records are what the grid columns bind to through DataPropertyName;
    /// renaming one empties its column.
    /// </summary>
    private sealed record ProductRow(int Id, string Code, string Name, string CategoryName, decimal Delivery,
        decimal Pickup, decimal Restaurant, decimal TaxRate, bool Alcohol, string ExtraSelectionMode,
        string ColorHex, string TextColorHex, int SortOrder);

    private sealed record CategoryRow(int Id, string Name, string Icon, int SortOrder, string ColorHex,
        string TextColorHex, bool IsActive, bool KitchenPrintEnabled, string KitchenPrinterName);

    private sealed record GroupRow(int Id, string Name, int SortOrder, bool IsActive);

    private sealed record ExtraRow(int Id, string Group, string Code, string Name, decimal Price, string ColorHex,
        string TextColorHex, int SortOrder);

    /// <summary>
    /// ToString returns the name so the combo shows it even without DisplayMember.
    /// </summary>
    private sealed record FilterItem(int Id, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed record FilterTextItem(string Name)
    {
        public override string ToString() => Name;
    }
}
