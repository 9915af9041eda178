/*
 * Stores the companion pairing and manually logged time entries in SQLite, using the connection
 * that `LocalDatabase` holds. Pairing is one row with `id = 1`: `GetPairing` reads it,
 * `SavePairing` inserts or overwrites it, and `ClearPairing` empties the table.
 * `UpsertManualEntries` writes time entries inside one transaction and keeps whichever version has
 * the later `updated_at`. Three queries read them back, and all share the `Columns` list and the
 * `Read` mapper. Timestamps are converted to and from text through `Iso8601`, and null values are
 * written as `DBNull`.
 */
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// Store for the Echo Companion: its single pairing row and
/// manually-logged time entries.
/// </summary>
public sealed class CompanionRepository
{
    private readonly LocalDatabase _db;

    /// <summary>
    /// `Read` takes values by position 0 to 12, so any change to this order must be made there too.
    /// `created_at` is left out, so rows that are read back carry no creation time.
    /// </summary>
    private const string Columns = "entry_id, started_at, ended_at, activity_type, client, project, task, note, billable, source, deleted, updated_at, origin_device_id";

    public CompanionRepository(LocalDatabase db) => _db = db;

    // ---------------------------------------------------------------- pairing

    public CompanionPairing? GetPairing()
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT key_enc, phone_device_id, phone_name, include_titles, last_inbox_seq,
                   last_digest_hashes, last_catalogue_hash, last_sync_at, last_error, created_at
            FROM companion_pairing WHERE id = 1;
            """;
        using var reader = cmd.ExecuteReader();
        // With no row, the result is null, meaning nothing is paired.
        if (!reader.Read()) return null;
        // `include_titles` reads as true only when the stored integer is exactly 1, which matches
        // the 1/0 written by `SavePairing`.
        return new CompanionPairing(
            KeyEnc: (byte[])reader[0],
            PhoneDeviceId: reader.IsDBNull(1) ? null : reader.GetString(1),
            PhoneName: reader.IsDBNull(2) ? null : reader.GetString(2),
            IncludeTitles: reader.GetInt64(3) == 1,
            LastInboxSeq: reader.GetInt64(4),
            LastDigestHashes: reader.IsDBNull(5) ? null : reader.GetString(5),
            LastCatalogueHash: reader.IsDBNull(6) ? null : reader.GetString(6),
            LastSyncAt: reader.IsDBNull(7) ? null : Iso8601.FromText(reader.GetString(7)),
            LastError: reader.IsDBNull(8) ? null : reader.GetString(8),
            CreatedAt: Iso8601.FromText(reader.GetString(9)));
    }

    public void SavePairing(CompanionPairing p)
    {
        using var cmd = _db.Connection.CreateCommand();
        // `created_at` is not in the update list, so the value from the first save stays.
        // `updated_at` is set to the current time on both insert and update.
        cmd.CommandText = """
            INSERT INTO companion_pairing
                (id, key_enc, phone_device_id, phone_name, include_titles, last_inbox_seq,
                 last_digest_hashes, last_catalogue_hash, last_sync_at, last_error, created_at, updated_at)
            VALUES
                (1, $key, $phone, $name, $titles, $seq, $digests, $catalogue, $sync, $error, $created, $now)
            ON CONFLICT(id) DO UPDATE SET
                key_enc = $key, phone_device_id = $phone, phone_name = $name, include_titles = $titles,
                last_inbox_seq = $seq, last_digest_hashes = $digests, last_catalogue_hash = $catalogue,
                last_sync_at = $sync, last_error = $error, updated_at = $now;
            """;
        cmd.Parameters.AddWithValue("$key", p.KeyEnc);
        cmd.Parameters.AddWithValue("$phone", (object?)p.PhoneDeviceId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$name", (object?)p.PhoneName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$titles", p.IncludeTitles ? 1 : 0);
        cmd.Parameters.AddWithValue("$seq", p.LastInboxSeq);
        cmd.Parameters.AddWithValue("$digests", (object?)p.LastDigestHashes ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$catalogue", (object?)p.LastCatalogueHash ?? DBNull.Value);
        // A null `LastSyncAt` leaves `ToTextOrNull`'s result null, and the coalesce turns that
        // into SQL NULL.
        cmd.Parameters.AddWithValue("$sync", (object?)Iso8601.ToTextOrNull(p.LastSyncAt) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$error", (object?)p.LastError ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created", Iso8601.ToText(p.CreatedAt));
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    public void ClearPairing()
    {
        using var cmd = _db.Connection.CreateCommand();
        // The delete has no WHERE clause, so it removes every row, not only `id = 1`.
        cmd.CommandText = "DELETE FROM companion_pairing;";
        cmd.ExecuteNonQuery();
    }

    // ----------------------------------------------------- manual time entries

    /// <summary>
    /// Inserts entries whose id is new, or replaces ones whose <c>updated_at</c>
    /// is newer (last-write-wins). Returns the number written.
    /// </summary>
    public int UpsertManualEntries(IEnumerable<ManualTimeEntryRow> entries)
    {
        var written = 0;
        // If any statement throws before `Commit`, disposing the uncommitted transaction rolls
        // back every earlier write in the batch.
        using var tx = _db.Connection.BeginTransaction();
        foreach (var e in entries)
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = tx;
            // The WHERE on DO UPDATE accepts an update only when the incoming `updated_at` text
            // compares greater than the stored text. If the stored value is 10:00, an incoming
            // 09:00 or 10:00 changes nothing and the statement affects 0 rows, while 11:00
            // replaces the row and affects 1. `created_at` and `origin_device_id` are set only on
            // insert and are never overwritten.
            cmd.CommandText = """
                INSERT INTO manual_time_entries
                    (entry_id, started_at, ended_at, activity_type, client, project, task, note,
                     billable, source, deleted, updated_at, created_at, origin_device_id)
                VALUES
                    ($id, $start, $end, $activity, $client, $project, $task, $note,
                     $billable, $source, $deleted, $updated, $now, $origin)
                ON CONFLICT(entry_id) DO UPDATE SET
                    started_at = $start, ended_at = $end, activity_type = $activity, client = $client,
                    project = $project, task = $task, note = $note, billable = $billable,
                    source = $source, deleted = $deleted, updated_at = $updated
                WHERE excluded.updated_at > manual_time_entries.updated_at;
                """;
            // The id is written in "D" format, the same format `GetManualEntry` queries with, so
            // text equality finds the row.
            cmd.Parameters.AddWithValue("$id", e.EntryId.ToString("D"));
            cmd.Parameters.AddWithValue("$start", Iso8601.ToText(e.StartedAt));
            cmd.Parameters.AddWithValue("$end", (object?)Iso8601.ToTextOrNull(e.EndedAt) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$activity", e.ActivityType);
            cmd.Parameters.AddWithValue("$client", (object?)e.Client ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$project", (object?)e.Project ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$task", (object?)e.Task ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$note", (object?)e.Note ?? DBNull.Value);
            // Three states: null is stored as NULL, true as 1 and false as 0. `Read` reverses
            // this.
            cmd.Parameters.AddWithValue("$billable", e.Billable.HasValue ? (e.Billable == true ? 1 : 0) : DBNull.Value);
            cmd.Parameters.AddWithValue("$source", e.Source);
            cmd.Parameters.AddWithValue("$deleted", e.Deleted ? 1 : 0);
            cmd.Parameters.AddWithValue("$updated", Iso8601.ToText(e.UpdatedAt));
            cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
            cmd.Parameters.AddWithValue("$origin", (object?)e.OriginDeviceId?.ToString("D") ?? DBNull.Value);
            // `ExecuteNonQuery` returns 1 for an insert or an accepted update and 0 for a rejected
            // update, so `written` counts only real changes.
            written += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return written;
    }

    /// <summary>Non-deleted entries that overlap the [start, end) UTC day window.</summary>
    public IReadOnlyList<ManualTimeEntryRow> GetManualEntriesForDay(DateOnly day, TimeSpan utcOffset)
    {
        // Midnight at the caller's offset is converted to a UTC instant. With an offset of +02:00,
        // the window starts at 22:00 UTC on the previous day.
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), utcOffset).ToUniversalTime();
        // Adding a day to a fixed-offset instant gives exactly 24 hours, so the window ends at
        // 22:00 UTC on the requested day in that example.
        var end = start.AddDays(1);
        using var cmd = _db.Connection.CreateCommand();
        // An entry overlaps when it starts before the window ends and is either still open or ends
        // after the window starts. An entry that ends exactly at the window start, or starts
        // exactly at its end, is excluded.
        cmd.CommandText = $"""
            SELECT {Columns} FROM manual_time_entries
            WHERE deleted = 0 AND started_at < $end AND (ended_at IS NULL OR ended_at > $start)
            ORDER BY started_at;
            """;
        cmd.Parameters.AddWithValue("$start", Iso8601.ToText(start));
        cmd.Parameters.AddWithValue("$end", Iso8601.ToText(end));
        return Read(cmd);
    }

    /// <summary>Every entry (including deleted) starting at or after the given instant.</summary>
    public IReadOnlyList<ManualTimeEntryRow> GetManualEntriesSince(DateTimeOffset from)
    {
        using var cmd = _db.Connection.CreateCommand();
        // Unlike the day query, this returns deleted tombstones. It filters only on start time, so
        // an entry that began before `from` and is still running is left out.
        cmd.CommandText = $"SELECT {Columns} FROM manual_time_entries WHERE started_at >= $from ORDER BY started_at;";
        cmd.Parameters.AddWithValue("$from", Iso8601.ToText(from));
        return Read(cmd);
    }

    /// <summary>A single entry by id — no date window — or null if unknown.</summary>
    public ManualTimeEntryRow? GetManualEntry(Guid entryId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM manual_time_entries WHERE entry_id = $id;";
        cmd.Parameters.AddWithValue("$id", entryId.ToString("D"));
        // `entry_id` is the conflict key, so at most one row matches. `FirstOrDefault` returns
        // null when there is none.
        return Read(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Builds one row object per result row, reading values by ordinal in `Columns` order.
    /// `Guid.Parse` throws on an id or origin value that is not a valid GUID.
    /// </summary>
    private static List<ManualTimeEntryRow> Read(SqliteCommand cmd)
    {
        var list = new List<ManualTimeEntryRow>();
        // The reader is consumed completely and disposed here, so callers receive a filled list
        // and no open reader.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new ManualTimeEntryRow(
                EntryId: Guid.Parse(reader.GetString(0)),
                StartedAt: Iso8601.FromText(reader.GetString(1)),
                EndedAt: reader.IsDBNull(2) ? null : Iso8601.FromText(reader.GetString(2)),
                ActivityType: reader.GetString(3),
                Client: reader.IsDBNull(4) ? null : reader.GetString(4),
                Project: reader.IsDBNull(5) ? null : reader.GetString(5),
                Task: reader.IsDBNull(6) ? null : reader.GetString(6),
                Note: reader.IsDBNull(7) ? null : reader.GetString(7),
                Billable: reader.IsDBNull(8) ? null : reader.GetInt64(8) == 1,
                Source: reader.GetString(9),
                Deleted: reader.GetInt64(10) == 1,
                UpdatedAt: Iso8601.FromText(reader.GetString(11)),
                OriginDeviceId: reader.IsDBNull(12) ? null : Guid.Parse(reader.GetString(12))));
        }
        return list;
    }
}

/// <summary>One <c>manual_time_entries</c> row.</summary>
/// <param name="EntryId">Entry id.</param>
/// <param name="StartedAt">Interval start, UTC.</param>
/// <param name="EndedAt">Interval end, UTC; <c>null</c> while an entry is still open.</param>
/// <param name="ActivityType">An activity-type name.</param>
/// <param name="Client">Client, or <c>null</c>.</param>
/// <param name="Project">Project, or <c>null</c>.</param>
/// <param name="Task">Task, or <c>null</c>.</param>
/// <param name="Note">Free note, or <c>null</c>.</param>
/// <param name="Billable">Whether the entry is billable, or <c>null</c> if unspecified.</param>
/// <param name="Source">Where the entry was logged from.</param>
/// <param name="Deleted">Tombstone flag.</param>
/// <param name="UpdatedAt">Last write, UTC — the last-write-wins key.</param>
/// <param name="OriginDeviceId">The device that first recorded the entry.</param>
public sealed record ManualTimeEntryRow(
    Guid EntryId,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    string ActivityType,
    string? Client,
    string? Project,
    string? Task,
    string? Note,
    bool? Billable,
    string Source,
    bool Deleted,
    DateTimeOffset UpdatedAt,
    Guid? OriginDeviceId = null);
