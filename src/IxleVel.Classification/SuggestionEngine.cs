using IxleVel.Agent.Core.Browser;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Classification;

/// <summary>
/// Turns an activity segment, plus what the engine already knows about this
/// person, into ranked, explained label suggestions.
///
/// Evidence comes from the person's own rules, from labels they gave earlier to
/// the same work item, resource, site, program title or application, from
/// interaction patterns and from shared models. Independent sources combine, but
/// no combination reaches certainty, and a suggestion the person turned down in
/// the same context ranks lower unless they have confirmed it since.
///
/// The engine is pure and deterministic: same inputs, same ranking.
/// </summary>
public static class SuggestionEngine
{
    // --- Weights ----

    /// <summary>A user-authored rule: what the person says always wins.</summary>
    internal const double UserRuleWeight = 0.90;

    /// <summary>A shipped rule: a person-made correction wins.</summary>
    internal const double DefaultRuleWeight = 0.50;

    internal const int DefaultRulePriorityThreshold = 200;

    /// <summary>A person revisiting the same resource and labelling it the same way.</summary>
    internal const double ResourceHistoryMaxWeight = 0.85;

    /// <summary>The same activity on the same site: a site is less specific than a
    /// work item, so it never outweighs one.</summary>
    internal const double DomainHistoryMaxWeight = 0.75;

    /// <summary>How strongly an interaction pattern implies an activity type that was
    /// never tagged: on their own the suggestion stays modest.</summary>
    internal const double InteractionPatternWeight = 0.40;

    /// <summary>How many segments a label must recur across before a pattern is believed.</summary>
    internal const int MinHistoryEntries = 2;

    /// <summary>A person revisiting the same work item and labelling it the same way.
    /// The strongest recurring evidence there is.</summary>
    internal const double WorkItemHistoryMaxWeight = 0.90;

    /// <summary>The same part of a program, as labelled before.</summary>
    internal const double TitleHistoryMaxWeight = 0.80;

    /// <summary>The same kind of application across documents of one matter.</summary>
    internal const double AppHistoryMaxWeight = 0.55;

    /// <summary>How many segments of one application a label must recur across
    /// before it becomes evidence at all.</summary>
    internal const int MinAppHistoryEntries = 3;

    /// <summary>How much a recorded dismissal weakens a label in its own context.</summary>
    internal const double DismissalFactor = 0.5;

    /// <summary>
    /// The most confidence a suggestion can earn, so a ranking is never committed.
    /// The person is the last word: a suggestion is always one keystroke away from
    /// being contradicted.
    /// </summary>
    internal const double ConfidenceCap = 0.95;

    /// <summary>Below this, too little evidence backs a name for showing it.</summary>
    internal const double MinConfidence = 0.20;

    /// <summary>How many alternatives to offer — one headline act and two fallbacks.</summary>
    internal const int MaxCandidates = 3;

    public static SegmentSuggestions Suggest(
        ActivitySegment segment,
        IReadOnlyList<ClassificationRule> rules,
        IReadOnlyList<LabelledExample> history,
        Func<string, (LabelKind Kind, string Name)?> labelLookup,
        IReadOnlyList<SharedModelCandidate>? sharedModelCandidates = null,
        string? workItem = null,
        IReadOnlyList<DismissedSuggestion>? dismissals = null)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(labelLookup);

        var accumulator = new List<PendingCandidate>();
        var context = segment.Context;
        var covered = new HashSet<LabelKind>();

        // THE PERSON'S OWN RULES RUN BEFORE HISTORY AND EVERYTHING ELSE. A supervised
        // rule is the person saying exactly what they call this kind of work.
        AddRuleSources(segment, rules, labelLookup, accumulator);

        AddHistorySources(
            Normalise(workItem),
            workItem,
            history,
            e => e.Keys.WorkItem,
            minEntries: 1,                          // a single labelling of one work
            sourceType: "work_item_history",        // item already brings its label
            WorkItemHistoryMaxWeight,
            (item, label, n, m) => $"You labelled {item} as {label} {n} of {m} times.",
            accumulator,
            covered);

