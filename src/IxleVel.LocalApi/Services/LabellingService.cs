using System.Text.Json;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.Classification;
using IxleVel.Integrations.Graph;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalStore;
using IxleVel.Packs.Legal;

namespace IxleVel.LocalApi.Services;

/// <summary>The service layer behind the labelling endpoints: review groups, label and rule suggestions,
/// suggestion feedback, rules and label assignments.</summary>
public sealed class LabellingService
{
    /// <summary>A rule suggestion with the number of unlabelled segments it would label if created now.</summary>
    public sealed record RuleSuggestionView(RuleSuggestion Suggestion, int WouldLabel);

    /// <summary>Engine version stamped on each recorded suggestion.</summary>
    public const string EngineVersion = "rules_v2";

    private readonly SegmentRepository segments;
    private readonly LabelCatalogRepository catalog;
    private readonly LabelAssignmentRepository assignments;
    private readonly RuleRepository rules;
    private readonly SuggestionRepository suggestions;
    private readonly SharedModelService sharedModel;
    // Pack-aware matter resolution for the classifier's WorkItem dimension. No corpus is wired here,
    // so the resolver works from each segment's own details only.
    private readonly IxleVel.Packs.Legal.MatterResolver _workItems = new(null, null);

    public LabellingService(
        SegmentRepository segments,
        LabelCatalogRepository catalog,
        LabelAssignmentRepository assignments,
        RuleRepository rules,
        SuggestionRepository suggestions,
        SharedModelService sharedModel)
    {
        this.segments = segments;
        this.catalog = catalog;
        this.assignments = assignments;
        this.rules = rules;
        this.suggestions = suggestions;
        this.sharedModel = sharedModel;
    }

    public LabelCatalogRepository Catalog => catalog;

    public RuleRepository Rules => rules;

    /// <summary>The work item (matter or repo) a segment carries per its pack's WorkItem semantics.
    /// Shared by every caller that needs the same key the classifier and history are built on.</summary>
    public string? WorkItemOf(ActivitySegment segment) => _workItems.Resolve(segment);

    /// <summary>Groups of unlabelled segments from active time in the trailing window, each with its
    /// suggestions, so the review inbox works on the same segment rows the timeline shows.</summary>
    public IReadOnlyList<ReviewGroup> GetReviewGroups(int days = 7, int maxGroups = 30)
    {
        // The window is the trailing days × 24 hours up to now in UTC, not whole local calendar
        // days.
        var to = DateTimeOffset.UtcNow;
        var from = to.AddDays(-days);
        var unlabelled = segments.GetUnlabelledActiveSegments(from, to);
        var ruleSet = rules.GetRules(enabledOnly: true);
        var history = History();
        var dismissals = Dismissals();
        var sharedModelProvider = sharedModel.BuildProvider();

        // maxGroups caps groups after grouping, so segments beyond the cap get no suggestions and
        // no shown rows on this call. Stored split decisions change how groups form.
        var groups = SegmentGrouper.Group(
                unlabelled,
                WorkItemOf,
                suggestions.GetSplitReviewGroups())
            .Take(maxGroups)
            .Select(g => new ReviewGroup(
                g,
                SegmentGrouper.GroupSuggestions(
                    g,
                    ruleSet,
                    history,
                    labelId =>
                    {
                        // An unknown label id yields null, so the grouper gets no kind or name for
                        // it.
                        var label = catalog.GetLabel(labelId);
                        return label is null ? null : (label.Kind, label.Name);
                    },
                    sharedModelProvider,
                    seg => WorkItemOf(seg),
                    dismissals)))
            .ToList();

        // This runs after the list is built, so shown rows match exactly what the caller receives.
        // Every listing can write rows.
        RecordShownSuggestions(groups);
        return groups;
    }

    /// <summary>Records a split decision for a review group, keyed on the group's own site key
    /// (<see cref="SegmentGroup.SiteKey"/>).</summary>
    public void SetReviewSplit(SegmentGroup group, bool split)
    {
        suggestions.SetReviewGroupSplit(group.SiteKey, split);
    }

