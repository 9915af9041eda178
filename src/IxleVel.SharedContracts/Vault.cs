using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxleVel.SharedContracts;

namespace IxleVel.SharedContracts;

/// <summary>A device's request to be linked into a vault, carrying its public keys.</summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultLinkRequest
{
    [JsonPropertyName("request_id")] public required Guid RequestId { get; init; }
    [JsonPropertyName("tenant_id")] public required Guid TenantId { get; init; }
    [JsonPropertyName("member")] public required VaultMemberKeys Member { get; init; }
    [JsonPropertyName("created_at")] public required DateTimeOffset CreatedAt { get; init; }
}

/// <summary>
/// The code a joining device shows so an existing member can confirm it is linking the right device:
/// the request, the device and the fingerprint of its keys.
/// </summary>
[DataClassification(DataClassification.LocalPersonal)]
public sealed record VaultLinkCode
{
    private const string Prefix = "ixlevel-link:";

    [JsonPropertyName("v")] public int Version { get; init; } = VaultSchema.Version;
    [JsonPropertyName("request_id")] public required Guid RequestId { get; init; }
    [JsonPropertyName("device_id")] public required Guid DeviceId { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("fp")] public required string Fingerprint { get; init; }

    public static VaultLinkCode For(Guid requestId, VaultMemberKeys member) => new()
    {
        RequestId = requestId,
        DeviceId = member.DeviceId,
        Name = member.Name,
        Fingerprint = VaultSchema.ToBase64Url(member.Fingerprint()),
    };

    /// <summary>True if the member's device id and key fingerprint are the ones this code names.</summary>
    public bool Matches(VaultMemberKeys member) =>
        member.DeviceId == DeviceId
        && CryptographicOperations.FixedTimeEquals(
            member.Fingerprint(), VaultSchema.FromBase64Url(Fingerprint));

    public string Encode() =>
        Prefix + VaultSchema.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(this, VaultSchema.Json));

    public static bool TryDecode(string? text, out VaultLinkCode? code)
    {
        code = null;
        text = text?.Trim();
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        try
        {
            var c = JsonSerializer.Deserialize<VaultLinkCode>(
                VaultSchema.FromBase64Url(text.Substring(Prefix.Length)), VaultSchema.Json);
            if (c is null || c.Version != VaultSchema.Version || c.RequestId == Guid.Empty || c.DeviceId == Guid.Empty
                || VaultSchema.FromBase64Url(c.Fingerprint).Length != 32)
                return false;
            code = c;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return false; }
    }
}

/// <summary>
/// Vault v1 — the household activity vault: end-to-end sealed sharing between connected IxleVel
/// instances.
///
/// <para><b>Trust model.</b> A vault holds
/// exactly one <i>epoch key</i> at a time. Every sealed record is encrypted under the current epoch key
/// and carries that epoch. A device that is removed from the membership and given a new epoch never
/// receives it, and is exactly as unable to read post-removal records as a stranger is — unsharing is
/// the security mechanism, not a convention on top of one. Records sealed in an earlier epoch stay
/// readable to a removed device, which is inherent to sealing rather than a defect.</para>
///
/// <para>Every membership change bumps the epoch. Joining bumps it too: the joiner must not be able to
/// read what was shared before they existed. Removal bumps it for the reason above.</para>
///
/// <para>Membership changes and epoch keys travel only to <i>members</i>, never to the companion
/// service: it stores opaque blobs, exactly as it does for profiles. The epoch key reaches each member
/// enclosed in a member-device-signed, ECDH-wrapped blob of its own.</para> </summary>
public static class VaultSchema
{
    public const int Version = 1;

    public static string ToBase64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static readonly JsonSerializerOptions Json = CompanionSchema.Json;
}

/// <summary>A vault's device identity: one P-256 key set for signing hours and agreeing on epoch keys.</summary>
public sealed class VaultDeviceKeys : IDisposable
{
    private readonly ECDsa _signing;
    private readonly ECDiffieHellman _agreement;

