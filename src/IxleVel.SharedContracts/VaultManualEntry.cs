/*
 * Wraps one manual time entry with its source and a schema version, serialized under the short
 * keys v, source and entry.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultManualEntry
{
    /// <summary>
    /// When "v" is absent from JSON, the initializer value VaultSchema.Version stays in place.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = VaultSchema.Version;

    /// <summary>
    /// Required members must be set in initializers, and System.Text.Json rejects payloads that
    /// lack them.
    /// </summary>
    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("entry")]
    public required ManualTimeEntry Entry { get; init; }
}
