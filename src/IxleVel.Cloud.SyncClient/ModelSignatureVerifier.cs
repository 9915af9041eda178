using System.Security.Cryptography;
using System.Text.Json;
using IxleVel.SharedContracts;

namespace IxleVel.Cloud.SyncClient;

/// <summary>
/// Checks a downloaded shared model against the signing keys built into this client. The signature is
/// ECDSA P-256 / SHA-256 (IEEE P1363, 64 bytes, base64) over the model's UTF-8 JSON as
/// <see cref="JsonSerializer"/> writes it with default options; <see cref="SignedSharedActivityModel.KeyId"/>
/// picks the key. Only the cloud holds the private halves, so a model under an unknown key id, or one
/// changed after signing, never verifies.
/// </summary>
public static class ModelSignatureVerifier
{
    // SubjectPublicKeyInfo (DER, base64) of the model-signing keys, by key id.
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal)
    {
        ["model-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjpMhU8lJnWNKF55Lcbx5/ITKB92cN+kzRm7m9YmlIK90sylszCRYNs98I0pVjCp+uSwieyS3j2EwCYbmSvIzwA==",
    };

    public static bool Verify(SignedSharedActivityModel signed)
    {
        try
        {
            if (!Keys.TryGetValue(signed.KeyId, out string? key)) return false;
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return ecdsa.VerifyData(JsonSerializer.SerializeToUtf8Bytes(signed.Model),
                Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or ArgumentNullException)
        {
            return false;
        }
    }
}
