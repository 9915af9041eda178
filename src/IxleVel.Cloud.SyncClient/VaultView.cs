using IxleVel.SharedContracts;

namespace IxleVel.Cloud.SyncClient;

/// <summary>The vault section of the tray "sync status" surface. Immutable so the
/// presenter can hand it to the UI thread wholesale instead of mutating shared
/// state.</summary>
/// <param name="LinkCode">A short-lived secret shown while a device is being
/// linked, to be passed over a second channel and not logged.</param>
public sealed record VaultView(
    VaultPhase Phase,
    string DeviceName,
    string Fingerprint,
    IReadOnlyList<VaultMemberView> Members,
    int Epoch,
    string? LinkCode,
    DateTimeOffset? LinkCodeExpiresAt,
    DateTimeOffset? LastSyncAt,
    string? LastError,
    string? Notice);

/// <summary>What the link section knows about a candidate, for the confirm
/// screen -- name and fingerprint.</summary>
public sealed record VaultLinkPreview(Guid DeviceId, string Name, string? Fingerprint);
