using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Tests.AgentCore;

/// <summary>
/// The cases pin the matching rules: a pattern covers the whole field, case is ignored, * stands
/// for any run of characters, every set pattern must match, and a predicate with no pattern never
/// matches.
/// </summary>
public sealed class RulePredicateTests
{
    /// <summary>
    /// One segment serves every case; its URL is left unset, so any URL pattern, even "*", has
    /// nothing to match.
    /// </summary>
    private static readonly ActivitySegment Segment = new()
    {
        Kind = SegmentKind.Active,
        Context = new ForegroundContext
        {
            ProcessName = "WINWORD.EXE", WindowTitle = "Budget 2025.docx - Word",
            Domain = "docs.github.com", ApplicationFamily = "word_processor",
        },
    };

    [Theory]
    [InlineData("winword.exe", null, null, null, null, true)]       // case ignored
    [InlineData("word", null, null, null, null, false)]             // no * = whole field
    [InlineData("*word*", null, null, null, null, true)]
    [InlineData("w*d.exe", null, null, null, null, true)]
    [InlineData(null, "budget*", null, null, null, true)]
    [InlineData("*excel*", "Budget*", null, null, null, false)]     // every set field must match
    [InlineData(null, null, "*.github.com", null, null, true)]
    [InlineData(null, null, "github.com", null, null, false)]
    [InlineData(null, null, null, "*", null, false)]                // a set pattern needs a value
    [InlineData(null, null, null, null, "word_processor", true)]
    [InlineData(null, null, null, null, null, false)]               // no pattern: never matches
    public void MatchesOnlyWhatEverySetPatternCovers(
        string? process, string? title, string? domain, string? url, string? family, bool expected)
    {
        // Arguments go in constructor order: process, title, domain, URL, family.
        Assert.Equal(expected, new RulePredicate(process, title, domain, url, family).Matches(Segment));
    }
}
