namespace IxleVel.Integrations.Graph;

/// <summary>
/// A single suggested correction to one activity segment's context, as
/// produced by the correlators and consumed by
/// <see cref="SegmentRepository.EnrichSegmentContext"/>.
/// </summary>
public sealed record Enrichment(
    Guid SegmentId,
    string? Domain,
    string? ResourceName,
    string Source,
    double Confidence);
