/*
 * Stores reservations in the SQLite Reservations table and reads them back as report rows.
 * SaveMany inserts or updates each reservation by its external id inside one transaction and
 * stamps it with the time of saving. GetBetween picks rows by an effective date, which is the
 * reservation date or, when that is empty, the date part of CreatedAt. Each method opens its own
 * connection from PosDatabase and disposes it before returning.
 */
using System.Data.Common;
using System.Globalization;
using ModernPos.Data;
using ModernPos.Services;
using Microsoft.Data.Sqlite;

namespace ModernPos.Data;

public sealed class ReservationRepository
{
    private readonly PosDatabase _db;

    public ReservationRepository(PosDatabase db) => _db = db;

    public void SaveMany(IEnumerable<Reservation> reservations)
    {
        using var conn = _db.Open();
        // The whole batch runs in one transaction; if any command throws, the transaction is
        // disposed without Commit and none of the batch is kept.
        using var tx = conn.BeginTransaction();
        // Reservations with an Id of zero or less are skipped; Id is stored as ExternalId, the key
        // that the upsert matches on.
        foreach (var reservation in reservations.Where(x => x.Id > 0))
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // ON CONFLICT(ExternalId) needs a unique constraint on that column. A row already
            // present is overwritten in full, including CreatedAt, so the incoming data replaces
            // what was stored.
            cmd.CommandText = """
                INSERT INTO Reservations (
                    ExternalId, ReservationNumber, Status, StatusLabel, ReservationDate, ReservationTime,
                    PeopleCount, CustomerName, CustomerPhone, CustomerEmail, Note, TableName, Source,
                    CreatedAt, UpdatedAt, SyncedAt)
                VALUES ($id, $num, $st, $sl, $rd, $rt, $pc, $cn, $cp, $ce, $no, $tn, $so, $ca, $ua, $sa)
                ON CONFLICT(ExternalId) DO UPDATE SET
                    ReservationNumber=excluded.ReservationNumber,
                    Status=excluded.Status,
                    StatusLabel=excluded.StatusLabel,
                    ReservationDate=excluded.ReservationDate,
                    ReservationTime=excluded.ReservationTime,
                    PeopleCount=excluded.PeopleCount,
                    CustomerName=excluded.CustomerName,
                    CustomerPhone=excluded.CustomerPhone,
                    CustomerEmail=excluded.CustomerEmail,
                    Note=excluded.Note,
                    TableName=excluded.TableName,
                    Source=excluded.Source,
                    CreatedAt=excluded.CreatedAt,
                    UpdatedAt=excluded.UpdatedAt,
                    SyncedAt=excluded.SyncedAt
                """;
            cmd.Parameters.AddWithValue("$id", reservation.Id);
            // Nulls are stored as empty strings, which lets GetBetween read every text column with
            // GetString.
            cmd.Parameters.AddWithValue("$num", reservation.ReservationNumber ?? "");
            cmd.Parameters.AddWithValue("$st", reservation.Status ?? "");
            cmd.Parameters.AddWithValue("$sl", reservation.StatusLabel ?? "");
            cmd.Parameters.AddWithValue("$rd", reservation.ReservationDate ?? "");
            cmd.Parameters.AddWithValue("$rt", reservation.ReservationTime ?? "");
            cmd.Parameters.AddWithValue("$pc", reservation.PeopleCount);
            cmd.Parameters.AddWithValue("$cn", reservation.CustomerName ?? "");
            cmd.Parameters.AddWithValue("$cp", reservation.CustomerPhone ?? "");
            cmd.Parameters.AddWithValue("$ce", reservation.CustomerEmail ?? "");
            cmd.Parameters.AddWithValue("$no", reservation.Note ?? "");
            cmd.Parameters.AddWithValue("$tn", reservation.TableName ?? "");
            cmd.Parameters.AddWithValue("$so", reservation.Source ?? "");
            cmd.Parameters.AddWithValue("$ca", reservation.CreatedAt ?? "");
            cmd.Parameters.AddWithValue("$ua", reservation.UpdatedAt ?? "");
            // SyncedAt records the local time of this save in round-trip "o" format, not a value
            // taken from the reservation.
            cmd.Parameters.AddWithValue("$sa", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// The range is half-open, from inclusive and to exclusive, and only the date part counts; to
    /// include a whole last day, pass the following day as to.
    /// </summary>
    public List<ReservationReportRow> GetBetween(DateTime from, DateTime to)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The effective date is ReservationDate, or the first 10 characters of CreatedAt when
        // ReservationDate is empty. It is compared as text, which sorts correctly only while both
        // hold yyyy-MM-dd prefixes. Results are ordered by that date, then time, then id.
        cmd.CommandText = """
    SELECT ExternalId, ReservationNumber, Status, StatusLabel, ReservationDate, ReservationTime,
           PeopleCount, CustomerName, CustomerPhone, CustomerEmail, Note, TableName, Source, CreatedAt
    FROM Reservations
    WHERE COALESCE(NULLIF(ReservationDate,''), substr(CreatedAt, 1, 10)) >= $from
      AND COALESCE(NULLIF(ReservationDate,''), substr(CreatedAt, 1, 10)) < $to
    ORDER BY COALESCE(NULLIF(ReservationDate,''), substr(CreatedAt, 1, 10)), ReservationTime, ExternalId
    """;
        cmd.Parameters.AddWithValue("$from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var rows = new List<ReservationReportRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new ReservationReportRow(
                r.GetInt64(0), r.GetString(1), r.GetString(2), string.IsNullOrWhiteSpace(r.GetString(3)) ? r.GetString(2) : r.GetString(3), r.GetString(4), r.GetString(5),
                r.GetInt32(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12), r.GetString(13)));
        return rows;
    }
}

/// <summary>
/// The field order follows the SELECT column order that GetBetween reads by position.
/// </summary>
public sealed record ReservationReportRow(
    long Id,
    string Nummer,
    string Status,
    string StatusLabel,
    string Datum,
    string Zeit,
    int Personen,
    string Kunde,
    string Telefon,
    string Email,
    string Notiz,
    string Tisch,
    string Quelle,
    string Erstellt);
