/*
 * Drives the till through the form's private members: it adds products and extras, sets discounts
 * and the mode, and books orders, then reads the cart, the totals and the notice label from the
 * form. It also reads stored orders back through the repositories. Each test starts from
 * FreshDatabase before building the form, so prices come from the seeded menu: MAR is 14.50 for
 * delivery, EXC is 2.50 and SPB is 18.50. The receipt test polls the user's PDF folder and reads
 * the printed text back with pdftotext.
 */
using System.ComponentModel;
using System.Diagnostics;
using ModernPos.Controls;
using ModernPos.Data;
using ModernPos.Models;

namespace ModernPos.Tests;

public class TillTests
{
    /// <summary>
    /// Single throws if no product, or more than one product, has this code.
    /// </summary>
    private static Product Product(MainForm form, string code) =>
        TestEnv.Get<MenuRepository>(form, "_menuRepo").GetProducts().Single(p => p.Code == code);

    private static void Add(MainForm form, string code, int times = 1)
    {
        for (var i = 0; i < times; i++) TestEnv.Call(form, "AddProduct", Product(form, code));
    }

    private static void AddExtra(MainForm form, string code) =>
        TestEnv.Call(form, "AddExtra", TestEnv.Get<MenuRepository>(form, "_menuRepo").GetExtras().Single(e => e.Code == code));

    /// <summary>
    /// Casting the enum to the combo index assumes the combo lists the discount kinds in
    /// DiscountKind's value order.
    /// </summary>
    private static void Discount(MainForm form, DiscountKind kind, decimal value)
    {
        TestEnv.Get<ComboBox>(form, "_discountKindCombo").SelectedIndex = (int)kind;
        TestEnv.Get<NumericUpDown>(form, "_discountValueBox").Value = value;
    }

    /// <summary>
    /// Book returns a string that every test here expects to be empty, even for an empty cart; the
    /// outcome is reported in _cartNoticeLabel instead.
    /// </summary>
    private static string Book(MainForm form, bool paid, bool receipt = false) => (string)TestEnv.Call(form, "Book", paid, receipt)!;

    /// <summary>
    /// Reads orders from midnight today up to midnight tomorrow, so only this run's bookings on a
    /// fresh database are counted.
    /// </summary>
    private static List<Order> Today(PosDatabase db) =>
        new OrderRepository(db).GetBetween(DateTime.Today, DateTime.Today.AddDays(1));

    private static (decimal Subtotal, decimal Delivery, decimal Discount, decimal Total) Totals(MainForm form) =>
        ((decimal, decimal, decimal, decimal))TestEnv.Call(form, "Totals")!;

    [Fact]
    public void BookedOrderWithExtraAndDiscountLandsInOrdersWithTotalsAndInvoiceNumber()
    {
        var db = TestEnv.FreshDatabase();
        using var form = new MainForm();
        Add(form, "MAR");
        AddExtra(form, "EXC");
        Add(form, "SPB", 2);
        Discount(form, DiscountKind.Percent, 10);
        TestEnv.Get<ComboBox>(form, "_driverCombo").SelectedItem = "Kurier 1";
        TestEnv.Get<TextBox>(form, "_nameBox").Text = "Muster";
        TestEnv.Get<TextBox>(form, "_orderNoteBox").Text = "Bitte klingeln";
        var call = new CallEntry { Phone = "0791234567", Status = CallStatus.Geoeffnet };
        TestEnv.Set(form, "_currentCall", call);

        // Subtotal 14.50 + 2.50 + 2 × 18.50 = 54.00, and 10 % of it is 5.40. The delivery fee is
        // zero because 54.00 reaches the seeded free-delivery threshold, which 26.00 in the
        // receipt test does not.
        Assert.Equal("", Book(form, paid: true));

        var order = Assert.Single(Today(db));
        Assert.True(order.IsPaid);
        // A paid booking takes the next invoice number and leaves the order number at 0.
        Assert.Equal((1, 0), (order.InvoiceNumber, order.OrderNumber));
        Assert.Equal((54.00m, 0m, 5.40m, 48.60m), (order.Subtotal, order.Delivery, order.Discount, order.Total));
        Assert.Equal((DiscountKind.Percent, 10m), (order.DiscountKind, order.DiscountValue));
        Assert.Equal(("Muster", "Kurier 1", "Bitte klingeln"), (order.CustomerName, order.DriverName, order.Note));
        var items = new OrderRepository(db).GetItems(order.Id);
        // Items are stored in cart order, with each extra right after the product it belongs to.
        Assert.Equal(["MAR", "EXC", "SPB"], items.Select(i => i.Code));
        Assert.Equal([false, true, false], items.Select(i => i.IsExtra));
        Assert.Equal([14.50m, 2.50m, 37.00m], items.Select(i => i.LineTotal));
        // Booking moves the attached call from Geoeffnet to Bestellt.
        Assert.Equal(CallStatus.Bestellt, call.Status);
        Assert.Empty(TestEnv.Get<BindingList<OrderLine>>(form, "_cart"));
        // After booking, the cart is empty, so the discount and the total both come out as zero.
        Assert.Equal((0m, 0m), (Totals(form).Discount, Totals(form).Total));
        Assert.Equal("Rechnung #1 gebucht.", TestEnv.Get<Label>(form, "_cartNoticeLabel").Text);
    }

