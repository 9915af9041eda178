using System.Net;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.Agent.Core.Models;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;

namespace IxleVel.Tests.Dashboard;

// The dashboard's agent controls, through its own AgentControlClient, against the capture-agent
// stand-in (stubs/agent) running as its own process in a private data root.
public sealed class AgentControlsTests
{
    [Fact]
    public async Task Controls_change_the_agent_state_and_its_activity_lands_in_the_store()
    {
        string temp = Directory.CreateTempSubdirectory("agent-").FullName;
        string root = Directory.CreateDirectory(Path.Combine(temp, "IxleVel")).FullName;
        // The client sends the key of its own data root, so the agent's root holds the same key.
        string key = LocalAccessKey.GetOrCreate(new ProductInfo().DataRoot);
        File.WriteAllText(Path.Combine(root, "access.key"), key);
        DateTimeOffset start = DateTimeOffset.Now.AddHours(-1);
        string activity = Path.Combine(temp, "activity.json");
        File.WriteAllText(activity,
            $$"""[{ "start": "{{start:O}}", "end": "{{start.AddMinutes(20):O}}", "process": "code", "title": "Program.cs" }]""");

        StandIn standIn = new("agent", "IxleVel.AgentStandIn", new Dictionary<string, string> { ["XDG_DATA_HOME"] = temp },
            "--activity", activity);
        try
        {
            LocalEndpoints endpoints = new(root);
            AgentControlClient agent = new(endpoints, new ProductInfo());
            AgentStatus? status = null;
            for (int i = 0; i < 150 && status is null; i++)
            {
                await Task.Delay(200);
                status = await agent.GetStatusAsync();
            }
            Assert.Equal("running", status?.State);

            Assert.True(await agent.PauseAsync(15));
            status = await agent.GetStatusAsync();
            Assert.Equal("paused", status!.State);
            // A 15-minute pause; checking only past 14 minutes leaves room for the time spent
            // between the call and this check.
            Assert.True(status.PausedUntil > DateTimeOffset.UtcNow.AddMinutes(14));
            Assert.True(await agent.PrivateAsync());
            Assert.Equal("private", (await agent.GetStatusAsync())!.State);
            Assert.True(await agent.ResumeAsync());
            Assert.True(await agent.SetGraphAutoSyncAsync(true));
            Assert.True(await agent.SetAddressBarFallbackAsync(true));
            status = await agent.GetStatusAsync();
            Assert.Equal(("running", true, true), (status!.State, status.GraphAutoSync, status.AddressBarFallback!.Enabled));

            // The access key alone, without the control header, is refused.
            using HttpClient bare = new();
            bare.DefaultRequestHeaders.Add("X-IxleVel-Key", key);
            Assert.Equal(HttpStatusCode.Forbidden,
                (await bare.PostAsync(endpoints.GetUrl("agent") + "/control/resume", null)).StatusCode);

            using LocalDatabase db = new(Path.Combine(root, "ixlevel.db"));
            ActivitySegment segment = Assert.Single(
                new SegmentRepository(db).GetSegmentsBetween(start.AddMinutes(-1), start.AddHours(1), null));
            // The single activity entry from the file spans 20 minutes, so 20 × 60 = 1200 active
            // seconds, with "code" in the ide family.
            Assert.Equal((SegmentKind.Active, "code", "ide", 1200),
                (segment.Kind, segment.Context?.ProcessName, segment.Context?.ApplicationFamily, segment.ActiveSeconds));
            // Every event type among the 20 most recent audit entries must be one of these six.
            Assert.Subset(new HashSet<string> { "segment_recorded", "pause", "private_mode", "resume", "graph_auto_sync", "address_bar_fallback" },
                new AuditRepository(db).GetRecent(20).Select(e => e.EventType).ToHashSet());
        }
        finally
        {
            standIn.Dispose();
            Directory.Delete(temp, recursive: true);
        }
    }
}
