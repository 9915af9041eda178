using IxleVel.Agent.Core;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// Read/write access to the append-only <c>audit_events</c> table. All time formatting flows through
/// <see cref="Iso8601"/>.
/// </summary>
public sealed class AuditRepository
{
    private readonly LocalDatabase _db;

    public AuditRepository(LocalDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Inserts one audit row. <para>
    /// <paramref name="detailJson"/> is optional — callers may pass <c>null</c> to store SQL NULL.
    /// </para>
    /// </summary>
    public void AppendEvent(string type, string? detailJson)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        using SqliteCommand cmd = _db.Connection.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO audit_events (audit_id, occurred_at, event_type, actor, detail_json, created_at, updated_at)
            VALUES ($id, $now, $type, 'agent', $detail, $now, $now);
            """;
        cmd.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        cmd.Parameters.AddWithValue("$type", type);
        // DBNull.Value makes the column SQL NULL.
        cmd.Parameters.AddWithValue("$detail", (object?)detailJson ?? DBNull.Value);
        // One parameter fills occurred_at, created_at and updated_at, so all three hold the same
        // instant.
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        cmd.ExecuteNonQuery();
    }

    /// <summary>Oldest <c>occurred_at</c>, or null when the table is still empty.</summary>
    public DateTimeOffset? GetFirstEventAt()
    {
        using SqliteCommand cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT MIN(occurred_at) FROM audit_events;";
        // An empty table makes MIN return NULL, which arrives as DBNull; the "as string" cast
        // turns that into null.
        string? raw = cmd.ExecuteScalar() as string;
        return raw is null ? null : Iso8601.FromText(raw);
    }

    /// <summary>
    /// The most recent <paramref name="count"/> events, newest first (read-only).
    /// </summary>
    public IReadOnlyList<AuditEvent> GetRecent(int count)
    {
        // SQLite treats a negative LIMIT as no limit, so rejecting it keeps the cap. Zero returns
        // an empty list.
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        using SqliteCommand cmd = _db.Connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT event_type, detail_json, occurred_at FROM audit_events
            ORDER BY occurred_at DESC, rowid DESC
            LIMIT $count;
            """;
        cmd.Parameters.AddWithValue("$count", count);
        var rows = new List<AuditEvent>();
        using SqliteDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new AuditEvent(
                reader.GetString(0),
                reader.IsDBNull(1) ? null : reader.GetString(1),
                Iso8601.FromText(reader.GetString(2))));
        }

        return rows;
    }
}