    private VaultDeviceKeys(ECDsa signing, ECDiffieHellman agreement)
    {
        _signing = signing;
        _agreement = agreement;
    }

    public static VaultDeviceKeys Create() => new(
        ECDsa.Create(ECCurve.NamedCurves.nistP256),
        ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Exports both private halves together, so the identity survives a restart intact.</summary>
    public byte[] Export() => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
    {
        ["s"] = Convert.ToBase64String(_signing.ExportPkcs8PrivateKey()),
        ["a"] = Convert.ToBase64String(_agreement.ExportPkcs8PrivateKey()),
    });

    /// <summary>Null if the bytes do not decode to two valid P-256 keys.</summary>
    public static VaultDeviceKeys? TryImport(byte[]? exported)
    {
        if (exported is null) return null;
        ECDsa? signing = null;
        ECDiffieHellman? agreement = null;
        try
        {
            var parts = JsonSerializer.Deserialize<Dictionary<string, string>>(exported);
            if (parts is null || !parts.TryGetValue("s", out var s) || !parts.TryGetValue("a", out var a))
                return null;
            signing = ECDsa.Create();
            signing.ImportPkcs8PrivateKey(Convert.FromBase64String(s), out _);
            agreement = ECDiffieHellman.Create();
            agreement.ImportPkcs8PrivateKey(Convert.FromBase64String(a), out _);
            // Only 256-bit keys are accepted.
            if (signing.KeySize != 256 || agreement.KeySize != 256)
                throw new CryptographicException("Vault keys must be P-256.");
            return new VaultDeviceKeys(signing, agreement);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException)
        {
            signing?.Dispose();
            agreement?.Dispose();
            return null;
        }
    }

    /// <summary>This device's public half, for the membership roster.</summary>
    public VaultMemberKeys PublicKeys(Guid deviceId, string name) => new()
    {
        DeviceId = deviceId,
        Name = name,
        SigningKey = Convert.ToBase64String(_signing.ExportSubjectPublicKeyInfo()),
        AgreementKey = Convert.ToBase64String(_agreement.ExportSubjectPublicKeyInfo()),
    };

    /// <summary>Raw 64-byte P1363 signature.</summary>
    public byte[] Sign(ReadOnlySpan<byte> data) => _signing.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>
    /// The pairwise key that wraps one recipient's epoch key: ECDH between this device's agreement key
    /// and the other key, hashed together with <c>info</c>, which fixes which epoch which
    /// device it is for.
    /// </summary>
    internal byte[] DeriveKey(ECDiffieHellmanPublicKey other, byte[] info) =>
        _agreement.DeriveKeyFromHash(other, HashAlgorithmName.SHA256, null, info);

    public void Dispose()
    {
        _signing.Dispose();
        _agreement.Dispose();
    }
}

/// <summary>
/// A household vault's one-time <b>recovery key</b> — a 256-bit secret, base32-encoded, shown to be
/// written down. From it two values are derived, each under its own HKDF info label:
/// <para/>
/// <b>The lookup id</b> (<see cref="LookupId"/>), a public identifier the vault can be found under.
/// <para/>
/// <b>The blob key</b> (<see cref="BlobKey"/>), the AEAD key a recovery identity is sealed under.
/// </summary>
public sealed class RecoveryKey
{
    // Crockford's base32 alphabet, without padding (fixed-length input needs none). Written to be
    // read back by hand, so case-insensitive on decode; Display() groups it into sets of four for
    // writing down.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const int SecretBytes = 32;

    // 32 bytes = 256 bits, at 5 bits per character → 52 characters.
    private const int Chars = 52;

    private readonly byte[] _secret;

    private RecoveryKey(byte[] secret) => _secret = secret;

    /// <summary>A brand-new vault's recovery key, from the OS RNG.</summary>
    public static RecoveryKey Generate() => new(RandomNumberGenerator.GetBytes(SecretBytes));

