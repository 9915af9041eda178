/*
 * Immutable records for a catalogue of clients, projects, tasks and activity-type names, read and
 * written as JSON under the snake_case keys set by JsonPropertyName. CatalogueSnapshot is the root
 * and holds the other records in read-only lists. Changes go through with-expressions.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record CatalogueClient
{
  [JsonPropertyName("id")]
  public required string Id { get; init; }

  [JsonPropertyName("name")]
  public required string Name { get; init; }

  [JsonPropertyName("code")]
  public string? Code { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record CatalogueProject
{
  [JsonPropertyName("id")]
  public required string Id { get; init; }

  /// <summary>
  /// Nullable, so a project whose JSON has no client_id deserializes with null here.
  /// </summary>
  [JsonPropertyName("client_id")]
  public string? ClientId { get; init; }

  [JsonPropertyName("name")]
  public required string Name { get; init; }

  [JsonPropertyName("code")]
  public string? Code { get; init; }

  [JsonPropertyName("billable")]
  public bool Billable { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record CatalogueTask
{
  [JsonPropertyName("id")]
  public required string Id { get; init; }

  [JsonPropertyName("project_id")]
  public string? ProjectId { get; init; }

  [JsonPropertyName("name")]
  public required string Name { get; init; }
}

[DataClassification(DataClassification.LocalPersonal)]
public sealed record CatalogueSnapshot
{
  /// <summary>
  /// Defaults to "1.0" when schema_version is absent, because the initializer stands for properties
  /// the JSON omits.
  /// </summary>
  [JsonPropertyName("schema_version")]
  public string SchemaVersion { get; init; } = "1.0";

  /// <summary>
  /// As a required member, System.Text.Json rejects input that omits generated_at.
  /// </summary>
  [JsonPropertyName("generated_at")]
  public required DateTimeOffset GeneratedAt { get; init; }

  /// <summary>
  /// Lists default to empty arrays, so a missing key yields an empty list rather than null.
  /// </summary>
  [JsonPropertyName("activity_types")]
  public IReadOnlyList<string> ActivityTypes { get; init; } = Array.Empty<string>();

  [JsonPropertyName("clients")]
  public IReadOnlyList<CatalogueClient> Clients { get; init; } = Array.Empty<CatalogueClient>();

  [JsonPropertyName("projects")]
  public IReadOnlyList<CatalogueProject> Projects { get; init; } = Array.Empty<CatalogueProject>();

  [JsonPropertyName("tasks")]
  public IReadOnlyList<CatalogueTask> Tasks { get; init; } = Array.Empty<CatalogueTask>();
}
