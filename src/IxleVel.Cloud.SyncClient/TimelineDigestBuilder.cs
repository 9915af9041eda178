using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;
using IxleVel.SharedContracts;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxleVel.Cloud.SyncClient;

/// <summary>
/// Purpose: Projects locally-owned, already-reasoned data into the two documents
/// the companion syncs. This is the single place the desktop's reporting model is
/// mapped onto the shared contracts; everything else handles the documents opaquely.
///
/// INVARIANT: The digest only ever contains reporting output — totals,
/// bucketed classification, project/task associations, and bounded titles. No
/// window position, URL path, screenshot, key, or keystroke exists in
/// <see cref="ActivitySegment"/> or here. Extend the model rather than the mapping if
/// the companion ever needs something the model does not carry, because this type
/// must remain a pure projection of reported data.
/// </summary>
public static class TimelineDigestBuilder
{
    /// <summary>
    /// The source value reported for every desktop-derived segment. Exposed so callers and tests
    /// can distinguish derived desktop segments from edges the companion authored.
    /// </summary>
    public const string DesktopSource = "desktop";
    /// <summary>Source value for time entered by hand.</summary>
    public const string ManualSource = "manual";
    /// <summary>Segment kind value for manual entries — the model has no manual <see cref="SegmentKind"/>.</summary>
    public const string ManualKind = "manual";

    /// <summary>
    /// Build the digest for one local day.
    /// </summary>
    /// <param name="day">The local calendar day being reported.</param>
    /// <param name="generatedAt">When the digest was produced.</param>
    /// <param name="segments">The finalised desktop segments for that day.</param>
    /// <param name="assignments">Effective labels, keyed by segment id, from <see cref="LabelAssignmentRepository.GetAssignmentsForSegments"/>.</param>
    /// <param name="manualEntries">Time entered by hand that day, including edges resolved from the vault.</param>
    /// <param name="includeTitles">Whether window titles may be reported — the <c>title_reporting</c> privacy control.</param>
    public static TimelineDigest Build(
        DateOnly day,
        DateTimeOffset generatedAt,
        IReadOnlyList<ActivitySegment> segments,
        IReadOnlyDictionary<Guid, IReadOnlyList<EffectiveAssignment>> assignments,
        IReadOnlyList<ManualTimeEntryRow> manualEntries,
        bool includeTitles)
    {
        var reported = new List<DigestSegment>(segments.Count + manualEntries.Count);

        foreach (var segment in segments.OrderBy(s => s.StartedAt))
        {
            var labels = assignments.TryGetValue(segment.SegmentId, out var found) ? found : Array.Empty<EffectiveAssignment>();
            var isActive = segment.Kind == SegmentKind.Active;

            reported.Add(new DigestSegment
            {
                SegmentId = segment.SegmentId.ToString("D"),
                StartedAt = segment.StartedAt,
                EndedAt = segment.EndedAt,
                Kind = segment.Kind.ToString().ToLowerInvariant(),
                Source = DesktopSource,

                // Only active desktop work carries an application context.
                Application = isActive ? segment.Context?.ProcessName : null,
                ApplicationFamily = isActive ? segment.Context?.ApplicationFamily : null,

                // `title` is reported for desktop segments only when title
                // reporting is enabled.
                Title = isActive && includeTitles ? segment.Context?.WindowTitle : null,

                // Labels ride along so the companion can group and query locally.
                ActivityType = LabelName(labels, LabelKind.ActivityType),
                Client = LabelName(labels, LabelKind.Client),
                Project = LabelName(labels, LabelKind.Project),
                Task = LabelName(labels, LabelKind.Task),

                ActiveSeconds = segment.ActiveSeconds,
            });
        }

        var manualSeconds = 0;
        foreach (var entry in manualEntries.Where(e => !e.Deleted).OrderBy(e => e.StartedAt))
        {
            var running = !entry.EndedAt.HasValue;
            var ended = entry.EndedAt ?? entry.StartedAt;
            var seconds = running ? 0 : (int)Math.Max(0, (entry.EndedAt!.Value - entry.StartedAt).TotalSeconds);
            manualSeconds += seconds;

            reported.Add(new DigestSegment
            {
                SegmentId = entry.EntryId.ToString("D"),
                StartedAt = entry.StartedAt,
                EndedAt = ended,
                Kind = ManualKind,
                Source = ManualSource,
                ActivityType = entry.ActivityType,
                Client = entry.Client,
                Project = entry.Project,
                Task = entry.Task,
                Title = entry.Note,
                ActiveSeconds = seconds,
                Running = running,
            });
        }

        return new TimelineDigest
        {
            Day = day,
            GeneratedAt = generatedAt,
            Segments = reported.OrderBy(r => r.StartedAt).ToList(),
            Totals = new DigestTotals
            {
                ActiveSeconds = segments.Where(s => s.Kind == SegmentKind.Active).Sum(s => s.ActiveSeconds),
                IdleSeconds = segments.Sum(s => s.Kind is SegmentKind.Active or SegmentKind.Idle ? s.IdleSeconds : 0),
                ManualSeconds = manualSeconds,
            },
        };
    }

    /// <summary>Build the slow-moving catalogue document from the local label store.</summary>
    public static CatalogueSnapshot BuildCatalogue(
        DateTimeOffset generatedAt,
        IReadOnlyList<Label> activityTypes,
        IReadOnlyList<Client> clients,
        IReadOnlyList<Project> projects,
        IReadOnlyList<TaskItem> tasks) =>
        new()
        {
            GeneratedAt = generatedAt,
            ActivityTypes = activityTypes
                .Where(l => l.IsActive)
                .Select(l => l.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Clients = clients.Select(c => new SharedContracts.CatalogueClient { Id = c.ClientId, Name = c.Name, Code = c.Code }).ToList(),
            Projects = projects.Select(p => new SharedContracts.CatalogueProject
            {
                Id = p.ProjectId,
                ClientId = p.ClientId,
                Name = p.Name,
                Code = p.Code,
                Billable = p.IsBillableDefault,
            }).ToList(),
            Tasks = tasks.Select(t => new SharedContracts.CatalogueTask { Id = t.TaskId, ProjectId = t.ProjectId, Name = t.Name }).ToList(),
        };

    /// <summary>
    /// Stable hash of a digest for skip-if-unchanged. <see cref="TimelineDigest.GeneratedAt"/>
    /// is always advancing and carries no meaning, so it is excluded from the hash — otherwise
    /// every scan would produce a "changed" digest and the skip would never fire.
    /// </summary>
    public static string Hash(TimelineDigest digest) =>
        Hash(JsonSerializer.SerializeToUtf8Bytes(digest with { GeneratedAt = default }, CompanionSchema.Json));

    /// <summary>Stable hash of a catalogue snapshot, ignoring <see cref="CatalogueSnapshot.GeneratedAt"/>.</summary>
    public static string Hash(CatalogueSnapshot catalogue) =>
        Hash(JsonSerializer.SerializeToUtf8Bytes(catalogue with { GeneratedAt = default }, CompanionSchema.Json));

    static string Hash(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes))[..32];

    static string? LabelName(IReadOnlyList<EffectiveAssignment> labels, LabelKind kind) =>
        labels.FirstOrDefault(l => l.Label.Kind == kind)?.Label.Name;
}
