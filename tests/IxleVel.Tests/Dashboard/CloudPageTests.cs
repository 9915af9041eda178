using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Bunit;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.Licensing;
using IxleVel.Agent.Core.Models;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalApi.Components.Pages;
using CloudPage = IxleVel.LocalApi.Components.Pages.Cloud;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using IxleVel.Privacy;
using IxleVel.SharedContracts;

namespace IxleVel.Tests.Dashboard;

// The Cloud page over the app host's services (CloudSyncCoordinator, CloudApiClient, CompanionSyncService),
// against the cloud stand-in and the phone stand-in (stubs/cloud, stubs/phone) run as their own processes.
[Collection("dashboard")]
public sealed class CloudPageTests(DashboardHost host) : IDisposable
{
    private const string Code = "482-913";
    private readonly BunitContext _browser = new();
    private readonly StandIn _cloud = new("cloud", "IxleVel.CloudStandIn", "--enrolment-code", Code);
    private readonly string _temp = Directory.CreateTempSubdirectory("cloud-page-").FullName;

    public void Dispose()
    {
        _browser.Dispose();
        _cloud.Dispose();
        Directory.Delete(_temp, recursive: true);
        // The other pages share the host: no connection, pairing or shared model stays behind.
        host.Get<CloudSyncRepository>().SaveSettings(CloudSettings.Default);
        host.Get<CloudSyncRepository>().ClearQueue();
        host.Get<CompanionRepository>().ClearPairing();
        // The shared model file sits in the product's own data root, not in _temp, so it is
        // removed here and the service reloaded.
        File.Delete(Path.Combine(new ProductInfo().DataRoot, "shared-model.json"));
        host.Get<SharedModelService>().Reload();
    }

    private IRenderedComponent<CloudPage> Connect(string url, string code)
    {
        var page = host.Render<CloudPage>(_browser);
        // A trailing slash is added on purpose: the stored ingestion URL is later expected without
        // it.
        Field(page, "Server URL").Change(url + "/");
        Field(page, "Enrolment code").Change(code);
        Field(page, "Device name").Change("desk-1");
        page.Press("Connect");
        // Waits for either outcome, so a failed connect returns the page as well; 20 s at most.
        page.WaitForAssertion(() => Assert.Matches("Connected\\. |Enrolment failed", page.Markup), TimeSpan.FromSeconds(20));
        return page;
    }

    private static AngleSharp.Dom.IElement Field(IRenderedComponent<CloudPage> page, string label) =>
        page.FindAll(".form-row").With(label).QuerySelector("input")!;

    private void Await(IRenderedComponent<CloudPage> page, string text) =>
        page.WaitForAssertion(() => Assert.Contains(text, page.Markup), TimeSpan.FromSeconds(20));

    /// <summary>
    /// The local start is turned into an offset with the zone's offset at that moment, so the range
    /// query around it finds the segment by its id.
    /// </summary>
    private ActivitySegment Recorded(DateTime localStart, int seconds, string process, string title, string family)
    {
        Guid id = host.Record(localStart, seconds, process, title, family: family);
        DateTimeOffset start = new(localStart, TimeZoneInfo.Local.GetUtcOffset(localStart));
        return host.Get<SegmentRepository>().GetSegmentsBetween(start.AddMinutes(-1), start.AddHours(1), null).Single(s => s.SegmentId == id);
    }