    [Theory]
    [InlineData(OrderMode.Delivery, false, 14.50, 2.6)]
    [InlineData(OrderMode.Abholung, false, 12.00, 2.6)]
    [InlineData(OrderMode.Restaurant, false, 15.00, 8.1)]
    [InlineData(OrderMode.Abholung, true, 12.00, 8.1)]
    public void SwitchingTheModeRepricesEveryLineByTheModesPriceAndTaxRate(OrderMode mode, bool alcohol, decimal price, decimal rate)
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        var menu = TestEnv.Get<MenuRepository>(form, "_menuRepo");
        var margherita = Product(form, "MAR");
        (margherita.PricePickup, margherita.PriceRestaurant, margherita.IsAlcohol) = (12.00m, 15.00m, alcohol);
        menu.UpdateProduct(margherita);
        var selector = TestEnv.Get<SegmentedControl>(form, "_modeSelector");
        // Starting in some other mode makes the later switch to the tested mode a real change of
        // the selection.
        selector.SelectedIndex = (int)(mode == OrderMode.Restaurant ? OrderMode.Delivery : OrderMode.Restaurant);
        Add(form, "MAR");
        AddExtra(form, "EXC");

        // Switching mode reprices lines already in the cart. MAR takes the mode's price: 14.50 for
        // delivery, 12.00 for pickup, 15.00 in the restaurant. The extra keeps 2.50 but takes the
        // same tax rate as its product, 8.1 in the restaurant or for alcohol, otherwise 2.6.
        selector.SelectedIndex = (int)mode;

