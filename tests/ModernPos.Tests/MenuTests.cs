/*
 * Drives the menu editing dialogs, MainForm's menu tiles and the web menu sync end to end on a
 * fresh database. Dialogs only validate and build a Result, and the test stores that Result
 * through MenuRepository itself. MainForm only sees stored rows after its private ReloadMenu runs.
 * The sync tests pair a settings store pointed at a ShopPeer with MainForm's private
 * SyncMenuAsync, which the form's buttons use. Private members are reached by name through
 * TestEnv.
 */
using ModernPos.Controls;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos.Tests;

public class MenuTests
{
    [Fact]
    public void CategoryAndProductMadeInTheDialogsShowOnTheMainScreen()
    {
        var db = TestEnv.FreshDatabase();
        var repo = new MenuRepository(db);
        // The form is built before the new rows exist, so the later ReloadMenu call is what brings
        // them onto the screen.
        using var form = new MainForm();

        using var category = new CategoryEditDialog(new Category { SortOrder = 16, IsActive = true });
        TestEnv.Get<TextBox>(category, "_name").Text = "Suppen";
        TestEnv.Get<CheckBox>(category, "_kitchenPrint").Checked = true;
        Assert.True(category.TryAccept());
        // TryAccept does not write to the database, so the new Id is copied back into Result for
        // the product dialog to pick it as its category.
        category.Result.Id = repo.InsertCategory(category.Result);

        using var product = new ProductEditDialog(new Product { CategoryId = category.Result.Id, Code = "P028", SortOrder = 10 }, repo.GetCategories());
        TestEnv.Get<TextBox>(product, "_name").Text = "Calzone";
        // Only the delivery price is set; the final assertion expects the pickup price to follow
        // it, both 19.
        TestEnv.Get<NumericUpDown>(product, "_delivery").Value = 19m;
        Assert.True(product.TryAccept());
        repo.InsertProduct(product.Result);

        TestEnv.Call(form, "ReloadMenu");
        Assert.Contains(TestEnv.Get<List<Category>>(form, "_categories"), c => c.Name == "Suppen" && c.KitchenPrintEnabled);
        var calzone = Assert.Single(repo.GetProductsByCategory(category.Result.Id));
        Assert.Equal(("Calzone", "P028", 19m, 19m), (calzone.Name, calzone.Code, calzone.PriceFor(OrderMode.Delivery), calzone.PriceFor(OrderMode.Abholung)));
    }

    [Fact]
    public void EveryCategoryAndExtraGroupTileStaysInViewOnTheMainScreen()
    {
        var repo = new MenuRepository(TestEnv.FreshDatabase());
        using var form = new MainForm();
        // The form is shown so that the flow panels get real layout and the bounds checks below
        // measure placed tiles.
        form.Show();
        var starters = repo.InsertCategory(new Category { Name = "Vorspeisen", SortOrder = 8, IsActive = true });
        repo.InsertCategory(new Category { Name = "Suppen", SortOrder = 7, IsActive = true });
        repo.InsertProduct(new Product { CategoryId = starters, Code = "P028", Name = "Bruschetta" });
        foreach (var name in new[] { "Saucen", "Beilagen" }) repo.InsertExtraGroup(new ExtraGroupInfo { Name = name, SortOrder = 50, IsActive = true });
        TestEnv.Call(form, "ReloadMenu");
        // Each tile of the named bar must lie fully inside the bar's client area, and the bar
        // inside its parent, so nothing is clipped or scrolled away.
        void AllInView(string bar, int count)
        {
            var flow = TestEnv.Get<FlowLayoutPanel>(form, bar);
            Assert.Equal(count, flow.Controls.Count);
            Assert.All(flow.Controls.Cast<ActionButton>(), tile => Assert.True(flow.ClientRectangle.Contains(tile.Bounds), tile.Label));
            Assert.True(flow.Parent!.ClientRectangle.Contains(flow.Bounds));
        }
        // Eight category tiles: the six categories of the fresh database plus the two just
        // inserted.
        AllInView("_categoriesBar", 8);
        AllInView("_extraGroupBar", 5);

        var starterTile = TestEnv.Get<FlowLayoutPanel>(form, "_categoriesBar").Controls.Cast<ActionButton>().Single(t => t.Label == "Vorspeisen");
        // The press goes through the tile's protected mouse handlers, down then up, so the click
        // takes the path a real touch would.
        var press = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
        TestEnv.Call(starterTile, "OnMouseDown", press);
        TestEnv.Call(starterTile, "OnMouseUp", press);

        // Opening a category must not reflow the bar so that a tile leaves the view.
        AllInView("_categoriesBar", 8);
        // The product tile label is name, a line break, then the price with two decimals;
        // Bruschetta was inserted without a price, so 0.00.
        Assert.Equal("Bruschetta\n0.00", Assert.Single(TestEnv.Get<FlowLayoutPanel>(form, "_productsPanel").Controls.Cast<ActionButton>()).Label);
    }

