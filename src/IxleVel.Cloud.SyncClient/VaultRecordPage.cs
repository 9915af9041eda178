using System.Collections.Generic;
using IxleVel.SharedContracts;

namespace IxleVel.Cloud.SyncClient;

/// <summary>One page of vault records.</summary>
/// <param name="Records">Vault records returned in this page.</param>
/// <param name="HasMore">Whether additional pages are available.</param>
public sealed record VaultRecordPage(
    List<VaultRecordIn> Records,
    bool HasMore
);