        var cart = TestEnv.Get<BindingList<OrderLine>>(form, "_cart");
        Assert.Equal([price, 2.50m], cart.Select(l => l.UnitPrice));
        Assert.Equal([rate, rate], cart.Select(l => l.TaxRate));
        Assert.Equal(cart[0].LineId, cart[1].ParentLineId);
    }

    [Theory]
    [InlineData("Keine", 1, true)]
    [InlineData("Direkt", 2, true)]
    [InlineData("Warenkorb", 1, false)]
    public void ExtraSelectionModeDecidesTheProductsLineAndWhetherTheNextExtraGoesUnderIt(string extraMode, int productLines, bool extraAdded)
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        var margherita = Product(form, "MAR");
        // The mode is changed only on this in-memory product, which is passed straight to
        // AddProduct, so the database is not updated.
        margherita.ExtraSelectionMode = extraMode;
        TestEnv.Call(form, "AddProduct", margherita);
        TestEnv.Call(form, "AddProduct", margherita);
        AddExtra(form, "EXC");

        var cart = TestEnv.Get<BindingList<OrderLine>>(form, "_cart");
        // Keine merges both adds into one line of quantity 2, Direkt keeps two lines of quantity
        // 1, and with Warenkorb the following AddExtra adds nothing.
        Assert.Equal(productLines, cart.Count(l => !l.IsExtra));
        Assert.Equal(2, cart.Where(l => !l.IsExtra).Sum(l => l.Quantity));
        Assert.Equal(extraAdded, cart.Any(l => l.IsExtra));
        if (extraAdded)
            Assert.Equal((cart[cart.Count - 2].LineId, cart[cart.Count - 2].Quantity), (cart[cart.Count - 1].ParentLineId, cart[cart.Count - 1].Quantity));
    }

    [Fact]
    public void QuantityChangesCarryTheExtrasAndZeroRemovesTheLineWithThem()
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        Add(form, "MAR");
        AddExtra(form, "EXC");
        Add(form, "SPB");
        var cart = TestEnv.Get<BindingList<OrderLine>>(form, "_cart");
        var margherita = cart[0];

        // ChangeQuantity adds a delta: 1 + 2 = 3 for the pizza and its extra, so 3 × 14.50 + 3 ×
        // 2.50 + 18.50 = 69.50.
        TestEnv.Call(form, "ChangeQuantity", margherita, 2);
        Assert.Equal([3, 3, 1], cart.Select(l => l.Quantity));
        Assert.Equal(69.50m, Totals(form).Subtotal);

        // A delta of -3 brings the line to zero, which removes the pizza together with its extra.
        TestEnv.Call(form, "ChangeQuantity", margherita, -3);
        Assert.Equal(["SPB"], cart.Select(l => l.Code));
    }

    [Theory]
    [InlineData(OrderMode.Delivery, 1, "30.00", 4.50, 23.00)]
    [InlineData(OrderMode.Delivery, 2, "30.00", 0, 37.00)]
    [InlineData(OrderMode.Delivery, 2, "40.00", 4.50, 41.50)]
    [InlineData(OrderMode.Delivery, 2, "0", 4.50, 41.50)]
    [InlineData(OrderMode.Abholung, 1, "30.00", 0, 18.50)]
    [InlineData(OrderMode.Restaurant, 1, "30.00", 0, 18.50)]
    public void DeliveryFeeOnlyForDeliveriesBelowTheFreeDeliveryThresholdReadAtEachTotal(OrderMode mode, int count, string freeFrom, decimal delivery, decimal total)
    {
        var db = TestEnv.FreshDatabase();
        using var form = new MainForm();
        TestEnv.Get<SegmentedControl>(form, "_modeSelector").SelectedIndex = (int)mode;
        Add(form, "SPB", count);
        // The threshold is changed after the items are added, so passing proves Totals reads the
        // setting each time. The fee of 4.50 applies only to deliveries: at a 30.00 threshold, 2 ×
        // 18.50 = 37.00 is free, but 40.00 is not reached. A threshold of 0 still charges, since
        // 37.00 + 4.50 = 41.50.
        new SettingsRepository(db).Set("FreeDeliveryFrom", freeFrom);

        Assert.Equal((delivery, total), (Totals(form).Delivery, Totals(form).Total));
        TestEnv.Call(form, "UpdateTotals");
        // UpdateTotals writes the fee to the label with two decimals in the invariant culture.
        Assert.Equal(delivery.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), TestEnv.Get<Label>(form, "_deliveryLabel").Text);
    }

    [Theory]
    [InlineData(DiscountKind.None, 10, 0)]
    [InlineData(DiscountKind.Percent, 10, 3.70)]
    [InlineData(DiscountKind.Percent, 150, 37.00)]
    [InlineData(DiscountKind.Amount, 5, 5.00)]
    [InlineData(DiscountKind.Amount, 50, 37.00)]
    public void DiscountIsAPercentOfTheSubtotalOrAnAmountAndNeverMoreThanTheSubtotal(DiscountKind kind, decimal value, decimal discount)
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        Add(form, "SPB", 2);
        Discount(form, kind, value);

        // Percent 10 of 37.00 gives 3.70. Percent 150 and amount 50 are both capped at the
        // subtotal, so the total never drops below zero.
        Assert.Equal((37.00m, discount, 37.00m - discount), (Totals(form).Subtotal, Totals(form).Discount, Totals(form).Total));
    }

    [Fact]
    public void PaidBookingsCountInvoiceNumbersAndUnpaidOnesOrderNumbersEachFromOne()
    {
        var db = TestEnv.FreshDatabase();
        // A printer has to be set for the unpaid bookings to print the order ticket that the
        // notice reports.
        new SettingsRepository(db).Set("PrinterName1", "PDF");
        using var form = new MainForm();
        foreach (var paid in new[] { true, false, true, false })
        {
            Add(form, "SPB");
            Book(form, paid);
        }

        // Paid and unpaid bookings count separately from 1, and each order gets only one of the
        // two numbers.
        Assert.Equal([(1, 0, true), (0, 1, false), (2, 0, true), (0, 2, false)],
            Today(db).Select(o => (o.InvoiceNumber, o.OrderNumber, o.IsPaid)));
        // Only the two unpaid orders count as open.
        Assert.Equal(2, new OrderRepository(db).GetOpenOrders().Count);
        Assert.Equal("Bestellbon #2 gedruckt.", TestEnv.Get<Label>(form, "_cartNoticeLabel").Text);
    }

    [Fact]
    public void AnEmptyCartBooksNothing()
    {
        var db = TestEnv.FreshDatabase();
        using var form = new MainForm();

        Assert.Equal("", Book(form, paid: true));

        Assert.Empty(Today(db));
        Assert.Equal("Der Warenkorb ist leer.", TestEnv.Get<Label>(form, "_cartNoticeLabel").Text);
    }

    [Theory]
    [InlineData(true, "RECHNUNG #1", "MWST 2.6% auf 28.50 0.72")]
    [InlineData(false, "BESTELLBON #1", "Nur Bestellbon. Gilt nicht als Rechnung.")]
    public void TheReceiptOrOrderTicketPrintsCompanyItemsTotalsAndVatOrNotInvoice(bool paid, string title, string last)
    {
        var db = TestEnv.FreshDatabase();
        // A random company name marks this run's PDF, so WaitForPdf can tell it from older files
        // in the folder.
        var company = "Till " + Guid.NewGuid().ToString("N").Substring(0, 8);
        var settings = new SettingsRepository(db);
        settings.Set("PrinterName1", "PDF");
        settings.Set("CompanyName", company);
        using var form = new MainForm();
        Add(form, "MAR");
        TestEnv.Get<TextBox>(form, "_lineNoteBox").Text = "extra scharf";
        AddExtra(form, "EXC");
        Add(form, "COL", 2);
        Discount(form, DiscountKind.Amount, 2);
        TestEnv.Get<TextBox>(form, "_orderNoteBox").Text = "Bitte klingeln";
        // Files are accepted from two seconds before booking, so one stamped just before this
        // moment still counts.
        var started = DateTime.Now.AddSeconds(-2);

        Assert.Equal("", Book(form, paid, receipt: paid));

        var text = WaitForPdf(company, started);
        // pdftotext -layout pads columns with spaces, so each line is collapsed to single spaces
        // and empty lines are dropped before the exact-line checks.
        var lines = text.Split('\n').Select(l => string.Join(" ", l.Split([' '], StringSplitOptions.RemoveEmptyEntries))).Where(l => l.Length > 0).ToList();
        Assert.Equal(company, lines[0]);
        Assert.Contains(title, lines);
        Assert.Contains("1x Margherita 14.50", lines);
        Assert.Contains("+ Extra Käse 2.50", lines);
        Assert.Contains("2x Coca Cola 33cl 9.00", lines);
        Assert.Contains("Lieferung 4.50", lines);
        Assert.Contains("Rabatt -2.00", lines);
        // 14.50 + 2.50 + 9.00 = 26.00, plus delivery 4.50 and minus the discount 2.00, gives
        // 28.50.
        Assert.Contains("TOTAL CHF 28.50", lines);
        Assert.Equal(paid, lines.Any(l => l.StartsWith("MWST")));
        // VAT is the share already included in the total: 28.50 − 28.50 / 1.026 ≈ 0.72. The lines
        // are joined before the check because this text may wrap over several lines.
        Assert.Contains(last, string.Join(" ", lines));
        var notes = text.Split('\n').Where(l => l.Contains("Notiz:")).ToList();
        Assert.Equal(2, notes.Count);
        // Two lines contain Notiz:. The line note comes first and starts further right than the
        // order note.
        Assert.True(notes[0].IndexOf("Notiz: extra scharf") > notes[1].IndexOf("Notiz: Bitte klingeln"), string.Join("\n", notes));
    }

    /// <summary>The text of the newest PDF the PDF printer wrote since started that holds marker.</summary>
    private static string WaitForPdf(string marker, DateTime started)
    {
        // The PDF printer writes into a PDF folder under the user profile; 60 tries 500 ms apart
        // give it about 30 seconds.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        for (var i = 0; i < 60; i++)
        {
            if (Directory.Exists(dir))
                foreach (var file in new DirectoryInfo(dir).GetFiles("*.pdf").Where(f => f.LastWriteTime >= started).OrderByDescending(f => f.LastWriteTime))
                {
                    // Files are tried newest first, and the trailing dash makes pdftotext write
                    // the text to standard output.
                    using var pdf = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{file.FullName}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
                    var text = pdf.StandardOutput.ReadToEnd();
                    pdf.WaitForExit();
                    if (text.Contains(marker)) return text;
                }
            Thread.Sleep(500);
        }
        // If no PDF holding the marker appears in time, the test fails with this exception.
        throw new TimeoutException("no PDF with " + marker);
    }
}
