namespace IxleVel.Cloud.SyncClient;

/// <summary>The Vault phase of this install.</summary>
public enum VaultPhase
{
    /// <summary>
    /// As the zero value, NotConnected is the default for any unset VaultPhase; keep it first.
    /// </summary>
    NotConnected,    // no relay key / not enrolled with a relay
    NoVault,         // enrolled but this install has no Vault yet
    WaitingForApproval, // a Link Request is pending and has not been decided
    Member,          // Vault active
    Removed,         // this device's membership was removed
    MovedComputer    // superseded by a newer device identity
}