    /// <summary>The history to draw suggestions from — labelled examples, bounded. Carries each
    /// example's work item so a neighbour only counts toward a suggestion when it's from the same one.</summary>
    private List<LabelledExample> History() =>
        assignments.GetLabelledExamples(2000)
            .Select(r => new LabelledExample(
                r.ResourceName, r.Domain, r.ProcessName, r.ApplicationFamily,
                r.LabelId, ParseKind(r.LabelKindRaw), r.LabelName, r.Provenance, r.AssignedAt,
                r.WindowTitle, _workItems.Resolve(r.NormalisedUrl, r.WindowTitle, r.ResourceName)))
            .ToList();

    /// <summary>Logged dismissals (bounded) — what the scorer downweights against.</summary>
    private List<DismissedSuggestion> Dismissals() =>
        suggestions.GetDismissed(5000)
            .Select(d => new DismissedSuggestion(
                SegmentGrouper.KeyFor(
                    d.Domain, d.ResourceName, d.ProcessName, d.WindowTitle,
                    _workItems.Resolve(d.NormalisedUrl, d.WindowTitle, d.ResourceName)),
                d.LabelId, d.LabelName, ParseKind(d.LabelKindRaw), d.DismissedAt))
            .ToList();

    /// <summary>
    /// Underscores are dropped before parsing, so "activity_type" matches ActivityType, ignoring
    /// case. Any unparseable value falls back to ActivityType instead of throwing.
    /// </summary>
    private static LabelKind ParseKind(string raw) =>
        Enum.TryParse<LabelKind>(raw.Replace("_", ""), ignoreCase: true, out var kind) ? kind : LabelKind.ActivityType;

    /// <summary>Rules the history would support but that don't exist yet — accept creates the rule
    /// (applying it to history); dismiss won't re-offer.</summary>
    public IReadOnlyList<RuleSuggestionView> GetRuleSuggestions()
    {
        // All rules, disabled ones included, are passed with the dismissed keys so the suggester
        // sees every rule that already exists.
        var suggestions = RuleSuggester.Suggest(History(), rules.GetRules(enabledOnly: false),
            rules.GetDismissedRuleSuggestions());
        // Returning early skips loading 30 days of segments when there is nothing to score.
        if (suggestions.Count == 0)
        {
            return [];
        }

        // Impact = how many unlabelled segments of the last 30 days the rule would label if created now.
        var now = DateTimeOffset.UtcNow;
        // Impact uses a fixed 30-day window, separate from the review inbox's days parameter.
        var unlabelled = segments.GetUnlabelledActiveSegments(now.AddDays(-30), now);
        return suggestions
            .Select(s => new RuleSuggestionView(s, unlabelled.Count(s.Predicate.Matches)))
            .ToList();
    }

    /// <summary>The implied rule offer attached to one assignment: the suggested rule that would label
    /// at least this segment under the chosen label, or null when nothing is implied.</summary>
    public RuleSuggestion? RuleOfferFor(ActivitySegment segment, string labelId) => RuleSuggester
        .Suggest(History(), rules.GetRules(enabledOnly: false), rules.GetDismissedRuleSuggestions())
        .FirstOrDefault(s => s.LabelId == labelId && s.Predicate.Matches(segment));

    /// <summary>Resolves a (day, segment) to its segment row, then <see cref="RuleOfferFor(ActivitySegment, string)"/>.
    /// Null when the segment isn't on that day.</summary>
    public RuleSuggestion? RuleOfferFor(DateOnly day, Guid segmentId, string labelId)
    {
        // The offset is taken at local midnight of the day. On a daylight-saving change day, that
        // one offset is used for the whole day.
        var offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
        var segment = segments.GetSegmentsForDay(day, offset)
            .FirstOrDefault(s => s.SegmentId == segmentId);
        return segment is null ? null : RuleOfferFor(segment, labelId);
    }

    /// <summary>Accepting creates the suggested rule and applies it to history. Returns the number of
    /// segments labelled.</summary>
    public int AcceptRuleSuggestion(RuleSuggestion suggestion) =>
        CreateRule(suggestion.Name, suggestion.Predicate, suggestion.LabelId, true).Affected;

    /// <summary>"No, thanks" — not re-offered.</summary>
    public void DismissRuleSuggestion(RuleSuggestion suggestion) => rules.DismissRuleSuggestion(suggestion.Key);

