using System.Text.Json;
using IxleVel.Agent.Core.Models;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using IxleVel.SharedContracts;

namespace IxleVel.Tests.Cloud;

/// <summary>The vault between two computers (two stores, each with its own services) through the cloud stand-in.</summary>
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

        public Computer(string root, string name, string url)
        {
            _url = url;
            Database = new LocalDatabase(Path.Combine(root, name, "ixlevel.db"));
            Cloud = new CloudSyncRepository(Database);
            Segments = new SegmentRepository(Database);
            Vault = new VaultRepository(Database);
            _coordinator = new CloudSyncCoordinator(Cloud, _api, new SharedModelStore(Path.Combine(root, name)));
            Service = new VaultSyncService(Cloud, Vault, _api, Segments, new LabelAssignmentRepository(Database),
                new LabelCatalogRepository(Database), new CompanionRepository(Database));
        }

        public LocalDatabase Database { get; }
        public CloudSyncRepository Cloud { get; }
        public SegmentRepository Segments { get; }
        public VaultRepository Vault { get; }
        public VaultSyncService Service { get; }
        public Guid DeviceId => Guid.Parse(Cloud.GetSettings().DeviceId!);

        public async Task EnrolAsync() => Assert.True(await _coordinator.EnrolAsync(_url, _url, EnrolmentCode, "pc"));

        public RelayEndpoint Endpoint => new(_url, _url, DeviceId.ToString(), DeviceSecretProtector.Unprotect(Cloud.GetSettings().DeviceSecretEnc!)!);

        public IVaultApi Api => _api;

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

        public async Task SyncAsync() => Assert.Null((await Service.SyncAsync()).Error);

        public void Dispose() => Database.Dispose();
    }

    private async Task<Computer> EnrolledAsync(string name)
    {
        var computer = new Computer(_root, name, _cloud.Url);
        await computer.EnrolAsync();
        return computer;
    }

    [Fact]
    public async Task A_linked_computer_reads_the_others_hours_a_removed_one_reads_nothing_new_and_the_recovery_key_brings_it_back()
    {
        using var office = await EnrolledAsync("office");
        using var laptop = await EnrolledAsync("laptop");
        var first = DateTimeOffset.UtcNow.AddHours(-3);
        office.Record(first, "outlook.exe");

        var (recoveryKey, created) = await office.Service.CreateVaultAsync("Office PC");
        Assert.Null(created);
        var (code, asked) = await laptop.Service.BeginLinkAsync("Laptop");
        Assert.Null(asked);
        Assert.Equal(VaultPhase.WaitingForApproval, laptop.Service.GetView().Phase);
        var (preview, _) = await office.Service.PreviewLinkAsync(code!);
        Assert.Equal(("Laptop", laptop.Service.GetView().Fingerprint), (preview!.Name, preview.Fingerprint));
        Assert.Null(await office.Service.ApproveLinkAsync(code!));

        await office.SyncAsync();
        await laptop.SyncAsync();
        Assert.Equal(VaultPhase.Member, laptop.Service.GetView().Phase);
        var timeline = new TimelineService(laptop.Segments, new CompanionRepository(laptop.Database), laptop.Vault)
            .GetDay(DateOnly.FromDateTime(first.LocalDateTime));
        Assert.Contains(timeline, s => s.Device == "Office PC");

        // Removed: a new key for the office only; what it writes next the laptop cannot open.
        Assert.Null(await office.Service.RemoveDeviceAsync(laptop.DeviceId));
        var later = office.Record(DateTimeOffset.UtcNow.AddHours(-1), "excel.exe");
        await office.SyncAsync();
        await laptop.SyncAsync();
        Assert.Equal(VaultPhase.Removed, laptop.Service.GetView().Phase);
        Assert.False(laptop.Segments.GetSegmentOrigin(later).Exists);
        var keys = JsonSerializer.Deserialize<Dictionary<int, byte[]>>(
            DeviceSecretProtector.UnprotectBytes(laptop.Vault.GetState()!.EpochKeysEnc!)!)!;
        var records = (await laptop.Api.ListRecordsAsync(laptop.Endpoint, 0, 100, default)).Value!.Records;
        var vaultId = Guid.Parse(office.Vault.GetState()!.VaultId!);
        Assert.Contains(records, r => r.Epoch == 2);
        Assert.All(records.Where(r => r.Epoch == 2), r => Assert.DoesNotContain(keys.Values, key => CompanionCrypto.TryOpen(key,
            Convert.FromBase64String(r.Payload), VaultCrypto.RecordAad(vaultId, r.Epoch, r.AuthorDeviceId, r.Kind, r.RecordId), out _)));

        // A new cloud connection and the recovery key bring it back, with what was written meanwhile.
        laptop.Service.ForgetOnThisComputer(alsoCloud: true);
        await laptop.EnrolAsync();
        Assert.Null(await laptop.Service.JoinWithRecoveryKeyAsync(recoveryKey!, "Laptop"));
        await laptop.SyncAsync();
        Assert.Equal((true, office.DeviceId), laptop.Segments.GetSegmentOrigin(later));
        await office.SyncAsync();
        Assert.Equal(2, office.Service.GetView().Members.Count);

        Assert.Null(await office.Service.DeleteVaultAsync());
        await laptop.SyncAsync();
        Assert.Equal(VaultPhase.NoVault, laptop.Service.GetView().Phase);
    }

    [Fact]
    public async Task Forged_links_and_wrong_codes_are_refused()
    {
        using var office = await EnrolledAsync("office");
        using var laptop = await EnrolledAsync("laptop");
        using var intruder = await EnrolledAsync("intruder");
        Assert.Null((await office.Service.CreateVaultAsync("Office PC")).Error);

        Assert.NotNull((await office.Service.PreviewLinkAsync("ixlevel-link:not-a-code")).Error);

        // The cloud hands out the intruder's keys under the laptop's link request.
        var (code, _) = await laptop.Service.BeginLinkAsync("Laptop");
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
            Assert.NotNull(await office.Service.ApproveLinkAsync(code!));

            // The intruder appends itself to the chain, signed by its own key.
            var snapshot = (await intruder.Api.GetVaultAsync(intruder.Endpoint, default)).Value!;
            var chain = VaultChain.Verify(snapshot.Links, tenant).State!;
            var forged = VaultChain.Add(chain, intruderKeys.PublicKeys(intruder.DeviceId, "Laptop"), intruder.DeviceId, intruderKeys, DateTimeOffset.UtcNow);
            Assert.True((await intruder.Api.AppendLinkAsync(intruder.Endpoint, forged, [], default)).Ok);
        }

        var outcome = await office.Service.SyncAsync();
        Assert.NotNull(outcome.Error);
        Assert.Single(office.Service.GetView().Members);
        Assert.NotNull(await office.Service.ApproveLinkAsync(code!));
    }
}