    [Fact]
    public void Connect_upload_refresh_the_licence_and_take_only_a_signed_shared_model()
    {
        // A free port has nothing listening, so the connection fails and shows the same message as
        // a refused code.
        Assert.Contains("Enrolment failed — check the code and URL.", Connect("http://127.0.0.1:" + StandIn.FreePort(), Code).Markup);
        var refused = Connect(_cloud.Url, "000-000");
        Assert.Contains("Enrolment failed — check the code and URL.", refused.Markup);
        Assert.False(host.Get<CloudSyncRepository>().GetSettings().IsEnrolled);
        Assert.Contains("The IxleVel agent isn't reachable", refused.Markup);

        var page = Connect(_cloud.Url, Code);
        CloudSettings settings = host.Get<CloudSyncRepository>().GetSettings();
        Assert.Equal(_cloud.Url, settings.IngestionBaseUrl);
        Assert.Contains(settings.TenantId!, page.Find(".panel table").TextContent);

        // What the agent records is queued only while uploads are on; the queue shows it verbatim.
        CloudSyncCoordinator coordinator = host.Get<CloudSyncCoordinator>();
        DateTime at = DateTime.Today.AddDays(-2).AddHours(14);
        // Uploads are off until the checkbox below is ticked, so this segment is not queued and
        // the call returns null.
        Assert.Null(coordinator.TryQueueSegment(Recorded(at, 600, "code", "Secret plan.cs", "ide")));
        page.FindAll(".form-row").With("Upload derived activity features").QuerySelector("input")!.Change(true);
        Assert.NotNull(coordinator.TryQueueSegment(Recorded(at.AddMinutes(10), 900, "code", "Secret plan.cs", "ide")));
        // Envelopes a labelling client queues: the shared model learns from these.
        foreach (int minutes in new[] { 30, 50, 70 })
        {
            ActivitySegment segment = Recorded(at.AddMinutes(minutes), 900, "code", "Other.cs", "ide");
            host.Get<CloudSyncRepository>().Enqueue(segment.SegmentId, JsonSerializer.Serialize(EnvelopeFeatureExtractor.Extract(segment,
                new EnvelopeExtractionContext { TenantPseudonym = new("t_1"), SequenceId = new("s_1"), ActivityType = new("coding"), SharedLabelEligible = true })));
        }
        page = host.Render<CloudPage>(_browser);
        // 4 pending: the segment queued after uploads were turned on plus the three envelopes; the
        // first recording never entered the queue.
        Assert.Equal(["4 pending", "0 uploaded"], page.FindAll(".pill").Select(p => p.TextContent));
        Assert.Equal(4, page.FindAll("pre.envelope").Count);
        Assert.Contains("\"interaction_mode\"", page.Find("pre.envelope").TextContent);
        // The window title of the queued segment must not appear anywhere in what is queued.
        Assert.DoesNotContain("Secret plan", page.FindAll(".panel").With("Exactly what is queued").TextContent);

        page.Press("Upload now");
        Await(page, "Uploaded 4 envelope(s).");
        Assert.Equal(["0 pending", "4 uploaded"], page.FindAll(".pill").Select(p => p.TextContent));

        LicenceService licence = host.Get<LicenceService>();
        LicenceStatus before = licence.Evaluate(DateTimeOffset.UtcNow, null).Status;
        page.Press("Refresh licence from server");
        Await(page, "No licence available from the server.");
        Assert.Equal(before, licence.Evaluate(DateTimeOffset.UtcNow, null).Status);

        // The model is trained from the three labelled envelopes uploaded, and signed.
        page.Press("Get latest shared model");
        Await(page, "Shared model updated to nb-3.1.");
        Assert.Contains("nb-3.1", page.FindAll(".panel").With("Shared activity model").TextContent);
        Recorded(DateTime.Today.AddDays(-1).AddHours(15), 900, "code", "Review me.cs", "ide");
        using BunitContext reviewer = new();
        var review = host.Render<Review>(reviewer);
        // All three labelled envelopes were coding, so the shared model rates the new coding
        // segment at 100%.
        Assert.Contains("The shared model rates this 100% likely to be coding.", review.Markup);

        // A cloud that signs with a key this client does not hold is never believed.
        page.Press("Disconnect");
        Await(page, "Disconnected. Queue cleared.");
        string forgedKey = Path.Combine(_temp, "forged.pem");
        using (ECDsa forger = ECDsa.Create(ECCurve.NamedCurves.nistP256)) File.WriteAllText(forgedKey, forger.ExportECPrivateKeyPem());
        using StandIn forged = new("cloud", "IxleVel.CloudStandIn", "--enrolment-code", Code, "--signing-key", forgedKey);
        page = Connect(forged.Url, Code);
        page.FindAll(".form-row").With("Upload derived activity features").QuerySelector("input")!.Change(true);
        ActivitySegment labelled = Recorded(at.AddMinutes(90), 900, "code", "Other.cs", "ide");
        host.Get<CloudSyncRepository>().Enqueue(labelled.SegmentId, JsonSerializer.Serialize(EnvelopeFeatureExtractor.Extract(labelled,
            new EnvelopeExtractionContext { TenantPseudonym = new("t_1"), SequenceId = new("s_2"), ActivityType = new("writing"), SharedLabelEligible = true })));
        page.Press("Upload now");
        Await(page, "Uploaded 1 envelope(s).");
        page.Press("Get latest shared model");
        Await(page, "No shared model available yet");
        // The model from the forged signer is refused, so the version stays at the one taken
        // earlier.
        Assert.Equal("nb-3.1", host.Get<SharedModelService>().CurrentVersion);
    }

