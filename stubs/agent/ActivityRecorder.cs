// Stands in for the capture agent's recording: the foreground periods come from a JSON file named on
// the command line (--activity) instead of from the operating system.

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxleVel.Agent.Core.Licensing;
using IxleVel.Agent.Core.Models;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalStore;

namespace IxleVel.AgentStandIn;

/// <summary>
/// Records each period of the file once it has ended, as the agent records a segment when it closes:
/// while recording as an active segment with its foreground context, in private mode as a private
/// segment without context, and not at all while paused or while the licence stops collection. The
/// file is read again every second, so periods added to it are picked up; a period already in the
/// store (same start, end, process and title) is not recorded again.
/// </summary>
public sealed class ActivityRecorder
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly string? _path;
    private readonly SegmentRepository _segments;
    private readonly AuditRepository _audit;
    private readonly LicenceService _licence;
    private readonly CloudSyncCoordinator _cloud;
    private readonly AgentControl _control;
    private readonly ILogger _log;
    private readonly HashSet<Guid> _handled = [];

    public ActivityRecorder(string? path, SegmentRepository segments, AuditRepository audit,
        LicenceService licence, CloudSyncCoordinator cloud, AgentControl control, ILogger log)
    {
        _path = path is null ? null : Path.GetFullPath(path);
        _segments = segments;
        _audit = audit;
        _licence = licence;
        _cloud = cloud;
        _control = control;
        _log = log;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(stop)) RecordDue();
        }
        catch (OperationCanceledException)
        {
            // stopping
        }
    }

    /// <summary>Records the periods that have ended since the last call.</summary>
    public void RecordDue()
    {
        string state = _control.State;
        if (_path is null) return;

        List<(Period Period, DateTimeOffset Start, DateTimeOffset End)> periods;
        try
        {
            periods = JsonSerializer.Deserialize<List<Period>>(File.ReadAllText(_path), Json)!
                .Select(p => (p, Time(p.Start), Time(p.End)))
                .OrderBy(p => p.Item2).ToList();
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException)
        {
            _log.LogWarning("Activity file {Path} not read: {Message}", _path, e.Message);
            return;
        }

        DateTimeOffset now = DateTimeOffset.Now;
        for (int i = 0; i < periods.Count; i++)
        {
            var (p, start, end) = periods[i];
            Guid id = new(SHA256.HashData(Encoding.UTF8.GetBytes($"{start:O}|{end:O}|{p.Process}|{p.Title}"))[..16]);
            if (end > now || !_handled.Add(id) || _segments.GetSegmentOrigin(id).Exists) continue;
            if (state == "paused") continue;
            if (!LicenceService.IsCollectionAllowed(_licence.Evaluate(now, _audit.GetFirstEventAt())))
            {
                _log.LogWarning("Collection is stopped by the licence: {Start:t}-{End:t} not recorded.", start, end);
                continue;
            }

            bool isPrivate = state == "private";
            string? next = i + 1 < periods.Count ? periods[i + 1].Period.Process : null;
            ActivitySegment segment = new()
            {
                SegmentId = id,
                Kind = isPrivate ? SegmentKind.Private : SegmentKind.Active,
                StartedAt = start,
                EndedAt = end,
                ActiveSeconds = Math.Max(0, (int)(end - start).TotalSeconds - p.IdleSeconds),
                IdleSeconds = p.IdleSeconds,
                Context = isPrivate ? null : new ForegroundContext
                {
                    ProcessName = p.Process,
                    ApplicationName = p.Application,
                    ApplicationFamily = p.Family ?? ApplicationFamilies.ForProcess(p.Process),
                    WindowTitle = p.Title,
                    Domain = p.Domain,
                    NormalisedUrl = p.Url,
                    ResourceName = p.Resource,
                    ContextSource = p.Domain is null && p.Url is null ? "window_title" : "browser_extension",
                },
                PreviousProcessName = isPrivate || i == 0 ? null : periods[i - 1].Period.Process,
                EndReason = isPrivate ? "private" : next == p.Process ? "title_change" : "app_change",
                SessioniserVersion = 1,
                Input = isPrivate ? default : new InputCounts { KeyEvents = p.KeyEvents, ClickEvents = p.ClickEvents, ScrollEvents = p.ScrollEvents },
            };

            _segments.InsertSegment(segment);
            _audit.AppendEvent("segment_recorded", JsonSerializer.Serialize(new { segmentId = id, kind = segment.Kind.ToString().ToLowerInvariant() }));
            _cloud.TryQueueSegment(segment);
            if (!isPrivate && (p.Domain ?? p.Url) is not null) _control.BrowserEvent(end);
            _log.LogInformation("Recorded {Kind} {Start:t}-{End:t} {Process}", segment.Kind, start, end, isPrivate ? "" : p.Process);
        }
    }

    // A full ISO 8601 time, or a time of day for today (local time either way when no offset is given).
    private static DateTimeOffset Time(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

    /// <summary>One foreground period of the activity file.</summary>
    private sealed record Period(
        string Start,
        string End,
        string Process,
        string? Title = null,
        string? Application = null,
        string? Family = null,
        string? Domain = null,
        string? Url = null,
        string? Resource = null,
        int IdleSeconds = 0,
        int KeyEvents = 0,
        int ClickEvents = 0,
        int ScrollEvents = 0);
}
