using System.Text.RegularExpressions;
using IxleVel.Agent.Core.Browser;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Classification;

/// <summary>
/// Groups unlabelled segments by what it looks like the person was working on, so the review
/// inbox labels a whole group at once, and suggests labels for each group.
///
/// A group is one site (the domain, else the site a browser title names), else one open
/// resource, else one part of a program, else one program — and one work item: two sites,
/// two resources or two matters never share a group. A site whose split the person asked for
/// comes back as one group per page.
/// </summary>
public static class SegmentGrouper
{
    private static readonly string[] TitleSeparators = [" - ", " — ", " | "];

    // Unread and notification counters such as "(3)", which change while the page stays the same.
    private static readonly Regex Counter = new(@"\(\d+\)", RegexOptions.Compiled);

    public static IEnumerable<SegmentGroup> Group(
        IReadOnlyList<ActivitySegment> segments,
        Func<ActivitySegment, string?> workItemOf,
        IReadOnlySet<string> splitKeys)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(workItemOf);
        ArgumentNullException.ThrowIfNull(splitKeys);

        var groups = new List<SegmentGroup>();
        foreach (var site in segments
                     .Select(s => (Segment: s, WorkItem: workItemOf(s)))
                     .GroupBy(x => KeyFor(x.Segment.Context, x.WorkItem), StringComparer.Ordinal))
        {
            var first = site.First();
            var name = DisplayNameOf(first.Segment.Context, first.WorkItem);
            var pages = site
                .Select(x => x.Segment)
                .GroupBy(PageOf, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (splitKeys.Contains(site.Key))
            {
                groups.AddRange(pages.Select(page => NewGroup(
                    $"{site.Key}|page:{page.Key.ToLowerInvariant()}",
                    page.Key.Length == 0 ? name : $"{page.Key} — {name}",
                    page.ToList(),
                    site.Key,
                    distinctPages: 1)));
            }
            else
            {
                groups.Add(NewGroup(site.Key, name, site.Select(x => x.Segment).ToList(), site.Key, pages.Count));
            }
        }

        // The busiest first, so the groups worth labelling come before the cut.
        return groups
            .OrderByDescending(g => g.TotalActiveSeconds)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The group's suggestions: every segment goes through <see cref="SuggestionEngine.Suggest"/>
    /// with its own work item and shared-model candidates, and a label's confidence for the group
    /// is its confidence per segment weighted by active time, so a label that fits only a corner
    /// of the group ranks low. The explanations are those of the segment it fitted best.
    /// </summary>
    public static IReadOnlyList<SuggestionCandidate> GroupSuggestions(
        SegmentGroup group,
        IReadOnlyList<ClassificationRule> rules,
        IReadOnlyList<LabelledExample> history,
        Func<string, (LabelKind Kind, string Name)?> labelLookup,
        Func<ActivitySegment, IReadOnlyList<SharedModelCandidate>>? sharedModelProvider,
        Func<ActivitySegment, string?> workItemOf,
        IReadOnlyList<DismissedSuggestion> dismissals)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(workItemOf);

        double total = group.Segments.Sum(s => Math.Max(s.ActiveSeconds, 1));
        var merged = new Dictionary<(string?, LabelKind, string), (double Confidence, SuggestionCandidate Best)>();
        foreach (var segment in group.Segments)
        {
            var suggestions = SuggestionEngine.Suggest(
                segment,
                rules,
                history,
                labelLookup,
                sharedModelProvider?.Invoke(segment),
                workItemOf(segment),
                dismissals);

            var share = Math.Max(segment.ActiveSeconds, 1) / total;
            foreach (var candidate in suggestions.Candidates)
            {
                // Labels with an id are the same label by id, the others by kind and name.
                var key = (candidate.LabelId, candidate.Kind, candidate.LabelId is null ? candidate.LabelName : "");
                merged.TryGetValue(key, out var seen);
                merged[key] = (
                    seen.Confidence + candidate.Confidence * share,
                    seen.Best is null || candidate.Confidence > seen.Best.Confidence ? candidate : seen.Best);
            }
        }

        return merged.Values
            .Select(m => m.Best with { Confidence = m.Confidence })
            .Where(candidate => candidate.Confidence >= SuggestionEngine.MinConfidence)
            .OrderByDescending(candidate => candidate.Confidence)
            .ThenBy(candidate => candidate.LabelName, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.LabelId, StringComparer.Ordinal)
            .Take(SuggestionEngine.MaxCandidates)
            .ToList();
    }

