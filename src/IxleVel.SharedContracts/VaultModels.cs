namespace IxleVel.SharedContracts;

using System.Security.Cryptography;
using System.Text.Json.Serialization;

/// <summary>
/// A device's public keys as carried by the vault's membership chain.
/// </summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultMemberKeys
{
    [JsonPropertyName("device_id")]
    public required Guid DeviceId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("signing_key")]
    public required string SigningKey { get; init; }

    [JsonPropertyName("agreement_key")]
    public required string AgreementKey { get; init; }

    /// <summary>The fingerprint used for the safety check.</summary>
    public byte[] Fingerprint() => VaultCrypto.Fingerprint(this.SigningKey, this.AgreementKey);

    /// <summary>A human-readable fingerprint for comparing out of band.</summary>
    public string DisplayFingerprint() => VaultCrypto.DisplayFingerprint(this.Fingerprint());
}

/// <summary>
/// The canonical body of one membership link (Version 1). The body is serialised to its own bytes
/// and signed as those bytes, and the next link's `prev` names SHA-256(canonical body ‖ signature).
/// </summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultLinkBody
{
    [JsonPropertyName("v")]
    public int Version { get; init; } = VaultSchema.Version;

    [JsonPropertyName("vault_id")]
    public required Guid VaultId { get; init; }

    [JsonPropertyName("tenant_id")]
    public required Guid TenantId { get; init; }

    [JsonPropertyName("seq")]
    public required int Seq { get; init; }

    [JsonPropertyName("prev")]
    public string? Prev { get; init; }

    [JsonPropertyName("action")]
    public required string Action { get; init; }

    [JsonPropertyName("member")]
    public VaultMemberKeys? Member { get; init; }

    [JsonPropertyName("removed_device_id")]
    public Guid? RemovedDeviceId { get; init; }

    [JsonPropertyName("recovery")]
    public VaultMemberKeys? Recovery { get; init; }

    [JsonPropertyName("epoch")]
    public required int Epoch { get; init; }

    [JsonPropertyName("signer_device_id")]
    public required Guid SignerDeviceId { get; init; }

    [JsonPropertyName("created_at")]
    public required DateTimeOffset CreatedAt { get; init; }
}

/// <summary>One link of the chain: the canonical body (base64) and its signer's signature.</summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record SignedVaultLink
{
    [JsonPropertyName("body")]
    public required string Body { get; init; }

    [JsonPropertyName("sig")]
    public required string Signature { get; init; }

    /// <summary>The 64-char lower-hex link hash SHA-256(canonical body ‖ signature).</summary>
    public string Hash()
    {
        var canonical = Convert.FromBase64String(this.Body);
        var signature = Convert.FromBase64String(this.Signature);
        var input = new byte[canonical.Length + signature.Length];
        canonical.CopyTo(input, 0);
        signature.CopyTo(input, canonical.Length);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }

    /// <summary>The canonical body bytes, parsed; null when unreadable.</summary>
    public VaultLinkBody? TryReadBody()
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<VaultLinkBody>(Convert.FromBase64String(this.Body), VaultSchema.Json); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException) { return null; }
    }
}

/// <summary>
/// An encrypted share of one epoch's key, addressed to a single device.
/// </summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record EpochKeyWrap
{
    [JsonPropertyName("vault_id")]
    public required Guid VaultId { get; init; }

    [JsonPropertyName("epoch")]
    public required int Epoch { get; init; }

    [JsonPropertyName("recipient_device_id")]
    public required Guid RecipientDeviceId { get; init; }

    [JsonPropertyName("wrapper_device_id")]
    public required Guid WrapperDeviceId { get; init; }

    [JsonPropertyName("ephemeral_key")]
    public required string EphemeralKey { get; init; }

    [JsonPropertyName("sealed_key")]
    public required string SealedKey { get; init; }

    [JsonPropertyName("sig")]
    public string? Signature { get; init; }
}
