namespace IxleVel.LocalApi.Services;

/// <summary>
/// A point-in-time snapshot of the capture agent, read from its local-only
/// control endpoint. The web app uses it to render state (paused or not).
/// </summary>
public sealed record AgentStatus(
    string State,
    DateTimeOffset? PausedUntil,
    int BrowserEvents = 0,
    DateTimeOffset? LastBrowserEventAt = null,
    AddressBarStatus? AddressBarFallback = null,
    bool GraphAutoSync = false,
    IReadOnlyList<ScheduledSyncStatus>? ScheduledSyncs = null);

/// <summary>One background sync's last run, as the control endpoint
/// reports it.</summary>
public sealed record ScheduledSyncStatus(
    string Name,
    string Cadence,
    DateTimeOffset? LastRunAt,
    string? LastResult,
    DateTimeOffset NextDueAt);

/// <summary>The agent's own last-poll result for the legacy browser
/// address-bar fallback.</summary>
public sealed record AddressBarStatus(bool Enabled, string? LastResult, int Reads);
