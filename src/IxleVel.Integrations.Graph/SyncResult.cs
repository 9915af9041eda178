namespace IxleVel.Integrations.Graph;

/// <summary>
/// What one sync run did, for the log and the console: how much was
/// looked at and how much actually changed. An enrichment that found
/// nothing to improve does not count as enriched, so the two numbers
/// together say whether the run was worth doing.
/// </summary>
public sealed record SyncResult(
    int MessagesSeen,
    int EventsSeen,
    int SegmentsEnriched);
