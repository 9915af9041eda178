/*
 * A JSON contract carrying a phone name, an optional app version and a send time under fixed
 * snake_case names, with the schema version defaulting to "1.0" when unset.
 */
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

[DataClassification(DataClassification.LocalPersonal)]
public sealed record PairingHello
{
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; init; } = "1.0";

    [JsonPropertyName("phone_name")]
    public required string PhoneName { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("sent_at")]
    public required DateTimeOffset SentAt { get; init; }
}
