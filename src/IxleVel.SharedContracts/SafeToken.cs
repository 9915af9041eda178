using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>
/// An opaque token that stands in for an identifying value (a tenant pseudonym, a sequence id, a
/// class). It travels as a plain JSON string.
/// </summary>
[DataClassification(DataClassification.TenantPseudonymous)]
[JsonConverter(typeof(SafeTokenJsonConverter))]
public readonly record struct SafeToken(string Value)
{
    public override string ToString() => Value;
}

/// <summary>The tenant-pseudonymous class of a URL route's shape, never the route itself.</summary>
[DataClassification(DataClassification.TenantPseudonymous)]
[JsonConverter(typeof(RouteShapeClassJsonConverter))]
public readonly record struct RouteShapeClass(SafeToken Token);

public sealed class SafeTokenJsonConverter : JsonConverter<SafeToken>
{
    public override SafeToken Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(reader.GetString() ?? throw new JsonException("A token must be a string."));

    public override void Write(Utf8JsonWriter writer, SafeToken value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);
}

public sealed class RouteShapeClassJsonConverter : JsonConverter<RouteShapeClass>
{
    public override RouteShapeClass Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        new(JsonSerializer.Deserialize<SafeToken>(ref reader, options));

    public override void Write(Utf8JsonWriter writer, RouteShapeClass value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Token.Value);
}
