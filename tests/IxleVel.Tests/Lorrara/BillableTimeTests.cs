using System.Text.Json;
using IxleVel.Agent.Core.Labelling;
using IxleVel.Agent.Core.Models;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using IxleVel.Packs.Legal;

namespace IxleVel.Tests.Lorrara;

// The /time page's jobs, run as the page runs them behind the licence check: the Lawyer pack seeded, a day
// of segments and phone entries in a store of its own, reconstructed, exported and sent to LorraraManager.
public sealed class BillableTimeTests : IDisposable
{
    private static readonly DateOnly Day = new(2025, 1, 6);
    private readonly string _folder = Directory.CreateTempSubdirectory("billable-").FullName;
    private readonly LocalDatabase _db;
    private readonly BillableTimeService _billable;

    public BillableTimeTests()
    {
        _db = new LocalDatabase(Path.Combine(_folder, "ixlevel.db"));
        LabelCatalogRepository catalog = new(_db);
        RuleRepository rules = new(_db);
        LabelAssignmentRepository assignments = new(_db);
        CompanionRepository companion = new(_db);
        _billable = new BillableTimeService(new SegmentRepository(_db), rules, catalog, assignments, companion);
        new LegalPack().Seed(catalog, rules);

        // The two winword segments, 9:00 to 9:10 and 9:12 to 9:20, become one 20-minute entry for
        // matter ABC-2024-0042 at 0.3 hours.
        Record(9, 0, 600, "winword", "word_processor", "ABC-2024-0042 Lease.docx - iManage Work");
        Record(9, 12, 480, "winword", "word_processor", "ABC-2024-0042 Lease.docx - iManage Work");
        // Idle from 9:20 to 9:40 gives no entry but the first gap, 20 minutes.
        Record(9, 20, 1200, "", "unknown", null, kind: SegmentKind.Idle);
        // Research from 9:40 to 9:45 is 5 minutes, 0.1 hours, with matter 48213 taken from the
        // title.
        Record(9, 40, 300, "chrome", "browser", "Westlaw - Case 48213", "next.westlaw.com");
        // A project label gives the matter; a rule onto a client is no activity.
        Guid mail = Record(10, 0, 1080, "outlook", "email", "RE: Acme completion - Outlook");
        assignments.Assign(mail, catalog.CreateProject("Acme v Beta").LabelId!, "manual", 1.0);
        rules.CreateRule("Acme mail", new RulePredicate(TitlePattern: "*Acme*"), catalog.CreateClient("Acme").LabelId, "future_only", 100, true);
        // Slack from 11:05 to 11:11 has no matter and is not billable.
        Record(11, 5, 360, "slack", "communication", "general");
        // Phone entries: a closed one, and one still running.
        companion.UpsertManualEntries(
        [
            new ManualTimeEntryRow(Guid.NewGuid(), At(10, 30), At(11, 0), "meeting", null, "Beta Holdings", null, null, true, "phone", false, DateTimeOffset.UtcNow),
            new ManualTimeEntryRow(Guid.NewGuid(), At(11, 30), null, "meeting", "Acme", null, null, null, true, "phone", false, DateTimeOffset.UtcNow),
        ]);
    }

