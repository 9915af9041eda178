using System.Runtime.CompilerServices;
using IxleVel.Agent.Core.Models;
using Microsoft.Data.Sqlite;

namespace IxleVel.LocalStore;

/// <summary>
/// Persistence for closed <see cref="ActivitySegment"/>s. Segments are derived
/// data (the sessioniser can always rebuild them), so the repository offers bulk
/// deletion as well as insertion; the diagnostic browser reads a day's segments
/// and a per-family rollup from here. The live, still-open segment is never
/// stored — only segments the sessioniser has closed.
/// </summary>
public sealed class SegmentRepository
{
    private readonly LocalDatabase _db;

    public SegmentRepository(LocalDatabase db)
    {
        _db = db;
    }

    public void InsertSegment(ActivitySegment segment) => Write(segment, null, null);

    /// <summary>
    /// With a null origin this is a plain insert with origin_device_id NULL, and a duplicate
    /// segment_id fails. With an origin, the remote upsert is appended. Returns the rows changed:
    /// 1, or 0 when the conflicting row has a different origin.
    /// </summary>
    private int Write(ActivitySegment segment, SqliteTransaction? transaction,
                      string? origin)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT INTO activity_segments (
                segment_id, kind, started_at, ended_at, active_seconds, idle_seconds,
                process_name, application_name, application_family, window_title,
                domain, normalised_url, resource_name, context_source, context_confidence,
                previous_process_name, end_reason, sessioniser_version,
                key_events, printable_key_events, backspace_events, navigation_key_events,
                modifier_key_events, shortcut_events, click_events, scroll_events,
                pointer_distance_bucket, origin_device_id, created_at, updated_at)
            VALUES (
                $segment_id, $kind, $started_at, $ended_at, $active_seconds, $idle_seconds,
                $process_name, $application_name, $application_family, $window_title,
                $domain, $normalised_url, $resource_name, $context_source, $context_confidence,
                $previous_process_name, $end_reason, $sessioniser_version,
                $key_events, $printable_key_events, $backspace_events, $navigation_key_events,
                $modifier_key_events, $shortcut_events, $click_events, $scroll_events,
                $pointer_distance_bucket, $origin, $now, $now)
            """
            + (origin is null ? ";" : RemoteUpsert);

        var p = cmd.Parameters;
        p.AddWithValue("$segment_id", segment.SegmentId.ToString("D"));
        p.AddWithValue("$kind", KindToText(segment.Kind));
        p.AddWithValue("$started_at", Iso8601.ToText(segment.StartedAt));
        p.AddWithValue("$ended_at", Iso8601.ToText(segment.EndedAt));
        p.AddWithValue("$active_seconds", segment.ActiveSeconds);
        p.AddWithValue("$idle_seconds", segment.IdleSeconds);
        // A null Context writes NULL to every context column. ReadSegments maps a NULL
        // process_name back to no context.
        p.AddWithValue("$process_name", segment.Context?.ProcessName ?? (object)DBNull.Value);
        p.AddWithValue("$application_name", segment.Context?.ApplicationName ?? (object)DBNull.Value);
        p.AddWithValue("$application_family", segment.Context?.ApplicationFamily ?? (object)DBNull.Value);
        p.AddWithValue("$window_title", segment.Context?.WindowTitle ?? (object)DBNull.Value);
        p.AddWithValue("$domain", segment.Context?.Domain ?? (object)DBNull.Value);
        p.AddWithValue("$normalised_url", segment.Context?.NormalisedUrl ?? (object)DBNull.Value);
        p.AddWithValue("$resource_name", segment.Context?.ResourceName ?? (object)DBNull.Value);
        p.AddWithValue("$context_source", segment.Context?.ContextSource ?? (object)DBNull.Value);
        p.AddWithValue("$context_confidence", segment.Context?.ContextConfidence ?? (object)DBNull.Value);
        p.AddWithValue("$previous_process_name", segment.PreviousProcessName ?? (object)DBNull.Value);
        p.AddWithValue("$end_reason", segment.EndReason);
        p.AddWithValue("$sessioniser_version", segment.SessioniserVersion);
        p.AddWithValue("$key_events", segment.Input.KeyEvents);
        p.AddWithValue("$printable_key_events", segment.Input.PrintableKeyEvents);
        p.AddWithValue("$backspace_events", segment.Input.BackspaceEvents);
        p.AddWithValue("$navigation_key_events", segment.Input.NavigationKeyEvents);
        p.AddWithValue("$modifier_key_events", segment.Input.ModifierKeyEvents);
        p.AddWithValue("$shortcut_events", segment.Input.ShortcutEvents);
        p.AddWithValue("$click_events", segment.Input.ClickEvents);
        p.AddWithValue("$scroll_events", segment.Input.ScrollEvents);
        p.AddWithValue("$pointer_distance_bucket", segment.Input.PointerDistanceBucket);
        p.AddWithValue("$origin", origin ?? (object)DBNull.Value);
        // The same $now is used for created_at and updated_at. On the upsert path only updated_at
        // takes the new value.
        p.AddWithValue("$now", Iso8601.UtcNow());
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds already-derived content evidence to a segment, never overriding an
    /// equal-or-higher confidence except to fill in a missing domain. This keeps
    /// local enrichment independent from the immutable title captured by the
    /// core runtime.
    /// </summary>
    public bool EnrichSegmentContext(Guid segmentId, string? domain, string? resourceName,
                                     string source, double confidence)
    {
        // The source is required because it is written whenever the new confidence wins.
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        using var cmd = _db.Connection.CreateCommand();
        // Domain only fills a NULL and is never overwritten. Resource, source and confidence are
        // replaced only when the stored confidence is NULL or strictly lower. A null resourceName
        // keeps the old one even then. For example, stored 0.6 with a NULL domain, enriched at 0.6
        // with a domain, fills the domain only. Enriched at 0.7 instead, the source and confidence
        // are replaced too.
        cmd.CommandText = """
            UPDATE activity_segments SET
                domain = COALESCE(domain, $domain),
                resource_name = CASE
                    WHEN context_confidence IS NULL OR context_confidence < $confidence
                    THEN COALESCE($resource_name, resource_name) ELSE resource_name END,
                context_source = CASE
                    WHEN context_confidence IS NULL OR context_confidence < $confidence
                    THEN $source ELSE context_source END,
                context_confidence = CASE
                    WHEN context_confidence IS NULL OR context_confidence < $confidence
                    THEN $confidence ELSE context_confidence END,
                updated_at = $now
            WHERE segment_id = $id
              AND ((domain IS NULL AND $domain IS NOT NULL)
                   OR context_confidence IS NULL
                   OR context_confidence < $confidence);
            """;
        cmd.Parameters.AddWithValue("$id", segmentId.ToString("D"));
        cmd.Parameters.AddWithValue("$domain", domain ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$resource_name", resourceName ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$source", source);
        cmd.Parameters.AddWithValue("$confidence", confidence);
        cmd.Parameters.AddWithValue("$now", Iso8601.UtcNow());
        return cmd.ExecuteNonQuery() > 0;
    }

    public IReadOnlyList<ActivitySegment> GetSegmentsForDay(DateOnly day, TimeSpan utcOffset)
    {
        // The day is local midnight to next local midnight at the given fixed offset. With +02:00
        // it starts at 22:00 UTC of the previous day and always spans exactly 24 hours, even
        // across a daylight-saving change. The range filters compare stored text, so they depend
        // on Iso8601.ToText writing a form that sorts in time order.
        var (start, end) = DayBounds(day, utcOffset);
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT segment_id, kind, started_at, ended_at, active_seconds, idle_seconds,
                   process_name, application_name, application_family, window_title,
                   previous_process_name, end_reason, sessioniser_version,
                   key_events, printable_key_events, backspace_events, navigation_key_events,
                   modifier_key_events, shortcut_events, click_events, scroll_events,
                   pointer_distance_bucket, domain, normalised_url, resource_name,
                   context_source, context_confidence, origin_device_id
            FROM activity_segments
            WHERE started_at >= $start AND started_at < $end
            ORDER BY started_at;
            """;
        // No origin filter, so local and remote segments of the day are both read before overlap
        // resolution.
        cmd.Parameters.AddWithValue("$start", Iso8601.ToText(start));
        cmd.Parameters.AddWithValue("$end", Iso8601.ToText(end));
        // Display-time compensation for the remote-desktop class: the stored
        // rows stay faithful; overlapping bursts are reattributed to the
        // client's remote segments. Pure recompute, nothing is written back.
        return RemoteDesktopOverlap.Resolve(ReadSegments(cmd));
    }

    /// <summary>Segments starting within a UTC range, for one origin (null = local).</summary>
    public IReadOnlyList<ActivitySegment> GetSegmentsBetween(
        DateTimeOffset from, DateTimeOffset to, Guid? origin, bool activeOnly = true)
    {
        using var cmd = _db.Connection.CreateCommand();
        // NULL never equals anything in SQL, so local rows need IS NULL rather than a bound
        // parameter. activeOnly defaults to true and drops idle, locked, private and excluded
        // rows.
        cmd.CommandText = $"""
            SELECT {SegmentColumns} FROM activity_segments
            WHERE started_at >= $from AND started_at < $to
              AND {(origin is null ? "origin_device_id IS NULL" : "origin_device_id = $origin")}
              {(activeOnly ? "AND kind = 'active'" : "")}
            ORDER BY started_at;
            """;
        cmd.Parameters.AddWithValue("$from", Iso8601.ToText(from));
        cmd.Parameters.AddWithValue("$to", Iso8601.ToText(to));
        if (origin is not null) cmd.Parameters.AddWithValue("$origin", origin.Value.ToString("D"));
        return ReadSegments(cmd);
    }

    public IReadOnlyList<ActivitySegment> GetRemoteSegmentsBetween(
        DateTimeOffset from, DateTimeOffset to)
    {
        using var cmd = _db.Connection.CreateCommand();
        // All remote devices and every kind are included.
        cmd.CommandText = $"""
            SELECT {SegmentColumns} FROM activity_segments
            WHERE started_at >= $from AND started_at < $to AND origin_device_id IS NOT NULL
            ORDER BY started_at;
            """;
        cmd.Parameters.AddWithValue("$from", Iso8601.ToText(from));
        cmd.Parameters.AddWithValue("$to", Iso8601.ToText(to));
        return ReadSegments(cmd);
    }

    /// <summary>Whether the segment exists, and if so its origin device (null = local).</summary>
    public (bool Exists, Guid? Origin) GetSegmentOrigin(Guid segmentId)
    {
        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = "SELECT origin_device_id FROM activity_segments WHERE segment_id = $id;";
        cmd.Parameters.AddWithValue("$id", segmentId.ToString("D"));
        using var reader = cmd.ExecuteReader();
        // A missing row gives (false, null). Exists tells it apart from a local segment, whose
        // origin is also null.
        if (!reader.Read()) return (false, null);
        return (true, reader.IsDBNull(0) ? null : Guid.Parse(reader.GetString(0)));
    }

    /// <summary>
    /// Replaces the stored segments of one remote device's hour with a re-derived
    /// set — wholly in a single transaction, with stale segments (open-time-window
    /// refinement can move boundaries across hours) and their dependent
    /// annotations purged, since re-derived segments get fresh ids. Committed by
    /// the edge before it removes the hour from its store.
    /// </summary>
    public (int Upserted, int Deleted) ReplaceRemoteHour(
        Guid origin, DateTimeOffset hourStart, IReadOnlyList<ActivitySegment> segments)
    {
        var originText = origin.ToString("D");
        using var tx = _db.Connection.BeginTransaction();
        var ids = segments.Select(s => s.SegmentId.ToString("D")).ToList();
        // Each kept id gets its own parameter. For 3 segments this gives "$k0, $k1, $k2". With no
        // segments, the list holds a single literal that matches no GUID id, so every row of that
        // device's hour counts as stale.
        var notIn = ids.Count == 0 ? "''" : string.Join(", ", ids.Select((_, i) => $"$k{i}"));
        // The window is [hourStart, hourStart + 1h) by start time. Rows of this origin in that
        // window whose id is not in the new set are treated as stale.
        var stalePredicate =
            $"origin_device_id = $origin AND started_at >= $from AND started_at < $to " +
            $"AND segment_id NOT IN ({notIn})";
        var staleParams = new List<(string Name, object? Value)>
        {
            ("$origin", originText),
            ("$from", Iso8601.ToText(hourStart)),
            ("$to", Iso8601.ToText(hourStart.AddHours(1))),
        };
        staleParams.AddRange(ids.Select((id, i) => ($"$k{i}", (object?)id)));

        // Dependents go first, while the stale segment rows still exist for the subquery to find.
        DeleteDependents(tx, stalePredicate, [.. staleParams]);
        int deleted;
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = $"DELETE FROM activity_segments WHERE {stalePredicate};";
            foreach (var (name, value) in staleParams) cmd.Parameters.AddWithValue(name, value);
            deleted = cmd.ExecuteNonQuery();
        }

        var upserted = 0;
        // Every given segment is upserted, whether or not it starts in this hour. An id held by a
        // local row or another origin is skipped, so upserted can be less than segments.Count.
        foreach (var segment in segments)
            upserted += Write(segment, tx, originText);

        // Nothing is visible until this commit. An exception before it disposes the transaction
        // uncommitted, so the whole hour is left as it was.
        tx.Commit();
        return (upserted, deleted);
    }

    public IReadOnlyList<ActivitySegment> GetRecentSegments(int count)
    {
        // SQLite treats a negative LIMIT as no limit, so negatives are rejected here. Zero returns
        // an empty list.
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        using var cmd = _db.Connection.CreateCommand();
        cmd.CommandText = """
            SELECT segment_id, kind, started_at, ended_at, active_seconds, idle_seconds,
                   process_name, application_name, application_family, window_title,
                   previous_process_name, end_reason, sessioniser_version,
                   key_events, printable_key_events, backspace_events, navigation_key_events,
                   modifier_key_events, shortcut_events, click_events, scroll_events,
                   pointer_distance_bucket, domain, normalised_url, resource_name,
                   context_source, context_confidence, origin_device_id
            FROM activity_segments
            ORDER BY started_at DESC
            LIMIT $count;
            """;
        cmd.Parameters.AddWithValue("$count", count);
        return ReadSegments(cmd);
    }

    /// <summary>
    /// Active segments starting within a UTC range that have no current label — the
    /// range labeller's candidates.
    /// </summary>
    public IReadOnlyList<ActivitySegment> GetUnlabelledActiveSegments(
        DateTimeOffset from, DateTimeOffset to)
    {
        using var cmd = _db.Connection.CreateCommand();
        // A current label is an assignment neither superseded nor removed. This query has no
        // origin filter, so remote rows can be among the candidates too.
        cmd.CommandText = """
            SELECT segment_id, kind, started_at, ended_at, active_seconds, idle_seconds,
                   process_name, application_name, application_family, window_title,
                   previous_process_name, end_reason, sessioniser_version,
                   key_events, printable_key_events, backspace_events, navigation_key_events,
                   modifier_key_events, shortcut_events, click_events, scroll_events,
                   pointer_distance_bucket, domain, normalised_url, resource_name,
                   context_source, context_confidence, origin_device_id
            FROM activity_segments
            WHERE kind = 'active'
              AND started_at >= $from AND started_at < $to
              AND NOT EXISTS (
                  SELECT 1 FROM label_assignments a
                  WHERE a.segment_id = activity_segments.segment_id
                    AND a.superseded_by IS NULL AND a.removed_at IS NULL)
            ORDER BY started_at;
            """;
        cmd.Parameters.AddWithValue("$from", Iso8601.ToText(from));
        cmd.Parameters.AddWithValue("$to", Iso8601.ToText(to));
        var local = ReadSegments(cmd);

        // Classification candidates need the same client attribution as the
        // displayed day — a boundary run whose client is remote otherwise ends up
        // with no destination to classify.
        if (!local.Any(s => !s.IsRemote && RemoteDesktopOverlap.IsRemoteDesktopClient(s.Context?.ProcessName)))
            return local;
        var ids = local.Select(s => s.SegmentId).ToHashSet();
        // Remote rows starting up to 12 hours before from are included. Rows already among the
        // candidates are dropped so Resolve does not see them twice.
        var remoteCandidates = GetRemoteSegmentsBetween(from.AddHours(-12), to)
            .Where(s => !ids.Contains(s.SegmentId)).ToList();
        var candidates = new List<ActivitySegment>();
        candidates.AddRange(local);
        candidates.AddRange(remoteCandidates);
        var resolved = RemoteDesktopOverlap.Resolve(candidates);
        // The extra remote rows only feed Resolve. The result is cut back to the ids from the
        // first query.
        return resolved.Where(s => ids.Contains(s.SegmentId)).ToList();
    }

    /// <summary>
    /// Removes this device's segments whose start is at or after <paramref name="cutoff"/>, along with
    /// their direct annotations. Used to discard the discarded tail behind the runtime's
    /// idle tail-trim. Runs in one transaction; returns the count of segments removed.
    /// </summary>
    public int DeleteSegmentsSince(DateTimeOffset cutoff)
    {
        using var tx = _db.Connection.BeginTransaction();
        var cut = Iso8601.ToText(cutoff);
        // Only local rows (NULL origin) are removed. Remote segments at or after the cutoff stay.
        DeleteDependents(tx, "started_at >= $cutoff AND origin_device_id IS NULL", ("$cutoff", cut));
        int removed;
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM activity_segments WHERE started_at >= $cutoff AND origin_device_id IS NULL;";
            cmd.Parameters.AddWithValue("$cutoff", cut);
            removed = cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return removed;
    }

    /// <summary>Deletes every segment and the segment-keyed annotations; returns the segment count removed.</summary>
    public int DeleteAllSegments()
    {
        using var tx = _db.Connection.BeginTransaction();
        // "1 = 1" matches every segment, so dependents of both local and remote segments are
        // deleted.
        DeleteDependents(tx, "1 = 1");
        int removed;
        using (var cmd = _db.Connection.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM activity_segments;";
            removed = cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return removed;
    }

    /// <summary>Per-application-family rollup of a day, for the segment browser header.</summary>
    public IReadOnlyList<DayFamilySummary> GetDaySummary(DateOnly day, TimeSpan utcOffset)
    {
        var (start, end) = DayBounds(day, utcOffset);
        using var cmd = _db.Connection.CreateCommand();
        // Rows without an application family are grouped under their kind text, such as "idle".
        // All origins are summed, and no remote-desktop overlap is applied, so totals can differ
        // from the segments GetSegmentsForDay returns.
        cmd.CommandText = """
            SELECT COALESCE(application_family, kind) AS family,
                   SUM(active_seconds) AS active_seconds,
                   SUM(idle_seconds) AS idle_seconds
            FROM activity_segments
            WHERE started_at >= $start AND started_at < $end
            GROUP BY family
            ORDER BY active_seconds DESC;
            """;
        cmd.Parameters.AddWithValue("$start", Iso8601.ToText(start));
        cmd.Parameters.AddWithValue("$end", Iso8601.ToText(end));

        var rows = new List<DayFamilySummary>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new DayFamilySummary(reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        return rows;
    }

    private static (DateTimeOffset Start, DateTimeOffset End) DayBounds(DateOnly day, TimeSpan utcOffset)
    {
        var start = new DateTimeOffset(day, TimeOnly.MinValue, utcOffset);
        return (start, start.AddDays(1));
    }

    /// <summary>
    /// The predicate is spliced into every statement as SQL text, so callers pass fixed fragments
    /// and supply values through the parameters. It is evaluated against activity_segments, so this
    /// must run before the matching segment rows are deleted, or the dependents can no longer be
    /// found.
    /// </summary>
    private void DeleteDependents(
        SqliteTransaction transaction, string segmentPredicate,
        params (string Name, object? Value)[] parameters)
    {
        string[] deletes =
        [
            $"DELETE FROM input_aggregates WHERE segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate});",
            $"DELETE FROM activity_transitions WHERE from_segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate}) OR to_segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate});",
            $"DELETE FROM label_assignments WHERE segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate});",
            $"DELETE FROM classification_feedback WHERE suggestion_id IN (SELECT suggestion_id FROM classification_suggestions WHERE segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate}));",
            $"DELETE FROM classification_suggestions WHERE segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate});",
            $"DELETE FROM upload_queue WHERE segment_id IN (SELECT segment_id FROM activity_segments WHERE {segmentPredicate});",
        ];
        foreach (var sql in deletes)
        {
            using var cmd = _db.Connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = sql;
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Upsert for remote segments: same id from the same origin refreshes the row.</summary>
    private const string RemoteUpsert = """

        ON CONFLICT(segment_id) DO UPDATE SET
            kind = excluded.kind, started_at = excluded.started_at, ended_at = excluded.ended_at,
            active_seconds = excluded.active_seconds, idle_seconds = excluded.idle_seconds,
            process_name = excluded.process_name, application_name = excluded.application_name,
            application_family = excluded.application_family, window_title = excluded.window_title,
            domain = excluded.domain, normalised_url = excluded.normalised_url,
            resource_name = excluded.resource_name, context_source = excluded.context_source,
            context_confidence = excluded.context_confidence,
            previous_process_name = excluded.previous_process_name, end_reason = excluded.end_reason,
            sessioniser_version = excluded.sessioniser_version, key_events = excluded.key_events,
            printable_key_events = excluded.printable_key_events, backspace_events = excluded.backspace_events,
            navigation_key_events = excluded.navigation_key_events, modifier_key_events = excluded.modifier_key_events,
            shortcut_events = excluded.shortcut_events, click_events = excluded.click_events,
            scroll_events = excluded.scroll_events, pointer_distance_bucket = excluded.pointer_distance_bucket,
            updated_at = excluded.updated_at
        WHERE activity_segments.origin_device_id = excluded.origin_device_id;
        """;

    /// <summary>
    /// ReadSegments reads by ordinal, so this list and the literal column lists in the other
    /// queries must keep exactly this order.
    /// </summary>
    private const string SegmentColumns =
        "segment_id, kind, started_at, ended_at, active_seconds, idle_seconds, process_name, application_name, application_family, window_title, previous_process_name, end_reason, sessioniser_version, key_events, printable_key_events, backspace_events, navigation_key_events, modifier_key_events, shortcut_events, click_events, scroll_events, pointer_distance_bucket, domain, normalised_url, resource_name, context_source, context_confidence, origin_device_id";

    private static IReadOnlyList<ActivitySegment> ReadSegments(SqliteCommand cmd)
    {
        var rows = new List<ActivitySegment>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Context is stored as a unit: presence is keyed off the process name.
            ForegroundContext? context = reader.IsDBNull(6)
                ? null
                : new ForegroundContext
                {
                    ProcessName = reader.GetString(6),
                    ApplicationName = reader.IsDBNull(7) ? null : reader.GetString(7),
                    ApplicationFamily = reader.IsDBNull(8)
                        ? ApplicationFamilies.Unknown
                        : reader.GetString(8),
                    WindowTitle = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Domain = reader.IsDBNull(22) ? null : reader.GetString(22),
                    NormalisedUrl = reader.IsDBNull(23) ? null : reader.GetString(23),
                    ResourceName = reader.IsDBNull(24) ? null : reader.GetString(24),
                    ContextSource = reader.IsDBNull(25)
                        ? "window_title"
                        : reader.GetString(25),
                    ContextConfidence = reader.IsDBNull(26) ? null : reader.GetDouble(26),
                };

            rows.Add(new ActivitySegment
            {
                SegmentId = Guid.Parse(reader.GetString(0)),
                Kind = KindFromText(reader.GetString(1)),
                StartedAt = Iso8601.FromText(reader.GetString(2)),
                EndedAt = Iso8601.FromText(reader.GetString(3)),
                ActiveSeconds = reader.GetInt32(4),
                IdleSeconds = reader.GetInt32(5),
                Context = context,
                PreviousProcessName = reader.IsDBNull(10) ? null : reader.GetString(10),
                EndReason = reader.GetString(11),
                SessioniserVersion = reader.GetInt32(12),
                Input = new InputCounts
                {
                    KeyEvents = reader.GetInt32(13),
                    PrintableKeyEvents = reader.GetInt32(14),
                    BackspaceEvents = reader.GetInt32(15),
                    NavigationKeyEvents = reader.GetInt32(16),
                    ModifierKeyEvents = reader.GetInt32(17),
                    ShortcutEvents = reader.GetInt32(18),
                    ClickEvents = reader.GetInt32(19),
                    ScrollEvents = reader.GetInt32(20),
                    PointerDistanceBucket = reader.GetInt32(21),
                },
                OriginDeviceId = reader.IsDBNull(27) ? null : Guid.Parse(reader.GetString(27)),
            });
        }
        return rows;
    }

    /// <summary>
    /// This must mirror KindFromText, and queries compare against 'active' directly. A new kind
    /// needs both maps, or stored rows of it throw when read.
    /// </summary>
    private static string KindToText(SegmentKind kind) => kind switch
    {
        SegmentKind.Active => "active",
        SegmentKind.Idle => "idle",
        SegmentKind.Locked => "locked",
        SegmentKind.Private => "private",
        SegmentKind.Excluded => "excluded",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    private static SegmentKind KindFromText(string text) => text switch
    {
        "active" => SegmentKind.Active,
        "idle" => SegmentKind.Idle,
        "locked" => SegmentKind.Locked,
        "private" => SegmentKind.Private,
        "excluded" => SegmentKind.Excluded,
        _ => throw new InvalidOperationException($"Unknown segment kind '{text}' in database."),
    };
}