    [Fact]
    public void ProductDialogEditsACopyAndHandsBackTheCategoryWideChoices()
    {
        var repo = new MenuRepository(TestEnv.FreshDatabase());
        var margherita = repo.GetProducts().First(p => p.Code == "MAR");
        using var dlg = new ProductEditDialog(margherita, repo.GetCategories());
        TestEnv.Get<NumericUpDown>(dlg, "_pickup").Value = 13m;
        // "Direkt" is a category-wide choice here, and the checkbox asks for it to be applied to
        // the whole category.
        TestEnv.Get<ComboBox>(dlg, "_mode").SelectedItem = "Direkt";
        TestEnv.Get<CheckBox>(dlg, "_applyMode").Checked = true;

        Assert.True(dlg.TryAccept());
        Assert.Equal(DialogResult.OK, dlg.DialogResult);
        // The passed product keeps its pickup price and mode, so the dialog edited a copy. Only
        // Result carries the new values.
        Assert.Equal((14.50m, "Keine"), (margherita.PricePickup, margherita.ExtraSelectionMode));
        Assert.Equal((margherita.Id, margherita.CategoryId, 14.50m, 13m, "Direkt"),
            (dlg.Result.Id, dlg.Result.CategoryId, dlg.Result.PriceFor(OrderMode.Delivery), dlg.Result.PriceFor(OrderMode.Abholung), dlg.Result.ExtraSelectionMode));
        // Only the mode box was ticked, so only the mode is handed back as category-wide; the
        // colour choice stays false.
        Assert.Equal((true, false), (dlg.ApplyModeToCategory, dlg.ApplyColorsToCategory));
    }

    [Fact]
    public void GroupAndExtraMadeInTheDialogsAreSavedWithTheirGroup()
    {
        var repo = new MenuRepository(TestEnv.FreshDatabase());
        using var group = new ExtraGroupEditDialog(new ExtraGroupInfo { SortOrder = 40, IsActive = true });
        TestEnv.Get<TextBox>(group, "_name").Text = "Saucen";
        Assert.True(group.TryAccept());
        repo.InsertExtraGroup(group.Result);

        // The extra starts in group "Mit" and is moved to the new group through the combo box,
        // whose list comes from the stored groups.
        using var extra = new ExtraEditDialog(new Extra { Group = "Mit", Code = "Z022" }, repo.GetExtraGroups());
        TestEnv.Get<ComboBox>(extra, "_group").SelectedItem = "Saucen";
        TestEnv.Get<TextBox>(extra, "_name").Text = "Knoblauchsauce";
        TestEnv.Get<NumericUpDown>(extra, "_price").Value = 1m;
        TestEnv.Get<TextBox>(extra, "_color").Text = "#FF8000";
        TestEnv.Get<CheckBox>(extra, "_applyColors").Checked = true;
        Assert.True(extra.TryAccept());
        repo.InsertExtra(extra.Result);

        // ApplyColorsToGroup only reports the tick; writing the colour to the rest of the group is
        // left to the caller.
        Assert.True(extra.ApplyColorsToGroup);
        var saved = Assert.Single(repo.GetExtrasByGroup("Saucen"));
        Assert.Equal(("Z022", "Knoblauchsauce", 1m, "#FF8000"), (saved.Code, saved.Name, saved.Price, saved.ColorHex));
    }

