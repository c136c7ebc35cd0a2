/*
 * Builds the three-column main grid and runs the cart. Tiles made by LoadProducts and LoadExtras
 * call AddProduct and AddExtra, which change _cart. Row buttons change lines through
 * ChangeQuantity and RemoveLine, both wrapped in Batch. RefreshCart redraws the rows and calls
 * UpdateTotals. Totals feeds both the labels and Book. The shared state is _cart,
 * _selectedCartLine, _mode, _activeCategoryId and _activeExtraGroup. BuildHeader must run before
 * BuildMainGrid, because the mode selector it creates is wired here.
 */
using System.Globalization;
using ModernPos.Controls;
using ModernPos.Models;

namespace ModernPos;

/// <summary>
/// The till on the main screen: the customer fields (their behaviour is in MainForm.Customers.cs),
/// the menu with categories, products and extras, and the cart with its totals and booking buttons.
/// </summary>
public partial class MainForm : Form
{
    /// <summary>
    /// _lineNoteBox.Tag holds the cart line whose note the box edits; null means edits go nowhere.
    /// </summary>
    private TextBox? _orderNoteBox;
    private TextBox? _lineNoteBox;
    private readonly ToolTip _tips = new();

    private Control BuildMainGrid()
    {
        // The customer column is 250 pixels wide, the cart column 390 pixels, and the menu takes
        // the width between them.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Theme.WindowBg,
            Margin = new Padding(0),
            Padding = new Padding(14, 6, 14, 14)
        };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390f));
        grid.Controls.Add(BuildCustomerPanel(out var searchButton, out var clearButton), 0, 0);
        grid.Controls.Add(BuildMenuPanel(), 1, 0);
        grid.Controls.Add(BuildCartPanel(), 2, 0);

        // _modeSelector is created by BuildHeader; its index is cast to OrderMode.
        _modeSelector!.SelectedIndexChanged += (_, _) => SetMode((OrderMode)_modeSelector.SelectedIndex);
        _cartNoticeTimer.Interval = 4000;
        // The notice timer works one-shot: its first tick stops it and clears the text, 4 seconds
        // after ShowCartNotice started it.
        _cartNoticeTimer.Tick += (_, _) => { _cartNoticeTimer.Stop(); _cartNoticeLabel!.Text = ""; };
        FillDriverCombo();
        WireCustomerFields(searchButton, clearButton);
        return grid;
    }

    // ----- Layout ---------------------------------------------------------

    private Control BuildCustomerPanel(out Button searchButton, out Button clearButton)
    {
        var card = Card(Theme.SidePanelBg, new Padding(0, 0, 10, 0));
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.SidePanelBg };
        card.Controls.Add(flow);
        // 212 is the 250-pixel column minus the card's 10-pixel margin and 14 pixels of padding on
        // each side.
        const int width = 212;
        flow.Controls.Add(MakeLabel(L10n.T("Kunde"), 11f, Color.White, true, width, 28));

        // 212 - 76 = 136 for the box, plus its 6-pixel margin and the 70-pixel button, comes back
        // to 212.
        _customerSearchBox = FieldBox(width - 76);
        _customerSearchBox.PlaceholderText = L10n.T("CustomerSearchPlaceholder");
        searchButton = FlatButton(L10n.T("Suchen"), Theme.Primary, 70, L10n.T("CustomerSearchTip"));
        flow.Controls.Add(Row(_customerSearchBox, searchButton));
        flow.Controls.Add(Field("Telefon", width, out _phoneBox));
        flow.Controls.Add(Field("Kundenname", width, out _nameBox));
        flow.Controls.Add(Row(Field("Street", 116, out _streetBox), Field("Floor", 90, out _floorBox)));
        flow.Controls.Add(Row(Field("Zip", 62, out _zipBox), Field("City", 144, out _cityBox)));

        _saveButton = FlatButton(L10n.T("Speichern"), Theme.Success, 103, L10n.T("CustomerSaveTip"));
        clearButton = FlatButton(L10n.T("Leeren"), Theme.Tile, 103, L10n.T("CustomerClearTip"));
        var buttons = Row(_saveButton, clearButton);
        buttons.Margin = new Padding(0, 8, 0, 4);
        flow.Controls.Add(buttons);
        // An empty tip string sets no tooltip.
        _lastOrderButton = FlatButton("Letzte Bestellung", Theme.Info, width, "");
        flow.Controls.Add(Row(_lastOrderButton));
        _driverCombo = Combo(width);
        flow.Controls.Add(MakeLabel(L10n.T("Drivers").ToUpperInvariant(), 8.5f, Theme.TextDim, true, width, 26));
        flow.Controls.Add(_driverCombo);
        return card;
    }

    private Control BuildMenuPanel()
    {
        var card = Card(Theme.CenterBg, new Padding(0));
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.CenterBg };
        card.Controls.Add(table);
        // Titles are fixed at 30 pixels, and the two bars size to their tiles. Products and extras
        // split the remaining height 58 to 42 percent.
        AddRow(table, SectionTitle(L10n.T("Menu"), L10n.T("TodaySelect")), 30);
        // With autoSize the row height follows the bar, and the 52 is ignored.
        AddRow(table, _categoriesBar = BarFlow(), 52, autoSize: true);
        AddRow(table, _productsPanel = TileFlow(), 58, true);
        AddRow(table, SectionTitle(L10n.T("Extras"), L10n.T("SubtitleExtras")), 30);
        AddRow(table, _extraGroupBar = BarFlow(), 50, autoSize: true);
        AddRow(table, _extrasPanel = TileFlow(), 42, true);
        return card;
    }

    private Control BuildCartPanel()
    {
        var card = Card(Theme.SidePanelBg, new Padding(10, 0, 0, 0));
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Theme.SidePanelBg };
        card.Controls.Add(table);

        var head = new Panel { Dock = DockStyle.Fill, BackColor = Theme.SidePanelBg };
        // The count label is added after the title, so it is docked first at the right and the
        // Fill title takes the rest.
        _itemCountLabel = MakeLabel("", 9.5f, Theme.TextDim, false, 120, 0);
        _itemCountLabel.Dock = DockStyle.Right;
        _itemCountLabel.TextAlign = ContentAlignment.MiddleRight;
        var title = MakeLabel(L10n.T("Warenkorb"), 13f, Color.White, true, 0, 0);
        title.Dock = DockStyle.Fill;
        head.Controls.Add(title);
        head.Controls.Add(_itemCountLabel);
        AddRow(table, head, 32);

        _cartPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Theme.Card, Margin = new Padding(0) };
        // A TopDown flow does not stretch its rows, so every row is resized to CartRowWidth
        // whenever the panel changes size.
        _cartPanel.Resize += (_, _) => { foreach (Control row in _cartPanel.Controls) row.Width = CartRowWidth; };
        AddRow(table, _cartPanel, 100, true);

        _cartNoticeLabel = MakeLabel("", 9.5f, Theme.PrimaryPale, true, 0, 0);
        _cartNoticeLabel.Dock = DockStyle.Fill;
        AddRow(table, _cartNoticeLabel, 24);

        _lineNoteBox = FieldBox(0);
        _lineNoteBox.Dock = DockStyle.Fill;
        _lineNoteBox.PlaceholderText = L10n.T("Note") + " zur gewählten Position";
        _lineNoteBox.Visible = false;
        // Each keystroke writes the trimmed text into the line held in Tag; RefreshCart clears Tag
        // while it loads a note, so loading writes nothing back.
        _lineNoteBox.TextChanged += (_, _) => { if (_lineNoteBox.Tag is OrderLine line) line.Note = _lineNoteBox.Text.Trim(); };
        // Leaving the box redraws the cart, so the row shows the new note.
        _lineNoteBox.Leave += (_, _) => RefreshCart();
        AddRow(table, _lineNoteBox, 30);
        _orderNoteBox = FieldBox(0);
        _orderNoteBox.Dock = DockStyle.Fill;
        _orderNoteBox.PlaceholderText = L10n.T("Note") + " zur Bestellung";
        _orderNoteBox.TextChanged += (_, _) => _orderNote = _orderNoteBox.Text.Trim();
        AddRow(table, _orderNoteBox, 30);

        _discountKindCombo = Combo(140);
        // SelectedIndex is cast to DiscountKind here and in Totals and Book, so the item order
        // must follow the enum: none, percent, amount.
        _discountKindCombo.Items.AddRange(["Kein Rabatt", "Prozent %", "Betrag"]);
        _discountKindCombo.SelectedIndex = (int)DiscountKind.None;
        _discountKindCombo.SelectedIndexChanged += (_, _) => UpdateTotals();
        // The value allows two decimals, up to 100000, from the default minimum of 0.
        _discountValueBox = new NumericUpDown { Width = 96, DecimalPlaces = 2, Maximum = 100000, Font = new Font(Theme.FontFamily, 10.5f), Margin = new Padding(6, 2, 0, 0) };
        _discountValueBox.ValueChanged += (_, _) => UpdateTotals();
        AddRow(table, Row(MakeLabel(L10n.T("Rabatt"), 9.5f, Theme.TextDim, true, 70, 30), _discountKindCombo, _discountValueBox), 34);

        var totals = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = Theme.SidePanelBg };
        totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // The row heights 20, 20, 20 and 32 add up to the 92 pixels the table gets below.
        foreach (var height in new[] { 20f, 20f, 20f, 32f }) totals.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        _subtotalLabel = TotalRow(totals, L10n.T("Zwischensumme"), 9.5f);
        _deliveryLabel = TotalRow(totals, L10n.T("DeliveryFee"), 9.5f);
        _discountLabel = TotalRow(totals, L10n.T("Rabatt"), 9.5f);
        _totalLabel = TotalRow(totals, L10n.T("TOTAL"), 15f);
        AddRow(table, totals, 92);

        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1, BackColor = Theme.SidePanelBg };
        for (var i = 0; i < 4; i++) buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        // Buchen books as paid with no receipt; BuchenDrucken books as paid and prints the
        // receipt; Drucken books as unpaid and prints an order ticket.
        buttons.Controls.Add(BigButton(L10n.T("Buchen"), Theme.Success, () => BookClicked(true, false)), 0, 0);
        buttons.Controls.Add(BigButton(L10n.T("BuchenDrucken"), Theme.Primary, () => BookClicked(true, true)), 1, 0);
        buttons.Controls.Add(BigButton(L10n.T("Drucken"), Theme.Info, () => BookClicked(false, false)), 2, 0);
        buttons.Controls.Add(BigButton(L10n.T("Leeren"), Theme.Danger, ClearClicked), 3, 0);
        AddRow(table, buttons, 56);
        return card;
    }

    private static RoundedPanel Card(Color back, Padding margin) =>
        new() { Dock = DockStyle.Fill, BackColor = back, Radius = 12, Margin = margin, Padding = new Padding(14, 10, 14, 12) };

    private static void AddRow(TableLayoutPanel table, Control control, float size, bool percent = false, bool autoSize = false)
    {
        // percent takes precedence over autoSize; an AutoSize row ignores the size.
        table.RowStyles.Add(new RowStyle(percent ? SizeType.Percent : autoSize ? SizeType.AutoSize : SizeType.Absolute, size));
        // The RowCount++ inside the call places the control in a new row and grows the table by
        // one row.
        table.Controls.Add(control, 0, table.RowCount++);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 4), BackColor = Color.Transparent };
        row.Controls.AddRange(controls);
        return row;
    }

    private static FlowLayoutPanel TileFlow() =>
        new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.CenterBg, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 0) };

    /// <summary>The categories or extra groups: as high as their wrapped tiles need, so every tile stays in view.</summary>
    private static FlowLayoutPanel BarFlow()
    {
        var bar = TileFlow();
        // AutoScroll is turned off because AutoSize grows the bar to its wrapped content instead.
        bar.AutoScroll = false;
        bar.AutoSize = true;
        return bar;
    }

    private static Control SectionTitle(string title, string subtitle)
    {
        var row = Row(MakeLabel(title, 12f, Theme.TextDark, true, 0, 28), MakeLabel(subtitle, 9.5f, Theme.TextMuted, false, 0, 28));
        row.Dock = DockStyle.Fill;
        return row;
    }

    /// <summary>A label; width or height 0 leaves that side to AutoSize.</summary>
    private static Label MakeLabel(string text, float size, Color color, bool bold, int width, int height) => new()
    {
        Text = text,
        AutoSize = width == 0 && height == 0,
        Size = new Size(width == 0 ? 120 : width, height == 0 ? 24 : height),
        ForeColor = color,
        BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleLeft,
        Margin = new Padding(0),
        Font = new Font(bold ? Theme.FontFamilyBold : Theme.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular)
    };

    private static TextBox FieldBox(int width) => new()
    {
        Width = width,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White,
        ForeColor = Theme.TextDark,
        Font = new Font(Theme.FontFamily, 10.5f),
        Margin = new Padding(0, 0, 6, 0)
    };

    /// <summary>A captioned text box.</summary>
    private static Control Field(string labelKey, int width, out TextBox box)
    {
        box = FieldBox(width);
        var cell = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 6, 2), BackColor = Color.Transparent };
        // The caption, looked up as an L10n key, gets the same width as the box under it.
        cell.Controls.Add(MakeLabel(L10n.T(labelKey), 8.5f, Theme.TextDim, true, width, 20));
        cell.Controls.Add(box);
        return cell;
    }

    private Button FlatButton(string text, Color back, int width, string tip)
    {
        var button = new Button
        {
            Text = text,
            Size = new Size(width, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Font = new Font(Theme.FontFamilyBold, 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 6, 0)
        };
        button.FlatAppearance.BorderSize = 0;
        // The tooltip uses the shared _tips, which is why this factory is an instance method.
        if (tip.Length > 0) _tips.SetToolTip(button, tip);
        return button;
    }

    private static ComboBox Combo(int width) => new()
    {
        Width = width,
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Font = new Font(Theme.FontFamily, 10.5f),
        Margin = new Padding(0, 2, 0, 0)
    };

    private static Label TotalRow(TableLayoutPanel table, string caption, float size)
    {
        // Each row holds two labels, so the count divided by two is the next free row: 0 for the
        // subtotal and 3 for TOTAL.
        var row = table.Controls.Count / 2;
        // Only a size above 12 counts as bold; of the four rows only TOTAL at 15 qualifies, and it
        // also gets a white caption.
        var bold = size > 12f;
        var name = MakeLabel(caption, size, bold ? Color.White : Theme.TextDim, bold, 0, 0);
        var value = MakeLabel("0.00", size, Color.White, true, 0, 0);
        name.Dock = value.Dock = DockStyle.Fill;
        value.TextAlign = ContentAlignment.MiddleRight;
        table.Controls.Add(name, 0, row);
        table.Controls.Add(value, 1, row);
        return value;
    }

    private static ActionButton BigButton(string text, Color fill, Action click)
    {
        var button = new ActionButton(text, fill, Color.White) { Dock = DockStyle.Fill, Margin = new Padding(2, 4, 2, 0) };
        button.Activated += (_, _) => click();
        return button;
    }

    private static ActionButton Tile(string text, Color fill, Color textColor, int width, int height, Action click)
    {
        var tile = new ActionButton(text, fill, textColor) { Width = width, Height = height, FontSize = 9.5f, Margin = new Padding(0, 0, 8, 8) };
        tile.Activated += (_, _) => click();
        return tile;
    }

    /// <summary>
    /// BarTile measures text with this font; it matches the 9.5-point tile font, so the measured
    /// width fits the caption.
    /// </summary>
    private static readonly Font BarFont = new(Theme.FontFamilyBold, 9.5f, FontStyle.Bold);

    /// <summary>A category or extra group: the selected one filled with its colour.</summary>
    private static ActionButton BarTile(string name, string colorHex, string textColorHex, bool selected, Action click)
    {
        // The accent is the stored colour, or the theme's accent for the name. A selected tile is
        // filled with the accent and its text takes the stored text colour or white; an unselected
        // tile is white with accent-coloured text.
        var accent = ItemColor(colorHex, Theme.CategoryAccent(name));
        return Tile(name, selected ? accent : Color.White, selected ? ItemColor(textColorHex, Color.White) : accent,
            TextRenderer.MeasureText(name, BarFont).Width + 26, 40, click);
    }

    /// <summary>The stored colour of a menu item, or the fallback when none is set or it does not parse.</summary>
    private static Color ItemColor(string hex, Color fallback)
    {
        // An empty or blank value gives the fallback, and so does any value ColorTranslator
        // rejects, through the catch.
        try { return string.IsNullOrWhiteSpace(hex) ? fallback : ColorTranslator.FromHtml(hex.Trim()); }
        catch { return fallback; }
    }

    private static void ClearControls(Control parent)
    {
        // Disposing a control removes it from its parent's collection, which is why the children
        // are copied with ToArray before the loop.
        foreach (var c in parent.Controls.OfType<Control>().ToArray()) c.Dispose();
        parent.Controls.Clear();
    }

    /// <summary>
    /// The invariant culture always gives a dot decimal separator, so 3.5 becomes "3.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    // ----- Menu -----------------------------------------------------------

    private void LoadProducts()
    {
        // Does nothing until BuildMenuPanel has created both panels.
        if (_categoriesBar == null || _productsPanel == null) return;
        var categories = _categories.Where(c => c.IsActive).ToList();
        // Only active categories count here, so an active id for an inactive category falls back
        // to the first active one, or to 0.
        if (!categories.Any(c => c.Id == _activeCategoryId)) _activeCategoryId = categories.FirstOrDefault()?.Id ?? 0;
        ClearControls(_categoriesBar);
        foreach (var c in categories)
            _categoriesBar.Controls.Add(BarTile(c.Name, c.ColorHex, c.TextColorHex, c.Id == _activeCategoryId, () =>
            {
                _activeCategoryId = c.Id;
                // Rebuilds the bar as well, so the newly selected tile shows its filled colour.
                LoadProducts();
            }));

        ClearControls(_productsPanel);
        var category = categories.FirstOrDefault(c => c.Id == _activeCategoryId);
        // With no active category, the product panel stays empty.
        if (category == null) return;
        var fill = ItemColor(category.ColorHex, Theme.CategoryAccent(category.Name));
        var text = ItemColor(category.TextColorHex, Color.White);
        // A product's colour falls back to its category's colour, and that falls back to the theme
        // accent. The price shown is the one for the current mode, and each tile is 128 by 64
        // pixels.
        foreach (var p in _menuRepo.GetProductsByCategory(category.Id))
            _productsPanel.Controls.Add(Tile($"{p.Name}\n{Money(p.PriceFor(_mode))}", ItemColor(p.ColorHex, fill),
                ItemColor(p.TextColorHex, text), 128, 64, () => AddProduct(p)));
    }

    private void LoadExtras()
    {
        if (_extraGroupBar == null || _extrasPanel == null) return;
        var groups = _menuRepo.GetExtraGroups().Where(g => g.IsActive).ToList();
        // Group names match ignoring case; when there are no groups, _activeExtraGroup keeps its
        // old value.
        if (groups.Count > 0 && !groups.Any(g => g.Name.Equals(_activeExtraGroup, StringComparison.OrdinalIgnoreCase)))
            _activeExtraGroup = groups[0].Name;
        ClearControls(_extraGroupBar);
        foreach (var g in groups)
            _extraGroupBar.Controls.Add(BarTile(g.Name, "", "", g.Name.Equals(_activeExtraGroup, StringComparison.OrdinalIgnoreCase), () =>
            {
                _activeExtraGroup = g.Name;
                LoadExtras();
            }));

        ClearControls(_extrasPanel);
        if (groups.Count == 0) return;
        var fill = Theme.CategoryAccent(_activeExtraGroup);
        foreach (var e in _menuRepo.GetExtrasByGroup(_activeExtraGroup))
            _extrasPanel.Controls.Add(Tile(e.Price > 0 ? $"{e.Name}\n+{Money(e.Price)}" : e.Name, ItemColor(e.ColorHex, fill),
                ItemColor(e.TextColorHex, Color.White), 128, 50, () => AddExtra(e)));
    }

    // ----- Cart -----------------------------------------------------------

    /// <summary>
    /// Adds one of the product at the mode's price. Its ExtraSelectionMode decides the line:
    /// "Direkt" gives every item its own line that takes the extras picked next; "Warenkorb" counts
    /// up the product's plain line and takes extras once the line is chosen in the cart; any other
    /// mode ("Keine") counts up the plain line and selects it, so extras picked next go under it.
    /// </summary>
    private void AddProduct(Product p)
    {
        var direct = p.ExtraSelectionMode.Equals("Direkt", StringComparison.OrdinalIgnoreCase);
        // A line is reused only if it has the same code, no note, the same price in the current
        // mode and no extras under it. So once a pizza has an extra, the next pizza gets its own
        // line.
        var line = direct ? null : _cart.FirstOrDefault(l => !l.IsExtra && l.Code == p.Code && l.Note.Length == 0
            && l.UnitPrice == p.PriceFor(_mode) && !_cart.Any(x => x.ParentLineId == l.LineId));
        var selectNow = !p.ExtraSelectionMode.Equals("Warenkorb", StringComparison.OrdinalIgnoreCase);
        if (line != null)
        {
            // The reused line is selected only in modes other than "Warenkorb".
            if (selectNow) _selectedCartLine = line;
            line.Quantity++;
            return;
        }
        line = new OrderLine
        {
            Code = p.Code,
            Name = p.Name,
            TaxRate = p.TaxRateFor(_mode),
            ExtraSelectionMode = p.ExtraSelectionMode,
            Quantity = 1,
            UnitPrice = p.PriceFor(_mode)
        };
        // A new "Warenkorb" line clears the selection, so extras picked next do not land under an
        // earlier line.
        _selectedCartLine = selectNow ? line : null;
        _cart.Add(line);
    }

    /// <summary>
    /// Puts the extra under the selected product line (or under the product of a selected extra),
    /// once per item of that line, at the product's tax rate.
    /// </summary>
    private void AddExtra(Extra e)
    {
        // With an extra selected, the parent is found through that extra's ParentLineId.
        var parent = _selectedCartLine is { IsExtra: true } selected
            ? _cart.FirstOrDefault(l => l.LineId == selected.ParentLineId)
            : _selectedCartLine;
        if (parent == null)
        {
            // The message tells an empty cart apart from a cart where no line is selected.
            ShowCartNotice(_cart.Count == 0 ? L10n.T("CartEmpty") : "Bitte zuerst einen Artikel im Warenkorb wählen.");
            return;
        }
        var index = _cart.IndexOf(parent) + 1;
        while (index < _cart.Count && _cart[index].ParentLineId == parent.LineId) index++;
        // Copying the parent's Quantity and TaxRate keeps the extra in step with its product line.
        _cart.Insert(index, new OrderLine
        {
            IsExtra = true,
            Code = e.Code,
            Name = e.Name,
            TaxRate = parent.TaxRate,
            ParentLineId = parent.LineId,
            Quantity = parent.Quantity,
            UnitPrice = e.Price
        });
    }

    /// <summary>Changes a product line by delta items (its extras follow); at zero the line goes.</summary>
    private void ChangeQuantity(OrderLine line, int delta)
    {
        // A result of zero or less removes the line and its extras; for example, quantity 1 with a
        // delta of -1 removes it.
        if (line.Quantity + delta <= 0) { RemoveLine(line); return; }
        Batch(() =>
        {
            line.Quantity += delta;
            // Every extra under the line is set to the product's new quantity.
            foreach (var extra in _cart.Where(l => l.ParentLineId == line.LineId)) extra.Quantity = line.Quantity;
        });
    }

    private void RemoveLine(OrderLine line) =>
        Batch(() => { foreach (var l in _cart.Where(l => l == line || l.ParentLineId == line.LineId).ToList()) _cart.Remove(l); });

    /// <summary>Makes several cart changes and refreshes the cart once.</summary>
    private void Batch(Action change)
    {
        _cart.RaiseListChangedEvents = false;
        // The finally turns events back on even if the change throws; in that case ResetBindings
        // is skipped and the exception goes on.
        try { change(); }
        finally { _cart.RaiseListChangedEvents = true; }
        // ResetBindings sends one reset notice for all the changes made while events were off.
        _cart.ResetBindings();
    }

    private void SelectLine(OrderLine line)
    {
        _selectedCartLine = line;
        RefreshCart();
    }

    /// <summary>
    /// The mode selector's choice: every product line takes the product's price and tax rate of
    /// the mode, its extras the product's tax rate; lines of products no longer on the menu keep
    /// theirs.
    /// </summary>
    private void SetMode(OrderMode mode)
    {
        _mode = mode;
        // Products are looked up by code ignoring case; if a code appears twice, the first product
        // is used.
        var products = _menuRepo.GetProducts().ToLookup(p => p.Code, StringComparer.OrdinalIgnoreCase);
        // Extras always follow their parent in the cart, so each parent's new rate is already in
        // this dictionary when its extras come up.
        var rates = new Dictionary<Guid, decimal>();
        Batch(() =>
        {
            for (var i = 0; i < _cart.Count; i++)
            {
                var l = _cart[i];
                var p = l.IsExtra ? null : products[l.Code].FirstOrDefault();
                // A product takes the mode's rate. An extra takes the rate just recorded for its
                // parent. A line whose product or parent is not found keeps its own rate.
                var rate = p?.TaxRateFor(mode) ?? (rates.TryGetValue(l.ParentLineId, out var r) ? r : l.TaxRate);
                rates[l.LineId] = rate;
                // The copy keeps LineId and ParentLineId, so extras stay linked to their product
                // line.
                var copy = new OrderLine
                {
                    IsExtra = l.IsExtra, IsFree = l.IsFree, Code = l.Code, Name = l.Name, TaxRate = rate,
                    ExtraSelectionMode = l.ExtraSelectionMode, ParentLineId = l.ParentLineId, LineId = l.LineId,
                    Quantity = l.Quantity, UnitPrice = p?.PriceFor(mode) ?? l.UnitPrice, Note = l.Note
                };
                // Without this, RefreshCart would drop the selection, because the old object is no
                // longer in the cart.
                if (_selectedCartLine == l) _selectedCartLine = copy;
                _cart[i] = copy;
            }
        });
        // The driver choice is enabled only in delivery mode.
        if (_driverCombo != null) _driverCombo.Enabled = mode == OrderMode.Delivery;
        // Redraws the product tiles so they show the mode's prices.
        LoadProducts();
        UpdateTotals();
    }

    /// <summary>
    /// The width leaves room for the vertical scroll bar plus 2 pixels, and never goes below 200.
    /// </summary>
    private int CartRowWidth => Math.Max(200, _cartPanel!.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);

    private void RefreshCart()
    {
        if (_cartPanel == null) return;
        // Drops the selection when its line has been removed.
        if (_selectedCartLine != null && !_cart.Contains(_selectedCartLine)) _selectedCartLine = null;
        _cartPanel.SuspendLayout();
        ClearControls(_cartPanel);
        Control? selectedRow = null;
        // An empty cart shows one centred placeholder; the loop below then adds nothing.
        if (_cart.Count == 0)
        {
            var empty = MakeLabel(L10n.T("Empty"), 10.5f, Theme.TextDim, false, CartRowWidth, 90);
            empty.TextAlign = ContentAlignment.MiddleCenter;
            _cartPanel.Controls.Add(empty);
        }
        foreach (var line in _cart)
        {
            var row = CartRow(line);
            if (line == _selectedCartLine) selectedRow = row;
            _cartPanel.Controls.Add(row);
        }
        _cartPanel.ResumeLayout();
        if (selectedRow != null) _cartPanel.ScrollControlIntoView(selectedRow);
        // Only product quantities are counted: two pizzas with two extras each show "2 Artikel".
        _itemCountLabel!.Text = $"{_cart.Where(l => !l.IsExtra).Sum(l => l.Quantity)} Artikel";

        // The note box is reloaded only when the selected line changes, so typing in it is not
        // overwritten.
        if (_lineNoteBox != null && _lineNoteBox.Tag != _selectedCartLine)
        {
            // Tag is cleared first so the TextChanged fired by loading the text does not write
            // into the previous line.
            _lineNoteBox.Tag = null;
            _lineNoteBox.Text = _selectedCartLine?.Note ?? "";
            _lineNoteBox.Tag = _selectedCartLine;
            _lineNoteBox.Visible = _selectedCartLine != null;
        }
        UpdateTotals();
    }

    /// <summary>
    /// One cart line: quantity buttons, name with unit price and note, line total, remove button;
    /// a click selects it.
    /// </summary>
    private Control CartRow(OrderLine line)
    {
        // A note adds a second text line and 16 pixels of row height.
        var note = line.Note.Length == 0 ? "" : $"\n{L10n.T("Note")}: {line.Note}";
        var row = new Panel
        {
            Width = CartRowWidth,
            Height = (line.IsExtra ? 34 : 50) + (note.Length == 0 ? 0 : 16),
            Margin = new Padding(0, 0, 0, 2),
            Padding = line.IsExtra ? new Padding(40, 4, 6, 4) : new Padding(6, 7, 6, 7),
            BackColor = line == _selectedCartLine ? Theme.TileHover : line.IsExtra ? Theme.Card : Theme.Tile,
            Cursor = Cursors.Hand
        };
        var name = MakeLabel((line.IsExtra ? $"+ {line.Name}" : $"{line.Name}\n{line.Quantity} × {Money(line.UnitPrice)}") + note,
            line.IsExtra ? 9.5f : 10f, line.IsExtra ? Theme.TextDim : Color.White, !line.IsExtra, 0, 0);
        name.AutoSize = false;
        name.Dock = DockStyle.Fill;
        name.AutoEllipsis = true;
        name.Padding = new Padding(8, 0, 0, 0);
        var total = MakeLabel(Money(line.LineTotal), 10.5f, Color.White, true, 72, 0);
        total.Dock = DockStyle.Right;
        total.TextAlign = ContentAlignment.MiddleRight;
        // The last added control is docked first. From left to right the row reads −, +, name,
        // total, ×, and the Fill name takes what is left.
        row.Controls.Add(name);
        row.Controls.Add(total);
        row.Controls.Add(RowButton("×", Theme.Danger, DockStyle.Right, () => RemoveLine(line)));
        if (!line.IsExtra)
        {
            row.Controls.Add(RowButton("+", Theme.Success, DockStyle.Left, () => ChangeQuantity(line, 1)));
            row.Controls.Add(RowButton("−", Theme.Card, DockStyle.Left, () => ChangeQuantity(line, -1)));
        }
        // The row, name and total select the line on click; the buttons keep their own actions.
        row.Click += (_, _) => SelectLine(line);
        name.Click += (_, _) => SelectLine(line);
        total.Click += (_, _) => SelectLine(line);
        return row;
    }

    private static Button RowButton(string text, Color back, DockStyle dock, Action click)
    {
        var button = new Button
        {
            Text = text,
            Width = 34,
            Dock = dock,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Font = new Font(Theme.FontFamilyBold, 11f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => click();
        return button;
    }

    private void ShowCartNotice(string text)
    {
        if (_cartNoticeLabel == null) return;
        _cartNoticeLabel.Text = text;
        // Restarting the timer gives each new notice the full 4 seconds.
        _cartNoticeTimer.Stop();
        _cartNoticeTimer.Start();
    }

    private void FillDriverCombo()
    {
        if (_driverCombo == null) return;
        var current = _driverCombo.SelectedItem as string;
        _driverCombo.Items.Clear();
        // "—" at index 0 means no driver is chosen.
        _driverCombo.Items.Add("—");
        foreach (var d in _drivers.Where(d => d.Active)) _driverCombo.Items.Add(d.Name);
        // The previous choice is found again by name; a driver who is gone or inactive gives
        // IndexOf -1, which Math.Max turns into 0.
        _driverCombo.SelectedIndex = Math.Max(0, current == null ? 0 : _driverCombo.Items.IndexOf(current));
    }

    // ----- Totals and booking ----------------------------------------------

    /// <summary>
    /// Subtotal of all lines; the delivery fee only in delivery mode for a cart below
    /// FreeDeliveryFrom (0: never free); the discount in percent of the subtotal or as an amount, at
    /// most the subtotal.
    /// </summary>
    private (decimal Subtotal, decimal Delivery, decimal Discount, decimal Total) Totals()
    {
        var subtotal = _cart.Sum(l => l.LineTotal);
        // With FreeDeliveryFrom at 50, a subtotal of 40 pays the fee and a subtotal of 50 pays
        // none, because the test is a strict less-than; an empty cart pays none either.
        var freeFrom = _settings.GetDecimal("FreeDeliveryFrom", 0);
        var delivery = _mode == OrderMode.Delivery && subtotal > 0 && (freeFrom <= 0 || subtotal < freeFrom)
            ? _settings.GetDecimal("DeliveryFee", 0)
            : 0m;
        var value = _discountValueBox?.Value ?? 0;
        // For a percent discount, 10% of 33.35 is 3.335, which rounds away from zero to 3.34.
        var discount = (DiscountKind)(_discountKindCombo?.SelectedIndex ?? 0) switch
        {
            DiscountKind.Percent => Math.Round(subtotal * value / 100m, 2, MidpointRounding.AwayFromZero),
            DiscountKind.Amount => value,
            _ => 0m
        };
        // The cap means an amount of 50 on a subtotal of 30 gives 30, so the total never drops
        // below the delivery fee.
        discount = Math.Min(discount, subtotal);
        return (subtotal, delivery, discount, subtotal + delivery - discount);
    }

    private void UpdateTotals()
    {
        if (_totalLabel == null) return;
        var (subtotal, delivery, discount, total) = Totals();
        _subtotalLabel!.Text = Money(subtotal);
        _deliveryLabel!.Text = Money(delivery);
        // Shows a minus sign only when there is a discount.
        _discountLabel!.Text = discount > 0 ? "-" + Money(discount) : Money(0);
        // The currency prefix comes from the Currency setting, with CHF as the default.
        _totalLabel.Text = $"{_settings.Get("Currency", "CHF")} {Money(total)}";
    }

    private void BookClicked(bool paid, bool printReceipt)
    {
        var error = Book(paid, printReceipt);
        // An empty result means no failure, and then no message box shows.
        if (error.Length > 0) MessageBox.Show(this, error, L10n.T("ErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void ClearClicked()
    {
        // Clears only after the user confirms with Yes.
        if (MessageBox.Show(this, L10n.T("CartClearQuestion"), L10n.T("Warenkorb"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        ClearCart();
        ShowCartNotice(L10n.T("CartCleared"));
    }

    /// <summary>
    /// Books the cart: paid it takes the day's next invoice number, unpaid the next order number and
    /// an order ticket prints; kitchen tickets print for every booking, the receipt when asked. The
    /// order stays booked when printing fails: the returned text names the failures ("" when none).
    /// An empty cart books nothing.
    /// </summary>
    private string Book(bool paid, bool printReceipt)
    {
        // An empty cart returns "" with a notice, so BookClicked shows no error.
        if (_cart.Count == 0)
        {
            ShowCartNotice(L10n.T("CartEmpty"));
            return "";
        }
        var (subtotal, delivery, discount, total) = Totals();
        // A zero discount is stored as DiscountKind.None with value 0, even when a kind is chosen.
        var kind = discount > 0 ? (DiscountKind)_discountKindCombo!.SelectedIndex : DiscountKind.None;
        var order = new Order
        {
            IsPaid = paid,
            Mode = _mode,
            CustomerId = _currentCustomerId,
            CustomerName = _nameBox!.Text.Trim(),
            CustomerPhone = _phoneBox!.Text.Trim(),
            CustomerStreet = _streetBox!.Text.Trim(),
            CustomerFloor = _floorBox!.Text.Trim(),
            CustomerZip = _zipBox!.Text.Trim(),
            CustomerCity = _cityBox!.Text.Trim(),
            DriverName = _mode == OrderMode.Delivery && _driverCombo!.SelectedIndex > 0 ? (string)_driverCombo.SelectedItem : "",
            Subtotal = subtotal,
            Delivery = delivery,
            Discount = discount,
            DiscountKind = kind,
            DiscountValue = kind == DiscountKind.None ? 0 : _discountValueBox!.Value,
            Total = total,
            Note = _orderNote,
            Items = _cart.Select(l => new OrderItem
            {
                Code = l.Code, Name = l.Name, Quantity = l.Quantity, UnitPrice = l.UnitPrice,
                LineTotal = l.LineTotal, TaxRate = l.TaxRate, IsExtra = l.IsExtra, Note = l.Note
            }).ToList()
        };
        // The order is saved before any printing, so a print failure leaves it booked; the notice
        // afterwards reads the numbers from the order object.
        _ordRepo.Save(order);

        var errors = new List<string>();
        // The kitchen printer gets a copy of the cart lines.
        if (!_kitchenPrinter.PrintTickets(_cart.ToList(), _mode, order.CustomerName, _orderNote, out var error))
            errors.Add(L10n.T("KitchenPrintFailed") + " " + error);
        // An unpaid order prints an order ticket. A paid order prints a receipt only when asked;
        // otherwise the short-circuit makes printed true. The error from the kitchen call is
        // reused as the out variable.
        var printed = !paid ? _printer.PrintOrderTicket(order, out error) : !printReceipt || _printer.PrintReceipt(order, out error);
        if (!printed) errors.Add(L10n.T("PrintFailed") + " " + error);

        if (_currentCall != null)
        {
            // The call being handled is marked as ordered, and the call list is redrawn.
            _currentCall.Status = CallStatus.Bestellt;
            RefreshCallList();
        }
        ClearCart();
        ShowCartNotice(paid ? L10n.F("CartBooked", order.InvoiceNumber) : L10n.F("CartPrinted", order.OrderNumber));
        return string.Join("\n", errors);
    }

    private void ClearCart()
    {
        // The selection is cleared first, so nothing points at a line that has been removed.
        _selectedCartLine = null;
        _cart.Clear();
        // Setting the note box's text also clears _orderNote through its TextChanged handler; the
        // next line sets it directly as well.
        _orderNoteBox!.Text = "";
        _orderNote = "";
        // Resetting the discount kind and value fires their change handlers, which recalculate the
        // totals.
        _discountKindCombo!.SelectedIndex = (int)DiscountKind.None;
        _discountValueBox!.Value = 0;
    }
}
