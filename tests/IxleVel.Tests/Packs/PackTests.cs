using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;
using IxleVel.Packs.Legal;

namespace IxleVel.Tests.Packs;

public class PackTests
{
    private static readonly DateTimeOffset Nine = new(2025, 1, 6, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Duration is in seconds: minutes 0 to 10 give 600.
    /// </summary>
    private static ReconstructionInput Input(int fromMinute, int toMinute, string matter, string? activity) =>
        new(Guid.NewGuid(), Nine.AddMinutes(fromMinute), Nine.AddMinutes(toMinute),
            (toMinute - fromMinute) * 60, matter, activity, "word_processor");

    [Fact]
    public void A_run_merges_into_tenth_hour_units_and_a_gap_is_reported()
    {
        var result = BillableTimeReconstructor.Reconstruct(
        [
            Input(0, 10, "ABC-2024-0042", "document_drafting"),
            Input(12, 20, "ABC-2024-0042", "document_drafting"),
            Input(40, 45, "48213", "legal_research"),
            // An unlabelled input bills nothing.
            Input(46, 50, "48213", null),
        ]);

        // The inputs at 0–10 and 12–20 share matter and activity, so they merge. Their 18 minutes
        // make 3 six-minute units. The 5-minute and 4-minute inputs each round up to 1 unit.
        Assert.Equal([(3, 0.3, 2), (1, 0.1, 1), (1, 0.1, 1)], result.Entries.Select(e => (e.Units, e.Hours, e.SegmentIds.Count)));
        Assert.Equal(("unknown", "Unknown", false), (result.Entries[2].ActivityType, result.Entries[2].Narrative, result.Entries[2].Billable));
        // Only the hole from 20 to 40 is reported. The 2-minute and 1-minute breaks are not.
        var gap = Assert.Single(result.Gaps);
        Assert.Equal((Nine.AddMinutes(20), 20), (gap.Start, gap.Minutes));

        // Time inside a longer entry is no gap.
        Assert.Empty(BillableTimeReconstructor.Reconstruct(
            [Input(0, 180, "48213", "meeting"), Input(30, 40, "ABC-2024-0042", "email"), Input(120, 130, "ABC-2024-0042", "email")]).Gaps);
    }

    [Theory]
    [InlineData("https://acme.kaseya.com/bms/servicedesk/tickets/48213", "Notes", null, "48213")]
    [InlineData(null, "Budget 2024-05 - Ticket #48213 - Chrome", "INC0012345", "48213")]
    [InlineData(null, "Document1 - Word", "ABC-2024-0042 Lease.docx", "ABC-2024-0042")]
    [InlineData(null, "Inbox - Outlook", null, null)]
    [InlineData(null, "Reference manual - Word", null, null)]
    [InlineData(null, "Case Smith v Jones - Word", null, null)]
    [InlineData(null, "Ticket-4821 - Chrome", null, "4821")]
    public void The_matter_comes_from_the_url_then_the_title_then_the_resource(
        string? url, string title, string? resource, string? matter)
    {
        var segment = new ActivitySegment
        {
            Context = new ForegroundContext
            {
                ProcessName = "chrome", NormalisedUrl = url, WindowTitle = title, ResourceName = resource,
            },
        };

        Assert.Equal(matter, new MatterResolver().Resolve(segment));
    }

    [Fact]
    public void A_packs_rules_are_seeded_once_even_after_one_is_deleted()
    {
        var folder = Path.Combine(Path.GetTempPath(), "ixlevel-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Declared inside try, so the database is disposed before finally deletes its folder.
            using var db = new LocalDatabase(Path.Combine(folder, "ixlevel.db"));
            var catalog = new LabelCatalogRepository(db);
            var rules = new RuleRepository(db);

            new LegalPack().Seed(catalog, rules);
            rules.DeleteRule(rules.GetRules()[0].RuleId);
            new LegalPack().Seed(catalog, rules);

            // The second Seed neither restores the deleted rule nor adds copies of the rest.
            Assert.Equal(11, rules.GetRules(enabledOnly: true).Count(r => r.Name.StartsWith("Legal: ")));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
