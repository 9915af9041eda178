/*
 * Defines the JSON records for stored activity segments, their grouping by hour, and the labels
 * attached to segments, with the snake_case wire keys fixed by JsonPropertyName. A
 * VaultSegmentHour holds a list of VaultSegment values. A VaultLabelSet points to one segment
 * through SegmentId and carries its own labels, while a segment can also hold labels inline. Every
 * record carries the LocalPersonal data classification.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultSegment
{
    [JsonPropertyName("segment_id")]
    public required Guid SegmentId { get; init; }

    [JsonPropertyName("started_at")]
    public required DateTimeOffset StartedAt { get; init; }

    [JsonPropertyName("ended_at")]
    public required DateTimeOffset EndedAt { get; init; }

    /// <summary>
    /// These counts default to 0 when absent, and nothing here ties them to the span between
    /// StartedAt and EndedAt.
    /// </summary>
    [JsonPropertyName("active_seconds")]
    public int ActiveSeconds { get; init; }

    [JsonPropertyName("idle_seconds")]
    public int IdleSeconds { get; init; }

    /// <summary>
    /// System.Text.Json enforces required members, so JSON without this key fails to deserialise.
    /// </summary>
    [JsonPropertyName("process")]
    public required string ProcessName { get; init; }

    [JsonPropertyName("application")]
    public string? ApplicationName { get; init; }

    [JsonPropertyName("family")]
    public string? ApplicationFamily { get; init; }

    [JsonPropertyName("title")]
    public string? WindowTitle { get; init; }

    [JsonPropertyName("domain")]
    public string? Domain { get; init; }

    [JsonPropertyName("url")]
    public string? NormalisedUrl { get; init; }

    [JsonPropertyName("resource")]
    public string? ResourceName { get; init; }

    [JsonPropertyName("context_source")]
    public string? ContextSource { get; init; }

    [JsonPropertyName("context_confidence")]
    public double? ContextConfidence { get; init; }

    [JsonPropertyName("previous_process")]
    public string? PreviousProcessName { get; init; }

    [JsonPropertyName("end_reason")]
    public string? EndReason { get; init; }

    [JsonPropertyName("sessioniser_version")]
    public int SessioniserVersion { get; init; }

    [JsonPropertyName("input")]
    public int[]? Input { get; init; }

    /// <summary>
    /// LabelsAt and Labels are separate nullable values, so either can be present without the
    /// other.
    /// </summary>
    [JsonPropertyName("labels_at")]
    public DateTimeOffset? LabelsAt { get; init; }

    [JsonPropertyName("labels")]
    public IReadOnlyList<VaultLabel>? Labels { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultSegmentHour
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = VaultSchema.Version;

    [JsonPropertyName("hour")]
    public required DateTimeOffset Hour { get; init; }

    [JsonPropertyName("segments")]
    public IReadOnlyList<VaultSegment> Segments { get; init; } = [];
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultLabelSet
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = VaultSchema.Version;

    /// <summary>
    /// This matches VaultSegment.SegmentId to link the labels to their segment.
    /// </summary>
    [JsonPropertyName("segment_id")]
    public required Guid SegmentId { get; init; }

    [JsonPropertyName("labels_at")]
    public DateTimeOffset? LabelsAt { get; init; }

    [JsonPropertyName("labels")]
    public IReadOnlyList<VaultLabel> Labels { get; init; } = [];
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultLabel
{
    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("client")]
    public string? Client { get; init; }

    [JsonPropertyName("project")]
    public string? Project { get; init; }

    /// <summary>
    /// Kind, Name and Provenance are required, while Client and Project may be null.
    /// </summary>
    [JsonPropertyName("provenance")]
    public required string Provenance { get; init; }
}