        AddHistorySources(
            Normalise(context?.ResourceName),
            context?.ResourceName,
            history,
            e => e.Keys.Resource,
            minEntries: MinHistoryEntries,          // one labelling is not yet a habit
            sourceType: "resource_history",
            ResourceHistoryMaxWeight,
            (resource, label, n, m) => $"You labelled '{resource}' as {label} {n} of {m} times.",
            accumulator,
            covered);

        AddHistorySources(
            Normalise(context?.Domain),
            context?.Domain,
            history,
            e => e.Keys.Domain,
            minEntries: MinHistoryEntries,          // same habit, on a site
            sourceType: "domain_history",
            DomainHistoryMaxWeight,
            (domain, label, n, m) => $"You labelled activity on '{domain}' as {label} {n} of {m} times.",
            accumulator,
            covered);

        // THE PROGRAM'S TITLE SUGGESTS BEFORE THE APPLICATION, where no domain is
        // known: the title is what varies inside an application, so it tells which
        // kind of work this moment is. It only fills kinds the finer levels left open.
        if (context?.WindowTitle is { } windowTitle
            && !string.IsNullOrWhiteSpace(windowTitle)
            && Normalise(context.Domain) is null)
        {
            AddHistorySources(
                ProgramTitleKey(context.ProcessName, windowTitle),
                SegmentGrouper.TitleStem(windowTitle),
                history,
                e => e.Keys.ProgramTitle,
                minEntries: MinHistoryEntries,
                sourceType: "title_history",
                TitleHistoryMaxWeight,
                (stem, label, n, m) => $"You labelled '{stem}' in {context.ProcessName} as {label} {n} of {m} times.",
                accumulator,
                covered,
                onlyUncovered: true);

            // A browser title names the site the page belongs to; its own history
            // comes before the application's.
            var parts = BrowserWindowTitle.Parse(windowTitle);
            if (parts is not null)
            {
                AddHistorySources(
                    Normalise(parts.Site),
                    parts.Site,
                    history,
                    e => e.Keys.Site,
                    minEntries: MinHistoryEntries,
                    sourceType: "site_history",
                    DomainHistoryMaxWeight,
                    (name, label, n, m) => $"You labelled pages of {name} as {label} {n} of {m} times.",
                    accumulator,
                    covered,
                    onlyUncovered: true);
            }
        }

        // APPLICATION HISTORY last, and only for kinds the finer levels had nothing
        // to say about. A browser is exempt: the surface is a site, not a document.
        if (context is not null
            && Normalise(context.Domain) is null
            && context.ApplicationFamily != "browser")
        {
            AddHistorySources(
                Normalise(context.ProcessName),
                context.ProcessName,
                history,
                e => e.Keys.Process,
                minEntries: MinAppHistoryEntries,
                sourceType: "app_history",
                AppHistoryMaxWeight,
                (process, label, n, m) => $"You labelled time in {process} as {label} {n} of {m} times.",
                accumulator,
                covered,
                onlyUncovered: true);
        }

        AddHeuristicSource(segment, accumulator);

        AddSharedModelSources(sharedModelCandidates, accumulator);