    [Fact]
    public void Pair_a_phone_take_its_entries_once_send_digests_with_titles_only_when_allowed_and_unpair()
    {
        var page = Connect(_cloud.Url, Code);
        DateTime earlier = DateTime.Now.AddHours(-2);
        host.Record(earlier, 600, "excel", "Quarterly figures.xlsx", family: "spreadsheet");

        Field(page, "Enrolment code (optional)").Change(Code);
        page.Press("Pair a phone");
        Assert.StartsWith("data:image/png;base64,", page.WaitForElement("img.qr").GetAttribute("src"));
        string pairing = page.Find("details pre").TextContent;
        string state = Path.Combine(_temp, "phone.json");

        // The same state file is used by both phone runs, so the second run carries on from the
        // first.
        using (Phone phone = new(pairing, "--name", "Pixel 8", "--state", state, "--log", "Client call"))
        {
            phone.Next("Sent pairing_hello and 1 manual entries");
            page.Press("Check now");
            Await(page, "Paired with Pixel 8.");
            Assert.Contains("Pixel 8", page.FindAll(".panel").With("Phone companion").TextContent);

            string digests = phone.Next("timeline_digest") + phone.Next("timeline_digest") + phone.Next("catalogue");
            Assert.Contains("Client call", digests);
            Assert.Contains("excel", digests);
            // Window titles are left out of the digests until "Include window titles" is ticked.
            Assert.DoesNotContain("Quarterly figures", digests);

            page.FindAll(".form-row").With("Include window titles").QuerySelector("input")!.Change(true);
            page.Press("Sync now");
            Await(page, "digest(s) sent");
            Assert.Contains("Quarterly figures.xlsx", phone.Next("timeline_digest") + phone.Next("timeline_digest"));
        }

        // The phone starts again and resends its whole log with one entry more.
        using (Phone phone = new(pairing, "--name", "Pixel 8", "--state", state, "--log", "Site visit", "--minutes", "20"))
        {
            phone.Next("Sent pairing_hello and 2 manual entries");
            page.Press("Sync now");
            // The restarted phone sends both entries again, yet only the new one is counted as
            // received.
            Await(page, "Synced — 1 entries received");
        }
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        Assert.Equal(["Client call", "Site visit"],
            host.Get<TimelineService>().GetDay(today).Where(s => s.Kind == "manual").Select(s => s.ProcessName).Order());
        // Phone minutes per activity, rounded; the second entry was given 20 minutes.
        Assert.Equal([30.0, 20.0], host.Get<ReportService>().GetItems(today.AddDays(-1), today)
            .Where(i => i.Source == "phone").GroupBy(i => i.Activity).OrderBy(g => g.Key).Select(g => Math.Round(g.Sum(i => i.Seconds) / 60.0)));

        page.Press("Unpair");
        Await(page, "Phone unpaired.");
        page.Press("Pair a phone");
        page.WaitForElement("img.qr");
        page.Press("Cancel pairing");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll("img.qr")));
        // Cancelling leaves no pending pairing behind.
        Assert.Null(host.Get<CompanionSyncService>().CurrentPairing);
    }

    /// <summary>The phone stand-in as its own process; its printed lines are read back in order.</summary>
    private sealed class Phone : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new();

        public Phone(string pairing, params string[] args)
        {
            // DOTNET_HOST_PATH names the dotnet host running the tests; when unset, "dotnet" from
            // PATH is used.
            ProcessStartInfo info = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                ArgumentList = { StandIn.Dll("phone", "IxleVel.PhoneStandIn"), "--pairing", pairing },
                RedirectStandardOutput = true,
            };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info)!;
            // A null Data marks the end of output and is skipped; the handler is attached before
            // reading starts so no line is lost.
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        /// <summary>The next printed line, which must start with <paramref name="start"/>.</summary>
        public string Next(string start)
        {
            // Each line is awaited for up to 20 s before the test fails.
            Assert.True(_lines.TryTake(out string? line, TimeSpan.FromSeconds(20)), "the phone printed nothing more");
            Assert.StartsWith(start, line);
            return line;
        }

        public void Dispose()
        {
            // The whole process tree is killed, then awaited, so nothing is left running once
            // Dispose returns.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
