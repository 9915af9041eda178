/*
 * Declares immutable feature records that serialize to JSON with snake_case property names,
 * grouping time, application, context and interaction signals. Each record and each property
 * carries its own DataClassification label, and a record's label can differ from some of its
 * members' labels, so both levels have to be read. Every property is marked required, so an object
 * initializer must set all of them, nullable ones included.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>
/// The record and all three of its members share the SharedModelEligible label.
/// </summary>
[DataClassification(DataClassification.SharedModelEligible)]
public sealed record TimeFeatures
{
    [JsonPropertyName("day_type")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required DayType DayType { get; init; }

    [JsonPropertyName("time_of_day_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required TimeOfDayBucket TimeOfDayBucket { get; init; }

    [JsonPropertyName("duration_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required DurationBucket DurationBucket { get; init; }
}

/// <summary>
/// The record is labeled CloudAggregate to match Family, while InteractionMode alone is labeled
/// SharedModelEligible.
/// </summary>
[DataClassification(DataClassification.CloudAggregate)]
public sealed record ApplicationFeatures
{
    [JsonPropertyName("family")]
    [DataClassification(DataClassification.CloudAggregate)]
    public required ApplicationFamily Family { get; init; }

    [JsonPropertyName("interaction_mode")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required InteractionMode InteractionMode { get; init; }
}

/// <summary>
/// The record's label follows RouteShapeClass, its only TenantPseudonymous member; the other three
/// members are SharedModelEligible.
/// </summary>
[DataClassification(DataClassification.TenantPseudonymous)]
public sealed record ContextFeatures
{
    [JsonPropertyName("resource_type")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required ResourceType ResourceType { get; init; }

    /// <summary>
    /// FileType is nullable yet required, so an initializer must still assign it, even if only to
    /// null.
    /// </summary>
    [JsonPropertyName("file_type")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required FileType? FileType { get; init; }

    /// <summary>
    /// Nullable yet required, in the same way as FileType.
    /// </summary>
    [JsonPropertyName("route_shape_class")]
    [DataClassification(DataClassification.TenantPseudonymous)]
    public required RouteShapeClass? RouteShapeClass { get; init; }

    [JsonPropertyName("resource_revisit_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required ResourceRevisitBucket ResourceRevisitBucket { get; init; }
}

[DataClassification(DataClassification.SharedModelEligible)]
public sealed record InteractionFeatures
{
    /// <summary>
    /// All five interaction signals use the same IntensityBucket enum, so only the property and
    /// JSON names tell them apart.
    /// </summary>
    [JsonPropertyName("typing_intensity_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required IntensityBucket TypingIntensityBucket { get; init; }

    [JsonPropertyName("correction_ratio_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required IntensityBucket CorrectionRatioBucket { get; init; }

    [JsonPropertyName("click_intensity_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required IntensityBucket ClickIntensityBucket { get; init; }

    [JsonPropertyName("scroll_intensity_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required IntensityBucket ScrollIntensityBucket { get; init; }

    [JsonPropertyName("idle_ratio_bucket")]
    [DataClassification(DataClassification.SharedModelEligible)]
    public required IntensityBucket IdleRatioBucket { get; init; }
}
