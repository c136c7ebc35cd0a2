/*
 * Keeps the local menu and a web shop menu in step over an HTTP JSON API, in either direction.
 * Import reads categories and then products with GET requests, parses loosely shaped JSON with
 * fallback field names, normalizes the result and replaces the whole local menu with it. Export
 * sends one POST per category and product, while sync sends both lists in a single POST. Each
 * public method first checks the settings switches and only records the last-sync time after every
 * request has succeeded. All requests share one static client, and each request takes its base URL
 * and bearer token from settings.
 */
using ModernPos.Data;
using ModernPos.Models;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace ModernPos.Services;

public sealed class MenuSyncService
{
    /// <summary>
    /// Shared by every instance, so the 20 second timeout applies to each request on top of the
    /// caller's cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { { "User-Agent", "IxroNorModern/2.0 MenuSync" } }
    };

    /// <summary>
    /// Supplies the feature switches, API URL, token and last-sync timestamp, and is read again on
    /// each request.
    /// </summary>
    private readonly SettingsRepository _settings;
    /// <summary>
    /// The source of the menu on export and sync, and the target on import.
    /// </summary>
    private readonly MenuRepository _menu;

    public MenuSyncService(SettingsRepository settings, MenuRepository menu)
    {
        _settings = settings;
        _menu = menu;
    }

    public async Task<MenuSyncResult> ImportFromWebAsync(CancellationToken ct = default)
    {
        EnsureEnabled(import: true);
        var categories = await GetCategoriesAsync(ct);
        var products = await GetProductsAsync(ct);
        // Refusing an empty result keeps the local menu from being wiped. If categories are empty
        // but products are not, normalization creates the missing categories.
        if (categories.Count == 0 && products.Count == 0) throw new InvalidOperationException("Web-Menue ist leer oder konnte nicht gelesen werden.");
        var normalized = NormalizeImportedMenu(categories, products);
        // The replace runs only after both downloads and normalization have finished, so a failed
        // request leaves the local menu untouched.
        _menu.ReplaceCategoriesAndProducts(normalized.Categories, normalized.Products);
        MarkSynced();
        return new MenuSyncResult(normalized.Categories.Count, normalized.Products.Count, "Web-Menue wurde in IxroNor importiert.");
    }

    public async Task<MenuSyncResult> ExportToWebAsync(CancellationToken ct = default)
    {
        EnsureEnabled(export: true);
        var categories = _menu.GetCategories();
        var products = _menu.GetProducts();
        // Requests run one after another. A failure stops the loop, leaves the items already
        // posted on the server and skips MarkSynced.
        foreach (var c in categories)
            await PostAsync("menu/category-save.php", new { category_external_id = c.Id, name = c.Name, sort_order = c.SortOrder, active = c.IsActive }, ct);
        foreach (var p in products)
            await PostAsync("menu/product-save.php", ToWebProduct(p), ct);
        MarkSynced();
        return new MenuSyncResult(categories.Count, products.Count, "IxroNor-Menue wurde zur Webseite exportiert.");
    }

    public async Task<MenuSyncResult> SyncToWebAsync(CancellationToken ct = default)
    {
        EnsureEnabled(export: true);
        var categories = _menu.GetCategories();
        var products = _menu.GetProducts();
        // Sends the full category and product lists in one request, so the server receives the
        // whole menu at once.
        await PostAsync("menu/sync.php", new
        {
            categories = categories.Select(c => new { category_external_id = c.Id, name = c.Name, sort_order = c.SortOrder, active = c.IsActive }).ToList(),
            products = products.Select(ToWebProduct).ToList()
        }, ct);
        MarkSynced();
        return new MenuSyncResult(categories.Count, products.Count, "Toplu Menue-Sync wurde gesendet.");
    }

    private async Task<List<Category>> GetCategoriesAsync(CancellationToken ct)
    {
        var body = await GetStringAsync("menu/categories.php", ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // A missing property gives a default element whose kind is Undefined, so the array check
        // below returns an empty list. A root that is not a JSON object makes TryGetProperty
        // throw.
        var arr = root.TryGetProperty("categories", out var c) ? c : default;
        var list = new List<Category>();
        if (arr.ValueKind != JsonValueKind.Array) return list;
        // Advances by 10 for each accepted category. For example, sort orders 5, missing and 0
        // become 5, 20 and 30.
        var fallbackSort = 10;
        foreach (var e in arr.EnumerateArray())
        {
            var id = (int)GetLong(e, "category_external_id", "id", "category_id");
            if (id <= 0) continue;
            var sort = (int)GetLong(e, "sort_order");
            list.Add(new Category { Id = id, Name = GetString(e, "name", "category_name"), Icon = "", SortOrder = sort > 0 ? sort : fallbackSort, IsActive = GetBool(e, true, "active"), KitchenPrintEnabled = false, KitchenPrinterName = "" });
            fallbackSort += 10;
        }
        return list;
    }

    private async Task<List<Product>> GetProductsAsync(CancellationToken ct)
    {
        var body = await GetStringAsync("menu/products.php?active=1", ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var arr = root.TryGetProperty("products", out var p) ? p : default;
        var list = new List<Product>();
        if (arr.ValueKind != JsonValueKind.Array) return list;
        var index = 1;
        foreach (var e in arr.EnumerateArray())
        {
            var id = (int)GetLong(e, "product_external_id", "id", "product_id");
            var cat = (int)GetLong(e, "category_external_id", "category_id");
            var name = GetString(e, "name", "product_name");
            // A product needs an id, a category and a name, otherwise it is skipped.
            if (id <= 0 || cat <= 0 || string.IsNullOrWhiteSpace(name)) continue;
            // The base price falls back to delivery_price and then to final_price, and each
            // channel price falls back to price. A value that cannot be read anywhere becomes 0.
            var basePrice = GetDecimal(e, "price", "delivery_price", "final_price");
            var delivery = GetDecimal(e, "delivery_price", "price");
            var pickup = GetDecimal(e, "pickup_price", "price");
            var dine = GetDecimal(e, "restaurant_price", "price");
            var alcohol = GetBool(e, false, "alcohol", "is_alcohol");
            list.Add(new Product
            {
                Id = id,
                CategoryId = cat,
                Code = GetString(e, "code", "sku", "product_code").Trim(),
                Name = name.Trim(),
                Price = basePrice,
                PriceDelivery = delivery,
                PricePickup = pickup,
                PriceRestaurant = dine,
                TaxRate = GetDecimal(e, "tax_rate", "tax_delivery"),
                IsAlcohol = alcohol,
                ExtraSelectionMode = MapExtraMode(GetString(e, "extra_selection_mode"), GetBool(e, false, "show_extras_on_add"))
            });
            // index counts accepted products only, so the third accepted product with no code gets
            // WEB003.
            if (string.IsNullOrWhiteSpace(list[^1].Code)) list[^1].Code = "WEB" + index.ToString("000", CultureInfo.InvariantCulture);
            index++;
        }
        return list;
    }

    private async Task<string> GetStringAsync(string endpoint, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BuildUri(endpoint));
        AddAuth(req);
        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the status check so that the server's error text ends up in the
        // exception.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {text}");
        return text;
    }

    private async Task PostAsync(string endpoint, object payload, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, BuildUri(endpoint));
        AddAuth(req);
        req.Content = JsonContent.Create(payload);
        using var resp = await Http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}: {body}");
        // A non-empty success body must be valid JSON, because Parse throws otherwise. A body of
        // "ok": false is still turned into an exception, using its error or message text.
        if (!string.IsNullOrWhiteSpace(body))
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
                throw new InvalidOperationException(GetString(doc.RootElement, "error", "message"));
        }
    }

    private void AddAuth(HttpRequestMessage req)
    {
        var token = _settings.Get("OnlineApiToken", "").Trim();
        // The token is read on each call, so settings changes take effect without a restart. The
        // Accept header asks for JSON on every request.
        if (!string.IsNullOrWhiteSpace(token)) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    private Uri BuildUri(string endpoint)
    {
        var baseUrl = NormalizeBaseUrl(_settings.Get("OnlineApiUrl", ""));
        return new Uri(new Uri(baseUrl), endpoint.TrimStart('/'));
    }

    private void EnsureEnabled(bool import = false, bool export = false)
    {
        // The checks run in order: master switch, then the direction switch, then URL and token.
        // Each switch defaults to false, so a setting that was never saved blocks syncing.
        if (!_settings.GetBool("MenuSyncEnabled", false)) throw new InvalidOperationException("Menue-Synchronisation ist in den Online-Einstellungen deaktiviert.");
        if (import && !_settings.GetBool("MenuSyncAllowImport", false)) throw new InvalidOperationException("Web -> IxroNor Import ist deaktiviert.");
        if (export && !_settings.GetBool("MenuSyncAllowExport", false)) throw new InvalidOperationException("IxroNor -> Web Export ist deaktiviert.");
        if (string.IsNullOrWhiteSpace(_settings.Get("OnlineApiUrl", "")) || string.IsNullOrWhiteSpace(_settings.Get("OnlineApiToken", ""))) throw new InvalidOperationException("Online API-URL oder Bearer Token fehlt.");
    }

    /// <summary>
    /// Written as a round-trip UTC timestamp.
    /// </summary>
    private void MarkSynced() => _settings.Set("MenuSyncLastUtc", DateTimeOffset.UtcNow.ToString("O"));

    private static object ToWebProduct(Product p)
    {
        return new
        {
            product_external_id = p.Id,
            category_external_id = p.CategoryId,
            code = p.Code,
            name = p.Name,
            price = p.Price,
            delivery_price = p.PriceDelivery > 0 ? p.PriceDelivery : p.Price,
            pickup_price = p.PricePickup > 0 ? p.PricePickup : p.Price,
            restaurant_price = p.PriceRestaurant > 0 ? p.PriceRestaurant : p.Price,
            tax_rate = p.TaxRate,
            tax_delivery = p.IsAlcohol ? 8.1m : 2.6m,
            tax_pickup = p.IsAlcohol ? 8.1m : 2.6m,
            tax_restaurant = 8.1m,
            tax_alcohol = 8.1m,
            alcohol = p.IsAlcohol,
            active = true,
            show_extras_on_add = p.ExtraSelectionMode.Equals("Direkt", StringComparison.OrdinalIgnoreCase),
            extra_selection_mode = UnmapExtraMode(p.ExtraSelectionMode)
        };
    }

    private static string MapExtraMode(string mode, bool showOnAdd)
    {
        // Maps the web values direct, cart and none to the local labels. Any other value,
        // including an empty one, falls back to the show_extras_on_add flag, so Warenkorb can only
        // come from an explicit "cart".
        return mode.Trim().ToLowerInvariant() switch
        {
            "direct" => "Direkt",
            "cart" => "Warenkorb",
            "none" => "Keine",
            _ => showOnAdd ? "Direkt" : "Keine"
        };
    }

    private static string UnmapExtraMode(string mode)
    {
        // The reverse of MapExtraMode. Every label other than Direkt or Warenkorb, including
        // Keine, is sent as "none".
        return mode.Trim().ToLowerInvariant() switch { "direkt" => "direct", "warenkorb" => "cart", _ => "none" };
    }

    private static ImportedMenu NormalizeImportedMenu(List<Category> categories, List<Product> products)
    {
        var categoryIdMap = new Dictionary<int, int>();
        var usedCategoryNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var normalizedCategories = new List<Category>();

        // Keeps only the first category for each id, in input order, then sorts by SortOrder and
        // then Id. That order decides which of several same-named categories survives.
        foreach (var cat in categories.Where(c => c.Id > 0).GroupBy(c => c.Id).Select(g => g.First()).OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
        {
			var name = NormalizeName(cat.Name, "Kategorie " + cat.Id);
			// Names are compared trimmed and without regard to case. For example, if category 3
			// "Pizza" sorts before category 7 "pizza", id 7 is mapped to 3 and its products move
			// to 3.
			if (usedCategoryNames.TryGetValue(name, out var existingId))
			{
				categoryIdMap[cat.Id] = existingId;
				continue;
			}
			cat.Name = name;
			cat.Icon ??= "";
			cat.KitchenPrinterName ??= "";
			normalizedCategories.Add(cat);
			usedCategoryNames[name] = cat.Id;
			categoryIdMap[cat.Id] = cat.Id;
        }

        foreach (var product in products.Where(p => p.Id > 0 && !string.IsNullOrWhiteSpace(p.Name)))
        {
            // This remaps CategoryId even on products that the later loop drops as duplicates.
            if (categoryIdMap.TryGetValue(product.CategoryId, out var mappedCategoryId)) product.CategoryId = mappedCategoryId;
            if (!normalizedCategories.Any(c => c.Id == product.CategoryId))
            {
                // Creates a placeholder for a category the products use but the download lacked,
                // sorted by its id. If "Kategorie 5" is already taken, it becomes "Kategorie 5 2".
                var autoName = MakeUniqueName("Kategorie " + product.CategoryId, usedCategoryNames);
                normalizedCategories.Add(new Category { Id = product.CategoryId, Name = autoName, Icon = "", SortOrder = product.CategoryId, IsActive = true, KitchenPrintEnabled = false, KitchenPrinterName = "" });
                usedCategoryNames[autoName] = product.CategoryId;
                categoryIdMap[product.CategoryId] = product.CategoryId;
            }
        }

        var usedProductIds = new HashSet<int>();
        var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedProducts = new List<Product>();
        var index = 1;
        // Duplicate product ids keep the first one in category-then-name order, not the first in
        // input order.
        foreach (var product in products.Where(p => p.Id > 0 && !string.IsNullOrWhiteSpace(p.Name)).OrderBy(p => p.CategoryId).ThenBy(p => p.Name))
        {
            if (!usedProductIds.Add(product.Id)) continue;
            product.Name = product.Name.Trim();
            product.Code = NormalizeProductCode(product.Code, product.Id, index);
            // A code already used, compared without regard to case, gets the product id appended.
            // For example, two products coded P1 with ids 4 and 9 end up as P1 and P1-9.
            if (!usedCodes.Add(product.Code)) product.Code = MakeUniqueProductCode(product.Code, product.Id, usedCodes);
            product.ExtraSelectionMode = string.IsNullOrWhiteSpace(product.ExtraSelectionMode) ? "Keine" : product.ExtraSelectionMode;
            normalizedProducts.Add(product);
            index++;
        }
        return new ImportedMenu(normalizedCategories, normalizedProducts);
    }

    private static string NormalizeName(string value, string fallback)
    {
        value = value.Trim();
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static string MakeUniqueName(string baseName, Dictionary<string, int> usedNames)
    {
        var name = NormalizeName(baseName, "Kategorie");
        if (!usedNames.ContainsKey(name)) return name;
        var i = 2;
        while (usedNames.ContainsKey(name + " " + i)) i++;
        return name + " " + i;
    }

    private static string NormalizeProductCode(string code, int id, int index)
    {
        code = code.Trim();
        // Products reaching this point all have a positive id, so a blank code becomes WEB
        // followed by the id padded to three digits, for example WEB007.
        return string.IsNullOrWhiteSpace(code) ? "WEB" + (id > 0 ? id : index).ToString("000", CultureInfo.InvariantCulture) : code;
    }

    private static string MakeUniqueProductCode(string code, int id, HashSet<string> usedCodes)
    {
        var baseCode = string.IsNullOrWhiteSpace(code) ? "WEB" + id.ToString("000", CultureInfo.InvariantCulture) : code;
        var candidate = baseCode + "-" + id.ToString(CultureInfo.InvariantCulture);
        var i = 2;
        while (!usedCodes.Add(candidate)) candidate = baseCode + "-" + id.ToString(CultureInfo.InvariantCulture) + "-" + i++;
        return candidate;
    }

    private static string NormalizeBaseUrl(string value)
    {
        value = value.Trim();
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Online API-URL fehlt.");
        // The slash is needed for relative endpoints to resolve below the base path, as BuildUri
        // relies on.
        if (!value.EndsWith('/')) value += "/";
        return value;
    }

    private static string GetString(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null) return v.ToString() ?? "";
        return "";
    }

    private static long GetLong(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
            {
                // Numeric strings such as "12" are accepted as well. A value that cannot be read
                // moves on to the next name, and 0 means none was found, which callers treat as an
                // invalid id.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
                if (long.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out n)) return n;
            }
        return 0;
    }

    /// <summary>
    /// Tries a JSON number first. Strings have "CHF" removed, then are parsed as invariant culture
    /// with a comma read as the decimal point and no thousands separator, and then as de-CH, so
    /// "CHF 12.50" and "12,50" give 12.50. A field that cannot be read moves on to the next name.
    /// </summary>
    private static decimal GetDecimal(JsonElement e, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var n)) return n;
                var s = v.ToString().Replace("CHF", "", StringComparison.OrdinalIgnoreCase).Trim();
                if (decimal.TryParse(s.Replace(',', '.'), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out n)) return n;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("de-CH"), out n)) return n;
            }
        return 0;
    }

    private static bool GetBool(JsonElement e, bool fallback, params string[] names)
    {
        foreach (var name in names)
            if (e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null)
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
                // Accepts JSON booleans, "true" or "false" strings in any case, and integer text
                // where any non-zero value means true, so "0" gives false. Unreadable values move
                // on to the next name.
                if (bool.TryParse(v.ToString(), out var b)) return b;
                if (int.TryParse(v.ToString(), out var i)) return i != 0;
            }
        return fallback;
    }
}

/// <summary>
/// Reports how many categories and products were processed, together with a message for the user.
/// </summary>
public sealed record MenuSyncResult(int Categories, int Products, string Message);
/// <summary>
/// Holds the normalized lists that ImportFromWebAsync hands to the menu repository.
/// </summary>
public sealed record ImportedMenu(List<Category> Categories, List<Product> Products);
