using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxleVel.SharedContracts;

/// <summary>JSON options for companion and vault payloads; the contract types name their own fields.</summary>
public static class CompanionSchema
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// Companion and vault sealing: AES-256-GCM under a 32-byte key, laid out as nonce ‖ ciphertext ‖ tag.
/// The associated data is authenticated, not encrypted: a payload opens only under the same bytes.
/// </summary>
public static class CompanionCrypto
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>
    /// Binds a relayed message to its tenant, sender, recipient and kind, so the relay cannot
    /// redirect it or present it as another kind. The domain string is part of the contract.
    /// </summary>
    public static byte[] AssociatedData(Guid tenant, Guid sender, Guid recipient, string kind) =>
        Encoding.UTF8.GetBytes($"ixlevel-companion/1|{tenant:D}|{sender:D}|{recipient:D}|{kind}");

    public static byte[] SealJson<T>(byte[] key, T value, byte[] aad) =>
        Seal(key, JsonSerializer.SerializeToUtf8Bytes(value, CompanionSchema.Json), aad);

    public static byte[] Seal(byte[] key, byte[] plaintext, byte[] aad)
    {
        var output = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = Create(key);
        aes.Encrypt(nonce, plaintext, output.AsSpan(NonceSize, plaintext.Length),
            output.AsSpan(NonceSize + plaintext.Length), aad);
        return output;
    }

    /// <summary>False when the key, the associated data or the sealed bytes are not the ones sealed.</summary>
    public static bool TryOpen(byte[] key, byte[] sealedBytes, byte[] aad, out byte[] plaintext)
    {
        plaintext = [];
        if (key.Length != KeySize || sealedBytes.Length < NonceSize + TagSize) return false;
        var opened = new byte[sealedBytes.Length - NonceSize - TagSize];
        try
        {
            using var aes = Create(key);
            aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, opened.Length),
                sealedBytes.AsSpan(NonceSize + opened.Length), opened, aad);
        }
        catch (CryptographicException) { return false; }
        plaintext = opened;
        return true;
    }

    private static AesGcm Create(byte[] key) => key.Length == KeySize
        ? new AesGcm(key, TagSize)
        : throw new ArgumentException("Companion keys are 32 bytes.", nameof(key));
}
