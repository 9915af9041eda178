/*
 * Defines JSON contracts for manually entered time entries, a message that batches them, and
 * digest segments with their totals. Every property is bound to a fixed snake_case JSON name
 * through JsonPropertyName. Renaming a C# property therefore leaves the wire format unchanged, but
 * editing an attribute string breaks compatibility with existing data. Members marked required
 * must be set in object initializers.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record ManualTimeEntry
{
    [JsonPropertyName("entry_id")]
    public required Guid EntryId { get; init; }

    [JsonPropertyName("started_at")]
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Nullable, so an entry can exist without an end time, and readers must handle null before
    /// computing a duration.
    /// </summary>
    [JsonPropertyName("ended_at")]
    public DateTimeOffset? EndedAt { get; init; }

    [JsonPropertyName("activity_type")]
    public required string ActivityType { get; init; }

    [JsonPropertyName("client")]
    public string? Client { get; init; }

    [JsonPropertyName("project")]
    public string? Project { get; init; }

    [JsonPropertyName("task")]
    public string? Task { get; init; }

    [JsonPropertyName("note")]
    public string? Note { get; init; }

    /// <summary>
    /// Nullable bool keeps three states, so an unset value stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("billable")]
    public bool? Billable { get; init; }

    [JsonPropertyName("updated_at")]
    public required DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Non-nullable, so it is false unless set.
    /// </summary>
    [JsonPropertyName("deleted")]
    public bool Deleted { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record ManualEntriesMessage
{
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; init; } = "1.0";

    /// <summary>
    /// Defaults to an empty array, so a message without entries yields an empty list rather than
    /// null.
    /// </summary>
    [JsonPropertyName("entries")]
    public IReadOnlyList<ManualTimeEntry> Entries { get; init; } = Array.Empty<ManualTimeEntry>();
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record DigestSegment
{
    [JsonPropertyName("segment_id")]
    public required string SegmentId { get; init; }

    [JsonPropertyName("started_at")]
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Unlike the manual entry's end time, this is required and non-null.
    /// </summary>
    [JsonPropertyName("ended_at")]
    public required DateTimeOffset EndedAt { get; init; }

    [JsonPropertyName("kind")]
    public required string Kind { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("application")]
    public string? Application { get; init; }

    [JsonPropertyName("application_family")]
    public string? ApplicationFamily { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonPropertyName("activity_type")]
    public string? ActivityType { get; init; }

    [JsonPropertyName("client")]
    public string? Client { get; init; }

    [JsonPropertyName("project")]
    public string? Project { get; init; }

    [JsonPropertyName("task")]
    public string? Task { get; init; }

    [JsonPropertyName("active_seconds")]
    public int ActiveSeconds { get; init; }

    [JsonPropertyName("running")]
    public bool Running { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record DigestTotals
{
    [JsonPropertyName("active_seconds")]
    public int ActiveSeconds { get; init; }

    [JsonPropertyName("idle_seconds")]
    public int IdleSeconds { get; init; }

    [JsonPropertyName("manual_seconds")]
    public int ManualSeconds { get; init; }
}
