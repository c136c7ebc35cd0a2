/*
 * Stores point-of-sale orders and their line items in SQLite and reads them back as Order and
 * OrderItem objects. Every public method opens and disposes its own connection. Writes that hand
 * out numbers run inside one transaction, so the MAX+1 lookup in NextDailyNumber and the following
 * insert or update see the same data. Numbers restart each calendar day, keyed on the first ten
 * characters of the stored CreatedAt text. Most readers reuse GetBetween and filter in memory, and
 * items are attached separately through GetItems.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ModernPos.Models;

namespace ModernPos.Data;

public sealed class OrderRepository
{
    /// <summary>
    /// Source of connections only; no connection or transaction is kept between calls.
    /// </summary>
    private readonly PosDatabase _db;
    public OrderRepository(PosDatabase db) { _db = db; }

    /// <summary>
    /// Assigns the daily number, inserts the header row and then every item row, and commits. It
    /// writes the new row id back into order.Id and returns it. An unpaid order gets the next
    /// OrderNumber of its day and InvoiceNumber 0. A paid one gets the next InvoiceNumber and
    /// OrderNumber 0.
    /// </summary>
    public long Save(Order order)
    {
        using var c = _db.Open();
        // If any insert throws, the transaction is disposed without Commit. That rolls back the
        // header as well, so no order is left without its items.
        using var tx = c.BeginTransaction();
        // unpaid = order number, counted per day.
        // paid = the receipt/invoice number, also counted per day.
        // both count on the order's own date.
        order.OrderNumber     = order.IsPaid ? 0 : NextDailyNumber(c, tx, "OrderNumber", order.CreatedAt);
        order.InvoiceNumber   = order.IsPaid ? NextDailyNumber(c, tx, "InvoiceNumber", order.CreatedAt) : 0;
        // An order saved as already paid is stamped with its creation time. MarkPaid and
        // MarkOpenPaidBetween stamp the current time instead.
        order.PaidAt          = order.IsPaid ? order.CreatedAt : null;
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            // The SELECT runs in the same command right after the INSERT, so ExecuteScalar returns
            // the id of the row just written.
            cmd.CommandText = @"
    INSERT INTO Orders (OrderNumber, InvoiceNumber, IsPaid, IsCancelled, CancelledAt, PaidAt, CreatedAt, Mode, CustomerId, CustomerName, CustomerPhone,
        CustomerStreet, CustomerFloor, CustomerZip, CustomerCity, DriverName,
        Subtotal, Delivery, Discount, DiscountKind, DiscountValue, Total, Note)
    VALUES ($on, $in, $paid, $cancelled, $ca, $pa, $d, $m, $cid, $cn, $cp, $cs, $cf, $cz, $cc, $dr, $s, $del, $disc, $dk, $dv, $t, $note);
    SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$on", order.OrderNumber);
            cmd.Parameters.AddWithValue("$in", order.InvoiceNumber);
            cmd.Parameters.AddWithValue("$paid", order.IsPaid ? 1 : 0);
            cmd.Parameters.AddWithValue("$cancelled", order.IsCancelled ? 1 : 0);
            // Timestamps are stored as round-trip "o" text. NextDailyNumber relies on the first
            // ten characters being yyyy-MM-dd, and the range queries compare this text directly.
            cmd.Parameters.AddWithValue("$ca", order.CancelledAt?.ToString("o", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$pa", order.PaidAt?.ToString("o", CultureInfo.InvariantCulture) ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$d", order.CreatedAt.ToString("o", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$m", order.Mode.ToString());
            cmd.Parameters.AddWithValue("$cid", (object?)order.CustomerId ?? DBNull.Value);
            // Null strings are written as empty strings because the readers call GetString on
            // these columns without a null check.
            cmd.Parameters.AddWithValue("$cn", order.CustomerName ?? "");
            cmd.Parameters.AddWithValue("$cp", order.CustomerPhone ?? "");
            cmd.Parameters.AddWithValue("$cs", order.CustomerStreet ?? "");
            cmd.Parameters.AddWithValue("$cf", order.CustomerFloor ?? "");
            cmd.Parameters.AddWithValue("$cz", order.CustomerZip ?? "");
            cmd.Parameters.AddWithValue("$cc", order.CustomerCity ?? "");
            cmd.Parameters.AddWithValue("$dr", order.DriverName ?? "");
            cmd.Parameters.AddWithValue("$s", order.Subtotal);
            cmd.Parameters.AddWithValue("$del", order.Delivery);
            cmd.Parameters.AddWithValue("$disc", order.Discount);
            // Enums are stored by name. The readers parse them back and fall back to a default for
            // unknown names.
            cmd.Parameters.AddWithValue("$dk", order.DiscountKind.ToString());
            cmd.Parameters.AddWithValue("$dv", order.DiscountValue);
            cmd.Parameters.AddWithValue("$t", order.Total);
            cmd.Parameters.AddWithValue("$note", order.Note ?? "");
            // Id must be set before the item loop, since every item row references it as OrderId.
            order.Id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        // With an empty Items list, only the header row is written.
        foreach (var it in order.Items)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
    INSERT INTO OrderItems (OrderId, Code, Name, Quantity, UnitPrice, LineTotal, TaxRate, IsExtra, Note)
    VALUES ($o, $c, $n, $q, $u, $l, $t, $e, $note)";
            cmd.Parameters.AddWithValue("$o", order.Id);
            cmd.Parameters.AddWithValue("$c", it.Code);
            cmd.Parameters.AddWithValue("$n", it.Name);
            cmd.Parameters.AddWithValue("$q", it.Quantity);
            cmd.Parameters.AddWithValue("$u", it.UnitPrice);
            cmd.Parameters.AddWithValue("$l", it.LineTotal);
            cmd.Parameters.AddWithValue("$t", it.TaxRate);
            cmd.Parameters.AddWithValue("$e", it.IsExtra ? 1 : 0);
            cmd.Parameters.AddWithValue("$note", it.Note ?? "");
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return order.Id;
    }

    /// <summary>
    /// Returns one more than the highest value in the given column among all orders created on the
    /// same day, cancelled ones included. COALESCE makes the first number of a day 1. Gaps are not
    /// reused: existing numbers 1, 2 and 5 give 6. Rows holding 0 in that column never raise the
    /// maximum. The column name is spliced into the SQL text, and the calls here only pass the
    /// literals OrderNumber and InvoiceNumber.
    /// </summary>
    private static int NextDailyNumber(SqliteConnection c, SqliteTransaction tx, string column, DateTime date)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT COALESCE(MAX({column}), 0) + 1 FROM Orders WHERE substr(CreatedAt, 1, 10) = $day";
        cmd.Parameters.AddWithValue("$day", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Half-open range: includes from, excludes to. The stored text is compared with the bounds
    /// formatted the same way, so ordering is lexical on that text. Items are not loaded.
    /// </summary>
    public List<Order> GetBetween(DateTime from, DateTime to)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
    SELECT Id, OrderNumber, InvoiceNumber, IsPaid, IsCancelled, CancelledAt, PaidAt, CreatedAt, Mode, CustomerId, CustomerName, CustomerPhone,
        CustomerStreet, CustomerFloor, CustomerZip, CustomerCity, DriverName,
        Subtotal, Delivery, Discount, DiscountKind, DiscountValue, Total, Note
    FROM Orders
    WHERE CreatedAt >= $f AND CreatedAt < $t
    ORDER BY CreatedAt";
        cmd.Parameters.AddWithValue("$f", from.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$t", to.ToString("o", CultureInfo.InvariantCulture));
        var list = new List<Order>();
        using var r = cmd.ExecuteReader();
        // Reader indexes follow the SELECT column order. An unrecognised Mode becomes TakeAway and
        // an unrecognised DiscountKind becomes None rather than failing.
        while (r.Read())
            list.Add(new Order
            {
                Id = r.GetInt64(0), OrderNumber = r.GetInt32(1), InvoiceNumber = r.GetInt32(2),
                IsPaid = r.GetInt32(3) == 1, IsCancelled = r.GetInt32(4) == 1,
                CancelledAt = r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                PaidAt = r.IsDBNull(6) ? null : DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture),
                CreatedAt = DateTime.Parse(r.GetString(7), CultureInfo.InvariantCulture),
                Mode = Enum.TryParse<OrderMode>(r.GetString(8), out var m) ? m : OrderMode.TakeAway,
                CustomerId = r.IsDBNull(9) ? null : r.GetInt32(9),
                CustomerName = r.GetString(10), CustomerPhone = r.GetString(11),
                CustomerStreet = r.GetString(12), CustomerFloor = r.GetString(13),
                CustomerZip = r.GetString(14), CustomerCity = r.GetString(15),
                DriverName = r.GetString(16),
                Subtotal = r.GetDecimal(17), Delivery = r.GetDecimal(18), Discount = r.GetDecimal(19),
                DiscountKind = Enum.TryParse<DiscountKind>(r.GetString(20), out var dk) ? dk : DiscountKind.None,
                DiscountValue = r.GetDecimal(21), Total = r.GetDecimal(22), Note = r.GetString(23),
            });
        return list;
    }

    /// <summary>
    /// Loads full rows for the range and counts unpaid, uncancelled ones in memory.
    /// </summary>
    public int CountOpenBetween(DateTime from, DateTime to) =>
        GetBetween(from, to).Count(o => !o.IsPaid && !o.IsCancelled);

    /// <summary>
    /// Settles every open order in the range inside one transaction and returns how many it
    /// changed. Ids are collected first, ordered by CreatedAt then Id, so invoice numbers follow
    /// creation order within each day. Each NextDailyNumber call sees the earlier updates of this
    /// loop. For example, if a day's highest invoice is 3 and it has two open orders, they get 4
    /// and 5.
    /// </summary>
    public int MarkOpenPaidBetween(DateTime from, DateTime to)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        var open = new List<(long Id, DateTime CreatedAt)>();
        // The reader lives in this block, so it is closed before the updates run on the same
        // connection.
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = @"
    SELECT Id, CreatedAt FROM Orders
    WHERE IsPaid=0 AND IsCancelled=0 AND CreatedAt >= $f AND CreatedAt < $t
    ORDER BY CreatedAt, Id";
            cmd.Parameters.AddWithValue("$f", from.ToString("o", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$t", to.ToString("o", CultureInfo.InvariantCulture));
            using var r = cmd.ExecuteReader();
            while (r.Read())
                open.Add((r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture)));
        }

        foreach (var o in open)
        {
            var invoice = NextDailyNumber(c, tx, "InvoiceNumber", o.CreatedAt);
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE Orders SET IsPaid=1, InvoiceNumber=$n, PaidAt=$p WHERE Id=$id";
            cmd.Parameters.AddWithValue("$n", invoice);
            cmd.Parameters.AddWithValue("$p", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$id", o.Id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return open.Count;
    }

    /// <summary>
    /// Only orders created from 30 days before today up to the start of tomorrow are considered;
    /// older open orders are not returned. Newest first.
    /// </summary>
    public List<Order> GetOpenOrders()
    {
        // a generous window: 30 days back from today to 1 day ahead
        var from = DateTime.Today.AddDays(-30);
        var to = DateTime.Today.AddDays(1);
        return GetBetween(from, to)
            .Where(o => !o.IsPaid && !o.IsCancelled)
            .OrderByDescending(o => o.CreatedAt)
            .ToList();
    }

    /// <summary>Most recent order belonging to this customer: by id or by phone.</summary>
    public Order? GetLastForCustomer(int? customerId, string? phone)
    {
        // Scans every order from highest Id down and returns the first non-cancelled one that
        // matches by customer id or phone, with its items attached. When nothing matches, or the
        // id is null and the phone is blank, the whole table is read and null is returned.
        var needle = CustomerRepository.NormalizePhone(phone ?? "");
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
    SELECT Id, OrderNumber, InvoiceNumber, IsPaid, IsCancelled, CancelledAt, PaidAt, CreatedAt, Mode, CustomerId, CustomerName, CustomerPhone,
        CustomerStreet, CustomerFloor, CustomerZip, CustomerCity, DriverName,
        Subtotal, Delivery, Discount, DiscountKind, DiscountValue, Total, Note
    FROM Orders
    ORDER BY Id DESC";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.GetInt32(4) == 1) continue; // cancelled
            int? cid = r.IsDBNull(9) ? null : r.GetInt32(9);
            var ph = r.GetString(11);
            // A null customerId never matches by id, so rows with no customer id are only found by
            // phone.
            bool byId = customerId != null && cid == customerId;
            // phone fallback, so country-code and 0 variants of the same number still connect
            bool byPhone = !string.IsNullOrWhiteSpace(needle) && SamePhone(needle, ph);
            if (!byId && !byPhone) continue;

            var o = new Order
            {
                Id = r.GetInt64(0), OrderNumber = r.GetInt32(1), InvoiceNumber = r.GetInt32(2),
                IsPaid = r.GetInt32(3) == 1, IsCancelled = r.GetInt32(4) == 1,
                CancelledAt = r.IsDBNull(5) ? null : DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture),
                PaidAt = r.IsDBNull(6) ? null : DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture),
                CreatedAt = DateTime.Parse(r.GetString(7), CultureInfo.InvariantCulture),
                Mode = Enum.TryParse<OrderMode>(r.GetString(8), out var m) ? m : OrderMode.TakeAway,
                CustomerId = cid,
                CustomerName = r.GetString(10), CustomerPhone = ph,
                CustomerStreet = r.GetString(12), CustomerFloor = r.GetString(13),
                CustomerZip = r.GetString(14), CustomerCity = r.GetString(15),
                DriverName = r.GetString(16),
                Subtotal = r.GetDecimal(17), Delivery = r.GetDecimal(18), Discount = r.GetDecimal(19),
                DiscountKind = Enum.TryParse<DiscountKind>(r.GetString(20), out var dk) ? dk : DiscountKind.None,
                DiscountValue = r.GetDecimal(21), Total = r.GetDecimal(22), Note = r.GetString(23),
            };
            o.Items = GetItems(o.Id);
            return o;
        }
        return null;
    }

    /// <summary>Same number even when one side carries a country code: 0041… vs 0….</summary>
    internal static bool SamePhone(string normalizedNeedle, string storedPhone)
    {
        var stored = CustomerRepository.NormalizePhone(storedPhone ?? "");
        if (string.IsNullOrWhiteSpace(normalizedNeedle) || string.IsNullOrWhiteSpace(stored))
            return false;
        if (stored == normalizedNeedle) return true;
        var a = StripSwissPrefix(stored);
        var b = StripSwissPrefix(normalizedNeedle);
        return a.Length >= 6 && b.Length >= 6 && a == b;
    }

    /// <summary>
    /// Only the first matching prefix is replaced. Anything not starting with "0041" or "41" is
    /// returned unchanged.
    /// </summary>
    private static string StripSwissPrefix(string phone)
    {
        if (phone.StartsWith("0041", StringComparison.Ordinal)) return "0" + phone[4..];
        if (phone.StartsWith("41", StringComparison.Ordinal)) return "0" + phone[2..];
        return phone;
    }

    /// <summary>
    /// Looks the id up among orders created within five years either side of today, so orders
    /// outside that window yield null. Items are loaded only when the order is found.
    /// </summary>
    public Order? GetById(long id)
    {
        // scan orders via GetBetween with a very wide window
        var from = DateTime.Today.AddYears(-5);
        var to = DateTime.Today.AddYears(5);
        var order = GetBetween(from, to).FirstOrDefault(o => o.Id == id);
        if (order != null) order.Items = GetItems(order.Id);
        return order;
    }

    /// <summary>
    /// Gives the order the next invoice number of the day it was created and stamps PaidAt with the
    /// current time. An unknown id returns early. The uncommitted transaction is then disposed and
    /// nothing changes.
    /// </summary>
    public void MarkPaid(long id)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        DateTime createdAt;
        using (var peek = c.CreateCommand())
        {
            peek.Transaction = tx;
            peek.CommandText = "SELECT CreatedAt FROM Orders WHERE Id=$id";
            peek.Parameters.AddWithValue("$id", id);
            var raw = peek.ExecuteScalar();
            if (raw == null) return;
            createdAt = DateTime.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "", CultureInfo.InvariantCulture);
        }
        // invoice number resets daily based on the order's own day
        var invoice = NextDailyNumber(c, tx, "InvoiceNumber", createdAt);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE Orders SET IsPaid=1, InvoiceNumber=$n, PaidAt=$p WHERE Id=$id";
        cmd.Parameters.AddWithValue("$n", invoice);
        cmd.Parameters.AddWithValue("$p", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Item rows are deleted before the header, and both deletes commit together. An id with no
    /// rows deletes nothing and does not fail.
    /// </summary>
    public void Delete(long id)
    {
        using var c = _db.Open();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM OrderItems WHERE OrderId=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM Orders WHERE Id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// A single statement with no transaction. Numbers and paid state stay as they were, and
    /// GetLastForCustomer and the open-order queries skip the order from now on.
    /// </summary>
    public void MarkCancelled(long id)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Orders SET IsCancelled=1, CancelledAt=$ca WHERE Id=$id";
        cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Uses its own connection. The query has no ORDER BY, so item order is whatever SQLite
    /// returns. An order with no items gives an empty list.
    /// </summary>
    public List<OrderItem> GetItems(long orderId)
    {
        using var c = _db.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT Id, OrderId, Code, Name, Quantity, UnitPrice, LineTotal, TaxRate, IsExtra, Note FROM OrderItems WHERE OrderId=$o";
        cmd.Parameters.AddWithValue("$o", orderId);
        var list = new List<OrderItem>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new OrderItem
            {
                Id = r.GetInt64(0), OrderId = r.GetInt64(1), Code = r.GetString(2), Name = r.GetString(3),
                Quantity = r.GetInt32(4), UnitPrice = r.GetDecimal(5), LineTotal = r.GetDecimal(6), TaxRate = r.GetDecimal(7),
                IsExtra = r.GetInt32(8) == 1, Note = r.GetString(9),
            });
        return list;
    }
}
