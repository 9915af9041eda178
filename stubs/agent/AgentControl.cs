// Stands in for the capture agent's control state, the one its local control endpoint reports and
// changes.

using System.Text.Json;
using IxleVel.LocalStore;

namespace IxleVel.AgentStandIn;

/// <summary>
/// Recording ("running"), paused (for some minutes, or until resumed) or private, and the two
/// switches the dashboard sets on the agent. Each change is audited, as the agent audits it.
/// </summary>
public sealed class AgentControl
{
    private readonly object _gate = new();
    private readonly AuditRepository _audit;
    private string _state = "running";
    private DateTimeOffset? _pausedUntil;
    private DateTimeOffset? _graphAutoSyncSince;
    private bool _addressBarFallback;
    private int _browserEvents;
    private DateTimeOffset? _lastBrowserEventAt;

    public AgentControl(AuditRepository audit)
    {
        _audit = audit;
    }

    /// <summary>"running", "paused" or "private"; a timed pause that has run out ends here.</summary>
    public string State
    {
        get
        {
            lock (_gate)
            {
                if (_state == "paused" && _pausedUntil <= DateTimeOffset.UtcNow)
                    Change("running", null, "resume", new { reason = "timer" });
                return _state;
            }
        }
    }

    /// <summary>When automatic Graph sync was switched on; null while it is off.</summary>
    public DateTimeOffset? GraphAutoSyncSince
    {
        get { lock (_gate) return _graphAutoSyncSince; }
    }

    public AgentStatus Status(IReadOnlyList<ScheduledSync> scheduledSyncs)
    {
        lock (_gate)
        {
            // The stand-in reads no address bar.
            return new AgentStatus(State, _pausedUntil, _browserEvents, _lastBrowserEventAt,
                new AddressBarStatus(_addressBarFallback, _addressBarFallback ? "no address read (stand-in)" : null, 0),
                _graphAutoSyncSince is not null, scheduledSyncs);
        }
    }

    public void Pause(int? minutes) =>
        Change("paused", minutes is null ? null : DateTimeOffset.UtcNow.AddMinutes(minutes.Value), "pause", new { minutes });

    public void Resume() => Change("running", null, "resume", new { reason = "user" });

    public void Private() => Change("private", null, "private_mode", null);

    public void SetGraphAutoSync(bool enabled)
    {
        lock (_gate)
        {
            _graphAutoSyncSince = !enabled ? null : _graphAutoSyncSince ?? DateTimeOffset.UtcNow;
            _audit.AppendEvent("graph_auto_sync", JsonSerializer.Serialize(new { enabled }));
        }
    }

    public void SetAddressBarFallback(bool enabled)
    {
        lock (_gate)
        {
            _addressBarFallback = enabled;
            _audit.AppendEvent("address_bar_fallback", JsonSerializer.Serialize(new { enabled }));
        }
    }

    /// <summary>A recorded period whose website the browser extension would have reported.</summary>
    public void BrowserEvent(DateTimeOffset at)
    {
        lock (_gate)
        {
            _browserEvents++;
            _lastBrowserEventAt = at;
        }
    }

    private void Change(string state, DateTimeOffset? pausedUntil, string auditType, object? detail)
    {
        lock (_gate)
        {
            _state = state;
            _pausedUntil = pausedUntil;
            _audit.AppendEvent(auditType, detail is null ? null : JsonSerializer.Serialize(detail));
        }
    }
}

/// <summary>The control endpoint's status, as the dashboard reads it (camelCase JSON).</summary>
public sealed record AgentStatus(
    string State,
    DateTimeOffset? PausedUntil,
    int BrowserEvents,
    DateTimeOffset? LastBrowserEventAt,
    AddressBarStatus AddressBarFallback,
    bool GraphAutoSync,
    IReadOnlyList<ScheduledSync> ScheduledSyncs);

public sealed record AddressBarStatus(bool Enabled, string? LastResult, int Reads);

public sealed record ScheduledSync(string Name, string Cadence, DateTimeOffset? LastRunAt, string? LastResult, DateTimeOffset NextDueAt);
