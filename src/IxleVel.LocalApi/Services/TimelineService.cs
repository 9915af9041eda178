/*
 * Reads one day's activity segments and manual time entries from the local store and turns them
 * into DTOs for a merged timeline, a per-day summary and a status check. Each query works out the
 * local UTC offset for the day and passes it, with the day, to the repositories. Agent segments
 * and manual entries are mapped to the same SegmentDto shape, and manual ones are marked with
 * ManualKind.
 */
using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Answers the Shell's timeline queries from the Local Store — the truth the Agent writes,
/// read back locally. Manual entries are returned as segments too.
/// </summary>
public sealed class TimelineService
{
    public const string ManualKind = "manual";

    private readonly SegmentRepository _segments;
    private readonly CompanionRepository _companion;
    private readonly VaultRepository _vault;

    public TimelineService(SegmentRepository segments, CompanionRepository companion,
        VaultRepository vault)
    {
        _segments = segments;
        _companion = companion;
        _vault = vault;
    }

    /// <summary>
    /// The offset is taken at the day's local midnight, so on a daylight-saving change day the
    /// midnight offset is used for the whole day.
    /// </summary>
    private static TimeSpan LocalOffset(DateOnly day) =>
        TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));

    public IReadOnlyList<SegmentDto> GetDay(DateOnly day)
    {
        var offset = LocalOffset(day);
        var fromAgent = _segments.GetSegmentsForDay(day, offset);
        // Device names are loaded only when at least one segment came from another device.
        var devices = fromAgent.Any(s => s.IsRemote) ? _vault.GetDeviceNames() : null;
        var fromCompanion = _companion.GetManualEntriesForDay(day, offset);

        // A segment with an origin device id gets that device's stored name, or "another device"
        // if the id is not known; local segments get a null Device.
        var dtos = fromAgent.Select(s => ToDto(s) with
            {
                Device = s.OriginDeviceId is { } id
                    ? devices!.GetValueOrDefault(id, "another device") : null
            })
            .Concat(fromCompanion.Select(ToDto));

        // Sorting by local start time interleaves manual entries with agent segments.
        return dtos.OrderBy(s => s.StartedAtLocal).ToList();
    }

    public DaySummaryDto GetDaySummary(DateOnly day)
    {
        var agent = _segments.GetSegmentsForDay(day, LocalOffset(day))
            .OrderBy(s => s.StartedAt).ToList();

        // Only active segments count here; segments without context fall under "unknown", and the
        // largest active total comes first.
        var families = agent
            .Where(s => s.Kind == SegmentKind.Active)
            .GroupBy(s => s.Context?.ApplicationFamily ?? "unknown")
            .Select(g => new FamilyTotalDto(g.Key,
                g.Sum(s => s.ActiveSeconds), g.Sum(s => s.IdleSeconds)))
            .OrderByDescending(f => f.ActiveSeconds).ToList();

        return new DaySummaryDto(
            day,
            agent.Where(s => s.Kind == SegmentKind.Active).Sum(s => s.ActiveSeconds),
            agent.Sum(s => s.Kind is SegmentKind.Idle or SegmentKind.Active ? s.IdleSeconds : 0),
            agent.Where(s => s.Kind is SegmentKind.Private or SegmentKind.Excluded)
                .Sum(s => s.ActiveSeconds + s.IdleSeconds),
            agent.Count(s => s.Kind == SegmentKind.Active &&
                (s.EndReason is "app_change" or "title_change")),
            agent.Where(s => s.Kind == SegmentKind.Active)
                .Select(s => s.ActiveSeconds).DefaultIfEmpty(0).Max(),
            families);
    }

    public StatusDto GetStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Only this device's segments count toward today's status, and the last end time is null
        // when there are none.
        var segments = _segments.GetSegmentsForDay(today, LocalOffset(today))
            .Where(s => !s.IsRemote).ToList();

        return new StatusDto(
            segments.Count,
            segments.Count == 0 ? null : segments.Max(s => s.EndedAt).ToLocalTime(),
            "ok");
    }

    private static SegmentDto ToDto(ManualTimeEntryRow e)
    {
        var running = e.EndedAt is null;
        // An entry with no end is still running, so it is measured up to now: one started 10
        // minutes ago gives 600 seconds and end reason "running". A start in the future clamps the
        // duration to 0.
        var end = e.EndedAt ?? DateTimeOffset.UtcNow;
        return new SegmentDto(
            e.EntryId,
            e.StartedAt.ToLocalTime(),
            end.ToLocalTime(),
            ManualKind,
            e.ActivityType,
            ManualKind,
            e.Note,
            e.Client,
            e.Project ?? e.Task,
            (int)Math.Max(0, (end - e.StartedAt).TotalSeconds),
            0, 0, 0, 0,
            running ? "running" : ManualKind,
            null);
    }

    private static SegmentDto ToDto(ActivitySegment s) => new(
        s.SegmentId,
        s.StartedAt.ToLocalTime(),
        s.EndedAt.ToLocalTime(),
        s.Kind.ToString().ToLowerInvariant(),
        s.Context?.ProcessName,
        s.Context?.ApplicationFamily,
        s.Context?.WindowTitle,
        s.Context?.Domain,
        s.Context?.ResourceName,
        s.ActiveSeconds,
        s.IdleSeconds,
        s.Input.KeyEvents,
        s.Input.ClickEvents,
        s.Input.ScrollEvents,
        s.EndReason,
        null);
}
