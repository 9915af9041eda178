using System.Security.Cryptography;

namespace IxleVel.Agent.Core.Security;

/// <summary>
/// Protects local secrets (the device secret, the companion key, the Microsoft 365 token cache)
/// with AES-256-GCM under a per-user key file kept in the data root, beside the store, readable
/// by this user only.
/// </summary>
public static class LocalSecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string KeyFileName = "secret.key";

    private static readonly Lock KeyLock = new();

    public static byte[] Protect(byte[] plain)
    {
        byte[] blob = new byte[NonceSize + plain.Length + TagSize];
        Span<byte> nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using AesGcm aes = new(Key(create: true)!, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length));
        return blob;
    }

    /// <summary>The protected bytes, or null when the blob is not one of this user's.</summary>
    public static byte[]? Unprotect(byte[] blob)
    {
        if (blob.Length < NonceSize + TagSize || Key(create: false) is not { } key) return null;
        byte[] plain = new byte[blob.Length - NonceSize - TagSize];
        try
        {
            using AesGcm aes = new(key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), plain);
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static byte[]? Key(bool create)
    {
        string path = Path.Combine(new ProductInfo().DataRoot, KeyFileName);
        lock (KeyLock)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            if (!create) return null;

            byte[] key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
