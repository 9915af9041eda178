/*
 * Immutable record of one day's timeline in JSON; Day and GeneratedAt are required, while missing
 * segments or totals fall back to an empty list and a new totals instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record TimelineDigest
{
  [JsonPropertyName("schema_version")]
  public string SchemaVersion { get; init; } = "1.0";

  [JsonPropertyName("day")]
  public required DateOnly Day { get; init; }

  [JsonPropertyName("generated_at")]
  public required DateTimeOffset GeneratedAt { get; init; }

  [JsonPropertyName("segments")]
  public IReadOnlyList<DigestSegment> Segments { get; init; } = Array.Empty<DigestSegment>();

  [JsonPropertyName("totals")]
  public DigestTotals Totals { get; init; } = new();
}
