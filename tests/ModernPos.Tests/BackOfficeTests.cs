/*
 * These tests check the back office screens and the daily numbering and report sums of
 * OrderRepository. Each test calls TestEnv.FreshDatabase first. It writes its orders, settings,
 * online orders and reservations before constructing MainForm or ReportsForm. TestEnv.Call builds
 * a screen through one of MainForm's private factory methods, and TestEnv.Get reads MainForm's
 * private fields. Save builds an order the way the till saves it. PrintedSince waits for a
 * matching ticket to appear in the PDF printer's folder.
 */
using System.Diagnostics;
using ModernPos.Data;
using ModernPos.Forms;
using ModernPos.Models;
using ModernPos.Services;

namespace ModernPos.Tests;

public class BackOfficeTests
{
    [Fact]
    public void DriverEditorChangesReachTheMainScreensDrivers()
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        using var editor = (DriverEditorForm)TestEnv.Call(form, "CreateDriverEditor")!;

        editor.Add("Aushilfe");
        editor.Rename(editor.Drivers.Single(d => d.Name == "Aushilfe"), "Kurier 3");
        editor.SetActive(editor.Drivers.Single(d => d.Name == "Kurier 1"), false);
        editor.Add("Alt");
        editor.Delete(editor.Drivers.Single(d => d.Name == "Alt"));

