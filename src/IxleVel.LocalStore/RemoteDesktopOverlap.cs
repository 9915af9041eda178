using IxleVel.Agent.Core.Models;

namespace IxleVel.LocalStore;

/// <summary>
/// Display-time attribution of work done through a remote desktop client. Locally such time only
/// shows the client; the linked remote server's own segments show what was worked on. A local
/// client segment that overlaps remote segments takes the context of the one it overlaps most,
/// so it is shown and classified as that work. Ids, times and counts stay as stored; nothing is
/// written back.
/// </summary>
public static class RemoteDesktopOverlap
{
    private const string RemoteDesktopFamily = "remote_desktop";

    public static bool IsRemoteDesktopClient(string? processName) =>
        processName is not null && ApplicationFamilies.ForProcess(processName) == RemoteDesktopFamily;

    public static IReadOnlyList<ActivitySegment> Resolve(IReadOnlyList<ActivitySegment> segments)
    {
        var remote = segments.Where(s => s.IsRemote && s.Context is not null).ToList();
        if (remote.Count == 0)
        {
            return segments;
        }

        return segments
            .Select(s => !s.IsRemote && IsRemoteDesktopClient(s.Context?.ProcessName)
                    && remote.Where(r => Overlap(s, r) > TimeSpan.Zero).MaxBy(r => Overlap(s, r)) is { } target
                ? s with { Context = target.Context }
                : s)
            .ToList();
    }

    private static TimeSpan Overlap(ActivitySegment a, ActivitySegment b) =>
        (a.EndedAt < b.EndedAt ? a.EndedAt : b.EndedAt) - (a.StartedAt > b.StartedAt ? a.StartedAt : b.StartedAt);
}
