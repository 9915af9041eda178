namespace IxleVel.Cloud.SyncClient;

/// <summary>Row in a vault's device roster.</summary>
public sealed record VaultMemberView(Guid DeviceId, string Name, string Fingerprint, bool IsThisDevice);
