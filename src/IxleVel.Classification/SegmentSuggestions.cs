namespace IxleVel.Classification;

/// <summary>
/// The label candidates suggested for one segment.
/// </summary>
public sealed record SegmentSuggestions(Guid SegmentId, IReadOnlyList<SuggestionCandidate> Candidates);