    /// <summary>
    /// The context a segment's work belongs to: the review group it joins, and the key its labels
    /// and dismissals are recorded under. It is the site (the domain, else the site a browser
    /// title names), else the open resource, else the program's <see cref="TitleStem"/>, else the
    /// program alone, joined to the work item where there is one.
    /// </summary>
    public static string KeyFor(
        string? domain, string? resourceName, string? processName, string? windowTitle, string? workItem)
    {
        var process = SuggestionEngine.Normalise(processName) ?? "";
        var place = SuggestionEngine.Normalise(domain) is { } site
            ? $"domain:{site}"
            : SuggestionEngine.Normalise(BrowserWindowTitle.Parse(windowTitle)?.Site) is { } named
                ? $"site:{named}"
                : SuggestionEngine.Normalise(resourceName) is { } resource
                    ? $"resource:{process}|{resource}"
                    : SuggestionEngine.Normalise(TitleStem(windowTitle)) is { } stem
                        ? $"title:{process}|{stem}"
                        : $"process:{process}";

        return SuggestionEngine.Normalise(workItem) is { } item ? $"{place}#{item}" : place;
    }

    /// <summary>
    /// The part of a window title that names what is open in the program (the document, view or
    /// page) without the program's or browser's own name, unread counters or unsaved-changes
    /// marks: "● Brief v3.docx - Word" and "Brief v3.docx - Word" share the stem "Brief v3.docx".
    /// Empty for a missing title.
    /// </summary>
    public static string TitleStem(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "";
        }

        var stem = BrowserWindowTitle.Clean(title.Trim());
        foreach (var separator in TitleSeparators)
        {
            var at = stem.IndexOf(separator, StringComparison.Ordinal);
            if (at > 0)
            {
                stem = stem[..at];
            }
        }

        stem = Counter.Replace(stem, " ");
        return string.Join(' ', stem.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim('*', '●', ' ');
    }

    private static string KeyFor(ForegroundContext? context, string? workItem) =>
        KeyFor(context?.Domain, context?.ResourceName, context?.ProcessName, context?.WindowTitle, workItem);

    /// <summary>A page of a site: its title stem, else the resource it has open.</summary>
    private static string PageOf(ActivitySegment segment) =>
        TitleStem(segment.Context?.WindowTitle) is { Length: > 0 } stem
            ? stem
            : segment.Context?.ResourceName?.Trim() ?? "";

    private static string DisplayNameOf(ForegroundContext? context, string? workItem)
    {
        var name = new[]
            {
                context?.Domain,
                BrowserWindowTitle.Parse(context?.WindowTitle)?.Site,
                context?.ResourceName,
                TitleStem(context?.WindowTitle),
                context?.ProcessName,
            }
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "Unknown application";

        return string.IsNullOrWhiteSpace(workItem) ? name : $"{name} ({workItem.Trim()})";
    }

    private static SegmentGroup NewGroup(
        string key, string displayName, IReadOnlyList<ActivitySegment> segments, string siteKey, int distinctPages)
    {
        var context = segments[0].Context;
        return new SegmentGroup(
            key,
            displayName,
            context?.ProcessName ?? "",
            context?.ApplicationFamily,
            segments,
            segments.Sum(s => s.ActiveSeconds),
            siteKey,
            distinctPages);
    }
}
