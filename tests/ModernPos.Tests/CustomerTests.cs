/*
 * Checks the customer and order data layer together with helpers used by the customer and
 * delivery-area forms. It covers phone matching across Swiss number forms, saving by number,
 * finding a customer's last order, CSV import line parsing and header mapping, and delivery-area
 * storage and lookup. It also runs OpenPlzService against a local HttpListener. Each test starts
 * from TestEnv.FreshDatabase, so stored rows come only from the test itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos.Tests;

public class CustomerTests
{
    /// <summary>
    /// The stored "079 123 45 67" is found from its +41, 0041 and slash-and-dash forms. A number
    /// one digit off, or an empty one, finds nothing.
    /// </summary>
    [Theory]
    [InlineData("+41 79 123 45 67", "Muster")]
    [InlineData("0041791234567", "Muster")]
    [InlineData("079/123-45-67", "Muster")]
    [InlineData("0791234568", null)]
    [InlineData("", null)]
    public void FindByPhoneMatchesTheSwissFormsOfOneNumber(string phone, string? name)
    {
        var repo = new CustomerRepository(TestEnv.FreshDatabase());
        repo.Save(new Customer { Phone = "079 123 45 67", Name = "Muster" });
        repo.Save(new Customer { Phone = "044 000 00 00", Name = "Anders" });

        Assert.Equal(name, repo.FindByPhone(phone)?.Name);
    }

    [Fact]
    public void SaveWithIdZeroUpdatesTheCustomerWithTheSameNumber()
    {
        var repo = new CustomerRepository(TestEnv.FreshDatabase());
        var id = repo.Save(new Customer { Phone = "079 123 45 67", Name = "Muster", Note = "alt" });

        // Save with Id 0 looks the customer up by number. "+41791234567" matches the stored
        // customer, so the same id comes back and that row is overwritten.
        Assert.Equal(id, repo.Save(new Customer { Phone = "+41791234567", Name = "Meier", Street = "Bahnhofstrasse 1", Zip = "8000" }));
        var other = repo.Save(new Customer { Phone = "0791234568", Name = "Anders" });

        Assert.NotEqual(id, other);
        var stored = repo.GetAll();
        // GetAll returns customers ordered by name.
        Assert.Equal(["Anders", "Meier"], stored.Select(c => c.Name));
        // The phone is stored in its new form, and the Note not given comes back empty: the update
        // replaces fields rather than merging them.
        Assert.Equal(("+41791234567", "Bahnhofstrasse 1", "8000", ""), (stored[1].Phone, stored[1].Street, stored[1].Zip, stored[1].Note));
        repo.Delete(other);
        Assert.Equal([id], repo.GetAll().Select(c => c.Id));
    }

    [Fact]
    public void LastOrderOfACustomerComesBackWithItsExtras()
    {
        var db = TestEnv.FreshDatabase();
        var customers = new CustomerRepository(db);
        var orders = new OrderRepository(db);
        var id = customers.Save(new Customer { Phone = "079 123 45 67", Name = "Muster" });
        OrderItem Item(string code, decimal price, bool extra = false) =>
            new() { Code = code, Name = code, Quantity = 1, UnitPrice = price, LineTotal = price, IsExtra = extra };
        var first = orders.Save(new Order { CustomerId = id, CustomerPhone = "079 123 45 67", Items = [Item("MAR", 14.5m)] });
        // This order has no CustomerId, only the phone in 0041 form, yet the +41 lookup below
        // finds it.
        var last = orders.Save(new Order { CustomerPhone = "0041791234567", Items = [Item("SAL", 16.5m), Item("EXC", 2.5m, true), Item("COL", 4.5m)] });
        var cancelled = orders.Save(new Order { CustomerId = id, Items = [Item("TIR", 8.5m)] });
        // A cancelled order is never returned, so the by-id lookup falls back to the first order.
        orders.MarkCancelled(cancelled);
        orders.Save(new Order { CustomerPhone = "0791234568", Items = [Item("WAT", 3.5m)] });

        var found = orders.GetLastForCustomer(null, "+41791234567")!;
        Assert.Equal(last, found.Id);
        // Items come back in saved order with their IsExtra flag.
        Assert.Equal([("SAL", 16.5m, false), ("EXC", 2.5m, true), ("COL", 4.5m, false)], found.Items.Select(i => (i.Code, i.UnitPrice, i.IsExtra)));
        Assert.Equal(first, orders.GetLastForCustomer(id, "")!.Id);
        // An unknown id together with an unknown phone gives null.
        Assert.Null(orders.GetLastForCustomer(id + 1, "0790000000"));
    }

    [Fact]
    public void CsvImportReadsQuotedFieldsAndMapsHeadersOrTheExportLayout()
    {
        List<string> Parse(string line, char delimiter) =>
            (List<string>)TestEnv.CallStatic(typeof(CustomerListForm), "ParseCsvLine", line, delimiter)!;
        Dictionary<string, int> HeaderMap(string line) => (Dictionary<string, int>)TestEnv.CallStatic(typeof(CustomerListForm), "HeaderMap",
            Parse(line, ';').Select(h => (string)TestEnv.CallStatic(typeof(CustomerListForm), "NormalizeHeader", h)!).ToList())!;
        Dictionary<string, int> NoHeaderMap(int count) => (Dictionary<string, int>)TestEnv.CallStatic(typeof(CustomerListForm), "NoHeaderMap", count)!;

        // A quoted field keeps the delimiter, a doubled quote becomes one quote, and a trailing
        // delimiter yields an empty last field.
        Assert.Equal(["079 1;2", "Pizza \"Roma\"", ""], Parse("\"079 1;2\";\"Pizza \"\"Roma\"\"\";", ';'));
        // Only the given delimiter splits: with ',' the semicolon stays inside the field.
        Assert.Equal(["a;b", "c"], Parse("a;b,c", ','));
        // The export's own header maps to the column order of a file without header.
        Assert.Equal(NoHeaderMap(7), HeaderMap("\uFEFF\"Telefon\";\"Name\";\"Strasse\";\"Stockwerk\";\"PLZ\";\"Ort\";\"Notiz\""));
        // Synonyms and case are mapped (Kunde, Tel, STRASSE, Etage, Ort). The unknown "Land" is
        // dropped, and the second phone column "Phone" does not replace the first.
        Assert.Equal(new Dictionary<string, int> { ["name"] = 0, ["phone"] = 1, ["street"] = 2, ["floor"] = 3, ["city"] = 5 },
            HeaderMap("Kunde;Tel;STRASSE;Etage;Land;Ort;Phone"));
        // Without a header, six columns have no floor. The seven-column export layout above puts
        // floor fourth.
        Assert.Equal(new Dictionary<string, int> { ["phone"] = 0, ["name"] = 1, ["street"] = 2, ["zip"] = 3, ["city"] = 4, ["note"] = 5 }, NoHeaderMap(6));
    }

    [Fact]
    public void DeliveryAreasDialogSavesRowsThatTheAddressLookupFinds()
    {
        var repo = new DeliveryAreaRepository(TestEnv.FreshDatabase());
        repo.Save(new DeliveryArea("Zone 1", "8001", "Zürich", "Limmatquai"));
        repo.Save(new DeliveryArea("Zone 2", "8004", "Zürich", "Langstrasse"), isActive: false);
        using (var form = new DeliveryAreasForm(repo))
        {
            var grid = TestEnv.Get<DataGridView>(form, "_grid");
            // Row 1 is the inactive zone, whose street is renamed here.
            grid.Rows[1].Cells[3].Value = "Lindenhofstrasse";
            form.AddRow();
            foreach (var (column, value) in new[] { (0, "Zone 1"), (1, "3011"), (2, "Bern"), (3, "Limmatgasse") })
                grid.Rows[2].Cells[column].Value = value;
            // The second AddRow leaves an empty row that SaveAll must skip, since only three areas
            // come back.
            form.AddRow();
            form.SaveAll();
        }

        Assert.Equal([("Limmatgasse", true), ("Limmatquai", true), ("Lindenhofstrasse", false)], repo.GetAll().Select(a => (a.Area.Street, a.IsActive)));
        // The leading space and the case are ignored, and the inactive Lindenhofstrasse is not
        // offered.
        Assert.Equal(["Limmatgasse", "Limmatquai"], repo.FindByStreet(" l").Select(a => a.Street));
        Assert.Empty(repo.FindByStreet(""));
        Assert.Equal("Bern", repo.FindByZip("3011 ")?.City);
        // 8004 belongs only to the inactive area, so no lookup finds it.
        Assert.Null(repo.FindByZip("8004"));
    }

    [Fact]
    public async Task OpenPlzLooksUpTheCityAndCanBeCancelled()
    {
        // Binding port 0 and stopping again finds a free port for the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var peer = new HttpListener();
        peer.Prefixes.Add($"http://127.0.0.1:{port}/");
        peer.Start();
        var requests = new List<string>();
        async Task Answer(string json)
        {
            var context = await peer.GetContextAsync();
            requests.Add(context.Request.Url.PathAndQuery);
            var body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        }
        var plz = new OpenPlzService { BaseUrl = $"http://127.0.0.1:{port}" };

        var served = Answer("[{\"postalCode\":\"8001\",\"name\":\"Zürich\",\"canton\":{\"shortName\":\"ZH\"}}]");
        // The zip is trimmed, giving the query postalCode=8001, and the first entry's name is the
        // city.
        Assert.Equal("Zürich", await plz.GetCityAsync(" 8001", CancellationToken.None));
        await served;
        served = Answer("[]");
        // An empty array yields null.
        Assert.Null(await plz.GetCityAsync("9999", CancellationToken.None));
        await served;
        Assert.Equal(["/ch/Localities?postalCode=8001", "/ch/Localities?postalCode=9999"], requests);

        using var cts = new CancellationTokenSource(300);
        _ = peer.GetContextAsync(); // taken but never answered
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => plz.GetCityAsync("3011", cts.Token));
        // The request is accepted but never answered, so only the 300 ms token can end the call.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5)); // the token, not the client's own timeout
    }
}