    public void Dispose()
    {
        _db.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void A_day_becomes_tenth_hour_entries_by_matter_and_activity_with_gaps_totals_and_csv()
    {
        ReconstructionResult day = _billable.GetDay(Day);

        // The phone entry still running from 11:30 gives no entry; the closed one takes "Beta
        // Holdings" as its matter.
        Assert.Equal(
        [
            ("ABC-2024-0042", "document_drafting", At(9, 0), At(9, 20), 0.3, true, "Drafting and revising documents"),
            ("48213", "legal_research", At(9, 40), At(9, 45), 0.1, true, "Legal research"),
            ("Acme v Beta", "email", At(10, 0), At(10, 18), 0.3, true, "Correspondence"),
            ("Beta Holdings", "meeting", At(10, 30), At(11, 0), 0.5, true, "Meeting / attendance"),
            (null, "communication", At(11, 5), At(11, 11), 0.1, false, "Correspondence"),
        ], day.Entries.Select(e => (e.MatterId, e.ActivityType, e.Start, e.End, e.Hours, e.Billable, e.Narrative)));
        // The gaps are 9:20 to 9:40, 9:45 to 10:00 and 10:18 to 10:30; the five minutes from 11:00
        // to 11:05 are not listed.
        Assert.Equal([(At(9, 20), 20), (At(9, 45), 15), (At(10, 18), 12)], day.Gaps.Select(g => (g.Start, g.Minutes)));
        // Billable hours are 0.3 + 0.1 + 0.3 + 0.5 = 1.2, and the unbillable 0.1 makes the total
        // 1.3.
        Assert.Equal((1.2, 1.3), (day.BillableHours, day.TotalHours));

        // The page exports its edited rows.
        DraftTimeEntry edited = day.Entries[0] with { Hours = 0.5, Narrative = "Lease, \"redline\"" };
        // The edited hours and narrative are what is written. A narrative with a comma and quotes
        // is quoted with its quotes doubled, a null matter becomes "(unassigned)", and billable is
        // written as yes or no.
        Assert.Equal(
            "Date,Matter,Activity,Start,End,Hours,Billable,Narrative\n" +
            "2025-01-06,ABC-2024-0042,document_drafting,09:00,09:20,0.5,yes,\"Lease, \"\"redline\"\"\"\n" +
            "2025-01-06,(unassigned),communication,11:05,11:11,0.1,no,Correspondence\n",
            BillableTimeService.ToCsv(Day, [edited, day.Entries[4]]).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void A_phone_entry_across_midnight_counts_on_each_day_for_its_own_part()
    {
        // This entry runs from 23:30 to 0:30 the next day.
        new CompanionRepository(_db).UpsertManualEntries(
            [new ManualTimeEntryRow(Guid.NewGuid(), At(23, 30), At(23, 30).AddHours(1), "meeting", "Acme", null, null, null, true, "phone", false, DateTimeOffset.UtcNow)]);

        // On the day it counts only from 23:30 to midnight, half an hour, and comes last.
        Assert.Equal((At(23, 30), At(23, 30).AddMinutes(30), 0.5), _billable.GetDay(Day).Entries.Select(e => (e.Start, e.End, e.Hours)).Last());
        // The next day gets the rest, ending at 0:30, also 0.5 hours.
        Assert.Equal((At(23, 30).AddHours(1), 0.5), _billable.GetDay(Day.AddDays(1)).Entries.Select(e => (e.End, e.Hours)).Single());
    }

    [Fact]
    public async Task Send_to_LorraraManager_imports_the_days_entries_once_and_a_wrong_key_is_refused()
    {
        string store = Path.Combine(_folder, "entries.json"), catalogue = Path.Combine(_folder, "catalogue.json");
        File.WriteAllText(catalogue, """{ "clients": [], "projects": [], "tasks": [] }""");
        using StandIn lorrara = new("lorrara", "IxleVel.LorraraStandIn", "--api-key", "key-1", "--catalogue", catalogue, "--store", store);
        LorraraSettings settings = new() { Enabled = true, BaseUrl = lorrara.Url + "/", ApiKey = "key-1", Engineer = "eng@example.com" };
        LorraraFeedClient feed = new(new HttpClient());

        // As the page sends its rows.
        LorraraFeedRequest request = new(settings.Engineer, Day.ToString("yyyy-MM-dd"), "ixlevel",
            _billable.GetDay(Day).Entries.Select(e => new LorraraTimeEntry(
                StartedAt: e.Start.ToString("o"),
                DurationMinutes: (int)Math.Round(e.Hours * 60),
                Description: e.Narrative,
                BmsTicketId: int.TryParse(e.MatterId, out var tid) ? tid : null,
                Matter: e.MatterId,
                Billable: e.Billable)).ToList());

        // Hours go back to minutes, so 0.3 h is 18 rather than the 20 the drafting spanned, and
        // 0.1 h is 6. Only the all-digit matter 48213 becomes a ticket id. All five entries are
        // imported.
        Assert.Equal(new LorraraFeedResult(5, 0, null), await feed.PushAsync(settings, request));
        using JsonDocument stored = JsonDocument.Parse(File.ReadAllText(store));
        Assert.All(stored.RootElement.EnumerateArray(), s => Assert.Equal(("eng@example.com", "2025-01-06", "ixlevel"),
            (s.GetProperty("engineer").GetString(), s.GetProperty("recordingDate").GetString(), s.GetProperty("source").GetString())));
        Assert.Equal(
        [
            (At(9, 0), 18, "Drafting and revising documents", (int?)null, "ABC-2024-0042", true),
            (At(9, 40), 6, "Legal research", 48213, "48213", true),
            (At(10, 0), 18, "Correspondence", null, "Acme v Beta", true),
            (At(10, 30), 30, "Meeting / attendance", null, "Beta Holdings", true),
            (At(11, 5), 6, "Correspondence", null, null, false),
        ], stored.RootElement.EnumerateArray().Select(s => s.GetProperty("entry")).Select(e => (
            DateTimeOffset.Parse(e.GetProperty("startedAt").GetString()!), e.GetProperty("durationMinutes").GetInt32(),
            e.GetProperty("description").GetString(), e.GetProperty("bmsTicketId").ValueKind == JsonValueKind.Null ? null : (int?)e.GetProperty("bmsTicketId").GetInt32(),
            e.GetProperty("matter").GetString(), e.GetProperty("billable").GetBoolean())));

        // With another key the endpoint answers 401, and both counts come back as zero.
        Assert.Equal(new LorraraFeedResult(0, 0, "The endpoint returned HTTP 401."),
            await feed.PushAsync(settings with { ApiKey = "key-2" }, request));
    }

    /// <summary>
    /// This is a local wall-clock time on the fixed day, with the machine's offset at that instant,
    /// so the expectations follow the local day.
    /// </summary>
    private static DateTimeOffset At(int hour, int minute)
    {
        DateTime local = Day.ToDateTime(new TimeOnly(hour, minute));
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }

    private Guid Record(int hour, int minute, int seconds, string process, string family, string? title,
        string? domain = null, SegmentKind kind = SegmentKind.Active)
    {
        Guid id = Guid.NewGuid();
        new SegmentRepository(_db).InsertSegment(new ActivitySegment
        {
            SegmentId = id, Kind = kind, StartedAt = At(hour, minute), EndedAt = At(hour, minute).AddSeconds(seconds),
            ActiveSeconds = kind == SegmentKind.Active ? seconds : 0, IdleSeconds = kind == SegmentKind.Idle ? seconds : 0,
            Context = new ForegroundContext { ProcessName = process, ApplicationFamily = family, WindowTitle = title, Domain = domain },
            EndReason = "app_change",
        });
        return id;
    }
}
