/*
 * Drives the customer part of MainForm's till screen. Typing a phone fills the stored customer and
 * enables saving on changes. The tests also cover customer search, reloading the last order into
 * the cart, choosing from the customer list, and filling zip and city from delivery areas or an
 * OpenPLZ request. The last test follows an incoming call through to a booked order that carries
 * the customer. Private fields and methods are reached by name through TestEnv.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;

namespace ModernPos.Tests;

public class CustomerTillTests
{
    /// <summary>
    /// Saves one customer with every field except floor and returns its id.
    /// </summary>
    private static int SaveMuster(PosDatabase db) => new CustomerRepository(db).Save(new Customer
        { Phone = "079 123 45 67", Name = "Muster", Street = "Bahnhofstrasse 1", Zip = "8000", City = "Zürich", Note = "Hund" });

    private static TextBox Box(MainForm form, string name) => TestEnv.Get<TextBox>(form, name);

    /// <summary>
    /// Order of the on-screen fields: phone, name, street, floor, zip, city. Note has no box here.
    /// </summary>
    private static string[] Fields(MainForm form) =>
        new[] { "_phoneBox", "_nameBox", "_streetBox", "_floorBox", "_zipBox", "_cityBox" }.Select(b => Box(form, b).Text).ToArray();

    private static string Notice(MainForm form) => TestEnv.Get<Label>(form, "_cartNoticeLabel").Text;

    [Fact]
    public void KnownPhoneFillsTheCustomerAndSpeichernStoresTheChangedFields()
    {
        var db = TestEnv.FreshDatabase();
        var id = SaveMuster(db);
        using var form = new MainForm();
        var save = TestEnv.Get<Button>(form, "_saveButton");

        Box(form, "_phoneBox").Text = "+41791234567";
        // The box keeps the typed form while the other fields come from the stored customer.
        Assert.Equal(["+41791234567", "Muster", "Bahnhofstrasse 1", "", "8000", "Zürich"], Fields(form));
        Assert.Equal(id, TestEnv.Get<int?>(form, "_currentCustomerId"));
        // Save stays disabled until a field differs from what was loaded.
        Assert.False(save.Enabled);
        Box(form, "_floorBox").Text = "2. OG";
        Assert.True(save.Enabled);

        // SaveCustomer returns "" on success or an error text.
        Assert.Equal("", TestEnv.Call(form, "SaveCustomer"));
        Assert.Equal("Kunde gespeichert.", Notice(form));
        Assert.False(save.Enabled);
        var stored = Assert.Single(new CustomerRepository(db).GetAll());
        // The typed phone form is stored, and the Note, which has no box, is kept.
        Assert.Equal((id, "+41791234567", "2. OG", "Hund"), (stored.Id, stored.Phone, stored.Floor, stored.Note));

        Box(form, "_phoneBox").Text = "0791234568";
        // A number that matches no customer clears the current id.
        Assert.Null(TestEnv.Get<int?>(form, "_currentCustomerId"));
        Box(form, "_phoneBox").Text = "";
        Assert.Equal("Telefonnummer fehlt.", TestEnv.Call(form, "SaveCustomer"));
        TestEnv.Call(form, "ClearCustomer");
        Assert.All(Fields(form), f => Assert.Equal("", f));
        Assert.False(save.Enabled);
    }

    [Theory]
    [InlineData("must", "Muster")]
    [InlineData("0041 79 123 45 67", "Muster")]
    [InlineData("123 45", "Muster")]
    [InlineData("Meier", null)]
    [InlineData("8000", null)]
    public void SearchFindsByNameOrPhone(string text, string? name)
    {
        SaveMuster(TestEnv.FreshDatabase());
        using var form = new MainForm();
        Assert.Equal(name, ((Customer?)TestEnv.Call(form, "FindCustomer", text))?.Name);
    }

    [Fact]
    public void LastOrderComesBackIntoTheCartWithItsExtrasUnderTheirProduct()
    {
        var db = TestEnv.FreshDatabase();
        var id = SaveMuster(db);
        using var form = new MainForm();
        TestEnv.Call(form, "LoadLastOrder");
        // The phone box is still empty, so there is no customer to load an order for.
        Assert.Equal("Keine frühere Bestellung gefunden.", Notice(form));

        OrderItem Item(string code, int quantity, decimal price, bool extra = false) =>
            new() { Code = code, Name = code, Quantity = quantity, UnitPrice = price, LineTotal = quantity * price, IsExtra = extra };
        new OrderRepository(db).Save(new Order { CustomerId = id, Items = [Item("MAR", 2, 13m), Item("EXC", 2, 2.5m, true), Item("COL", 1, 4.5m)] });
        Box(form, "_phoneBox").Text = "0791234567";
        TestEnv.Call(form, "LoadLastOrder");

        var cart = TestEnv.Get<BindingList<OrderLine>>(form, "_cart");
        Assert.Equal([("MAR", 2, 13m), ("EXC", 2, 2.5m), ("COL", 1, 4.5m)], cart.Select(l => (l.Code, l.Quantity, l.UnitPrice)));
        // The extra points at the LineId of the product line before it, while the other lines have
        // no parent (Guid.Empty).
        Assert.Equal([Guid.Empty, cart[0].LineId, Guid.Empty], cart.Select(l => l.ParentLineId));
        Assert.True(cart[1].IsExtra);
    }

    [Fact]
    public void AuswaehlenInTheCustomerListFillsTheMainScreen()
    {
        var db = TestEnv.FreshDatabase();
        SaveMuster(db);
        new CustomerRepository(db).Save(new Customer { Phone = "0441234567", Name = "Anders" });
        using var form = new MainForm();
        using var list = (CustomerListForm)TestEnv.Call(form, "CreateCustomerList")!;
        list.Show();
        TestEnv.Get<TextBox>(list, "_filter").Text = "Must";
        Assert.Single(TestEnv.Get<DataGridView>(list, "_grid").Rows.Cast<DataGridViewRow>());

        // Choosing fills the main screen with the phone as stored, not as typed in the filter.
        TestEnv.Call(list, "SelectAndClose");
        Assert.Equal(["079 123 45 67", "Muster", "Bahnhofstrasse 1", "", "8000", "Zürich"], Fields(form));
    }

    [Fact]
    public void ThePhoneAsTheListShowsItFindsTheCustomer()
    {
        SaveMuster(TestEnv.FreshDatabase());
        using var form = new MainForm();
        using var list = (CustomerListForm)TestEnv.Call(form, "CreateCustomerList")!;
        list.Show();
        // The filter matches the spaced form the list displays.
        TestEnv.Get<TextBox>(list, "_filter").Text = "079 123";
        Assert.Equal(["Muster"], TestEnv.Get<DataGridView>(list, "_grid").Rows.Cast<DataGridViewRow>().Select(r => ((Customer)r.DataBoundItem).Name));
    }

    [Fact]
    public void StreetOfADeliveryAreaFillsZipAndCityAndAnotherZipAsksOpenPlz()
    {
        var db = TestEnv.FreshDatabase();
        new DeliveryAreaRepository(db).Save(new DeliveryArea("Zone 1", "8001", "Zürich", "Limmatquai"));
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var peer = new HttpListener();
        peer.Prefixes.Add(url);
        peer.Start();
        var asked = new List<string>();
        // Answers one request only, so a second lookup would hang and the single-entry check below
        // would fail.
        _ = Task.Run(async () =>
        {
            var context = await peer.GetContextAsync();
            asked.Add(context.Request.Url.PathAndQuery);
            var body = Encoding.UTF8.GetBytes("[{\"postalCode\":\"3011\",\"name\":\"Bern\"}]");
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        });
        new SettingsRepository(db).Set("OpenPlzApiUrl", url);
        using var form = new MainForm();
        _ = form.Handle; // the city comes back through the form's BeginInvoke

        Assert.Contains("Limmatquai", Box(form, "_streetBox").AutoCompleteCustomSource.Cast<string>());
        Box(form, "_streetBox").Text = "Limmatquai";
        // Picking a known delivery street fills its zip and city without a web request.
        Assert.Equal(("8001", "Zürich"), (Box(form, "_zipBox").Text, Box(form, "_cityBox").Text));

        Box(form, "_zipBox").Text = "301";
        // The three-digit "301" sends nothing: only the full zip triggers the one request recorded
        // below.
        Box(form, "_zipBox").Text = "3011";
        // Pumps messages until the city arrives through the posted callback, for up to 10 s.
        for (var until = DateTime.Now.AddSeconds(10); Box(form, "_cityBox").Text != "Bern" && DateTime.Now < until; Thread.Sleep(20))
            Application.DoEvents();
        Assert.Equal("Bern", Box(form, "_cityBox").Text);
        Assert.Equal(["/ch/Localities?postalCode=3011"], asked);
    }

    [Fact]
    public void TakingTheCallOfAKnownCustomerFillsHimAndBookingMarksTheCallOrdered()
    {
        var db = TestEnv.FreshDatabase();
        var id = SaveMuster(db);
        using var form = new MainForm();
        TestEnv.Call(form, "OnIncomingCall", "0791234567", "FritzBox");
        var call = TestEnv.Get<List<CallEntry>>(form, "_calls").Single();

        TestEnv.Call(form, "UseCallEntry", call);
        Assert.Equal(["0791234567", "Muster", "Bahnhofstrasse 1", "", "8000", "Zürich"], Fields(form));
        // Taking the call marks it Geoeffnet, and booking then marks it Bestellt.
        Assert.Equal(CallStatus.Geoeffnet, call.Status);
        TestEnv.Call(form, "AddProduct", TestEnv.Get<MenuRepository>(form, "_menuRepo").GetProducts().Single(p => p.Code == "MAR"));
        TestEnv.Call(form, "Book", true, false);

        Assert.Equal(CallStatus.Bestellt, call.Status);
        var order = Assert.Single(new OrderRepository(db).GetBetween(DateTime.Today, DateTime.Today.AddDays(1)));
        // The order carries the customer's id, name and zip, with the caller's number as its
        // phone.
        Assert.Equal((id, "Muster", "0791234567", "8000"), (order.CustomerId, order.CustomerName, order.CustomerPhone, order.CustomerZip));
    }
}
