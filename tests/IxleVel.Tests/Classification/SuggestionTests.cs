using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.Classification;
using static IxleVel.Tests.Classification.RuleTests;

namespace IxleVel.Tests.Classification;

public class SuggestionTests
{
    private static readonly DateTimeOffset Then = new(2025, 1, 6, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Examples share a base time, so minute offsets order them against dismissals; the helper's
    /// examples sit at 0 and 5 minutes.
    /// </summary>
    private static LabelledExample Example(string labelId, string domain, int minutes) =>
        new("", domain, "chrome", "browser", labelId, LabelKind.Client, labelId, "manual", Then.AddMinutes(minutes));

    /// <summary>
    /// Every label id resolves, as an activity type named after itself.
    /// </summary>
    private static (LabelKind, string)? Lookup(string id) => (LabelKind.ActivityType, id);

    private static IReadOnlyList<SuggestionCandidate> Suggest(
        IReadOnlyList<ClassificationRule> rules, IReadOnlyList<DismissedSuggestion> dismissals)
    {
        // One chrome segment on westlaw.com, with no work items and no split sites, gives exactly
        // one group.
        var group = SegmentGrouper.Group([Segment("chrome", domain: "westlaw.com")], _ => null, new HashSet<string>()).Single();
        return SegmentGrouper.GroupSuggestions(
            group, rules, [Example("acme", "westlaw.com", 0), Example("acme", "westlaw.com", 5)],
            Lookup, null, _ => null, dismissals);
    }

    [Fact]
    public void A_copied_example_has_its_own_context_and_equal_examples_are_equal()
    {
        var example = Example("acme", "westlaw.com", 0);
        Assert.Equal("domain:westlaw.com", example.ContextKey);

        // A work item extends the context key after "#", and a with-copy recomputes the key
        // instead of keeping the original's.
        Assert.Equal("domain:westlaw.com#48213", (example with { WorkItem = "48213" }).ContextKey);
        // Record equality: examples built from the same values compare equal.
        Assert.Equal(Example("acme", "westlaw.com", 0), example);
    }

    [Fact]
    public void A_rule_ranks_before_history_and_history_before_nothing()
    {
        Assert.Equal("acme", Suggest([], []).First().LabelId);

        var ruled = Suggest([new("r1", "Research", new RulePredicate(DomainPattern: "*westlaw.com"), "research", "future_only", 100, true)], []);
        // The rule's target comes before the label taken from history.
        Assert.Equal(["research", "acme"], ruled.Select(c => c.LabelId));
    }

    [Fact]
    public void A_dismissal_in_the_same_context_halves_the_label_until_it_is_confirmed_again()
    {
        // The dismissals below must use the same context key as the group, or they would not
        // apply.
        var key = SegmentGrouper.KeyFor("westlaw.com", null, "chrome", null, null);
        var before = Suggest([], []).Single(c => c.LabelId == "acme").Confidence;

        // The dismissal at 10 minutes is later than the last confirming example at 5, so it halves
        // the confidence.
        var after = Suggest([], [new(key, "acme", "acme", LabelKind.Client, Then.AddMinutes(10))]).Single(c => c.LabelId == "acme");
        // This dismissal at 1 minute predates the confirmation at 5, so it has no effect.
        var older = Suggest([], [new(key, "acme", "acme", LabelKind.Client, Then.AddMinutes(1))]).Single(c => c.LabelId == "acme");

        Assert.Equal(before / 2, after.Confidence, 6);
        Assert.Contains(after.Sources, s => s.Type == "dismissed");
        Assert.Equal(before, older.Confidence, 6);
    }

    [Fact]
    public void Groups_never_mix_sites_resources_or_work_items_and_a_split_site_comes_back_by_page()
    {
        ActivitySegment[] segments =
        [
            Segment("chrome", "PR #12 - GitHub - Google Chrome", "github.com", seconds: 300),
            Segment("chrome", "Issues (3) - GitHub - Google Chrome", "github.com"),
            Segment("chrome", "Merge requests - GitLab - Google Chrome", "gitlab.com"),
            Segment("WINWORD.EXE", "Brief.docx - Word", resource: "Brief.docx"),
            Segment("WINWORD.EXE", "Lease.docx - Word", resource: "Lease.docx"),
            Segment("WINWORD.EXE", "Brief.docx - Word", resource: "Brief.docx"),
        ];
        // Only the second Brief.docx segment carries a work item, so it must not join the first.
        Func<ActivitySegment, string?> workItem = s => s == segments[5] ? "12345" : null;

        var groups = SegmentGrouper.Group(segments, workItem, new HashSet<string>()).ToList();

        // github.com, gitlab.com, Brief.docx, Lease.docx, and Brief.docx with work item 12345 make
        // five groups.
        Assert.Equal(5, groups.Count);
        var github = groups[0];
        // Both github pages merge into one site group: 300 + 60 = 360 s over two distinct titles,
        // the busiest group first.
        Assert.Equal((2, 2, "github.com", 360), (github.Segments.Count, github.DistinctPages, github.DisplayName, github.TotalActiveSeconds));
        Assert.All(groups, g => Assert.Single(g.Segments.Select(s => (s.Context!.Domain, s.Context.ResourceName, workItem(s))).Distinct()));

        // Naming a site key splits that site into one group per page, so five groups become six.
        var split = SegmentGrouper.Group(segments, workItem, new HashSet<string> { github.SiteKey }).ToList();
        Assert.Equal(6, split.Count);
        Assert.All(split.Where(g => g.SiteKey == github.SiteKey), g => Assert.True(g.IsPage && g.Segments.Count == 1));
    }

    /// <summary>
    /// Change markers, counts such as "(3)" and the parts after " - " are dropped, so a document
    /// keeps one stem while its title changes.
    /// </summary>
    [Theory]
    [InlineData("● Brief v3.docx - Word", "Brief v3.docx")]
    [InlineData("*Untitled - Notepad", "Untitled")]
    [InlineData("Inbox (3) - jane@firm.com - Outlook", "Inbox")]
    public void A_title_stem_drops_the_program_and_what_changes_while_the_document_stays(string title, string stem) =>
        Assert.Equal(stem, SegmentGrouper.TitleStem(title));
}