    [Theory]
    [InlineData("product", "_code", "Bitte eine Nummer eingeben.")]
    [InlineData("product", "_name", "Bitte einen Namen eingeben.")]
    [InlineData("category", "_name", "Bitte einen Namen eingeben.")]
    [InlineData("group", "_name", "Bitte einen Namen eingeben.")]
    [InlineData("extra", "_code", "Bitte einen Code eingeben.")]
    [InlineData("extra", "_name", "Bitte einen Namen eingeben.")]
    public void EmptyNameOrCodeIsRefusedInTheDialog(string kind, string field, string reason)
    {
        var repo = new MenuRepository(TestEnv.FreshDatabase());
        using MenuEditDialog dlg = kind switch
        {
            "product" => new ProductEditDialog(repo.GetProducts()[0], repo.GetCategories()),
            "category" => new CategoryEditDialog(repo.GetCategories()[0]),
            "group" => new ExtraGroupEditDialog(repo.GetExtraGroups()[0]),
            _ => new ExtraEditDialog(repo.GetExtras()[0], repo.GetExtraGroups())
        };
        // Two spaces rather than an empty string, so trimming is what must catch the missing name
        // or code.
        TestEnv.Get<TextBox>(dlg, field).Text = "  ";

        Assert.False(dlg.TryAccept());
        Assert.Equal(reason, TestEnv.Get<Label>(dlg, "_error").Text);
        // A refused dialog must not set DialogResult.OK, or the caller would take it as saved.
        Assert.NotEqual(DialogResult.OK, dlg.DialogResult);
    }

    [Fact]
    public void ImportNormalisesTheWebMenuAndTheMainScreenShowsIt()
    {
        using var shop = new ShopPeer();
        // The peer answers categories for the categories request and products for every other
        // request. The data holds an id under three different keys, a name equal to "Pizza" apart
        // from spaces and case, an empty name and an id of 0. Products carry prices as strings
        // with a currency prefix, a decimal comma or a thousands apostrophe. They also include a
        // code equal to "MAR" apart from case, a missing code and a category id that no category
        // has.
        shop.Respond = request => request.StartsWith("GET menu/categories.php")
            ? """
              {"categories": [
                {"category_external_id": 1, "name": "Pizza", "sort_order": 1},
                {"id": 2, "name": " pizza ", "sort_order": 2},
                {"category_id": 3, "name": "", "sort_order": 3},
                {"id": 0, "name": "ohne Id"}]}
              """
            : """
              {"products": [
                {"product_external_id": 10, "category_external_id": 1, "code": "MAR", "name": "Margherita", "price": "CHF 15.50", "pickup_price": "12,50"},
                {"id": 11, "category_id": 2, "code": "mar", "name": "Marinara", "price": "1'250.50", "pickup_price": 11, "extra_selection_mode": "cart"},
                {"id": 12, "category_id": 9, "name": "Tiramisu", "price": 7, "show_extras_on_add": 1},
                {"id": 13, "category_id": 3, "code": "WAS", "name": "Wasser", "price": 3, "extra_selection_mode": "none", "show_extras_on_add": true}]}
              """;
        using var form = SyncForm(shop);

        var text = SyncMenu(form, s => s.ImportFromWebAsync(), true);

        // Three categories come from four: id 0 is skipped, and " pizza " is merged into Pizza.
        // The products of the seeded menu are gone, so import replaces it.
        Assert.Equal("Web-Menue wurde in IxroNor importiert.\n3 Kategorien, 4 Produkte.", text);
        // A GET has no body, hence the double space before the token in the recorded request. The
        // product list is asked for active items only.
        Assert.Equal(["GET menu/categories.php  Bearer secret", "GET menu/products.php?active=1  Bearer secret"], shop.Requests);
        // The category with an empty name is named "Kategorie 3", and category 9, which only a
        // product refers to, is created as "Kategorie 9".
        Assert.Equal([(1, "Pizza"), (3, "Kategorie 3"), (9, "Kategorie 9")],
            TestEnv.Get<List<Category>>(form, "_categories").Select(c => (c.Id, c.Name)));
        // The prices "CHF 15.50", "12,50" and "1'250.50" are read as 15.50, 12.50 and 1250.50, and
        // a missing pickup price takes the delivery price. The lower-case "mar" becomes "mar-11"
        // with its product id, and the product without a code gets WEB003. The mode "cart" maps to
        // Warenkorb and "none" to Keine even with show_extras_on_add set. show_extras_on_add alone
        // gives Direkt.
        Assert.Equal([
                (1, "MAR", "Margherita", 15.50m, 12.50m, "Keine"),
                (1, "mar-11", "Marinara", 1250.50m, 11m, "Warenkorb"),
                (3, "WAS", "Wasser", 3m, 3m, "Keine"),
                (9, "WEB003", "Tiramisu", 7m, 7m, "Direkt")],
            new MenuRepository(new PosDatabase(null)).GetProducts()
                .Select(p => (p.CategoryId, p.Code, p.Name, p.PriceFor(OrderMode.Delivery), p.PriceFor(OrderMode.Abholung), p.ExtraSelectionMode)));
    }

