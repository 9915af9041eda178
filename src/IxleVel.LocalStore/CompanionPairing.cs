namespace IxleVel.LocalStore;

/// <summary>
/// The single <c>companion_pairing</c> row: the phone this computer is paired with, and how far
/// the two have synced.
/// </summary>
public sealed record CompanionPairing(
    byte[] KeyEnc,
    string? PhoneDeviceId,
    string? PhoneName,
    bool IncludeTitles,
    long LastInboxSeq,
    string? LastDigestHashes,
    string? LastCatalogueHash,
    DateTimeOffset? LastSyncAt,
    string? LastError,
    DateTimeOffset CreatedAt)
{
    /// <summary>The phone has answered the pairing code.</summary>
    public bool IsComplete => PhoneDeviceId is not null;

    /// <summary>A pairing begun here, waiting for the phone.</summary>
    public static CompanionPairing Pending(byte[] keyEnc)
        => new(keyEnc, null, null, false, 0, null, null, null, null, DateTimeOffset.UtcNow);
}
