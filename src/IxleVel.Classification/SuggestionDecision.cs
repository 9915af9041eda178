namespace IxleVel.Classification;

/// <summary>
/// The policy's verdict for one (segment, label) candidate: the action to take and the reasoning.
/// </summary>
public sealed record SuggestionDecision(SuggestionAction Action, string Reason);
