using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;

namespace IxleVel.Classification;

/// <summary>
/// The outcome of applying the user's classification rules to one segment: which rule decided it,
/// what it decided for, and a plain-language explanation (Agent Guide §6.1.10, §15.6). A rule
/// match is direct user input and carries no confidence score.
/// </summary>
public sealed record RuleMatch(
    string RuleId,
    string TargetLabelId,
    string Provenance,
    string Explanation);

/// <summary>
/// One evaluated segment and its rule outcome: the segment's identifier and the match, or
/// <c>null</c> when no enabled rule matched it.
/// </summary>
public sealed record SegmentRuleMatch(Guid SegmentId, RuleMatch? Match);

/// <summary>
/// Evaluates the user's own classification rules against window and activity segments
/// (Agent Guide §6.1.2, §6.1.10): the first enabled rule whose predicate the segment satisfies
/// decides it, rules are ordered by priority with the rule identifier as a deterministic
/// tiebreak, and an invalid rule is never evaluated. No match at all is a legitimate outcome and
/// proceeds to the next pipeline stage.
/// </summary>
/// <remarks>
/// The decision is deterministic and explainable (Non-Functional Requirements §4): the same
/// segment and the same rules always give the same result, and the explanation names the
/// matching predicate and the rule that supplied it — derived from the predicate itself, since
/// the error vocabulary carries no free text.
/// </remarks>
public static class RuleEngine
{
    /// <summary>
    /// Applies the rules to one segment: the first enabled, valid rule whose predicate the segment
    /// satisfies, in priority order, or <c>null</c> when none matches.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="segment"/> or
    /// <paramref name="rules"/> is <c>null</c>.</exception>
    public static RuleMatch? Evaluate(ActivitySegment segment, IReadOnlyList<ClassificationRule> rules)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(rules);

        foreach (ClassificationRule rule in Order(rules))
        {
            if (rule.Predicate.Matches(segment))
            {
                return ToMatch(rule);
            }
        }

        // Also reached when the list is empty or every rule is disabled or invalid.
        return null;
    }

    /// <summary>
    /// Applies the rules to a batch of segments with the same precedence as
    /// <see cref="Evaluate"/>, producing one outcome per segment in input order (the rules are
    /// ordered once, not per segment).
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="segments"/> or
    /// <paramref name="rules"/> is <c>null</c>.</exception>
    public static IReadOnlyList<SegmentRuleMatch> EvaluateBulk(
        IEnumerable<ActivitySegment> segments, IReadOnlyList<ClassificationRule> rules)
    {
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(rules);

        // Order is lazily evaluated, so it is materialised once here; otherwise the filter and
        // sort would rerun for every segment.
        List<ClassificationRule> ordered = Order(rules).ToList();
        List<SegmentRuleMatch> results = new();

        foreach (ActivitySegment segment in segments)
        {
            // Reset per segment so an earlier segment's match never carries over.
            RuleMatch? match = null;
            foreach (ClassificationRule rule in ordered)
            {
                if (rule.Predicate.Matches(segment))
                {
                    match = ToMatch(rule);
                    // Stop at the first match so the bulk path keeps the same first-wins
                    // precedence as Evaluate.
                    break;
                }
            }

            // A segment with no match still gets an entry with a null match, keeping one result
            // per segment in input order.
            results.Add(new SegmentRuleMatch(segment.SegmentId, match));
        }

        return results;
    }

    /// <summary>Enabled, valid rules in deterministic precedence order: lowest priority value
    /// first, then ascending rule identifier under an ordinal comparison.</summary>
    private static IEnumerable<ClassificationRule> Order(IReadOnlyList<ClassificationRule> rules) =>
        rules.Where(r => r.Enabled && r.Predicate.IsValid)
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.RuleId, StringComparer.Ordinal);

    private static RuleMatch ToMatch(ClassificationRule rule) =>
        new(rule.RuleId, rule.TargetLabelId, "user_rule", BuildExplanation(rule));

    /// <summary>Plain-language account of why a rule decided a segment: the matching predicate
    /// (echoed back from the user's own rule) and the rule's name.</summary>
    internal static string BuildExplanation(ClassificationRule rule)
    {
        RulePredicate predicate = rule.Predicate;
        // One slot for each of the five predicate fields that can contribute a part.
        var parts = new List<string>(capacity: 5);

        if (predicate.TitlePattern is not null)
        {
            parts.Add("window title matches '" + predicate.TitlePattern + "'");
        }

        if (predicate.ProcessPattern is not null)
        {
            parts.Add("application is '" + predicate.ProcessPattern + "'");
        }

        if (predicate.DomainPattern is not null)
        {
            parts.Add("domain matches '" + predicate.DomainPattern + "'");
        }

        if (predicate.UrlPattern is not null)
        {
            parts.Add("URL matches '" + predicate.UrlPattern + "'");
        }

        if (predicate.ApplicationFamily is not null)
        {
            parts.Add("application family is '" + predicate.ApplicationFamily + "'");
        }

        // For example, a title and a process pattern give "window title matches 'a' and
        // application is 'b'".
        string what = string.Join(" and ", parts);
        if (what.Length > 0)
        {
            // The guard keeps an empty string from being indexed when no predicate field is set;
            // the result then begins directly with " (rule '...')." Only the first character is
            // upper-cased, so the echoed patterns keep their case.
            what = char.ToUpperInvariant(what[0]) + what[1..];
        }

        return what + " (rule '" + rule.Name + "').";
    }
}
