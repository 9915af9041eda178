namespace IxleVel.Agent.Core.Labelling;

/// <summary>A user, pack or default rule: segments its predicate matches get its label.</summary>
public sealed record ClassificationRule(
    string RuleId,
    string Name,
    RulePredicate Predicate,
    string TargetLabelId,
    string Scope,
    int Priority,
    bool Enabled);

/// <summary>
/// What a rule matches. Every pattern that is set must match its field of the segment's
/// foreground context; <c>*</c> stands for any text, case is ignored, and a pattern
/// without <c>*</c> must equal the whole field.
/// </summary>
public sealed record RulePredicate(
    string? ProcessPattern = null,
    string? TitlePattern = null,
    string? DomainPattern = null,
    string? UrlPattern = null,
    string? ApplicationFamily = null)
{
    /// <summary>A predicate with no pattern would match everything: it is never evaluated.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ProcessPattern) || !string.IsNullOrWhiteSpace(TitlePattern)
        || !string.IsNullOrWhiteSpace(DomainPattern) || !string.IsNullOrWhiteSpace(UrlPattern)
        || !string.IsNullOrWhiteSpace(ApplicationFamily);

    public bool Matches(Models.ActivitySegment segment)
    {
        if (segment.Context is not { } context || !IsValid) return false;
        return Glob(ProcessPattern, context.ProcessName)
            && Glob(TitlePattern, context.WindowTitle)
            && Glob(DomainPattern, context.Domain)
            && Glob(UrlPattern, context.NormalisedUrl)
            && Glob(ApplicationFamily, context.ApplicationFamily);
    }

    // An unset pattern matches anything; a set one needs a value it covers.
    private static bool Glob(string? pattern, string? value)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        if (value is null) return false;

        int p = 0, v = 0, star = -1, resume = 0;
        while (v < value.Length)
        {
            if (p < pattern.Length && pattern[p] == '*')
            {
                star = p++;
                resume = v;
            }
            else if (p < pattern.Length && char.ToUpperInvariant(pattern[p]) == char.ToUpperInvariant(value[v]))
            {
                p++;
                v++;
            }
            else if (star >= 0)
            {
                p = star + 1;
                v = ++resume;
            }
            else
            {
                return false;
            }
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}