    /// <summary>Records a shown feedback row for each segment's top suggestion — but only where that
    /// segment doesn't already have one of that label in a "shown" state (re-listing the inbox doesn't
    /// pile up duplicates).</summary>
    private void RecordShownSuggestions(IReadOnlyList<ReviewGroup> groups)
    {
        // Existing rows for every listed segment are fetched in one call rather than once per
        // segment.
        var ids = groups.SelectMany(g => g.Group.Segments.Select(s => s.SegmentId)).ToList();
        var existing = suggestions.GetRecentForSegments(ids);
        foreach (var group in groups)
        {
            // The first candidate is treated as the top one. A group with no candidates records
            // nothing, so its segments later get no feedback either.
            var top = group.Candidates.FirstOrDefault();
            if (top is null)
            {
                continue;
            }

            foreach (var segment in group.Group.Segments)
            {
                // The match is on label name, not id, because a candidate can have a null LabelId
                // until ResolveCandidateLabel creates one.
                if (!(existing.TryGetValue(segment.SegmentId, out var rows) &&
                      rows.Any(r => r.LabelName == top.LabelName && r.Status == "shown")))
                {
                    // Kind is stored as the enum name, which ParseKind reads back unchanged.
                    suggestions.RecordShown(
                        segment.SegmentId, top.LabelId, top.LabelName, top.Kind.ToString(),
                        top.Confidence, SourcesJson(top), EngineVersion);
                }
            }
        }
    }

    /// <summary>Manually labels every segment in a review group, then records the feedback: "accepted"
    /// when the chosen label is the accepted candidate's, otherwise "accepted_with_change".</summary>
    public int AcceptGroup(ReviewGroup group, string labelId, string? acceptedCandidateName)
    {
        foreach (var segment in group.Group.Segments)
        {
            // Bulk acceptance always records full confidence under "manual_bulk" provenance.
            assignments.Assign(segment.SegmentId, labelId, "manual_bulk", 1.0);
        }

        var chosenName = catalog.GetLabel(labelId)?.Name;
        // The name comparison is case-sensitive. A null candidate name, or a label id missing from
        // the catalog, always gives "accepted_with_change".
        var signal = acceptedCandidateName is not null && acceptedCandidateName == chosenName
            ? "accepted" : "accepted_with_change";
        RecordGroupFeedback(group, signal, labelId);
        // This returns the member count, whether or not each assignment changed anything.
        return group.Group.Segments.Count;
    }

    /// <summary>"None of these fit" — the shown candidate was rejected; nothing was labelled.</summary>
    public void RejectGroup(ReviewGroup group) => RecordGroupFeedback(group, "rejected", null);

    /// <summary>Finds each member segment's shown suggestion row and resolves it with the given signal.</summary>
    private void RecordGroupFeedback(ReviewGroup group, string signal, string? chosenLabelId)
    {
        var rowsBySegment = suggestions.GetRecentForSegments(group.Group.Segments.Select(s => s.SegmentId));
        foreach (var segment in group.Group.Segments)
        {
            // Only the first "shown" row per segment is resolved. Segments with no such row get no
            // feedback.
            var shownRow = rowsBySegment.TryGetValue(segment.SegmentId, out var rows)
                ? rows.FirstOrDefault(r => r.Status == "shown")
                : null;
            if (shownRow is not null)
            {
                suggestions.RecordFeedback(shownRow.SuggestionId, signal, chosenLabelId);
            }
        }
    }

    /// <summary>Resolves a candidate's label, creating a new activity type where the catalog doesn't
    /// already have one of that name. Returns null for a candidate of any other kind.</summary>
    public string? ResolveCandidateLabel(SuggestionCandidate candidate)
    {
        if (candidate.LabelId is not null)
        {
            return candidate.LabelId;
        }

        // Only activity types are created on demand. Other kinds need an existing label id.
        if (candidate.Kind != LabelKind.ActivityType)
        {
            return null;
        }

        // The match ignores case and skips inactive labels, so an inactive label of the same name
        // leads to a new label being created.
        var existing = catalog.GetLabels(LabelKind.ActivityType, includeInactive: false)
            .FirstOrDefault(l => l.Name.Equals(candidate.LabelName, StringComparison.OrdinalIgnoreCase));
        return existing?.LabelId ?? catalog.CreateActivityTypeLabel(candidate.LabelName).LabelId;
    }

