using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxleVel.SharedContracts;

/// <summary>
/// What the desktop shows the phone (as a QR code or text) to pair: where the relay is, which
/// tenant and desktop to address, the shared companion key and, optionally, an enrolment code.
/// </summary>
[DataClassification(DataClassification.LocalSecret)]
public sealed record PairingBundle
{
    private const string Prefix = "ixlevel-pair:";

    [JsonPropertyName("v")] public int Version { get; init; } = 1;
    [JsonPropertyName("relay_url")] public required string RelayUrl { get; init; }

    /// <summary>Null when the identity service is at the relay's URL.</summary>
    [JsonPropertyName("identity_url")] public string? IdentityUrl { get; init; }
    [JsonPropertyName("tenant_id")] public required Guid TenantId { get; init; }
    [JsonPropertyName("desktop_device_id")] public required Guid DesktopDeviceId { get; init; }
    [JsonPropertyName("desktop_name")] public string? DesktopName { get; init; }
    [JsonPropertyName("key")] public required string KeyBase64 { get; init; }
    [JsonPropertyName("enrolment_code")] public string? EnrolmentCode { get; init; }

    public string Encode() =>
        Prefix + VaultSchema.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(this, CompanionSchema.Json));

    /// <summary>The phone's side of <see cref="Encode"/>.</summary>
    public static bool TryDecode(string? text, out PairingBundle? bundle)
    {
        bundle = null;
        text = text?.Trim();
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            var b = JsonSerializer.Deserialize<PairingBundle>(
                VaultSchema.FromBase64Url(text.Substring(Prefix.Length)), CompanionSchema.Json);
            if (b is null || b.Version != 1 || string.IsNullOrWhiteSpace(b.RelayUrl) || b.TenantId == Guid.Empty
                || b.DesktopDeviceId == Guid.Empty || Convert.FromBase64String(b.KeyBase64).Length != 32)
                return false;
            bundle = b;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return false; }
    }
}