    [Fact]
    public void ExportSendsTheMenuItemByItemAndSyncSendsItAllAtOnce()
    {
        using var shop = new ShopPeer();
        using var form = SyncForm(shop);

        // The fresh database holds 6 categories and 27 products, and export sends each one as its
        // own save request.
        Assert.Equal("IxroNor-Menue wurde zur Webseite exportiert.\n6 Kategorien, 27 Produkte.",
            SyncMenu(form, s => s.ExportToWebAsync(), false));
        Assert.Equal(6, shop.Requests.Count(r => r.StartsWith("POST menu/category-save.php ")));
        Assert.Equal(27, shop.Requests.Count(r => r.StartsWith("POST menu/product-save.php ")));
        // Margherita's pickup price of 14.50 goes out as the JSON number 14.5.
        Assert.Contains(shop.Requests, r => r.Contains("\"code\":\"MAR\"") && r.Contains("\"pickup_price\":14.5"));

        shop.Requests.Clear();
        // The bulk sync sends the same menu as a single request to sync.php.
        Assert.Equal("Toplu Menue-Sync wurde gesendet.\n6 Kategorien, 27 Produkte.",
            SyncMenu(form, s => s.SyncToWebAsync(), false));
        var sync = Assert.Single(shop.Requests);
        Assert.StartsWith("POST menu/sync.php ", sync);
        Assert.Contains("\"name\":\"Dessert\"", sync);
    }

    [Theory]
    [InlineData("MenuSyncEnabled", "false", true, "Menue-Synchronisation ist in den Online-Einstellungen deaktiviert.")]
    [InlineData("MenuSyncAllowImport", "false", true, "Web -> IxroNor Import ist deaktiviert.")]
    [InlineData("MenuSyncAllowExport", "false", false, "IxroNor -> Web Export ist deaktiviert.")]
    [InlineData("OnlineApiToken", " ", false, "Online API-URL oder Bearer Token fehlt.")]
    [InlineData("OnlineApiToken", "wrong", true, "HTTP 401: {\"error\": \"Unauthorized\"}")]
    [InlineData("OnlineApiToken", "refused", false, "Kategorie abgelehnt")]
    public void SwitchesOffAndFailuresShowTheirReasonAndLeaveTheMenu(string key, string value, bool import, string reason)
    {
        // Only the "wrong" token case gets HTTP 401; every other case gets 200 with ok false, so a
        // refusal in the body is also reported.
        using var shop = new ShopPeer { Status = value == "wrong" ? 401 : 200 };
        shop.Respond = _ => value == "wrong" ? """{"error": "Unauthorized"}""" : """{"ok": false, "error": "Kategorie abgelehnt"}""";
        using var form = SyncForm(shop, (key, value));

        // The blank token counts as missing, so that case fails before any request is made.
        Assert.Equal(reason, SyncMenu(form, import ? s => s.ImportFromWebAsync() : s => s.ExportToWebAsync(), import));
        // Six categories means the seeded menu is still on screen after the failure.
        Assert.Equal(6, TestEnv.Get<List<Category>>(form, "_categories").Count);
        // MenuSyncLastUtc stays empty, so no failed or switched-off sync is recorded as done.
        Assert.Equal("", new SettingsRepository(new PosDatabase(null)).Get("MenuSyncLastUtc", ""));
        // A switched-off sync sends nothing, and a failing one stops at its first answer.
        Assert.True(shop.Requests.Count <= 1);
    }

    /// <summary>A MainForm on a fresh database with menu sync switched on against the shop.</summary>
    private static MainForm SyncForm(ShopPeer shop, params (string Key, string Value)[] changes)
    {
        // The settings are written before MainForm is built, so the form reads them when it
        // starts. The changes are set after the defaults, so one of them overrides the default for
        // the same key.
        var settings = new SettingsRepository(TestEnv.FreshDatabase());
        foreach (var (key, value) in new[] { ("MenuSyncEnabled", "true"), ("MenuSyncAllowImport", "true"), ("MenuSyncAllowExport", "true"),
                     ("OnlineApiUrl", shop.Url), ("OnlineApiToken", "secret") }.Concat(changes))
            settings.Set(key, value);
        return new MainForm();
    }

    /// <summary>
    /// Runs MainForm's sync as its buttons do; the form's messages are pumped meanwhile, as the
    /// sync comes back to the form's thread to show the menu.
    /// </summary>
    private static string SyncMenu(MainForm form, Func<MenuSyncService, Task<MenuSyncResult>> sync, bool import) =>
        TestEnv.Await(() => (Task<string>)TestEnv.Call(form, "SyncMenuAsync", sync, import)!);
}