        // A fresh database holds the drivers Kurier 1, Kurier 2 and Standard. After the edits,
        // "Aushilfe" has become Kurier 3, "Alt" is gone, and Kurier 1 is inactive. The editor's
        // changes must appear in MainForm's own _drivers list, sorted by name.
        Assert.Equal([("Kurier 1", false), ("Kurier 2", true), ("Kurier 3", true), ("Standard", true)],
            TestEnv.Get<List<Driver>>(form, "_drivers").Select(d => (d.Name, d.Active)));
    }

    [Fact]
    public void RenamingADriverToAnotherDriversNameIsRefused()
    {
        TestEnv.FreshDatabase();
        using var form = new MainForm();
        using var editor = (DriverEditorForm)TestEnv.Call(form, "CreateDriverEditor")!;

        // The rename to an existing name throws nothing. It is simply not applied, so both names
        // remain.
        editor.Rename(editor.Drivers.Single(d => d.Name == "Kurier 1"), "Kurier 2");

        Assert.Equal(["Kurier 1", "Kurier 2", "Standard"], editor.Drivers.Select(d => d.Name));
    }

    [Fact]
    public void OpenOrdersArePaidCancelledWithAStornoTicketAndDeleted()
    {
        var db = TestEnv.FreshDatabase();
        // The storno ticket goes to the printer named "PDF", whose files PrintedSince reads.
        new SettingsRepository(db).Set("PrinterName1", "PDF");
        var repo = new OrderRepository(db);
        Save(repo, true, 1, (2.6m, 10m));
        Save(repo, true, 2, (2.6m, 10m));
        var a = Save(repo, false, 3, (2.6m, 10m));
        var b = Save(repo, false, 4, (2.6m, 12m));
        var c = Save(repo, false, 5, (8.1m, 8m));
        using var form = new MainForm();
        using var open = (OpenOrdersForm)TestEnv.Call(form, "CreateOpenOrders")!;
        // Only the three unpaid orders are listed, newest first: c at hour 5, b at hour 4, a at
        // hour 3.
        Assert.Equal([c, b, a], open.Orders.Select(o => o.Id));

        open.Pay(open.Orders.Single(o => o.Id == a));
        // Orders 1 and 2 were paid when saved and hold invoice numbers 1 and 2, so paying a gives
        // it invoice number 3.
        Assert.Equal(3, repo.GetById(a)!.InvoiceNumber);

        // Taken a second early so that a ticket written within the same second still passes the
        // LastWriteTime filter.
        var since = DateTime.Now.AddSeconds(-1);
        Assert.True(open.Cancel(open.Orders.Single(o => o.Id == b), out var error), error);
        Assert.True(repo.GetById(b)!.IsCancelled);
        // The ticket shows the Pizza line that Save wrote with quantity 1.
        Assert.Contains("1x Pizza", PrintedSince(since, "STORNO BESTELLUNG"));

        open.Delete(open.Orders.Single(o => o.Id == c));
        Assert.Null(repo.GetById(c));
        // After one payment, one cancellation and one deletion, no open order remains.
        Assert.Empty(open.Orders);
    }

    [Fact]
    public void ReportShowsTodaysOrdersOnlineOrdersAndReservationsAndPaysTheOpenOnes()
    {
        var db = TestEnv.FreshDatabase();
        var repo = new OrderRepository(db);
        Save(repo, true, 1, (2.6m, 20m));
        Save(repo, true, 2, (8.1m, 30m), OrderMode.Restaurant);
        Save(repo, false, 3, (2.6m, 10m), OrderMode.Abholung);
        repo.MarkCancelled(Save(repo, false, 4, (2.6m, 7m)));
        new OnlineOrderRepository(db).SaveMany([new OnlineOrder { Id = 7, OrderNumber = "W7", CreatedAt = DateTime.Now, FinalTotal = 15m }]);
        new ReservationRepository(db).SaveMany([new Reservation { Id = 9, ReservationNumber = "R9", ReservationDate = DateTime.Today.ToString("yyyy-MM-dd") }]);
        using var form = new MainForm();
        using var report = (ReportsForm)TestEnv.Call(form, "CreateReports")!;

        // Only the orders paid at hours 1 and 2 count, giving 20 + 30 = 50. The cancelled order is
        // counted apart, and the Abholung order is the single open one.
        Assert.Equal((2, 50m, 1, 1), (report.Paid.Count, report.Total, report.Cancelled.Count, report.OpenCount));
        Assert.Equal([(OrderMode.Delivery, 20m), (OrderMode.Restaurant, 30m)], report.TotalsByMode.OrderBy(m => m.Key).Select(m => (m.Key, m.Value)));
        Assert.Equal([2.6m, 8.1m], report.VatByRate.Keys);
        Assert.Equal(["W7"], report.OnlineOrders.Select(o => o.Nummer));
        Assert.Equal(["R9"], report.Reservations.Select(r => r.Nummer));

        // MarkOpenPaid pays only the open order, not the cancelled one, so Total rises by its 10
        // to 60.
        Assert.Equal(1, report.MarkOpenPaid());
        Assert.Equal((3, 60m, 0), (report.Paid.Count, report.Total, report.OpenCount));
    }

    [Fact]
    public void DailyNumbersRunOnWhenOpenOrdersArePaid()
    {
        var db = TestEnv.FreshDatabase();
        var repo = new OrderRepository(db);
        var yesterday = Save(repo, false, -20, (2.6m, 5m));
        var p1 = Save(repo, true, 1, (2.6m, 5m));
        var o2 = Save(repo, false, 2, (2.6m, 5m));
        var o3 = Save(repo, false, 3, (2.6m, 5m));
        var p4 = Save(repo, true, 4, (2.6m, 5m));
        var o5 = Save(repo, false, 5, (2.6m, 5m));
        var x6 = Save(repo, false, 6, (2.6m, 5m));
        repo.MarkCancelled(x6);

        repo.MarkPaid(o3);
        // The range reaches back into yesterday. The orders paid here are yesterday's order, o2
        // and o5. o3 is already paid, and x6 stays out because it is cancelled.
        Assert.Equal(3, repo.MarkOpenPaidBetween(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
        var p7 = Save(repo, true, 7, (2.6m, 5m));
        var o8 = Save(repo, false, 8, (2.6m, 5m));

        // Orders saved unpaid get their own daily order number in saving order, and they keep it
        // after payment.
        Assert.Equal([1, 2, 3, 4, 5], new[] { o2, o3, o5, x6, o8 }.Select(id => repo.GetById(id)!.OrderNumber));
        // Invoice numbers follow the order of payment within the day. p1 gets 1 and p4 gets 2 when
        // saved, o3 gets 3 from MarkPaid, and o2 and o5 get 4 and 5 from the batch. The cancelled
        // x6 keeps 0, and p7 then gets 6.
        Assert.Equal([1, 2, 4, 3, 5, 0, 6], new[] { p1, p4, o2, o3, o5, x6, p7 }.Select(id => repo.GetById(id)!.InvoiceNumber));
        // Yesterday's order is numbered within its own day, so it starts again at 1.
        Assert.Equal((1, 1), (repo.GetById(yesterday)!.OrderNumber, repo.GetById(yesterday)!.InvoiceNumber));
    }

    [Fact]
    public void CancelledOrdersStayOutOfTheSumsAndTheOpenOrders()
    {
        var db = TestEnv.FreshDatabase();
        var repo = new OrderRepository(db);
        Save(repo, true, 1, (2.6m, 10m));
        repo.MarkCancelled(Save(repo, true, 2, (8.1m, 20m)));
        repo.MarkCancelled(Save(repo, false, 3, (8.1m, 5m)));

        var report = Report(db);
        Assert.Equal((1, 10m, 2, 0), (report.Paid.Count, report.Total, report.Cancelled.Count, report.OpenCount));
        // Both 8.1 % orders are cancelled, so that rate has no entry at all.
        Assert.Equal([2.6m], report.VatByRate.Keys);
        Assert.Empty(repo.GetOpenOrders());
        Assert.Equal(0, report.MarkOpenPaid());
    }

    // The order's total, delivery and discount included, is spread over the rates by item lines.
    [Theory]
    [InlineData(20, 0, 0, 0, 20, 0.51, 0)]
    [InlineData(20, 10, 5, 0, 23.33, 0.59, 0.87)]
    [InlineData(20, 10, 0, 6, 16, 0.41, 0.60)]
    public void VatIsContainedPerRateInTheSpreadTotal(decimal at26, decimal at81, decimal delivery, decimal discount, decimal gross26, decimal vat26, decimal vat81)
    {
        var db = TestEnv.FreshDatabase();
        var id = Save(new OrderRepository(db), true, 1, (2.6m, at26), OrderMode.Delivery, at81 > 0 ? (8.1m, at81) : null, delivery, discount);

        var vat = Report(db).VatByRate;
        // For example, in the second row the total is 20 + 10 + 5 = 35. The 2.6 % share is 35 ×
        // 20/30 = 23.33, and its contained VAT is 23.33 × 2.6/102.6 ≈ 0.59.
        Assert.Equal(gross26, Math.Round(vat[2.6m].Gross, 2));
        Assert.Equal(vat26, Math.Round(vat[2.6m].Vat, 2));
        // Without an 8.1 % line the rate key is absent, and 0 is expected.
        Assert.Equal(vat81, vat.TryGetValue(8.1m, out var v) ? Math.Round(v.Vat, 2) : 0m);
        // The gross amounts of all rates add back up to the order's total.
        Assert.Equal(at26 + at81 + delivery - discount, Math.Round(vat.Values.Sum(r => r.Gross), 2));
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(0, true)]
    [InlineData(86399, true)]
    [InlineData(86400, false)]
    public void ReportRangeIncludesItsStartAndExcludesItsEnd(int secondsAfterToday, bool included)
    {
        var db = TestEnv.FreshDatabase();
        var at = DateTime.Today.AddSeconds(secondsAfterToday);
        // The hour is ignored here because createdAt is given. At 0 and 86399 s the time falls
        // inside today, while −1 s is yesterday and 86400 s is the next midnight.
        Save(new OrderRepository(db), true, 0, (2.6m, 10m), createdAt: at);
        new OnlineOrderRepository(db).SaveMany([new OnlineOrder { Id = 1, CreatedAt = at }]);
        new ReservationRepository(db).SaveMany([new Reservation { Id = 1, ReservationDate = at.ToString("yyyy-MM-dd") }]);

        var report = Report(db);
        var n = included ? 1 : 0;
        Assert.Equal((n, n, n), (report.Paid.Count, report.OnlineOrders.Count, report.Reservations.Count));
    }

    /// <summary>
    /// Builds the report straight from three repositories on the same database, without MainForm.
    /// </summary>
    private static ReportsForm Report(PosDatabase db) =>
        new(new OrderRepository(db), new OnlineOrderRepository(db), new ReservationRepository(db));

    /// <summary>An order as the till saves it, `hour` hours into today (negative: yesterday).</summary>
    private static long Save(OrderRepository repo, bool paid, int hour, (decimal Rate, decimal Amount) line, OrderMode mode = OrderMode.Delivery,
        (decimal Rate, decimal Amount)? second = null, decimal delivery = 0, decimal discount = 0, DateTime? createdAt = null)
    {
        // A second line, named Bier, is appended only when second is given.
        var items = new[] { (Rate: line.Rate, line.Amount, Name: "Pizza") }.Concat(second is { } s ? [(s.Rate, s.Amount, "Bier")] : []);
        var order = new Order
        {
            IsPaid = paid, Mode = mode, CreatedAt = createdAt ?? DateTime.Today.AddHours(hour),
            Items = items.Select(i => new OrderItem { Code = i.Name, Name = i.Name, Quantity = 1, UnitPrice = i.Amount, LineTotal = i.Amount, TaxRate = i.Rate }).ToList(),
        };
        // Quantity is 1, so each line total equals its unit price, and the subtotal is their sum.
        order.Subtotal = order.Items.Sum(i => i.LineTotal);
        (order.Delivery, order.Discount, order.Total) = (delivery, discount, order.Subtotal + delivery - discount);
        // Returns the id that OrderRepository.Save assigns, which the tests use with GetById and
        // the mark methods.
        return repo.Save(order);
    }

    /// <summary>The text of the newest PDF from the PDF printer holding `needle`; "" after 20 s.</summary>
    private static string PrintedSince(DateTime since, string needle)
    {
        // The folder the PDF printer writes to.
        var folder = new DirectoryInfo("/root/PDF");
        // This makes up to 100 passes with 200 ms between them, about 20 s in all. Refresh lets
        // Exists and GetFiles see files written after the first pass.
        for (var i = 0; i < 100; i++, Thread.Sleep(200), folder.Refresh())
            foreach (var pdf in folder.Exists ? folder.GetFiles("*.pdf").Where(f => f.LastWriteTime >= since) : [])
            {
                // The "-" argument makes pdftotext write the text to standard output, which is
                // then read in full.
                using var p = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf.FullName}\" -") { RedirectStandardOutput = true, UseShellExecute = false })!;
                var text = p.StandardOutput.ReadToEnd();
                // Returns the first file in folder order whose text holds the needle. Files older
                // than since are never opened.
                if (text.Contains(needle)) return text;
            }
        return "";
    }
}
