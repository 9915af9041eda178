using System.Globalization;
using System.Text;
using IxleVel.Classification;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;
using IxleVel.Packs.Legal;

namespace IxleVel.LocalApi.Services;

/// <summary>
/// Projects a day of tracked segments and manually entered time into draft
/// billable-time entries, using <see cref="BillableTimeReconstructor"/> and
/// <see cref="MatterResolver"/>.
///
/// The matter resolved for each segment is handed to the reconstructor as its
/// matter text.
/// </summary>
public sealed class BillableTimeService
{
    private SegmentRepository _segments;
    private RuleRepository _rules;
    private LabelCatalogRepository _catalog;
    private LabelAssignmentRepository _assignments;
    private CompanionRepository _companion;
    private readonly IxleVel.Packs.Legal.MatterResolver _matters = new();

    public BillableTimeService(
        SegmentRepository segments,
        RuleRepository rules,
        LabelCatalogRepository catalog,
        LabelAssignmentRepository assignments,
        CompanionRepository companion)
    {
        _segments = segments;
        _rules = rules;
        _catalog = catalog;
        _assignments = assignments;
        _companion = companion;
    }

    public ReconstructionResult GetDay(DateOnly day)
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
        var segments = _segments.GetSegmentsForDay(day, offset)
            .Where(s => s.Kind == SegmentKind.Active && s.ActiveSeconds > 0)
            .ToList();

        // Manual time is billable time too. It reaches the reconstructor carrying
        // the ActivityType and matter text the user chose, neither of which a
        // tracked segment has.
        // An entry across midnight counts on each day for its own part.
        var dayStart = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), offset);
        var dayEnd = dayStart.AddDays(1);
        var manual = _companion.GetManualEntriesForDay(day, offset)
            .Where(e => e.EndedAt is not null && e.EndedAt > e.StartedAt)
            .Select(e => (Entry: e, Start: e.StartedAt > dayStart ? e.StartedAt : dayStart, End: e.EndedAt < dayEnd ? e.EndedAt!.Value : dayEnd))
            .Select(c => new ReconstructionInput(
                c.Entry.EntryId, c.Start.ToLocalTime(), c.End.ToLocalTime(),
                (int)(c.End - c.Start).TotalSeconds,
                // The matter text, else the client.
                c.Entry.Project ?? c.Entry.Client, c.Entry.ActivityType, "manual"))
            .ToList();

        if (segments.Count == 0 && manual.Count == 0)
            return new ReconstructionResult(Array.Empty<DraftTimeEntry>(), Array.Empty<TimeGap>(), 0, 0);

        var ruleSet = _rules.GetRules(enabledOnly: true);
        // A manual entry carries its own activity and matter; nothing to infer.
        var assignmentsBySegment = _assignments.GetAssignmentsForSegments(segments.Select(s => s.SegmentId));

        var inputs = segments.Select(segment =>
            {
                var effective = assignmentsBySegment.TryGetValue(segment.SegmentId, out var by)
                    ? by
                    : Array.Empty<EffectiveAssignment>();
                return new ReconstructionInput(
                    SegmentId: segment.SegmentId,
                    Start: segment.StartedAt.ToLocalTime(),
                    End: segment.EndedAt.ToLocalTime(),
                    ActiveSeconds: segment.ActiveSeconds,
                    MatterId: ResolveMatter(segment, effective),
                    ActivityType: ResolveActivity(segment, effective, ruleSet),
                    AppFamily: segment.Context?.ApplicationFamily ?? "unknown");
            })
            .Concat(manual)
            .OrderBy(i => i.Start)
            .ToList();

        return BillableTimeReconstructor.Reconstruct(inputs);
    }

    /// <summary>
    /// A segment's billing activity is a manual Activity label if one was assigned,
    /// else the activity label targeted by the matching enabled rule, else its application family.
    /// </summary>
    private string ResolveActivity(
        ActivitySegment segment,
        IReadOnlyList<EffectiveAssignment> effective,
        IReadOnlyList<IxleVel.Agent.Core.Labelling.ClassificationRule> ruleSet)
    {
        var assigned = effective.FirstOrDefault(e => e.Label.Kind == LabelKind.ActivityType);
        if (assigned is not null) return assigned.Label.Name;

        var match = RuleEngine.Evaluate(segment, ruleSet);
        if (match is not null)
        {
            var label = _catalog.GetLabel(match.TargetLabelId);
            if (label?.Kind == LabelKind.ActivityType) return label.Name;
        }

        return segment.Context?.ApplicationFamily ?? "unknown";
    }

    /// <summary>
    /// A segment's matter is a manual Matter label if one was assigned,
    /// else a manual Client label, else whatever the matter resolver
    /// infers from the segment.
    /// </summary>
    private string? ResolveMatter(
        ActivitySegment segment,
        IReadOnlyList<EffectiveAssignment> effective)
    {
        var assigned = effective.FirstOrDefault(e => e.Label.Kind == LabelKind.Project);
        if (assigned is not null) return assigned.Label.Name;

        var client = effective.FirstOrDefault(e => e.Label.Kind == LabelKind.Client);
        if (client is not null) return client.Label.Name;

        return _matters.Resolve(segment);
    }

    public static string ToCsv(DateOnly day, IEnumerable<DraftTimeEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Date,Matter,Activity,Start,End,Hours,Billable,Narrative");
        foreach (var entry in entries)
        {
            sb.Append(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
                .Append(Csv(entry.MatterId ?? "(unassigned)")).Append(',')
                .Append(Csv(entry.ActivityType)).Append(',')
                .Append(entry.Start.ToString("HH:mm", CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.End.ToString("HH:mm", CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.Hours.ToString("0.0", CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.Billable ? "yes" : "no").Append(',')
                .Append(Csv(entry.Narrative))
                .AppendLine();
        }
        return sb.ToString();
    }

    private static string Csv(string value) =>
        value.Contains(',') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
