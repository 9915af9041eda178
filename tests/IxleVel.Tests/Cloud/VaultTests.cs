using System.Text.Json;
using Bunit;
using IxleVel.Agent.Core.Models;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalApi.Components.Pages;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using IxleVel.SharedContracts;
using IxleVel.Tests.Dashboard;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace IxleVel.Tests.Cloud;

/// <summary>The vault between two computers (two stores, each with its own services) through the cloud stand-in.</summary>
[Collection("dashboard")]
public sealed class VaultTests : IDisposable
{
    private const string EnrolmentCode = "vault-123";
    private readonly string _root = Directory.CreateTempSubdirectory("vault-").FullName;
    private readonly StandIn _cloud = new("cloud", "IxleVel.CloudStandIn", "--enrolment-code", EnrolmentCode);

    public void Dispose()
    {
        _cloud.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private sealed class Computer : IDisposable
    {
        private readonly string _url;
        private readonly CloudApiClient _api = new(new HttpClient());
        private readonly CloudSyncCoordinator _coordinator;
        private BunitContext? _browser;

        public Computer(string root, string name, string url)
        {
            _url = url;
            Database = new LocalDatabase(Path.Combine(root, name, "ixlevel.db"));
            Cloud = new CloudSyncRepository(Database);
            Segments = new SegmentRepository(Database);
            Vault = new VaultRepository(Database);
            // Model files live under this computer's own folder, so two computers never share
            // them.
            _coordinator = new CloudSyncCoordinator(Cloud, _api, new SharedModelStore(Path.Combine(root, name)));
            Service = new VaultSyncService(Cloud, Vault, _api, Segments, new LabelAssignmentRepository(Database),
                new LabelCatalogRepository(Database), new CompanionRepository(Database));
        }

        public LocalDatabase Database { get; }
        public CloudSyncRepository Cloud { get; }
        public SegmentRepository Segments { get; }
        public VaultRepository Vault { get; }
        public VaultSyncService Service { get; }
        /// <summary>
        /// Read from settings on every access, so it follows a later enrolment.
        /// </summary>
        public Guid DeviceId => Guid.Parse(Cloud.GetSettings().DeviceId!);

        public async Task EnrolAsync() => Assert.True(await _coordinator.EnrolAsync(_url, _url, EnrolmentCode, "pc"));

        /// <summary>
        /// The stored device secret is unprotected on every read, so the endpoint also follows
        /// re-enrolment.
        /// </summary>
        public RelayEndpoint Endpoint => new(_url, _url, DeviceId.ToString(), DeviceSecretProtector.Unprotect(Cloud.GetSettings().DeviceSecretEnc!)!);

        public IVaultApi Api => _api;

        /// <summary>
        /// Stores a finished five-minute segment with 300 active seconds and returns its id for
        /// origin lookups.
        /// </summary>
        public Guid Record(DateTimeOffset start, string process)
        {
            var segment = new ActivitySegment
            {
                SegmentId = Guid.NewGuid(), Kind = SegmentKind.Active, EndReason = "app_change", StartedAt = start,
                EndedAt = start.AddMinutes(5), ActiveSeconds = 300,
                Context = new ForegroundContext { ProcessName = process, ApplicationFamily = "email", WindowTitle = "Inbox" },
            };
            Segments.InsertSegment(segment);
            return segment.SegmentId;
        }

        /// <summary>This computer's Devices page, rendered afresh.</summary>
        public IRenderedComponent<Devices> Devices()
        {
            // Only the newest render context stays alive; the previous one is disposed with its
            // services.
            _browser?.Dispose();
            _browser = new BunitContext();
            _browser.Services.AddSingleton(Service);
            return _browser.Render<Devices>();
        }

        public void Dispose()
        {
            _browser?.Dispose();
            Database.Dispose();
        }
    }

    private async Task<Computer> EnrolledAsync(string name)
    {
        var computer = new Computer(_root, name, _cloud.Url);
        await computer.EnrolAsync();
        return computer;
    }

    [Fact]
    public async Task On_the_Devices_page_a_linked_computer_shows_the_others_hours_a_removed_one_reads_nothing_new_and_the_recovery_key_brings_it_back()
    {
        using var office = await EnrolledAsync("office");
        using var laptop = await EnrolledAsync("laptop");
        var first = DateTimeOffset.UtcNow.AddHours(-3);
        office.Record(first, "outlook.exe");
        var officePage = office.Devices();
        var laptopPage = laptop.Devices();

        officePage.Find("input").Change("Office PC");
        await officePage.PressAsync("Create my vault");
        // The recovery key is kept here because the laptop needs it to rejoin after being removed.
        string recoveryKey = officePage.Find(".secret-key").TextContent;
        await officePage.PressAsync("I've stored it safely");
        laptopPage.Find("input").Change("Laptop");
        await laptopPage.PressAsync("Show a link code");
        // The laptop shows its link code in .secret-key; pasting it into the office page carries
        // it across.
        officePage.Find("textarea").Change(laptopPage.Find(".secret-key").TextContent);
        await officePage.PressAsync("Check code");
        // Approval comes only after both pages show the same fingerprint.
        Assert.Contains(laptopPage.Find(".fingerprint").TextContent, officePage.Find("p .fingerprint").TextContent);
        await officePage.PressAsync("Approve");
        // The office uploads first, then the laptop fetches, so the laptop sees the office's
        // segment.
        await officePage.PressAsync("Sync now");
        await laptopPage.PressAsync("Check now");

        // This computer is listed first, marked in the same cell, then the others by name.
        Assert.Equal(["Laptopthis computer", "Office PC"], laptopPage.FindAll("table.segments tbody td:first-child").Select(td => td.TextContent));
        var timeline = new TimelineService(laptop.Segments, new CompanionRepository(laptop.Database), laptop.Vault)
            .GetDay(DateOnly.FromDateTime(first.LocalDateTime));
        // Exactly one segment on the laptop's day came from another device, shown with that
        // device's name.
        Assert.Equal("Office PC", Assert.Single(timeline, s => s.Device is not null).Device);

        // Removed: a new key for the office only; what it writes next the laptop cannot open.
        await officePage.PressAsync("Remove…");
        await officePage.PressAsync("Remove Laptop");
        // Written after the removal, so it is sealed only under the new key.
        var later = office.Record(DateTimeOffset.UtcNow.AddHours(-1), "excel.exe");
        await officePage.PressAsync("Sync now");
        await laptopPage.PressAsync("Sync now");
        Assert.Contains("This computer was removed from your vault", laptopPage.Markup);
        Assert.False(laptop.Segments.GetSegmentOrigin(later).Exists);
        // Every epoch key the laptop still holds, keyed by epoch number.
        var keys = JsonSerializer.Deserialize<Dictionary<int, byte[]>>(
            DeviceSecretProtector.UnprotectBytes(laptop.Vault.GetState()!.EpochKeysEnc!)!)!;
        var snapshot = (await laptop.Api.GetVaultAsync(laptop.Endpoint, default)).Value!;
        // Epoch 2 is the key created on removal; no copy of it is wrapped for the laptop.
        Assert.DoesNotContain(snapshot.Wraps, w => w.Epoch == 2 && w.RecipientDeviceId == laptop.DeviceId);
        var records = (await laptop.Api.ListRecordsAsync(laptop.Endpoint, 0, 100, default)).Value!.Records;
        Assert.Contains(records, r => r.Epoch == 2);
        // No key the laptop holds opens an epoch-2 record. The associated data binds vault, epoch,
        // author, kind and record id.
        Assert.All(records.Where(r => r.Epoch == 2), r => Assert.DoesNotContain(keys.Values, key => CompanionCrypto.TryOpen(key,
            Convert.FromBase64String(r.Payload), VaultCrypto.RecordAad(snapshot.VaultId, r.Epoch, r.AuthorDeviceId, r.Kind, r.RecordId), out _)));

        // A new cloud connection (the Cloud page's enrolment) and the recovery key bring it back, with what was written meanwhile.
        await laptopPage.PressAsync("Reconnect and link again");
        // Enrols again before the Devices page is rendered afresh, the same steps the Cloud page
        // takes.
        await laptop.EnrolAsync();
        laptopPage = laptop.Devices();
        laptopPage.Find("input[autocomplete=off]").Change(recoveryKey);
        await laptopPage.PressAsync("Join with recovery key");
        // After rejoining, the laptop holds the segment written while it was out, attributed to
        // the office.
        Assert.Equal((true, office.DeviceId), laptop.Segments.GetSegmentOrigin(later));
        await officePage.PressAsync("Sync now");
        // The office page now lists both computers again.
        Assert.Equal(2, officePage.FindAll("table.segments tbody tr").Count);

        await officePage.PressAsync("Delete…");
        await officePage.PressAsync("Delete the vault");
        await laptopPage.PressAsync("Sync now");
        // A deleted vault is reported, and the laptop is offered to create a new one.
        Assert.Contains("Your vault was deleted", laptopPage.Markup);
        Assert.Contains("Create my vault", laptopPage.Markup);
    }

    [Fact]
    public async Task Forged_links_and_wrong_codes_are_refused()
    {
        using var office = await EnrolledAsync("office");
        using var laptop = await EnrolledAsync("laptop");
        using var intruder = await EnrolledAsync("intruder");
        // Only the office creates a vault; the laptop and the intruder are merely enrolled.
        Assert.Null((await office.Service.CreateVaultAsync("Office PC")).Error);

        // A string that does not decode as a link code is refused with an error.
        Assert.NotNull((await office.Service.PreviewLinkAsync("ixlevel-link:not-a-code")).Error);

        // The cloud hands out the intruder's keys under the laptop's link request.
        var (code, _) = await laptop.Service.BeginLinkAsync("Laptop");
        // Called before DeviceKeysEnc is read on the next line, which expects it to be set.
        intruder.Service.GetView();
        using (var intruderKeys = VaultDeviceKeys.TryImport(DeviceSecretProtector.UnprotectBytes(intruder.Vault.GetState()!.DeviceKeysEnc))!)
        {
            VaultLinkCode.TryDecode(code, out var decoded);
            var tenant = Guid.Parse(intruder.Cloud.GetSettings().TenantId!);
            Assert.True((await intruder.Api.CreateLinkRequestAsync(intruder.Endpoint, new VaultLinkRequest
            {
                RequestId = decoded!.RequestId, TenantId = tenant, Member = intruderKeys.PublicKeys(intruder.DeviceId, "Laptop"),
                CreatedAt = DateTimeOffset.UtcNow,
            }, default)).Ok);
            // A non-null result means refused: the keys on file for the request are not the ones
            // in the code.
            Assert.NotNull(await office.Service.ApproveLinkAsync(code!));
            var unknown = VaultLinkCode.For(Guid.NewGuid(), intruderKeys.PublicKeys(intruder.DeviceId, "Laptop")).Encode();
            // A well-formed code for a request the cloud never saw reads as expired.
            Assert.Contains("expired", (await office.Service.PreviewLinkAsync(unknown)).Error);

            // The intruder appends itself to the chain, signed by its own key.
            var snapshot = (await intruder.Api.GetVaultAsync(intruder.Endpoint, default)).Value!;
            // The verified state of the current chain is the one the forged link extends.
            var chain = VaultChain.Verify(snapshot.Links, tenant).State!;
            var forged = VaultChain.Add(chain, intruderKeys.PublicKeys(intruder.DeviceId, "Laptop"), intruder.DeviceId, intruderKeys, DateTimeOffset.UtcNow);
            Assert.True((await intruder.Api.AppendLinkAsync(intruder.Endpoint, forged, [], default)).Ok);
        }

        // Sync reports the forged chain as an error, and the office stays the only member.
        var outcome = await office.Service.SyncAsync();
        Assert.NotNull(outcome.Error);
        Assert.Single(office.Service.GetView().Members);
        // The laptop's original code stays refused afterwards too.
        Assert.NotNull(await office.Service.ApproveLinkAsync(code!));
    }
}

internal static class DevicesPage
{
    /// <summary>
    /// Presses a button, once the page shows it (an earlier handler's last render may still be on its way),
    /// and waits for its handler, which talks to the cloud, to finish.
    /// </summary>
    public static Task PressAsync(this IRenderedComponent<Devices> page, string button)
    {
        // Retried until the button is found or 20 seconds pass.
        page.WaitForAssertion(() => page.FindAll("button").With(button), TimeSpan.FromSeconds(20));
        return page.FindAll("button").With(button).ClickAsync(new MouseEventArgs());
    }
}
