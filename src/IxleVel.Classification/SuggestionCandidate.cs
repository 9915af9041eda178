using IxleVel.Agent.Core.Labelling;

namespace IxleVel.Classification;

/// <summary>
/// A candidate label for a segment before policy is applied: which label, the confidence of the suggestion
/// for it, and the sources behind it.
/// </summary>
public sealed record SuggestionCandidate(
    string? LabelId,
    string LabelName,
    LabelKind Kind,
    double Confidence,
    IReadOnlyList<SuggestionSource> Sources);
