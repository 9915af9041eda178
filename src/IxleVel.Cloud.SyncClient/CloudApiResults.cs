namespace IxleVel.Cloud.SyncClient;

/// <summary>The credentials an enrolment code is redeemed for: the tenant, this device's id and its secret.</summary>
public sealed record EnrolResult(string TenantId, string DeviceId, string DeviceSecret);

/// <summary>The ingestion service's receipt for one uploaded envelope batch.</summary>
public sealed record BatchResult(Guid BatchId, int Accepted);
