using System.Diagnostics;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.Agent.Core.Models;
using IxleVel.Integrations.Graph;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;

namespace IxleVel.Tests.Graph;

// Microsoft 365 sign-in, the two Graph fetches and the enrichment of a day's segments, through the
// project's GraphAuthService, GraphMailClient and GraphSyncService against the Microsoft stand-in
// (stubs/microsoft) on loopback, and the agent stand-in's scheduled sync in the same data root.
public sealed class GraphSyncTests : IDisposable
{
    private const string User = "alice@contoso.example";
    private readonly string _temp = Directory.CreateTempSubdirectory("graph-").FullName;
    private readonly string _root;

    public GraphSyncTests() => _root = Directory.CreateDirectory(Path.Combine(_temp, "IxleVel")).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task Connecting_then_syncing_a_day_enriches_its_mail_and_meeting_segments_until_disconnected()
    {
        DateOnly day = new(2025, 1, 6);
        using StandIn microsoft = Microsoft(day);
        GraphAuthService auth = new(Configured(), loginUrl: microsoft.Url);
        using LocalDatabase db = new(Path.Combine(_temp, "ixlevel.db"));
        SegmentRepository segments = new(db);
        Guid[] ids = Segments(segments, day);
        GraphSyncService sync = new(auth, new GraphMailClient(auth, new HttpClient(), microsoft.Url), segments);

        Assert.Equal(User, await Connect(auth, microsoft));
        SyncResult result = await sync.SyncAsync(day);

        Assert.Equal(new SyncResult(1, 1, 2), result);
        Assert.Equal(Enriched(("client.example", "Lease renewal"), ("partner.example", "Budget review")),
            Context(segments, day, ids));

        // A later start reads the account from the protected cache; signed out, a sync is refused.
        GraphAuthService restarted = new(new GraphConfigStore(_root), loginUrl: microsoft.Url);
        await restarted.RefreshAccountAsync();
        Assert.Equal(User, restarted.AccountUpn);
        auth.SignOut();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => sync.SyncAsync(day));
        Assert.StartsWith("Not connected to Microsoft 365", refused.Message);
    }

    [Fact]
    public async Task The_agent_syncs_today_once_automatic_sync_is_switched_on_and_stops_when_disconnected()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        using StandIn microsoft = Microsoft(today);
        GraphAuthService auth = new(Configured(), loginUrl: microsoft.Url);
        await Connect(auth, microsoft);
        using LocalDatabase db = new(Path.Combine(_root, "ixlevel.db"));
        SegmentRepository segments = new(db);
        Guid[] ids = Segments(segments, today);

        // The agent shares the dashboard's data root: its access key and the key of the protected token cache.
        string testRoot = new ProductInfo().DataRoot;
        File.WriteAllText(Path.Combine(_root, "access.key"), LocalAccessKey.GetOrCreate(testRoot));
        File.Copy(Path.Combine(testRoot, "secret.key"), Path.Combine(_root, "secret.key"));
        using StandIn agent = new("agent", "IxleVel.AgentStandIn", new Dictionary<string, string> { ["XDG_DATA_HOME"] = _temp },
            "--IxleVel:MicrosoftLoginUrl", microsoft.Url,
            "--IxleVel:MicrosoftGraphUrl", microsoft.Url);
        AgentControlClient control = new(new LocalEndpoints(_root), new ProductInfo());

        Assert.Empty((await Status(control, _ => true)).ScheduledSyncs!);
        Assert.True(await control.SetGraphAutoSyncAsync(true));
        ScheduledSyncStatus run = (await Status(control, s => s.ScheduledSyncs is [{ LastRunAt: not null }])).ScheduledSyncs![0];
        Assert.Equal(("every 30 minutes", "1 sent message(s), 1 event(s); 2 segment(s) enriched"), (run.Cadence, run.LastResult));
        Assert.InRange(run.NextDueAt - run.LastRunAt!.Value, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(31));
        Assert.Equal(Enriched(("client.example", "Lease renewal"), ("partner.example", "Budget review")),
            Context(segments, today, ids));

        // Disconnected on the dashboard, the agent's next run is refused too.
        auth.SignOut();
        Assert.True(await control.SetGraphAutoSyncAsync(false));
        Assert.Empty((await Status(control, s => s.ScheduledSyncs is [])).ScheduledSyncs!);
        Assert.True(await control.SetGraphAutoSyncAsync(true));
        DateTimeOffset firstRun = run.LastRunAt.Value;
        run = (await Status(control, s => s.ScheduledSyncs is [{ LastRunAt: { } at }] && at > firstRun)).ScheduledSyncs![0];
        Assert.StartsWith("Failed: Not connected to Microsoft 365", run.LastResult);
    }

    // The stand-in with a mailbox: on the day, a message and an event that match a segment each; the
    // day before, a message and an event that are outside the day's query.
    private StandIn Microsoft(DateOnly day)
    {
        string mailbox = Path.Combine(_temp, "mailbox.json");
        File.WriteAllText(mailbox, $$"""
            {
              "sentItems": [
                { "sentAt": "{{At(day, 9, 30):O}}", "subject": "RE: Lease renewal", "to": ["bob@client.example"], "cc": ["eve@contoso.example"] },
                { "sentAt": "{{At(day, -1, 9, 30):O}}", "subject": "Old news", "to": ["bob@old.example"] }
              ],
              "events": [
                { "start": "{{At(day, 10, 0):O}}", "end": "{{At(day, 11, 0):O}}", "subject": "Budget review", "organizer": "carol@partner.example", "attendees": ["alice@contoso.example"] },
                { "start": "{{At(day, -1, 10, 0):O}}", "end": "{{At(day, -1, 11, 0):O}}", "subject": "Old meeting", "organizer": "carol@old.example", "attendees": [] }
              ]
            }
            """);
        return new StandIn("microsoft", "IxleVel.MicrosoftStandIn", "--user", User, "--mailbox", mailbox);
    }

    private GraphConfigStore Configured()
    {
        GraphConfigStore store = new(_root);
        store.Save(new GraphConfig { ClientId = Guid.NewGuid().ToString(), TenantId = "organizations" });
        return store;
    }

    // The device code flow, the code approved on the stand-in's page as the user does in a browser.
    private static async Task<string> Connect(GraphAuthService auth, StandIn microsoft)
    {
        using HttpClient browser = new();
        Task<HttpResponseMessage>? approval = null;
        string upn = await auth.StartDeviceCodeAsync((code, url) =>
        {
            Assert.Equal(microsoft.Url + "/devicelogin", url);
            approval = browser.PostAsync(url, new FormUrlEncodedContent([new("code", code)]));
        });
        Assert.True((await approval!).IsSuccessStatusCode);
        return upn;
    }

    // An email segment drafting the message, a meeting during the event, and an email segment and a
    // document overlapping neither or not meetings.
    private static Guid[] Segments(SegmentRepository segments, DateOnly day) =>
    [
        Insert(segments, At(day, 9, 15), At(day, 9, 28), "outlook", "email"),
        Insert(segments, At(day, 10, 5), At(day, 10, 50), "teams", "meeting"),
        Insert(segments, At(day, 8, 0), At(day, 8, 30), "outlook", "email"),
        Insert(segments, At(day, 10, 0), At(day, 11, 0), "winword", "word_processor"),
    ];

    private static Guid Insert(SegmentRepository segments, DateTimeOffset start, DateTimeOffset end, string process, string family)
    {
        Guid id = Guid.NewGuid();
        segments.InsertSegment(new ActivitySegment
        {
            SegmentId = id, Kind = SegmentKind.Active, StartedAt = start, EndedAt = end, ActiveSeconds = (int)(end - start).TotalSeconds,
            Context = new ForegroundContext { ProcessName = process, ApplicationFamily = family, WindowTitle = process },
        });
        return id;
    }

    private static (string?, string?)[] Enriched(params (string?, string?)[] matched) => [.. matched, (null, null), (null, null)];

    private static (string?, string?)[] Context(SegmentRepository segments, DateOnly day, Guid[] ids)
    {
        var byId = segments.GetSegmentsForDay(day, At(day, 0, 0).Offset).ToDictionary(s => s.SegmentId);
        return ids.Select(id => (byId[id].Context?.Domain, byId[id].Context?.ResourceName)).ToArray();
    }

    private static async Task<AgentStatus> Status(AgentControlClient control, Func<AgentStatus, bool> until)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            if (await control.GetStatusAsync() is { } status && until(status)) return status;
            if (waited.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("the agent's status did not come");
            await Task.Delay(100);
        }
    }

    private static DateTimeOffset At(DateOnly day, int hour, int minute) => At(day, 0, hour, minute);

    private static DateTimeOffset At(DateOnly day, int days, int hour, int minute)
    {
        DateTime local = day.AddDays(days).ToDateTime(new TimeOnly(hour, minute));
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}
