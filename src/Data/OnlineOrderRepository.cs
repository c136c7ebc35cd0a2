/*
 * Stores online orders in the OnlineOrders table and reads them back as report rows for a date
 * range. SaveMany upserts each order, keyed by its external id, inside one transaction. GetBetween
 * filters on CreatedAt and formats each row for display. Timestamps are written as invariant
 * round-trip "o" strings and the range query compares those strings, so writer and reader must
 * keep the same format for filtering and ordering to agree. Each method opens and disposes its own
 * connection from the shared database object.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using ModernPos.Services;

namespace ModernPos.Data;

public sealed class OnlineOrderRepository
{
    private readonly PosDatabase _db;

    public OnlineOrderRepository(PosDatabase db) => _db = db;

    /// <summary>
    /// Orders whose Id is zero or negative are skipped silently. When an ExternalId already exists,
    /// every stored column is overwritten with the new values, CreatedAt included. Empty input
    /// still opens and commits an empty transaction.
    /// </summary>
    public void SaveMany(IEnumerable<OnlineOrder> orders)
    {
        using var conn = _db.Open();
        // Every command is attached to this transaction, so nothing is persisted until the Commit
        // after the loop; if an insert throws, the transaction is disposed without a commit and
        // the earlier rows of the batch are not kept.
        using var tx = conn.BeginTransaction();

        foreach (var o in orders.Where(o => o.Id > 0))
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
    INSERT INTO OnlineOrders (
        ExternalId, OrderNumber, Status, OrderType, CreatedAt, CustomerName, CustomerPhone, CustomerEmail,
        Street, Zip, City, PaymentMethod, RequestedTime, Subtotal, DeliveryFee, DiscountTotal, FinalTotal,
        CourierName, Note, UpdatedAt)
    VALUES (
        $id, $nr, $st, $ty, $cr, $cn, $cp, $ce, $str, $zip, $city, $pay, $req, $sub, $del, $disc, $tot,
        $cour, $note, $up)
    ON CONFLICT(ExternalId) DO UPDATE SET
        OrderNumber=excluded.OrderNumber,
        Status=excluded.Status,
        OrderType=excluded.OrderType,
        CreatedAt=excluded.CreatedAt,
        CustomerName=excluded.CustomerName,
        CustomerPhone=excluded.CustomerPhone,
        CustomerEmail=excluded.CustomerEmail,
        Street=excluded.Street,
        Zip=excluded.Zip,
        City=excluded.City,
        PaymentMethod=excluded.PaymentMethod,
        RequestedTime=excluded.RequestedTime,
        Subtotal=excluded.Subtotal,
        DeliveryFee=excluded.DeliveryFee,
        DiscountTotal=excluded.DiscountTotal,
        FinalTotal=excluded.FinalTotal,
        CourierName=excluded.CourierName,
        Note=excluded.Note,
        UpdatedAt=excluded.UpdatedAt
    """;
            cmd.Parameters.AddWithValue("$id", o.Id);
            // Null text fields are stored as empty strings, which GetBetween depends on because it
            // reads these columns with GetString and no null check.
            cmd.Parameters.AddWithValue("$nr", o.OrderNumber ?? "");
            cmd.Parameters.AddWithValue("$st", o.Status ?? "");
            cmd.Parameters.AddWithValue("$ty", o.OrderType ?? "");
            cmd.Parameters.AddWithValue("$cr", o.CreatedAt.ToString("o", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$cn", o.CustomerName ?? "");
            cmd.Parameters.AddWithValue("$cp", o.CustomerPhone ?? "");
            cmd.Parameters.AddWithValue("$ce", o.CustomerEmail ?? "");
            cmd.Parameters.AddWithValue("$str", o.Street ?? "");
            cmd.Parameters.AddWithValue("$zip", o.Zip ?? "");
            cmd.Parameters.AddWithValue("$city", o.City ?? "");
            cmd.Parameters.AddWithValue("$pay", o.PaymentMethod ?? "");
            cmd.Parameters.AddWithValue("$req", o.RequestedTime ?? "");
            cmd.Parameters.AddWithValue("$sub", o.Subtotal);
            cmd.Parameters.AddWithValue("$del", o.DeliveryFee);
            cmd.Parameters.AddWithValue("$disc", o.DiscountTotal);
            cmd.Parameters.AddWithValue("$tot", o.FinalTotal);
            cmd.Parameters.AddWithValue("$cour", o.CourierName ?? "");
            cmd.Parameters.AddWithValue("$note", o.Note ?? "");
            // UpdatedAt is the local time of this save, not a value carried on the order.
            cmd.Parameters.AddWithValue("$up", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// The range includes from and excludes to, so from 1 March 00:00 to 2 March 00:00 returns
    /// exactly one day of orders. Rows come back sorted by creation time.
    /// </summary>
    public List<OnlineOrderReportRow> GetBetween(DateTime from, DateTime to)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
    SELECT ExternalId, OrderNumber, Status, OrderType, CreatedAt, CustomerName, CustomerPhone, PaymentMethod,
           RequestedTime, Subtotal, DeliveryFee, DiscountTotal, FinalTotal, CourierName
    FROM OnlineOrders
    WHERE CreatedAt >= $f AND CreatedAt < $t
    ORDER BY CreatedAt
    """;
        cmd.Parameters.AddWithValue("$f", from.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$t", to.ToString("o", CultureInfo.InvariantCulture));

        var result = new List<OnlineOrderReportRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // An unparsable stored CreatedAt is replaced with the current time instead of failing
            // the whole read.
            var created = DateTime.TryParse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt) ? dt : DateTime.Now;
            result.Add(new OnlineOrderReportRow(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                TypeLabel(reader.GetString(3)),
                created.ToString("dd.MM.yyyy HH:mm"),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetDecimal(9),
                reader.GetDecimal(10),
                reader.GetDecimal(11),
                reader.GetDecimal(12),
                reader.GetString(13)));
        }

        return result;
    }

    /// <summary>
    /// Only "pickup", in any letter case, is labelled as pickup; every other value, including an
    /// empty string, is labelled as delivery.
    /// </summary>
    private static string TypeLabel(string orderType) =>
        orderType.Equals("pickup", StringComparison.OrdinalIgnoreCase) ? "Abholung" : "Lieferung";
}

/// <summary>
/// Display row for reports: Typ holds the label from TypeLabel and Datum the creation time already
/// formatted as day.month.year hours:minutes text.
/// </summary>
public sealed record OnlineOrderReportRow(
    long Id,
    string Nummer,
    string Status,
    string Typ,
    string Datum,
    string Kunde,
    string Telefon,
    string Zahlung,
    string Gewuenscht,
    decimal Summe,
    decimal Lieferung,
    decimal Rabatt,
    decimal Total,
    string Kurier);
