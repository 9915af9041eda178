/*
 * Builds the time report's raw items and hands them to the report builder. GetItems walks each day
 * in the range, keeps active segments with positive active seconds, and labels each from the first
 * project, client and activity-type labels in its effective assignment chain. It also adds closed
 * phone entries clipped to that day. Build runs GetItems twice, once for the requested window and
 * once for the comparison window, and returns the current items alongside the report.
 */
using IxleVel.Agent.Core.Labelling;
using IxleVel.Classification.Reporting;
using IxleVel.LocalStore;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Builds the label report over a date range by walking each day's segments and resolving their
/// effective label assignments, plus closed manual entries logged from the phone.
/// </summary>
public sealed class ReportService
{
    private readonly SegmentRepository _segments;
    private readonly LabelCatalogRepository _catalog;
    private readonly LabelAssignmentRepository _assignments;
    private readonly CompanionRepository _companion;

    public ReportService(SegmentRepository segments, LabelCatalogRepository catalog,
        LabelAssignmentRepository assignments, CompanionRepository companion)
    {
        _segments = segments;
        _catalog = catalog;
        _assignments = assignments;
        _companion = companion;
    }

    public (LabelReport Report, IReadOnlyList<ReportItem> Items) Build(
        DateOnly from, DateOnly to, ReportDimension by, ReportDimension? thenBy,
        DateOnly? previousFrom = null, DateOnly? previousTo = null)
    {
        var itemsCurrent = GetItems(from, to);

        // Default the comparison window to the equal span immediately before `from`.
        var span = to.DayNumber - from.DayNumber + 1;
        // For example, from = 10th and to = 16th gives span 7, so the comparison runs from the 3rd
        // to the 9th.
        var itemsPrevious = GetItems(previousFrom ?? from.AddDays(-span), previousTo ?? from.AddDays(-1));

        var report = LabelReportBuilder.Build(itemsCurrent, itemsPrevious, from, to, by, thenBy);
        return (report, itemsCurrent);
    }

    public IReadOnlyList<ReportItem> GetItems(DateOnly from, DateOnly to)
    {
        // Client names by client id, so a project's owning client can name the client when no client
        // label is assigned directly.
        var labelNamesByClientId = _catalog.GetLabels(kind: LabelKind.Client, includeInactive: false)
            .Where(l => l.ClientId is not null)
            .GroupBy(l => l.ClientId!)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // Inactive projects are included but inactive client labels are not, so a project under an
        // inactive client resolves to a null client; a repeated ProjectId makes ToDictionary
        // throw.
        var clientIdByProjectId = _catalog.GetProjects(includeInactive: true)
            .Where(p => p.ClientId is not null)
            .ToDictionary(p => p.ProjectId, p => p.ClientId!);

        var items = new List<ReportItem>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            // The offset is taken at each day's local midnight, so a daylight-saving change shifts
            // only the days it touches.
            var offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
            var work = _segments.GetSegmentsForDay(day, offset)
                .Where(s => s.Kind == Agent.Core.Models.SegmentKind.Active && s.ActiveSeconds > 0)
                .ToList();
            var assignmentsBySegment = _assignments.GetAssignmentsForSegments(work.Select(s => s.SegmentId));

            foreach (var segment in work)
            {
                // Segments with no assignments still count their seconds, with null client,
                // project and activity.
                var chain = assignmentsBySegment.TryGetValue(segment.SegmentId, out var eff)
                    ? eff
                    : Array.Empty<EffectiveAssignment>();

                var project = chain.FirstOrDefault(e => e.Label.Kind == LabelKind.Project)?.Label;
                // A directly assigned client label wins; otherwise the name is found via project
                // id, then client id, then client label.
                var client = chain.FirstOrDefault(e => e.Label.Kind == LabelKind.Client)?.Label.Name
                             ?? (project?.ProjectId is { } pid && clientIdByProjectId.TryGetValue(pid, out var clientId)
                                 && labelNamesByClientId.TryGetValue(clientId, out var n) ? n : null);

                items.Add(new ReportItem(
                    Day: day,
                    Seconds: segment.ActiveSeconds,
                    Client: client,
                    Project: project?.Name,
                    Activity: chain.FirstOrDefault(e => e.Label.Kind == LabelKind.ActivityType)?.Label.Name,
                    Source: "desktop"));
            }

            // Manual time entries logged from the phone count toward the report too (closed ones only).
            var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), offset);
            var dayEnd = dayStart.AddDays(1);
            foreach (var entry in _companion.GetManualEntriesForDay(day, offset))
            {
                // Entries still running have no end and are left out.
                if (entry.EndedAt is not { } end) continue;
                // Clip to the day: an entry from 23:00 to 01:30 counts 3600 seconds on its first
                // day.
                var start = entry.StartedAt > dayStart ? entry.StartedAt : dayStart;
                var stop = end < dayEnd ? end : dayEnd;
                // The cast drops fractional seconds, so spans under one second become zero and are
                // skipped below.
                var secs = (int)(stop - start).TotalSeconds;
                if (secs <= 0) continue;
                items.Add(new ReportItem(day, secs, entry.Client, entry.Project, entry.ActivityType, "phone"));
            }
        }
        return items;
    }
}