    /// <summary>
    /// Each source is stored as a JSON array element of the form {type, weight, explanation}.
    /// </summary>
    private static string SourcesJson(SuggestionCandidate candidate) => JsonSerializer.Serialize(
        candidate.Sources.Select(s => new { type = s.Type, weight = s.Weight, explanation = s.Explanation }));

    /// <summary>Each segment's assigned labels, keyed by segment id.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<SegmentLabelDto>> GetLabelsFor(IEnumerable<Guid> segmentIds) =>
        assignments.GetAssignmentsForSegments(segmentIds)
            .ToDictionary(kv => kv.Key, kv => (IReadOnlyList<SegmentLabelDto>)kv.Value
                .Select(e => new SegmentLabelDto(
                    e.Assignment.AssignmentId, e.Label.LabelId, e.Label.Kind, e.Label.Name,
                    e.Assignment.Provenance))
                .ToList());

    public void AssignManual(Guid segmentId, string labelId) =>
        assignments.Assign(segmentId, labelId, provenance: "manual", 1.0);

    /// <summary>Manually labels every segment on the day matching the predicate — a rule-shaped or
    /// app/domain bulk act.</summary>
    public int AssignBulk(DateOnly day, RulePredicate predicate, string labelId)
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
        var matching = segments.GetSegmentsForDay(day, offset).Where(predicate.Matches).ToList();
        foreach (var segment in matching)
        {
            // Unlike AcceptGroup, no confidence is passed here, so Assign's default applies.
            assignments.Assign(segment.SegmentId, labelId, "manual_bulk");
        }

        return matching.Count;
    }

    /// <summary>Create the rule and, optionally, apply it to recent history.</summary>
    public (ClassificationRule Rule, int Affected) CreateRule(
        string name, RulePredicate predicate, string labelId, bool applyToHistory)
    {
        // New rules are always enabled at priority 100. The scope string records whether history
        // was requested.
        var rule = rules.CreateRule(name, predicate, labelId,
            applyToHistory ? "all_historical" : "future_only", 100, true);
        // "History" means the 10,000 most recent segments, and only the new rule is evaluated, not
        // the whole rule set.
        var affected = applyToHistory ? ApplyRules(segments.GetRecentSegments(10_000), [rule]) : 0;
        return (rule, affected);
    }

    /// <summary>Re-evaluates the day's segments against current rules. Returns how many had a rule
    /// match applied.</summary>
    public int ApplyRulesToDay(DateOnly day)
    {
        var ruleSet = rules.GetRules(enabledOnly: true);
        // With no enabled rules, this returns before loading the day's segments.
        if (ruleSet.Count == 0)
        {
            return 0;
        }

        var offset = TimeZoneInfo.Local.GetUtcOffset(day.ToDateTime(TimeOnly.MinValue));
        return ApplyRules(segments.GetSegmentsForDay(day, offset), ruleSet);
    }

    private int ApplyRules(IReadOnlyList<ActivitySegment> candidates, IReadOnlyList<ClassificationRule> ruleSet)
    {
        var applied = 0;
        var batch = RuleEngine.EvaluateBulk(candidates, ruleSet);
        foreach (var evaluated in batch)
        {
            if (evaluated.Match is null)
            {
                continue;
            }

            var existing = assignments.GetEffectiveAssignments(evaluated.SegmentId)
                .Select(e => e.Assignment).ToList();
            // The resolver decides whether a match overrides existing assignments. A label missing
            // from the catalog is treated as an activity type.
            var decision = SuggestionResolver.Resolve(
                evaluated.Match, existing, labelId => catalog.GetLabel(labelId)?.Kind ?? LabelKind.ActivityType);
            if (decision.Action == SuggestionAction.Apply)
            {
                assignments.Assign(evaluated.SegmentId, evaluated.Match.TargetLabelId, evaluated.Match.Provenance);
                // The count covers only applied matches; matches the resolver declines are not
                // counted.
                applied++;
            }
        }

        return applied;
    }
}
