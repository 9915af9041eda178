namespace IxleVel.LocalStore;

/// <summary>
/// A resource's feature columns joined to one of its applied labels.
/// </summary>
public sealed record LabelledExampleRow(
    string ResourceName,
    string? Domain,
    string? ProcessName,
    string? ApplicationFamily,
    string LabelId,
    string LabelKindRaw,
    string LabelName,
    string Provenance,
    DateTimeOffset AssignedAt,
    string? WindowTitle = null,
    string? NormalisedUrl = null);
