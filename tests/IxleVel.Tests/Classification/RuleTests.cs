using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.Classification;

namespace IxleVel.Tests.Classification;

public class RuleTests
{
    /// <summary>
    /// Shared with SuggestionTests. The family is taken from ApplicationFamilies.ForProcess, so
    /// family predicates see what that mapping gives.
    /// </summary>
    internal static ActivitySegment Segment(
        string process, string? title = null, string? domain = null, string? resource = null, int seconds = 60) => new()
    {
        SegmentId = Guid.NewGuid(),
        Kind = SegmentKind.Active,
        ActiveSeconds = seconds,
        Context = new ForegroundContext
        {
            ProcessName = process,
            ApplicationFamily = ApplicationFamilies.ForProcess(process),
            WindowTitle = title,
            Domain = domain,
            ResourceName = resource,
        },
    };

    [Fact]
    public void The_first_enabled_rule_by_priority_labels_what_it_matches()
    {
        // The contracts rule (priority 100) beats "Any Word" (200), so a lower number wins; r3 has
        // the best priority but is disabled.
        ClassificationRule[] rules =
        [
            new("r3", "Disabled", new RulePredicate(ProcessPattern: "winword*"), "off", "future_only", 1, false),
            new("r2", "Any Word", new RulePredicate(ProcessPattern: "winword*"), "drafting", "future_only", 200, true),
            new("r1", "Contracts", new RulePredicate(TitlePattern: "*contract*"), "contracts", "future_only", 100, true),
        ];

        var matches = RuleEngine.EvaluateBulk(
            [Segment("WINWORD.EXE", "Contract v3.docx - Word"), Segment("WINWORD.EXE", "Notes - Word"), Segment("chrome")],
            rules);

        // The segment matching no rule still yields an entry, with a null match, so results stay
        // in input order.
        Assert.Equal(["contracts", "drafting", null], matches.Select(m => m.Match?.TargetLabelId));
    }

    [Fact]
    public void A_rule_never_overrides_a_manual_label_of_the_same_kind()
    {
        var match = RuleEngine.Evaluate(
            Segment("code"), [new("r1", "IDE", new RulePredicate(ApplicationFamily: "ide"), "dev", "future_only", 100, true)])!;
        // Only "acme" is a client label; every other id, including the rule's target "dev", is an
        // activity type.
        LabelKind KindOf(string labelId) => labelId == "acme" ? LabelKind.Client : LabelKind.ActivityType;

        Assert.Equal(SuggestionAction.Suppressed,
            SuggestionResolver.Resolve(match, [new("a1", "review", "manual")], KindOf).Action);
        // The manual label here is a client, another kind, and the local_model label is not
        // manual, so neither blocks the rule.
        Assert.Equal(SuggestionAction.Apply,
            SuggestionResolver.Resolve(match, [new("a1", "acme", "manual"), new("a2", "old", "local_model")], KindOf).Action);
    }
}
