using IxleVel.Agent.Core.Labelling;

namespace IxleVel.Classification;

/// <summary>
/// A record that a specific <see cref="Suggestion"/> (keyed by context + label) was offered and
/// declined, with the time it was dismissed.
/// </summary>
public sealed record DismissedSuggestion(
    string ContextKey,
    string LabelId,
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
