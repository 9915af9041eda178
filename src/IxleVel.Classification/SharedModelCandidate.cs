namespace IxleVel.Classification;

/// <summary>
/// An activity type the shared model predicts for a segment: the type's name, how much weight the
/// prediction carries as a suggestion source, and why, in words the UI can show as-is.
/// </summary>
public sealed record SharedModelCandidate(string ActivityTypeName, double Weight, string Explanation);
