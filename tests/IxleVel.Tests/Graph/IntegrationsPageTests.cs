using System.Diagnostics;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Bunit;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.Integrations.Graph;
using IxleVel.LocalApi.Components.Pages;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using IxleVel.Tests.Dashboard;
using Microsoft.Extensions.DependencyInjection;

namespace IxleVel.Tests.Graph;

// The Integrations page's Microsoft 365 jobs, clicked as the user does, with its Graph services
// pointed at the Microsoft stand-in as the two settings point them, and the agent stand-in behind
// the switches.
[Collection("dashboard")]
public sealed class IntegrationsPageTests(DashboardHost host) : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("integrations-").FullName;
    /// <summary>
    /// Each rendered page gets its own bUnit context; all are kept here and disposed before the
    /// temporary folder is deleted.
    /// </summary>
    private readonly List<BunitContext> _browsers = [];

    public void Dispose()
    {
        foreach (BunitContext browser in _browsers) browser.Dispose();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task Save_connect_sync_today_onto_the_timeline_and_disconnect()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        using StandIn microsoft = GraphSyncTests.Microsoft(_temp, today);
        GraphConfigStore store = new(_temp);
        GraphAuthService auth = new(store, loginUrl: microsoft.Url);
        // 780 s from 9:15 and 2700 s from 10:05 give one email and one meeting segment for the
        // sync to enrich; Context finds their rows by these titles.
        host.Record(GraphSyncTests.At(today, 9, 15).DateTime, 780, "outlook", "Graph draft - Outlook", family: "email");
        host.Record(GraphSyncTests.At(today, 10, 5).DateTime, 2700, "teams", "Graph call - Teams", family: "meeting");

        var page = Render<IxleVel.LocalApi.Components.Pages.Integrations>(store, auth, microsoft.Url);
        page.Find("input[placeholder='Application (client) ID']").Change(Guid.NewGuid().ToString());
        page.Find("input[placeholder='Directory (tenant) ID']").Change("organizations");
        page.FindAll("button").First(b => b.TextContent == "Save").Click();
        Assert.Contains("Saved. The IDs are stored locally", page.Markup);

        page.Press("Connect");
        page.WaitForAssertion(() => Assert.Contains("and enter the code", page.Markup), TimeSpan.FromSeconds(10));
        IElement link = page.Find("a[rel=noopener]");
        Assert.Equal(microsoft.Url + "/devicelogin", link.GetAttribute("href"));
        using HttpClient browser = new();
        // This plays the user's browser: it posts the shown code to the device-login link, after
        // which the page is expected to show the account.
        Assert.True((await browser.PostAsync(link.GetAttribute("href"),
            new FormUrlEncodedContent([new("code", page.Find("a[rel=noopener] ~ strong").TextContent)]))).IsSuccessStatusCode);
        page.WaitForAssertion(() => Assert.Contains("Connected as <span class=\"pill manual\">alice@contoso.example</span>", page.Markup),
            TimeSpan.FromSeconds(10));

        page.Press("Sync today");
        page.WaitForAssertion(() => Assert.Contains("Saw 1 sent message(s) and 1 calendar event(s); enriched 2 segment(s).",
            Text(page)), TimeSpan.FromSeconds(10));
        // A fresh page over the same host store, so the enrichment is checked where the timeline
        // reads it.
        var timeline = Render<Home>(store, auth, microsoft.Url);
        Assert.Equal(["client.example", "Lease renewal"], Context("Graph draft"));
        Assert.Equal(["partner.example", "Budget review"], Context("Graph call"));

        // Disconnected in one tab, a sync from another one still showing the account is refused.
        var other = Render<IxleVel.LocalApi.Components.Pages.Integrations>(store, auth, microsoft.Url);
        page.Press("Disconnect");
        page.WaitForAssertion(() => Assert.Contains(">Connect</button>", page.Markup));
        other.Press("Sync today");
        other.WaitForAssertion(() => Assert.Contains("Sync failed: Not connected to Microsoft 365", other.Markup));

        // These are the td.domain cells of the timeline row picked by its title.
        string[] Context(string title) => timeline.FindAll("table.segments tbody tr").With(title)
            .QuerySelectorAll("td.domain").Select(c => c.TextContent).ToArray();
    }

    [Fact]
    public async Task The_switches_go_to_the_agent_whose_scheduled_sync_enriches_today_until_disconnected()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        string root = Directory.CreateDirectory(Path.Combine(_temp, "IxleVel")).FullName;
        using StandIn microsoft = GraphSyncTests.Microsoft(_temp, today);
        GraphConfigStore store = GraphSyncTests.Configured(root);
        GraphAuthService auth = new(store, loginUrl: microsoft.Url);
        await GraphSyncTests.Connect(auth, microsoft);
        using LocalDatabase db = new(Path.Combine(root, "ixlevel.db"));
        SegmentRepository segments = new(db);
        Guid[] ids = GraphSyncTests.Segments(segments, today);

        // The agent shares the dashboard's data root: its access key and the key of the protected token cache.
        string testRoot = new ProductInfo().DataRoot;
        File.WriteAllText(Path.Combine(root, "access.key"), LocalAccessKey.GetOrCreate(testRoot));
        File.Copy(Path.Combine(testRoot, "secret.key"), Path.Combine(root, "secret.key"));
        using StandIn agent = new("agent", "IxleVel.AgentStandIn", new Dictionary<string, string> { ["XDG_DATA_HOME"] = _temp },
            "--IxleVel:MicrosoftLoginUrl", microsoft.Url, "--IxleVel:MicrosoftGraphUrl", microsoft.Url);
        AgentControlClient control = new(new LocalEndpoints(root), new ProductInfo());
        // This waits until the agent answers at all, whatever its status.
        await Status(control, _ => true);

        var page = Render<IxleVel.LocalApi.Components.Pages.Integrations>(store, auth, microsoft.Url, control);
        // Until the page has reached the agent it shows that automatic sync can't be changed, so
        // the switch is only used after that.
        page.WaitForAssertion(() => Assert.DoesNotContain("automatic sync can't be changed", page.Markup));
        Switch("Sync automatically").Change(true);
        // This waits for the one scheduled sync to have run at least once.
        AgentStatus status = await Status(control, s => s.ScheduledSyncs is [{ LastRunAt: not null }]);
        Assert.Equal(GraphSyncTests.Enriched(("client.example", "Lease renewal"), ("partner.example", "Budget review")),
            GraphSyncTests.Context(segments, today, ids));
        var cloudPanel = Render<ScheduledSyncsPanel>(store, auth, microsoft.Url, control);
        // The last run shows as local HH:mm, and the next run is one 30-minute interval later.
        cloudPanel.WaitForAssertion(() => Assert.Equal(["Microsoft 365 mail and calendar (today)", "every 30 minutes",
            $"{status.ScheduledSyncs![0].LastRunAt!.Value.ToLocalTime():HH:mm}", "1 sent message(s), 1 event(s); 2 segment(s) enriched", "in 30 min"],
            cloudPanel.FindAll("tbody td").Select(c => c.TextContent)));

        Switch("Read the website from the address bar").Change(true);
        page.WaitForAssertion(() => Assert.Contains("Status: no address read (stand-in)", Text(page)));
        Assert.True((await control.GetStatusAsync())!.AddressBarFallback!.Enabled);

        // Disconnected on the page, the agent's next run (switched off and on again) is refused.
        page.Press("Disconnect");
        // Switching off and on again starts another run; the wait below needs a LastRunAt later
        // than the first, so the result read is from that new run.
        Switch("Sync automatically").Change(false);
        page.WaitForAssertion(() => Assert.False(Switch("Sync automatically").HasAttribute("checked")));
        Switch("Sync automatically").Change(true);
        DateTimeOffset firstRun = status.ScheduledSyncs![0].LastRunAt!.Value;
        status = await Status(control, s => s.ScheduledSyncs is [{ LastRunAt: { } at }] && at > firstRun);
        Assert.StartsWith("Failed: Not connected to Microsoft 365", status.ScheduledSyncs![0].LastResult);

        IElement Switch(string label) => page.FindAll("label").With(label).QuerySelector("input")!;
    }

    /// <summary>
    /// This polls every 100 ms, retries a null status while the agent is not yet answering, and
    /// gives up after 20 seconds.
    /// </summary>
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

    /// <summary>
    /// All node text with runs of whitespace collapsed to single spaces, so a sentence split over
    /// elements or lines compares as one string.
    /// </summary>
    private static string Text<T>(IRenderedComponent<T> page) where T : Microsoft.AspNetCore.Components.IComponent =>
        Regex.Replace(string.Concat(page.Nodes.Select(n => n.TextContent)), @"\s+", " ");

    // A page over the app host's services, its Graph services and agent client those given.
    private IRenderedComponent<T> Render<T>(GraphConfigStore store, GraphAuthService auth, string graphUrl, AgentControlClient? agent = null)
        where T : Microsoft.AspNetCore.Components.IComponent
    {
        BunitContext browser = new();
        _browsers.Add(browser);
        browser.Services.AddSingleton(store);
        browser.Services.AddSingleton(auth);
        // The sync writes through the host's own segment repository, the one host.Record fills and
        // the timeline reads.
        browser.Services.AddSingleton(new GraphSyncService(auth, new GraphMailClient(auth, new HttpClient(), graphUrl), host.Get<SegmentRepository>()));
        if (agent is not null) browser.Services.AddSingleton(agent);
        return host.Render<T>(browser);
    }
}
