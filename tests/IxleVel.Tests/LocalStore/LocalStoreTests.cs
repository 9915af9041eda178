using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalStore;
using IxleVel.LocalStore.Migrations;

namespace IxleVel.Tests.LocalStore;

public sealed class LocalStoreTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2025, 3, 4, 9, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ixlevel-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The "missing" folder does not exist beforehand, so opening the database must create its
    /// directory.
    /// </summary>
    private string DbPath => Path.Combine(_folder, "missing", "ixlevel.db");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private LocalDatabase Open() => new(DbPath);

    private static ActivitySegment Segment(string process, int minute, int minutes, Guid? origin = null) => new()
    {
        SegmentId = Guid.NewGuid(), Kind = SegmentKind.Active, EndReason = "app_change", OriginDeviceId = origin,
        StartedAt = Start.AddMinutes(minute), EndedAt = Start.AddMinutes(minute + minutes),
        Context = new ForegroundContext { ProcessName = process },
    };

    private static Guid InsertSegment(LocalDatabase db)
    {
        var segment = Segment("winword.exe", 0, 5);
        new SegmentRepository(db).InsertSegment(segment);
        return segment.SegmentId;
    }

    private static List<(long, string)> Applied(LocalDatabase db)
    {
        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = "SELECT version, applied_at FROM schema_migrations ORDER BY version;";
        using var reader = cmd.ExecuteReader();
        var rows = new List<(long, string)>();
        while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetString(1)));
        return rows;
    }

    [Fact]
    public void NewFileGetsEveryMigrationAndReopeningAppliesNothing()
    {
        List<(long, string)> applied;
        using (var db = Open()) applied = Applied(db);
        // A new file records every migration, in version order.
        Assert.Equal(MigrationScripts.All.Select(m => (long)m.Version), applied.Select(a => a.Item1));

        using var reopened = Open();
        // Reopening gives the same versions and the same applied_at, so no migration ran again.
        Assert.Equal(applied, Applied(reopened));
    }

    [Fact]
    public void AnotherRequestsWriteDoesNotJoinAPendingTransaction()
    {
        using var db = Open();
        var audit = new AuditRepository(db);
        // The append runs on another thread while a transaction is open on the shared connection,
        // and the 300 ms sleep lets it try its write before the rollback. The event surviving the
        // rollback shows it did not join that transaction.
        using (var transaction = db.Connection.BeginTransaction())
        {
            var otherRequest = new Thread(() => audit.AppendEvent("pause", null));
            otherRequest.Start();
            Thread.Sleep(300);
            transaction.Rollback();
            otherRequest.Join();
        }
        Assert.NotNull(audit.GetFirstEventAt());
    }

    [Fact]
    public void NewAssignmentSupersedesOnlyTheSameLabelKind()
    {
        using var db = Open();
        var catalog = new LabelCatalogRepository(db);
        var assignments = new LabelAssignmentRepository(db);
        var segment = InsertSegment(db);
        var email = catalog.CreateActivityTypeLabel("email").LabelId;
        var meeting = catalog.CreateActivityTypeLabel("meeting").LabelId;
        var client = catalog.CreateClient("Acme").LabelId;

        // Email and meeting are both activity types, so the later manual meeting supersedes the
        // rule's email; the client label is another kind and stays.
        assignments.Assign(segment, email, "user_rule");
        assignments.Assign(segment, client, provenance: "manual", 1.0);
        assignments.Assign(segment, meeting, provenance: "manual", 1.0);

        var effective = assignments.GetEffectiveAssignments(segment).Select(e => e.Label.LabelId);
        Assert.Equal(new[] { client, meeting }.Order(), effective.Order());
        // There are two labelled examples, matching the two effective assignments.
        Assert.Equal(2, assignments.GetLabelledExamples(10).Count);
    }

    [Fact]
    public void DefaultRulesAreSeededOnceAndDisabledRulesLeftOut()
    {
        using var db = Open();
        var catalog = new LabelCatalogRepository(db);
        var rules = new RuleRepository(db);
        catalog.SeedActivityTypeLabels();

        var seeded = DefaultRuleSeeder.SeedDefaults(catalog, rules);
        // Seeding again adds nothing.
        Assert.Equal(0, DefaultRuleSeeder.SeedDefaults(catalog, rules));

        var all = rules.GetRules();
        Assert.Equal(seeded, all.Count);
        Assert.Contains(all, r => r.Predicate == new RulePredicate(DomainPattern: "*.github.com") && r.Scope == "future_only");
        // A disabled rule stays in GetRules but drops out of the enabledOnly list.
        rules.SetEnabled(all[0].RuleId, false);
        Assert.DoesNotContain(rules.GetRules(enabledOnly: true), r => r.RuleId == all[0].RuleId);
    }

    [Fact]
    public void CsvImportReportsABadRowAndKeepsTheRest()
    {
        using var db = Open();
        var catalog = new LabelCatalogRepository(db);
        // The matter "Orphan" names a client that doesn't exist and is the one error; the task
        // finds its project by name, and "yes" makes the project billable by default.
        const string csv = "type,name,code,client,project,billable\n" +
            "client,Acme Corp,ACME,,,\n" +
            "matter,Acme v Beta,ACME-001,Acme Corp,,yes\n" +
            "matter,Orphan,,Nobody Ltd,,\n" +
            "task,Draft complaint,,,Acme v Beta,\n" +
            "activity_type,legal_research,,,,\n";

        var result = LabelCsvImport.Import(catalog, csv);

        Assert.Equal((1, 1, 1, 1), (result.Clients, result.Projects, result.Tasks, result.ActivityTypes));
        Assert.Contains("Nobody Ltd", Assert.Single(result.Errors));
        var project = Assert.Single(catalog.GetProjects());
        Assert.Equal((catalog.GetClients()[0].ClientId, true), (project.ClientId, project.IsBillableDefault));
        Assert.Equal(project.ProjectId, Assert.Single(catalog.GetTasks()).ProjectId);
        // Importing again skips the four rows already there; the bad row is not counted as
        // skipped.
        Assert.Equal(4, LabelCsvImport.Import(catalog, csv).Skipped);
    }

    [Fact]
    public void FeedbackAdvancesTheSuggestionAndRejectionsAreKept()
    {
        using var db = Open();
        var suggestions = new SuggestionRepository(db);
        var segment = InsertSegment(db);
        suggestions.RecordShown(segment, null, "email", "ActivityType", 0.8, "[]", "rules_v2");
        var shown = Assert.Single(suggestions.GetRecentForSegments([segment])[segment]);

        suggestions.RecordFeedback(shown.SuggestionId, "rejected", null);

        Assert.Equal("rejected", Assert.Single(suggestions.GetRecentForSegments([segment])[segment]).Status);
        var dismissed = Assert.Single(suggestions.GetDismissed(10));
        // A rejection stays listed as dismissed, with the label name and the segment's process.
        Assert.Equal(("email", "winword.exe"), (dismissed.LabelName, dismissed.ProcessName));
    }

    [Fact]
    public void FailedUploadsAreRetriedAndUploadedOnesNeverReturn()
    {
        using var db = Open();
        var cloud = new CloudSyncRepository(db);
        cloud.Enqueue(InsertSegment(db), "{}");
        cloud.Enqueue(InsertSegment(db), "{}");
        var queued = cloud.GetPending(10).Select(q => q.QueueId).ToList();

        cloud.MarkAttemptFailed(queued, "offline");
        // A failed attempt leaves both rows pending, in the same order.
        Assert.Equal(queued, cloud.GetPending(10).Select(q => q.QueueId));

        cloud.MarkUploaded([queued[0]], "batch-1");
        Assert.Equal(queued[1], Assert.Single(cloud.GetPending(10)).QueueId);
        Assert.Equal((1, 1), (cloud.PendingCount(), cloud.UploadedCount()));

        // Queued envelopes must not block deleting their segments.
        new SegmentRepository(db).DeleteAllSegments();
        // Deleting the segments also takes their queued rows out of the pending count.
        Assert.Equal(0, cloud.PendingCount());
    }

    [Fact]
    public void TailTrimRemovesOnlyThisDevicesSegments()
    {
        using var db = Open();
        var segments = new SegmentRepository(db);
        // Local segments at minutes 0 to 10 and 30 to 40 and a remote one at 40 to 50; trimming
        // from minute 20 deletes only the local 30 to 40 one, though the remote one also starts
        // after the cut.
        var kept = Segment("winword.exe", 0, 10);
        var trimmed = Segment("winword.exe", 30, 10);
        var remote = Segment("excel.exe", 40, 10, origin: Guid.NewGuid());
        segments.InsertSegment(kept);
        segments.InsertSegment(trimmed);
        segments.ReplaceRemoteHour(remote.OriginDeviceId!.Value, Start, [remote]);
        var assignments = new LabelAssignmentRepository(db);
        // The remote segment's label assignment must survive the trim too.
        assignments.Assign(remote.SegmentId, new LabelCatalogRepository(db).CreateClient("Acme").LabelId, "manual", 1.0);

        Assert.Equal(1, segments.DeleteSegmentsSince(Start.AddMinutes(20)));
        Assert.Equal([true, false, true], new[] { kept, trimmed, remote }.Select(s => segments.GetSegmentOrigin(s.SegmentId).Exists));
        Assert.Single(assignments.GetEffectiveAssignments(remote.SegmentId));
    }

    [Fact]
    public void EnrichmentWithoutAResourceKeepsTheOneThereIs()
    {
        using var db = Open();
        var segments = new SegmentRepository(db);
        var segment = Segment("outlook.exe", 0, 10) with { Context = new ForegroundContext { ProcessName = "outlook.exe", ResourceName = "RE: Matter 48213" } };
        segments.InsertSegment(segment);

        // A null resource sets the domain but keeps the resource name already there.
        Assert.True(segments.EnrichSegmentContext(segment.SegmentId, "client.example", null, "graph_mail", 0.8));
        var enriched = Assert.Single(segments.GetSegmentsBetween(Start, Start.AddHours(1), null)).Context!;
        Assert.Equal(("client.example", "RE: Matter 48213"), (enriched.Domain, enriched.ResourceName));
    }

    [Fact]
    public void RemoteDesktopClientTimeTakesTheOverlappingRemoteWork()
    {
        // The remote excel work at minutes 2 to 10 lies within the mstsc time at 0 to 10; the
        // winword segment at 10 to 15 doesn't overlap it.
        var client = Segment("mstsc.exe", 0, 10);
        var remote = Segment("excel.exe", 2, 8, origin: Guid.NewGuid());
        var other = Segment("winword.exe", 10, 5);

        var resolved = RemoteDesktopOverlap.Resolve([client, remote, other]);

        Assert.Equal([client.SegmentId, remote.SegmentId, other.SegmentId], resolved.Select(s => s.SegmentId));
        // All three keep their ids and order; the mstsc segment takes the remote process name.
        Assert.Equal(["excel.exe", "excel.exe", "winword.exe"], resolved.Select(s => s.Context!.ProcessName));
    }
}
