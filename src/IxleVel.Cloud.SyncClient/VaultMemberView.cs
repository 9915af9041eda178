namespace IxleVel.Cloud.SyncClient;

/// <summary>Row in a vault's device roster (<c>full-ixlevel-cloud-brief.md</c> §4.4).</summary>
public sealed record VaultMemberView(Guid DeviceId, string Name, string Fingerprint, bool IsThisDevice);