        // Dismissals are recorded against the segment's context key, so the same key
        // decides which of them apply here.
        var contextKey = context is null
            ? null
            : SegmentGrouper.KeyFor(
                context.Domain,
                context.ResourceName,
                context.ProcessName,
                context.WindowTitle,
                workItem);
        var candidates = accumulator
            .Select(p => Penalise(p, contextKey, history, dismissals))
            .Select(p => new SuggestionCandidate(
                p.Pending.LabelId,
                p.Pending.LabelName,
                p.Pending.Kind,
                CombineWeights(p.Pending.Sources) * p.PenaltyFactor,
                p.Pending.Sources))
            .Where(candidate => candidate.Confidence >= MinConfidence)
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.LabelName, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.LabelId, StringComparer.Ordinal)
            .Take(MaxCandidates)
            .ToList();

        return new SegmentSuggestions(segment.SegmentId, candidates);
    }

    /// <summary>
    /// Combines independent sources. Each one is a weak-to-moderate, independent
    /// indicator; the engine never commits a ranking on one source, so no single
    /// source is allowed to reach certainty.
    /// </summary>
    internal static double CombineWeights(IReadOnlyList<SuggestionSource> sources)
    {
        var stillUnsure = 1.0;
        foreach (var source in sources)
        {
            stillUnsure *= 1.0 - source.Weight;
        }
        return Math.Min(1.0 - stillUnsure, ConfidenceCap);
    }

    private static void AddRuleSources(
        ActivitySegment segment,
        IReadOnlyList<ClassificationRule> rules,
        Func<string, (LabelKind Kind, string Name)?> labelLookup,
        List<PendingCandidate> accumulator)
    {
        foreach (var rule in rules
                     .Where(r => r.Enabled && r.Predicate.IsValid)
                     .OrderBy(r => r.Priority)
                     .ThenBy(r => r.RuleId, StringComparer.Ordinal))
        {
            if (!rule.Predicate.Matches(segment))
            {
                continue;
            }

            var label = labelLookup(rule.TargetLabelId);
            if (label is null)
            {
                continue;
            }

            var fromUser = rule.Priority < DefaultRulePriorityThreshold;
            var source = new SuggestionSource(
                fromUser ? "user_rule" : "default_rule",
                fromUser ? UserRuleWeight : DefaultRuleWeight,
                RuleEngine.BuildExplanation(rule));
            Add(accumulator, rule.TargetLabelId, label.Value.Name, label.Value.Kind, source);
        }
    }

    /// <summary>
    /// Suggests from the person's own past choices of labels. <paramref name="keyOf"/>
    /// selects which key of past segments this level compares, and
    /// <paramref name="onlyUncovered"/> lets a coarser level learn only what a finer
    /// one left behind.
    /// </summary>
    private static void AddHistorySources(
        string? key,
        string? displayValue,
        IReadOnlyList<LabelledExample> history,
        Func<LabelledExample, string?> keyOf,
        int minEntries,
        string sourceType,
        double maxWeight,
        Func<string, string, int, int, string> explain,
        List<PendingCandidate> accumulator,
        HashSet<LabelKind> covered,
        bool onlyUncovered = false)
    {
        if (key is null)
        {
            return;
        }

        var display = (displayValue ?? key).Trim();
        var matching = history
            .Where(e => keyOf(e) == key
                && (!onlyUncovered || !covered.Contains(e.Kind)));

        foreach (var kindGroup in matching.GroupBy(e => e.Kind).OrderBy(g => g.Key))
        {
            var entries = kindGroup.ToList();
            if (entries.Count < minEntries)
            {
                continue;
            }

            covered.Add(kindGroup.Key);
            foreach (var labelGroup in entries
                         .GroupBy(e => e.LabelId, StringComparer.Ordinal)
                         .OrderByDescending(g => g.Count())
                         .ThenBy(g => g.Key, StringComparer.Ordinal))
            {
                var evidence = labelGroup.First();
                var share = (double)labelGroup.Count() / entries.Count;
                var source = new SuggestionSource(
                    sourceType,
                    maxWeight * share,
                    explain(
                        display,
                        evidence.LabelName,
                        labelGroup.Count(),
                        entries.Count));
                Add(accumulator, evidence.LabelId, evidence.LabelName, evidence.Kind, source);
            }
        }
    }

    private static void AddSharedModelSources(
        IReadOnlyList<SharedModelCandidate>? candidates,
        List<PendingCandidate> accumulator)
    {
        if (candidates is null)
        {
            return;
        }

        foreach (var candidate in candidates)
        {
            if (candidate.Weight <= 0)
            {
                continue;
            }

            var source = new SuggestionSource(
                "shared_model",
                candidate.Weight,
                candidate.Explanation);
            Add(accumulator, null, candidate.ActivityTypeName, LabelKind.ActivityType, source);
        }
    }

    private static void AddHeuristicSource(
        ActivitySegment segment,
        List<PendingCandidate> accumulator)
    {
        var suggestion = ActivityTypeHeuristics.Suggest(segment);
        if (suggestion is null)
        {
            return;
        }

        var source = new SuggestionSource(
            "interaction_pattern",
            InteractionPatternWeight,
            suggestion.Explanation);
        Add(accumulator, null, suggestion.ActivityTypeName, LabelKind.ActivityType, source);
    }

    /// <summary>
    /// Folds a source into an existing pending candidate for the same label, or opens
    /// one. Candidates without an id match on kind and name; candidates with an id
    /// match on the id.
    /// </summary>
    private static void Add(
        List<PendingCandidate> accumulator,
        string? labelId,
        string labelName,
        LabelKind kind,
        SuggestionSource source)
    {
        foreach (var pending in accumulator)
        {
            if (pending.Matches(labelId, labelName, kind))
            {
                pending.Sources.Add(source);
                return;
            }
        }

        accumulator.Add(new PendingCandidate(labelId, labelName, kind, [source]));
    }

    /// <summary>
    /// A program and the part of its title that differs between its documents —
    /// the lowercased process joined to <see cref="SegmentGrouper.TitleStem"/> —
    /// or null where either half is missing: a program with no title has no
    /// part, and a null key matches nothing on either side.
    /// </summary>
    internal static string? ProgramTitleKey(string? process, string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }
        var processKey = Normalise(process);
        return processKey is null
            ? null
            : $"{processKey}|{SegmentGrouper.TitleStem(title)}";
    }

    /// <summary>
    /// Pushes a candidate down for every time this person was shown this exact
    /// suggestion in this exact context and declined it — provided they have since
    /// made no confirmation to reinstate it.
    ///
    /// The dismissal line is "later than the last confirmation" where a confirmation
    /// exists: recent confirmation outweighs an old dismissal. Where none exists,
    /// every recorded dismissal counts.
    /// </summary>
    private static (PendingCandidate Pending, double PenaltyFactor) Penalise(
        PendingCandidate pending,
        string? contextKey,
        IReadOnlyList<LabelledExample> history,
        IReadOnlyList<DismissedSuggestion>? dismissals)
    {
        if (contextKey is null || dismissals is null || dismissals.Count == 0)
        {
            return (pending, 1.0);
        }

        var lastConfirmed = history
            .Where(e => e.ContextKey == contextKey && pending.Matches(e.LabelId, e.LabelName, e.Kind))
            .Select(e => (DateTimeOffset?)e.AssignedAt)
            .Max();

        var count = dismissals.Count(d =>
            d.ContextKey == contextKey
            && pending.Matches(d.LabelId, d.LabelName, d.Kind)
            && (lastConfirmed is null || d.DismissedAt > lastConfirmed));

        if (count == 0)
        {
            return (pending, 1.0);
        }

        pending.Sources.Add(new SuggestionSource(
            "dismissed",
            0.0,
            $"You turned down {pending.LabelName} for this {count} time{(count == 1 ? "" : "s")}, so it ranks lower."));

        return (pending, Math.Pow(DismissalFactor, count));
    }

    internal static string? Normalise(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim().ToLowerInvariant();

    /// <summary>
    /// A candidate under construction. Candidates without an id are equal by
    /// kind and name; otherwise the id decides.
    /// </summary>
    private sealed record PendingCandidate(
        string? LabelId,
        string LabelName,
        LabelKind Kind,
        List<SuggestionSource> Sources)
    {
        public bool Matches(string? labelId, string labelName, LabelKind kind)
            => LabelId is null && labelId is null
                ? Kind == kind && string.Equals(LabelName, labelName, StringComparison.Ordinal)
                : string.Equals(LabelId, labelId, StringComparison.Ordinal);
    }
}

/// <summary>
/// A record that a specific <see cref="SuggestionCandidate"/> (keyed by context + label) was offered and
/// declined, with the time it was dismissed.
/// </summary>
public sealed record DismissedSuggestion(
    string ContextKey,
    string? LabelId,
    string LabelName,
    LabelKind Kind,
    DateTimeOffset DismissedAt);

// ----------------------------------------------------------------------------
// RULE SUGGESTER — "I see you've labelled these the same way".
// ----------------------------------------------------------------------------

/// <summary>
/// A rule suggested from the user's labels: the predicate it matches on, the label it would
/// apply, the counts it was derived from, and an explanation for the user.
/// </summary>
public sealed record RuleSuggestion(
    string Key,
    string Name,
    RulePredicate Predicate,
    string LabelId,
    string LabelName,
    LabelKind Kind,
    int Occasions,
    int Matching,
    int Total,
    string Explanation);

/// <summary>
/// One reason a suggestion scored where it did, with its weight and an explanation the UI can
/// show as-is, so the user sees <em>why</em> a suggestion appeared.
/// </summary>
public sealed record SuggestionSource(string Type, double Weight, string Explanation);