    /// <summary>
    /// 13 groups of 4 base32 characters, hyphen-separated — what the user writes down on paper.
    /// <see cref="TryParse"/> accepts this form back (or the same 52 characters without
    /// hyphens at all, or lowercase).
    /// </summary>
    public string Display()
    {
        // 256 bits isn't a multiple of 5 — the last character carries one bit followed by four
        // zero padding bits, discarded on decode.
        var sb = new StringBuilder(Chars + Chars / 4);
        var buffer = 0;
        var bits = 0;
        var written = 0;
        void Char(char c)
        {
            if (written > 0 && written % 4 == 0) sb.Append('-');
            sb.Append(c);
            written++;
        }

        foreach (var b in _secret)
        {
            buffer = ((buffer << 8) | b) & 0xFFFF;
            bits += 8;
            while (bits >= 5)
            {
                Char(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }

        if (bits > 0) Char(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    /// <summary>
    /// Parses <see cref="Display"/>'s form — four-character groups (hyphens/spaces optional, either
    /// case), or the same 52 characters unseparated. Fails rather than guesses on any character that
    /// isn't a base32 digit, on the wrong length, or on a padding bit set that shouldn't have been
    /// (two different strings must never parse to the same key).
    /// </summary>
    public static bool TryParse(string? text, out RecoveryKey? key)
    {
        key = null;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var digits = new List<int>(Chars);
        foreach (var raw in text.ToUpperInvariant())
        {
            // Common confusions on a paper copy: the letters I/L for 1 and O for 0.
            var c = raw switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => raw,
            };
            if (c is ' ' or '-' or '\t' or '\n' or '\r') continue;
            var i = Alphabet.IndexOf(c);
            if (i < 0) return false;
            digits.Add(i);
        }

        if (digits.Count != Chars) return false;

        var secret = new byte[SecretBytes];
        var buffer = 0;
        var bits = 0;
        var n = 0;
        foreach (var d in digits)
        {
            buffer = ((buffer << 5) | d) & 0xFFFF;
            bits += 5;
            if (bits >= 8 && n < SecretBytes)
            {
                secret[n++] = (byte)((buffer >> (bits - 8)) & 0xFF);
                bits -= 8;
            }
        }

        // Canonicality: 52 chars is 260 bits, 4 more than the secret itself — those 4 bits after the
        // last complete byte must be zero, as they always are for anything Display() writes.
        if ((buffer & ((1 << bits) - 1)) != 0) return false;

        key = new RecoveryKey(secret);
        return true;
    }

    /// <summary>
    /// The public, lowercase-hex identifier the vault is stored under — HKDF-derived under its own
    /// info label, distinct from the raw secret and from <see cref="BlobKey"/>.
    /// </summary>
    public string LookupId() => Convert.ToHexStringLower(Derive("lookup", 16));

    /// <summary>
    /// The AEAD key the recovery identity is sealed under — HKDF-derived under its own info label,
    /// like <see cref="LookupId"/>, and never sent anywhere by itself.
    /// </summary>
    internal byte[] BlobKey() => Derive("blob", SecretBytes);

    private byte[] Derive(string purpose, int length) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256, _secret, length, [],
        Encoding.UTF8.GetBytes("ixlevel-vault-recovery/1|" + purpose));
}

/// <summary>
/// Vault v1 cryptography: device fingerprints, epoch-key wraps, recovery sealing and record
/// associated data. The domain strings are part of the contract, so do not change them.
/// </summary>
public static class VaultCrypto
{
    public static byte[] GenerateEpochKey() => CompanionCrypto.GenerateKey();

    /// <summary>
    /// A long-lived device identity's fingerprint — surfaced to a person when a device is added, so the
    /// phone and the computer can confirm they are speaking to each other.
    /// </summary>
    /// <remarks>
    /// The full 32-byte SHA-256 over a domain tag, both key lengths and both keys.
    /// </remarks>
    public static byte[] Fingerprint(string signingKey, string agreementKey)
    {
        var signing = Convert.FromBase64String(signingKey);
        var agreement = Convert.FromBase64String(agreementKey);
        var framed = new List<byte>();
        foreach (var c in "ixlevel-vault-fp/1"u8) framed.Add(c);
        framed.Add((byte)(signing.Length >> 8)); framed.Add((byte)signing.Length);
        framed.Add((byte)(agreement.Length >> 8)); framed.Add((byte)agreement.Length);
        framed.AddRange(signing);
        framed.AddRange(agreement);
        return SHA256.HashData(framed.ToArray());
    }

    /// <summary>
    /// The eight-group hex rendering of a fingerprint's first 16 bytes — the string a person actually
    /// compares.
    /// </summary>
    public static string DisplayFingerprint(byte[] fingerprint)
    {
        var hex = Convert.ToHexString(fingerprint, 0, 16);
        return string.Join(' ', Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
    }

    public static bool Verify(string signingKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(signingKey), out _);
            return ecdsa.KeySize == 256
                && ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return false; }
    }

    /// <summary>
    /// Wraps one epoch key for one recipient: ECDH between an ephemeral key and the
    /// recipient's agreement key, hashed with everything that names the epoch and the pairing, sealed,
    /// and signed by the wrapper so the recipient can check who sent it.
    /// </summary>
    /// <remarks>
    /// Binding the derivation to the epoch, the vault and the recipient matters: it stops a wrap made
    /// for one epoch being replayed as another, or one made for A presented to B.
    /// </remarks>
    public static EpochKeyWrap WrapEpochKey(
        Guid vaultId, int epoch, byte[] epochKey,
        VaultMemberKeys recipient, Guid wrapperDeviceId, VaultDeviceKeys wrapper)
    {
        using var recipientPublic = ECDiffieHellman.Create();
        recipientPublic.ImportSubjectPublicKeyInfo(
            Convert.FromBase64String(recipient.AgreementKey), out _);

        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephemeralKey = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());

        var info = WrapInfo(vaultId, epoch, recipient.DeviceId, ephemeralKey);
        var kek = ephemeral.DeriveKeyFromHash(
            recipientPublic.PublicKey, HashAlgorithmName.SHA256, null, info);

        var wrap = new EpochKeyWrap
        {
            VaultId = vaultId,
            Epoch = epoch,
            RecipientDeviceId = recipient.DeviceId,
            WrapperDeviceId = wrapperDeviceId,
            EphemeralKey = ephemeralKey,
            SealedKey = Convert.ToBase64String(CompanionCrypto.Seal(kek, epochKey, info)),
        };
        return wrap with { Signature = Convert.ToBase64String(wrapper.Sign(WrapSignedBytes(wrap))) };
    }

