// Stands in for the capture agent's scheduled Microsoft 365 sync: with automatic sync switched on, it
// runs the dashboard's own GraphSyncService for today, in the data root the two share.

using IxleVel.Integrations.Graph;

namespace IxleVel.AgentStandIn;

/// <summary>
/// Syncs today when automatic sync is switched on and every 30 minutes after, and reports the last
/// run for <c>scheduledSyncs</c> in the status. Switched off, nothing is scheduled.
/// </summary>
public sealed class GraphSchedule
{
    private static readonly TimeSpan Cadence = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    private readonly AgentControl _control;
    private readonly GraphSyncService _sync;
    private readonly ILogger _log;
    private DateTimeOffset? _lastRunAt;
    private string? _lastResult;

    public GraphSchedule(AgentControl control, GraphSyncService sync, ILogger log)
    {
        _control = control;
        _sync = sync;
        _log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop))
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                if (NextDue() is not { } due || due > now) continue;

                string result;
                try
                {
                    SyncResult done = await _sync.SyncAsync(DateOnly.FromDateTime(DateTime.Now), stop);
                    result = $"{done.MessagesSeen} sent message(s), {done.EventsSeen} event(s); {done.SegmentsEnriched} segment(s) enriched";
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    result = "Failed: " + e.Message;
                }
                lock (_gate)
                {
                    _lastRunAt = now;
                    _lastResult = result;
                }
                _log.LogInformation("Microsoft 365 sync of today: {Result}", result);
            }
        }
        catch (OperationCanceledException)
        {
            // stopping
        }
    }

    public IReadOnlyList<ScheduledSync> Report()
    {
        lock (_gate)
        {
            return NextDue() is { } due
                ? [new ScheduledSync("Microsoft 365 mail and calendar (today)", "every 30 minutes", _lastRunAt, _lastResult, due)]
                : [];
        }
    }

    // As soon as it is switched on, then a cadence after the last run.
    private DateTimeOffset? NextDue()
    {
        if (_control.GraphAutoSyncSince is not { } since) return null;
        lock (_gate) return _lastRunAt is { } last && last >= since ? last + Cadence : since;
    }
}
