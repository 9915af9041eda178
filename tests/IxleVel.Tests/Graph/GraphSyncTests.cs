using IxleVel.Agent.Core.Models;
using IxleVel.Integrations.Graph;
using IxleVel.LocalStore;

namespace IxleVel.Tests.Graph;

// Microsoft 365 sign-in, the two Graph fetches and the enrichment of a day's segments, through the
// project's GraphAuthService, GraphMailClient and GraphSyncService against the Microsoft stand-in
// (stubs/microsoft) on loopback.
public sealed class GraphSyncTests : IDisposable
{
    internal const string User = "alice@contoso.example";
    private readonly string _temp = Directory.CreateTempSubdirectory("graph-").FullName;
    private readonly string _root;

    public GraphSyncTests() => _root = Directory.CreateDirectory(Path.Combine(_temp, "IxleVel")).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    [Fact]
    public async Task Connecting_then_syncing_a_day_enriches_only_its_mail_and_meeting_segments()
    {
        DateOnly day = new(2025, 1, 6);
        using StandIn microsoft = Microsoft(_temp, day);
        GraphAuthService auth = new(Configured(_root), loginUrl: microsoft.Url);
        using LocalDatabase db = new(Path.Combine(_temp, "ixlevel.db"));
        SegmentRepository segments = new(db);
        Guid[] ids = Segments(segments, day);
        GraphSyncService sync = new(auth, new GraphMailClient(auth, new HttpClient(), microsoft.Url), segments);

        Assert.Equal(User, await Connect(auth, microsoft));
        SyncResult result = await sync.SyncAsync(day);

        Assert.Equal(new SyncResult(1, 1, 2), result);
        Assert.Equal(Enriched(("client.example", "Lease renewal"), ("partner.example", "Budget review")),
            Context(segments, day, ids));

        // A later start (the page loading again, the agent) reads the account from the protected cache.
        GraphAuthService restarted = new(new GraphConfigStore(_root), loginUrl: microsoft.Url);
        await restarted.RefreshAccountAsync();
        Assert.Equal(User, restarted.AccountUpn);
    }

    // The stand-in with a mailbox: on the day, a message and an event that match a segment each; the
    // day before, a message and an event that are outside the day's query.
    internal static StandIn Microsoft(string folder, DateOnly day)
    {
        string mailbox = Path.Combine(folder, "mailbox.json");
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

    internal static GraphConfigStore Configured(string root)
    {
        GraphConfigStore store = new(root);
        store.Save(new GraphConfig { ClientId = Guid.NewGuid().ToString(), TenantId = "organizations" });
        return store;
    }

    // The device code flow, the code approved on the stand-in's page as the user does in a browser.
    internal static async Task<string> Connect(GraphAuthService auth, StandIn microsoft)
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
    internal static Guid[] Segments(SegmentRepository segments, DateOnly day) =>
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

    internal static (string?, string?)[] Enriched(params (string?, string?)[] matched) => [.. matched, (null, null), (null, null)];

    internal static (string?, string?)[] Context(SegmentRepository segments, DateOnly day, Guid[] ids)
    {
        var byId = segments.GetSegmentsForDay(day, At(day, 0, 0).Offset).ToDictionary(s => s.SegmentId);
        return ids.Select(id => (byId[id].Context?.Domain, byId[id].Context?.ResourceName)).ToArray();
    }

    internal static DateTimeOffset At(DateOnly day, int hour, int minute) => At(day, 0, hour, minute);

    private static DateTimeOffset At(DateOnly day, int days, int hour, int minute)
    {
        DateTime local = day.AddDays(days).ToDateTime(new TimeOnly(hour, minute));
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}