    /// <summary>
    /// Unwraps a wrap addressed to this device, or null if it is not for us, is not signed by a
    /// current member, or does not open — all of which mean "we do not have this epoch".
    /// </summary>
    public static byte[]? UnwrapEpochKey(
        EpochKeyWrap wrap, VaultChainState chain, Guid myDeviceId, VaultDeviceKeys mine)
    {
        if (wrap.RecipientDeviceId != myDeviceId || !VerifyWrap(wrap, chain)) return null;
        try
        {
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(wrap.EphemeralKey), out _);
            var info = WrapInfo(wrap.VaultId, wrap.Epoch, myDeviceId, wrap.EphemeralKey);
            var kek = mine.DeriveKey(ephemeral.PublicKey, info);
            return CompanionCrypto.TryOpen(kek,
                Convert.FromBase64String(wrap.SealedKey), info, out var key) && key.Length == 32
                ? key : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return null; }
    }

    /// <summary>Checks the wrap's signature against the wrapper's key as of the wrap's epoch.</summary>
    public static bool VerifyWrap(EpochKeyWrap wrap, VaultChainState chain)
    {
        if (wrap.VaultId != chain.VaultId || wrap.Signature is null
            || wrap.Epoch < 1 || wrap.Epoch > chain.Epoch) return false;
        var wrapper = chain.WrapperFor(wrap.WrapperDeviceId, wrap.Epoch);
        if (wrapper is null) return false;
        try
        {
            return Verify(
                wrapper.SigningKey, WrapSignedBytes(wrap), Convert.FromBase64String(wrap.Signature));
        }
        catch (FormatException) { return false; }
    }

    private static byte[] WrapInfo(Guid vaultId, int epoch, Guid recipient, string ephemeralSpki) =>
        Encoding.UTF8.GetBytes(
            $"ixlevel-vault-wrap/1|{vaultId:D}|{epoch}|{recipient:D}|{ephemeralSpki}");

    /// <summary>
    /// The key derivation binds the <i>ephemeral</i> key; the wrapper's signature must bind everything
    /// the recipient then trusts, the sealed key included.
    /// </summary>
    private static byte[] WrapSignedBytes(EpochKeyWrap w) => Encoding.UTF8.GetBytes(
        $"ixlevel-vault-wrap-sig/1|{w.VaultId:D}|{w.Epoch}|{w.RecipientDeviceId:D}|{w.WrapperDeviceId:D}|{w.EphemeralKey}|{w.SealedKey}");

    /// <summary>
    /// Seals a vault identity's exported keys (<see cref="VaultDeviceKeys.Export"/>'s format) under the
    /// recovery key's blob key, with associated data bound to the vault id.
    /// </summary>
    public static byte[] SealRecoveryIdentity(RecoveryKey recovery, Guid vaultId, VaultDeviceKeys recoveryIdentity) =>
        CompanionCrypto.Seal(recovery.BlobKey(), recoveryIdentity.Export(), RecoveryAad(vaultId));

    /// <summary>
    /// Opens a sealed recovery identity with the recovery key — null when the key does not open this
    /// blob (wrong key, tampered blob) or the decrypted material is not a valid vault identity.
    /// </summary>
    public static VaultDeviceKeys? OpenRecoveryIdentity(RecoveryKey recovery, Guid vaultId, byte[] sealedBlob)
    {
        if (!CompanionCrypto.TryOpen(recovery.BlobKey(), sealedBlob, RecoveryAad(vaultId), out var exported))
            return null;
        return VaultDeviceKeys.TryImport(exported);
    }

    private static byte[] RecoveryAad(Guid vaultId) =>
        Encoding.UTF8.GetBytes($"ixlevel-vault-recovery-blob/1|{vaultId:D}");

    /// <summary>
    /// Binds an encrypted record's <i>ciphertext</i> to its place in the vault, so the relay cannot
    /// take a sealed record and present it as a different record, a different author, or a different
    /// epoch.
    /// </summary>
    public static byte[] RecordAad(
        Guid vaultId, int epoch, Guid authorDeviceId, string kind, string recordId) =>
        Encoding.UTF8.GetBytes(
            $"ixlevel-vault-record/1|{vaultId:D}|{epoch}|{authorDeviceId:D}|{kind}|{recordId}");
}

/// <summary>
/// Record kinds and record ids carried under a vault's epoch key.
/// </summary>
public static class VaultRecordKinds
{
    public const string SegmentsHour = "segments_hour";
    public const string Labels = "labels";
    public const string ManualEntry = "manual_entry";

    /// <summary>
    /// A vault hour's id: the instant's <i>UTC</i> hour, which two devices in two time zones compute
    /// alike, so a re-upload from the other device overwrites rather than adds a second record for
    /// the same hour.
    /// </summary>
    public static string HourId(DateTimeOffset hourStartUtc) =>
        hourStartUtc.UtcDateTime.ToString("yyyyMMddHH", System.Globalization.CultureInfo.InvariantCulture);
}
