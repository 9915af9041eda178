using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxleVel.Agent.Core.Licensing;

/// <summary>
/// The machine's licence. A key is <c>base64url(content) "." base64url(signature)</c>: the content
/// is UTF-8 JSON <c>{"packs":["legal","msp"],"expiresAt":"2027-01-31T00:00:00Z"}</c>, signed with
/// ECDSA P-256 / SHA-256 (IEEE P1363, 64 bytes) by the licence server. Only the server holds the
/// signing key; this class carries the public half. A key is verified before it is stored and
/// again whenever it is read.
/// </summary>
public sealed class LicenceService
{
    /// <summary>Days from the first recorded activity during which, without a key, collection runs.</summary>
    public const int EvaluationDays = 30;

    /// <summary>Days after a key's expiry during which it still works, degraded, before collection stops.</summary>
    public const int GraceDays = 14;

    private const string KeyFileName = "licence.key";

    // SubjectPublicKeyInfo (DER, base64) of the licence server's P-256 verification key.
    private const string VerificationKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEF+xf2Nx6STlQbAHBRj0lqkldZBexNZJR7y0Unx5XL15l36wQT+1gzaVTu0KZQI2/BJBbfZo2ObLMzC1braT6rQ==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _keyPath;

    public LicenceService(string dataRoot)
    {
        _keyPath = Path.Combine(dataRoot, KeyFileName);
    }

    /// <summary>
    /// The state at <paramref name="now"/>. Without a key the evaluation period counts from
    /// <paramref name="firstEventAt"/>, the first recorded activity (null: nothing yet, so it has
    /// not started).
    /// </summary>
    public LicenceState Evaluate(DateTimeOffset now, DateTimeOffset? firstEventAt)
    {
        KeyContent? key = File.Exists(_keyPath) ? Verify(File.ReadAllText(_keyPath)) : null;
        if (key is not null)
        {
            string expiry = key.ExpiresAt.ToString("yyyy-MM-dd");
            if (now < key.ExpiresAt)
                return new LicenceState(LicenceStatus.Valid, $"Licensed until {expiry}.", key.Packs);
            DateTimeOffset graceEnd = key.ExpiresAt.AddDays(GraceDays);
            if (now < graceEnd)
                return new LicenceState(LicenceStatus.Degraded,
                    $"Your licence expired on {expiry}. Collection continues until {graceEnd:yyyy-MM-dd}; paste a renewed key.",
                    key.Packs);
            return new LicenceState(LicenceStatus.Expired,
                $"Your licence expired on {expiry}. Collection is stopped until a renewed key is applied; the dashboard stays available.",
                []);
        }

        if (firstEventAt is null)
            return new LicenceState(LicenceStatus.Evaluation,
                $"Evaluation: {EvaluationDays} days from the first recorded activity. Add-on packs need a licence.", []);
        DateTimeOffset evaluationEnd = firstEventAt.Value.AddDays(EvaluationDays);
        if (now < evaluationEnd)
            return new LicenceState(LicenceStatus.Evaluation,
                $"Evaluation: {Math.Ceiling((evaluationEnd - now).TotalDays)} day(s) left. Add-on packs need a licence.", []);
        return new LicenceState(LicenceStatus.Expired,
            "The evaluation period has ended. Collection is stopped until a licence key is applied; the dashboard stays available.",
            []);
    }

    /// <summary>Stores the key when it is genuine, even if it has expired; false (nothing stored)
    /// for anything else.</summary>
    public bool InstallKey(string key)
    {
        if (Verify(key) is null) return false;
        File.WriteAllText(_keyPath, key);
        return true;
    }

    /// <summary>False only when the state stops the agent's collection; the dashboard stays usable.</summary>
    public static bool IsCollectionAllowed(LicenceState state) => state.Status != LicenceStatus.Expired;

    /// <summary>The key's content when its signature is the server's, else null.</summary>
    private static KeyContent? Verify(string key)
    {
        string[] parts = key.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] content = Base64Url.DecodeFromChars(parts[0]);
            byte[] signature = Base64Url.DecodeFromChars(parts[1]);
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VerificationKey), out _);
            if (!ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256)) return null;
            KeyContent? parsed = JsonSerializer.Deserialize<KeyContent>(content, Json);
            return parsed is { Packs: not null, ExpiresAt: var at } && at != default ? parsed : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    private sealed record KeyContent(string[] Packs, DateTimeOffset ExpiresAt);
}
