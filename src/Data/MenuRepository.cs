/*
 * Reads and writes menu data (categories, products, extras and extra groups) in an SQLite database
 * through Microsoft.Data.Sqlite. Each database call opens its own connection from the shared
 * PosDatabase, runs parameterized SQL and disposes the connection before returning, so no
 * connection or cached row is kept between calls. Readers map columns by position into model
 * objects. Writers store booleans as 0/1 and most optional text as empty strings, so the readers'
 * GetString calls find a value. Reordering goes through MoveWithin, which swaps two neighbours and
 * renumbers the whole list in steps of 10 through a save callback, while NextSortOrder places new
 * products and extras after the current maximum.
 */
using Microsoft.Data.Sqlite;
using ModernPos.Models;
using System.Reflection;
using System.Linq;

namespace ModernPos.Data;

public sealed class MenuRepository
{
    /// <summary>
    /// The only source of connections: every query method calls Open on it and disposes what it
    /// returns by the end of that method.
    /// </summary>
    private readonly PosDatabase _db;
    public MenuRepository(PosDatabase db) { _db = db; }

    /// <summary>
    /// Rows come back ordered by SortOrder, then Name. Columns are read by position, so the select
    /// list must keep this order. Each text column is read with GetString, which depends on the
    /// writers storing "" rather than null. The flags are true only when the stored number equals
    /// 1, so any other value reads as false.
    /// </summary>
    public List<Category> GetCategories()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Icon, SortOrder, IsActive, KitchenPrintEnabled, KitchenPrinterName, ColorHex, TextColorHex FROM Categories ORDER BY SortOrder, Name";
        var list = new List<Category>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Category
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Icon = r.GetString(2),
                SortOrder = r.GetInt32(3),
                IsActive = r.GetInt32(4) == 1,
                KitchenPrintEnabled = r.GetInt32(5) == 1,
                KitchenPrinterName = r.GetString(6),
                ColorHex = r.GetString(7),
                TextColorHex = r.GetString(8)
            });
        }
        return list;
    }

    /// <summary>
    /// The insert and SELECT last_insert_rowid() run as one command; ExecuteScalar returns the
    /// first column of the first result row, which is the new row id, converted to int. SortOrder
    /// is stored as given, with no automatic slot as products and extras get.
    /// </summary>
    public int InsertCategory(Category cat)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO Categories (Name, Icon, SortOrder, IsActive, KitchenPrintEnabled, KitchenPrinterName, ColorHex, TextColorHex) VALUES ($n, $i, $o, $a, $kp, $kn, $color, $textColor); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", cat.Name);
        // Optional text is stored as "" instead of null so GetCategories can read it back with
        // GetString.
        cmd.Parameters.AddWithValue("$i", cat.Icon ?? "");
        cmd.Parameters.AddWithValue("$o", cat.SortOrder);
        cmd.Parameters.AddWithValue("$a", cat.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$kp", cat.KitchenPrintEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$kn", cat.KitchenPrinterName ?? "");
        cmd.Parameters.AddWithValue("$color", cat.ColorHex ?? "");
        cmd.Parameters.AddWithValue("$textColor", cat.TextColorHex ?? "");
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every column is rewritten from the object, matched by Id; an Id with no row changes nothing
    /// and raises nothing. MoveCategory also saves new sort numbers through this method.
    /// </summary>
    public void UpdateCategory(Category cat)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Categories SET Name=$n, Icon=$i, SortOrder=$o, IsActive=$a, KitchenPrintEnabled=$kp, KitchenPrinterName=$kn, ColorHex=$color, TextColorHex=$textColor WHERE Id=$id";
        cmd.Parameters.AddWithValue("$n", cat.Name);
        cmd.Parameters.AddWithValue("$i", cat.Icon ?? "");
        cmd.Parameters.AddWithValue("$o", cat.SortOrder);
        cmd.Parameters.AddWithValue("$a", cat.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("$kp", cat.KitchenPrintEnabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$kn", cat.KitchenPrinterName ?? "");
        cmd.Parameters.AddWithValue("$color", cat.ColorHex ?? "");
        cmd.Parameters.AddWithValue("$textColor", cat.TextColorHex ?? "");
        cmd.Parameters.AddWithValue("$id", cat.Id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteCategory(int id)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        // Both statements run in one command sharing $id, so the category's products are removed
        // along with it; extras are not touched.
        cmd.CommandText = "DELETE FROM Categories WHERE Id=$id; DELETE FROM Products WHERE CategoryId=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ordered by CategoryId, then SortOrder and Name; MoveProduct builds its sibling list from
    /// this full result.
    /// </summary>
    public List<Product> GetProducts()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, CategoryId, Code, Name, Price, PriceDelivery, PricePickup, PriceRestaurant, TaxRate, ExtraSelectionMode, IsAlcohol, SortOrder, ColorHex, TextColorHex FROM Products ORDER BY CategoryId, SortOrder, Name";
        return ReadProducts(cmd);
    }

    public List<Product> GetProductsByCategory(int categoryId)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        // Same column list as GetProducts, so the positional reads in ReadProducts fit both
        // queries.
        cmd.CommandText = "SELECT Id, CategoryId, Code, Name, Price, PriceDelivery, PricePickup, PriceRestaurant, TaxRate, ExtraSelectionMode, IsAlcohol, SortOrder, ColorHex, TextColorHex FROM Products WHERE CategoryId=$c ORDER BY SortOrder, Name";
        cmd.Parameters.AddWithValue("$c", categoryId);
        return ReadProducts(cmd);
    }

    /// <summary>
    /// Executes the caller's command and maps columns 0 to 13 by position; the reader is disposed
    /// here while the command and connection stay with the caller. ShowExtrasOnAdd is never read
    /// back, only ExtraSelectionMode, from which the writers derive it.
    /// </summary>
    private static List<Product> ReadProducts(SqliteCommand cmd)
    {
        var list = new List<Product>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Product
            {
                Id = r.GetInt32(0),
                CategoryId = r.GetInt32(1),
                Code = r.GetString(2),
                Name = r.GetString(3),
                Price = r.GetDecimal(4),
                PriceDelivery = r.GetDecimal(5),
                PricePickup = r.GetDecimal(6),
                PriceRestaurant = r.GetDecimal(7),
                TaxRate = r.GetDecimal(8),
                ExtraSelectionMode = r.GetString(9),
                IsAlcohol = r.GetInt32(10) == 1,
                SortOrder = r.GetInt32(11),
                ColorHex = r.GetString(12),
                TextColorHex = r.GetString(13)
            });
        }
        return list;
    }

    public int InsertProduct(Product p)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
    INSERT INTO Products (CategoryId, Code, Name, Price, PriceDelivery, PricePickup, PriceRestaurant, TaxRate, IsAlcohol, ShowExtrasOnAdd, ExtraSelectionMode, SortOrder, ColorHex, TextColorHex)
    VALUES ($cat, $code, $n, $p, $pd, $pp, $pr, $tr, $al, $se, $em, $so, $color, $textColor);
    SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$cat", p.CategoryId);
        cmd.Parameters.AddWithValue("$code", p.Code);
        cmd.Parameters.AddWithValue("$n", p.Name);
        cmd.Parameters.AddWithValue("$p", p.Price);
        cmd.Parameters.AddWithValue("$pd", p.PriceDelivery);
        cmd.Parameters.AddWithValue("$pp", p.PricePickup);
        cmd.Parameters.AddWithValue("$pr", p.PriceRestaurant);
        cmd.Parameters.AddWithValue("$tr", p.TaxRate);
        cmd.Parameters.AddWithValue("$al", p.IsAlcohol ? 1 : 0);
        // The flag is 1 only when the mode equals "Direkt" exactly, with case;
        // UpdateExtraSelectionModeForCategory compares ignoring case. A null mode gives 0.
        cmd.Parameters.AddWithValue("$se", p.ExtraSelectionMode == "Direkt" ? 1 : 0);
        // A null mode is stored as "Keine", matching the 0 flag set for it above.
        cmd.Parameters.AddWithValue("$em", p.ExtraSelectionMode ?? "Keine");
        // A SortOrder of zero or below asks for the next slot in the product's category, computed
        // on this same open connection before the insert runs; siblings at 10, 20 and 40 give 50.
        cmd.Parameters.AddWithValue("$so", p.SortOrder <= 0 ? NextSortOrder(c, "Products", "CategoryId", p.CategoryId) : p.SortOrder);
        cmd.Parameters.AddWithValue("$color", p.ColorHex ?? "");
        cmd.Parameters.AddWithValue("$textColor", p.TextColorHex ?? "");
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SortOrder is written as given, even zero or negative, with no automatic slot. Changing
    /// CategoryId moves the product to another category while keeping its sort number.
    /// </summary>
    public void UpdateProduct(Product p)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
    UPDATE Products SET CategoryId=$cat, Code=$code, Name=$n,
        Price=$p, PriceDelivery=$pd, PricePickup=$pp, PriceRestaurant=$pr, TaxRate=$tr, IsAlcohol=$al, ShowExtrasOnAdd=$se, ExtraSelectionMode=$em, SortOrder=$so, ColorHex=$color, TextColorHex=$textColor
    WHERE Id=$id";
        cmd.Parameters.AddWithValue("$cat", p.CategoryId);
        cmd.Parameters.AddWithValue("$code", p.Code);
        cmd.Parameters.AddWithValue("$n", p.Name);
        cmd.Parameters.AddWithValue("$p", p.Price);
        cmd.Parameters.AddWithValue("$pd", p.PriceDelivery);
        cmd.Parameters.AddWithValue("$pp", p.PricePickup);
        cmd.Parameters.AddWithValue("$pr", p.PriceRestaurant);
        cmd.Parameters.AddWithValue("$tr", p.TaxRate);
        cmd.Parameters.AddWithValue("$al", p.IsAlcohol ? 1 : 0);
        cmd.Parameters.AddWithValue("$se", p.ExtraSelectionMode == "Direkt" ? 1 : 0);
        cmd.Parameters.AddWithValue("$em", p.ExtraSelectionMode ?? "Keine");
        cmd.Parameters.AddWithValue("$so", p.SortOrder);
        cmd.Parameters.AddWithValue("$color", p.ColorHex ?? "");
        cmd.Parameters.AddWithValue("$textColor", p.TextColorHex ?? "");
        cmd.Parameters.AddWithValue("$id", p.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the number of product rows changed. A null or blank mode is stored as "Keine". The
    /// flag is set for "Direkt" in any letter case, so "direkt" is stored as typed with
    /// ShowExtrasOnAdd 1.
    /// </summary>
    public int UpdateExtraSelectionModeForCategory(int categoryId, string mode)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Products SET ExtraSelectionMode=$mode, ShowExtrasOnAdd=$show WHERE CategoryId=$cat";
        cmd.Parameters.AddWithValue("$mode", string.IsNullOrWhiteSpace(mode) ? "Keine" : mode);
        cmd.Parameters.AddWithValue("$show", string.Equals(mode, "Direkt", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        cmd.Parameters.AddWithValue("$cat", categoryId);
        return cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Sets the same colours on every product of the category and returns how many rows changed;
    /// the category row's own colours stay as they are, and null colours become "".
    /// </summary>
    public int UpdateProductColorsForCategory(int categoryId, string colorHex, string textColorHex)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Products SET ColorHex=$color, TextColorHex=$textColor WHERE CategoryId=$cat";
        cmd.Parameters.AddWithValue("$color", colorHex ?? "");
        cmd.Parameters.AddWithValue("$textColor", textColorHex ?? "");
        cmd.Parameters.AddWithValue("$cat", categoryId);
        return cmd.ExecuteNonQuery();
    }

    public void DeleteProduct(int id)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Products WHERE Id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Loads all products, keeps those of the same category and orders them as
    /// GetProductsByCategory does before moving; an unknown id returns without change. Each
    /// renumbered product is saved on its own connection, with no transaction spanning the saves.
    /// </summary>
    public void MoveProduct(int id, int direction)
    {
        var all = GetProducts();
        var current = all.FirstOrDefault(p => p.Id == id);
        if (current == null) return;
        var siblings = all.Where(p => p.CategoryId == current.CategoryId).OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList();
        // The callback updates the in-memory object and writes only the SortOrder column for that
        // product.
        MoveWithin(siblings, current.Id, direction, (p, order) => { p.SortOrder = order; UpdateProductSortOrder(p.Id, order); });
    }

    /// <summary>
    /// All categories form one list, and every category is rewritten in full through UpdateCategory
    /// with its new number.
    /// </summary>
    public void MoveCategory(int id, int direction)
    {
        var all = GetCategories().OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        MoveWithin(all, id, direction, (c, order) => { c.SortOrder = order; UpdateCategory(c); });
    }

    /// <summary>
    /// GroupName is read into Group; rows are ordered by group, then SortOrder and Name.
    /// </summary>
    public List<Extra> GetExtras()
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, GroupName, Code, Name, Price, SortOrder, ColorHex, TextColorHex FROM Extras ORDER BY GroupName, SortOrder, Name";
        var list = new List<Extra>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Extra { Id = r.GetInt32(0), Group = r.GetString(1), Code = r.GetString(2), Name = r.GetString(3), Price = r.GetDecimal(4), SortOrder = r.GetInt32(5), ColorHex = r.GetString(6), TextColorHex = r.GetString(7) });
        return list;
    }

    public List<Extra> GetExtrasByGroup(string group)
    {
        // Loads every extra and filters in memory, ignoring case, so "Sauce" and "sauce" both
        // match; a null or unknown group gives an empty list, since GetString never yields null.
        return GetExtras().Where(e => string.Equals(e.Group, group, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    public int InsertExtra(Extra e)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO Extras (GroupName, Code, Name, Price, SortOrder, ColorHex, TextColorHex) VALUES ($g, $c, $n, $p, $so, $color, $textColor); SELECT last_insert_rowid();";
        // A SortOrder of zero or below takes the next slot within the same GroupName; for a group
        // with no extras yet, COALESCE gives 0 + 10 = 10.
        cmd.Parameters.AddWithValue("$g", e.Group); cmd.Parameters.AddWithValue("$c", e.Code); cmd.Parameters.AddWithValue("$n", e.Name); cmd.Parameters.AddWithValue("$p", e.Price); cmd.Parameters.AddWithValue("$so", e.SortOrder <= 0 ? NextSortOrder(c, "Extras", "GroupName", e.Group) : e.SortOrder);
        cmd.Parameters.AddWithValue("$color", e.ColorHex ?? ""); cmd.Parameters.AddWithValue("$textColor", e.TextColorHex ?? "");
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rewrites every column by Id; changing Group moves the extra to another group but keeps its
    /// SortOrder. MoveExtra saves through this method.
    /// </summary>
    public void UpdateExtra(Extra e)
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Extras SET GroupName=$g, Code=$c, Name=$n, Price=$p, SortOrder=$so, ColorHex=$color, TextColorHex=$textColor WHERE Id=$id";
        cmd.Parameters.AddWithValue("$g", e.Group); cmd.Parameters.AddWithValue("$c", e.Code); cmd.Parameters.AddWithValue("$n", e.Name);
        cmd.Parameters.AddWithValue("$p", e.Price); cmd.Parameters.AddWithValue("$so", e.SortOrder);
        cmd.Parameters.AddWithValue("$color", e.ColorHex ?? ""); cmd.Parameters.AddWithValue("$textColor", e.TextColorHex ?? "");
        cmd.Parameters.AddWithValue("$id", e.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches rows by SQL equality on GroupName rather than by the case-ignoring in-memory
    /// comparison GetExtrasByGroup uses. A null group becomes "", and the count of changed rows is
    /// returned.
    /// </summary>
    public int UpdateExtraColorsForGroup(string group, string colorHex, string textColorHex)
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Extras SET ColorHex=$color, TextColorHex=$textColor WHERE GroupName=$group";
        cmd.Parameters.AddWithValue("$color", colorHex ?? ""); cmd.Parameters.AddWithValue("$textColor", textColorHex ?? "");
        cmd.Parameters.AddWithValue("$group", group ?? "");
        return cmd.ExecuteNonQuery();
    }


    /// <summary>
    /// Removes one row; the gap it leaves in the sort numbers is closed the next time MoveExtra
    /// renumbers that group.
    /// </summary>
    public void DeleteExtra(int id)
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Extras WHERE Id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Siblings are the extras whose group equals the moved extra's group ignoring case, ordered by
    /// SortOrder then Name; each is saved through UpdateExtra.
    /// </summary>
    public void MoveExtra(int id, int direction)
    {
        var all = GetExtras();
        var current = all.FirstOrDefault(e => e.Id == id);
        if (current == null) return;
        var siblings = all.Where(e => string.Equals(e.Group, current.Group, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.SortOrder).ThenBy(e => e.Name).ToList();
        MoveWithin(siblings, current.Id, direction, (e, order) => { e.SortOrder = order; UpdateExtra(e); });
    }

    public void MoveExtraGroup(int id, int direction)
    {
        var all = GetExtraGroups().OrderBy(g => g.SortOrder).ThenBy(g => g.Name).ToList();
        // The group's current name is passed as oldName, so UpdateExtraGroup sees no rename and
        // writes only the ExtraGroups row, one transaction per group.
        MoveWithin(all, id, direction, (g, order) => { g.SortOrder = order; UpdateExtraGroup(g, g.Name); });
    }



    public List<ExtraGroupInfo> GetExtraGroups()
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        // Ordered by SortOrder then Name; IsActive is true only for a stored 1.
        cmd.CommandText = "SELECT Id, Name, SortOrder, IsActive FROM ExtraGroups ORDER BY SortOrder, Name";
        var list = new List<ExtraGroupInfo>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new ExtraGroupInfo { Id = r.GetInt32(0), Name = r.GetString(1), SortOrder = r.GetInt32(2), IsActive = r.GetInt32(3) == 1 });
        return list;
    }

    /// <summary>
    /// SortOrder is stored as given. Extras point to a group by its name, so no extra rows are
    /// affected here.
    /// </summary>
    public int InsertExtraGroup(ExtraGroupInfo group)
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO ExtraGroups (Name, SortOrder, IsActive) VALUES ($n, $o, $a); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", group.Name); cmd.Parameters.AddWithValue("$o", group.SortOrder); cmd.Parameters.AddWithValue("$a", group.IsActive ? 1 : 0);
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Both updates share one transaction; if either throws, the transaction is disposed without
    /// Commit and neither change stays. oldName must be the name stored before the change, or the
    /// extras are not carried over to the new name.
    /// </summary>
    public void UpdateExtraGroup(ExtraGroupInfo group, string oldName)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE ExtraGroups SET Name=$n, SortOrder=$o, IsActive=$a WHERE Id=$id";
            cmd.Parameters.AddWithValue("$n", group.Name); cmd.Parameters.AddWithValue("$o", group.SortOrder); cmd.Parameters.AddWithValue("$a", group.IsActive ? 1 : 0); cmd.Parameters.AddWithValue("$id", group.Id);
            cmd.ExecuteNonQuery();
        }
        // Extras are renamed whenever the name differs, a change in letter case alone included, as
        // they are matched to their group by the exact name.
        if (!string.Equals(oldName, group.Name, StringComparison.Ordinal))
        {
            using var cmd2 = c.CreateCommand();
            cmd2.Transaction = tx;
            cmd2.CommandText = "UPDATE Extras SET GroupName=$new WHERE GroupName=$old";
            cmd2.Parameters.AddWithValue("$new", group.Name); cmd2.Parameters.AddWithValue("$old", oldName);
            cmd2.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Removes the group's extras by name and the group row by id in one transaction; nothing here
    /// checks that the name and id belong to the same group.
    /// </summary>
    public void DeleteExtraGroup(int id, string name)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx; cmd.CommandText = "DELETE FROM Extras WHERE GroupName=$n"; cmd.Parameters.AddWithValue("$n", name); cmd.ExecuteNonQuery();
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx; cmd.CommandText = "DELETE FROM ExtraGroups WHERE Id=$id"; cmd.Parameters.AddWithValue("$id", id); cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    /// <summary>
    /// Empties both tables, including rows absent from the input, and reinserts the given objects
    /// with their own Ids. Everything runs in one transaction, so an exception on any insert leaves
    /// the earlier contents, because Commit is never reached.
    /// </summary>
    public void ReplaceCategoriesAndProducts(IEnumerable<Category> categories, IEnumerable<Product> products)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Products";
            del.ExecuteNonQuery();
        }
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM Categories";
            del.ExecuteNonQuery();
        }

        // The ordering only fixes the insert sequence; the stored SortOrder values are the
        // objects' own.
        foreach (var cat in categories.OrderBy(x => x.SortOrder).ThenBy(x => x.Name))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO Categories (Id, Name, Icon, SortOrder, IsActive, KitchenPrintEnabled, KitchenPrinterName, ColorHex, TextColorHex) VALUES ($id, $n, $i, $o, $a, $kp, $kn, $color, $textColor)";
            cmd.Parameters.AddWithValue("$id", cat.Id);
            cmd.Parameters.AddWithValue("$n", cat.Name);
            cmd.Parameters.AddWithValue("$i", cat.Icon ?? "");
            cmd.Parameters.AddWithValue("$o", cat.SortOrder);
            cmd.Parameters.AddWithValue("$a", cat.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("$kp", cat.KitchenPrintEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$kn", cat.KitchenPrinterName ?? "");
            cmd.Parameters.AddWithValue("$color", cat.ColorHex ?? "");
            cmd.Parameters.AddWithValue("$textColor", cat.TextColorHex ?? "");
            cmd.ExecuteNonQuery();
        }

        // SortOrder is stored as given here, with no NextSortOrder fallback; the flag and mode
        // follow the same rules as in InsertProduct.
        foreach (var p in products.OrderBy(x => x.CategoryId).ThenBy(x => x.Name))
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
    INSERT INTO Products (Id, CategoryId, Code, Name, Price, PriceDelivery, PricePickup, PriceRestaurant, TaxRate, IsAlcohol, ShowExtrasOnAdd, ExtraSelectionMode, SortOrder, ColorHex, TextColorHex)
    VALUES ($id, $cat, $code, $n, $p, $pd, $pp, $pr, $tr, $al, $se, $em, $so, $color, $textColor)";
            cmd.Parameters.AddWithValue("$id", p.Id);
            cmd.Parameters.AddWithValue("$cat", p.CategoryId);
            cmd.Parameters.AddWithValue("$code", p.Code);
            cmd.Parameters.AddWithValue("$n", p.Name);
            cmd.Parameters.AddWithValue("$p", p.Price);
            cmd.Parameters.AddWithValue("$pd", p.PriceDelivery);
            cmd.Parameters.AddWithValue("$pp", p.PricePickup);
            cmd.Parameters.AddWithValue("$pr", p.PriceRestaurant);
            cmd.Parameters.AddWithValue("$tr", p.TaxRate);
            cmd.Parameters.AddWithValue("$al", p.IsAlcohol ? 1 : 0);
            cmd.Parameters.AddWithValue("$se", p.ExtraSelectionMode == "Direkt" ? 1 : 0);
            cmd.Parameters.AddWithValue("$em", p.ExtraSelectionMode ?? "Keine");
            cmd.Parameters.AddWithValue("$so", p.SortOrder);
            cmd.Parameters.AddWithValue("$color", p.ColorHex ?? "");
            cmd.Parameters.AddWithValue("$textColor", p.TextColorHex ?? "");
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Uses the caller's open connection and leaves it open. Only the value is a parameter; table
    /// and field are written into the SQL text, and the callers shown pass fixed literals.
    /// </summary>
    private static int NextSortOrder(SqliteConnection c, string table, string field, object value)
    {
        using var cmd = c.CreateCommand();
        // With no matching rows MAX is null, so COALESCE yields 0 and the result is 10; with a
        // maximum of 30 the result is 40.
        cmd.CommandText = $"SELECT COALESCE(MAX(SortOrder), 0) + 10 FROM {table} WHERE {field}=$v";
        cmd.Parameters.AddWithValue("$v", value);
        return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes only the SortOrder column of one product, on a fresh connection; used by MoveProduct
    /// for each renumbered item.
    /// </summary>
    private void UpdateProductSortOrder(int id, int sortOrder)
    {
        using var c = _db.Open(); using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Products SET SortOrder=$so WHERE Id=$id";
        cmd.Parameters.AddWithValue("$so", sortOrder); cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds the item by reading its "Id" property through reflection; a type without that property
    /// returns without change.
    /// </summary>
    private static void MoveWithin<T>(List<T> list, int id, int direction, Action<T, int> save) where T : class
    {
        var idProp = typeof(T).GetProperty("Id");
        if (idProp == null) return;
        var index = list.FindIndex(item => Convert.ToInt32(idProp.GetValue(item), System.Globalization.CultureInfo.InvariantCulture) == id);
        // With ids A, B, C at 10, 20, 30, moving B by -1 gives index 1 and target 0; the swap
        // yields B, A, C, saved as 10, 20, 30.
        var target = index + direction;
        // An unknown id or a move past either end does nothing. Any other direction swaps with the
        // item that many places away, so +2 exchanges with the item two down rather than shifting.
        if (index < 0 || target < 0 || target >= list.Count) return;
        (list[target], list[index]) = (list[index], list[target]);
        // Every item is saved, not just the two swapped, so old gaps and duplicate numbers are
        // replaced by 10, 20, 30 and so on; a direction of 0 only renumbers.
        for (var i = 0; i < list.Count; i++) save(list[i], (i + 1) * 10);
    }
}
