using IxleVel.LocalStore;
using IxleVel.SharedContracts;

namespace IxleVel.Cloud.SyncClient;

/// <summary>Where and as whom this device reaches the relay and vault: the identity service that
/// issues its token, the ingestion service the calls go to, and the device's credentials.</summary>
public sealed record RelayEndpoint(string IdentityBaseUrl, string IngestionBaseUrl, string DeviceId, string DeviceSecret);

/// <summary>One relayed message as the relay reports it: the recipient's sequence number (the pull
/// cursor), the sending device, the sender's message id, its kind and the sealed payload.</summary>
public sealed record RelayMessage(long Seq, Guid SenderDeviceId, Guid MessageId, string Kind, byte[] SealedPayload,
    DateTimeOffset CreatedAt);

/// <summary>One page of the pull stream.</summary>
public sealed record RelayPage(IReadOnlyList<RelayMessage> Messages, bool HasMore);

/// <summary>Outcome of a vault API call: the value plus the cloud's status and error text.</summary>
public sealed record VaultResult<T>(T? Value, int Status, string? Error)
{
    public bool Ok => Status is >= 200 and < 300;

    public bool NotFound => Status == 404;

    public bool Conflict => Status == 409;
}

/// <summary>The cloud's view of one vault: its epoch, signed links and epoch key wraps.</summary>
public sealed record VaultSnapshot(Guid VaultId, bool Removed, int Epoch, List<SignedVaultLink> Links,
    List<EpochKeyWrap> Wraps);

/// <summary>The recovery view of one vault: its recovery blob together with the signed links
/// and epoch key wraps.</summary>
public sealed record VaultRecoverySnapshot(Guid VaultId, string RecoveryBlob, List<SignedVaultLink> Links,
    List<EpochKeyWrap> Wraps);

/// <summary>An encrypted record as it is sent to the vault API.</summary>
public sealed record VaultRecordOut(string RecordId, string Kind, int Epoch, string Payload);

/// <summary>An encrypted record as it comes back from the vault API.</summary>
public sealed record VaultRecordIn(long Seq, Guid AuthorDeviceId, int Epoch, string Kind, string RecordId,
    string Payload, DateTimeOffset CreatedAt);
