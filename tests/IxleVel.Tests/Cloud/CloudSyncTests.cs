using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxleVel.Agent.Core.Models;
using IxleVel.Classification;
using IxleVel.Cloud.SyncClient;
using IxleVel.LocalStore;
using IxleVel.SharedContracts;

namespace IxleVel.Tests.Cloud;

public sealed class CloudSyncTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cloud-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Answers the token call, then every other call with `reply` (or throws it).
    private sealed class Server(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        /// <summary>
        /// A path ending in /token always gets a token valid for 3600 s, so each test scripts only
        /// its other calls.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/token")
                ? Json("""{"accessToken":"t","expiresInSeconds":3600}""") : reply());
    }

    private static HttpResponseMessage Json(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// All values are natural logs: class priors of 0.7 and 0.3, then per-feature likelihoods. The
    /// version parameter lets a tampered copy differ in nothing but its version string.
    /// </summary>
    private static SharedActivityModel Model(string version = "1") => new(version, SharedModelVocabulary.Version,
        new SharedModelPrivacy(5, 100, true, "v1", null, 12, 4000),
        [new("email", Math.Log(0.7)), new("coding", Math.Log(0.3))],
        [new("interaction_mode", "communicating", "email", Math.Log(0.8)), new("interaction_mode", "communicating", "coding", Math.Log(0.1)),
         new("interaction_mode", "document_editing", "email", Math.Log(0.1)), new("interaction_mode", "document_editing", "coding", Math.Log(0.8)),
         new("resource_type", "code_file", "coding", Math.Log(0.6))]);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_shared_model_is_taken_only_as_signed(bool tampered)
    {
        // Walks up from the test output folder to the one holding stubs; at the filesystem root
        // Parent is null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(dir.FullName, "stubs", "cloud", "model-signing-key.pem")));
        // The signature covers the serialised version "1" model, so serving version "2" with it
        // must fail verification.
        var signature = Convert.ToBase64String(key.SignData(JsonSerializer.SerializeToUtf8Bytes(Model()), HashAlgorithmName.SHA256));
        var served = JsonSerializer.Serialize(new SignedSharedActivityModel(Model(tampered ? "2" : "1"), signature, "model-1"));

        var api = new CloudApiClient(new HttpClient(new Server(() => Json(served))));
        var model = await api.GetCurrentModelAsync("http://id", "http://in", Guid.NewGuid().ToString(), "s", default);

        // A model that fails verification comes back as null rather than as its unsigned content.
        Assert.Equal(tampered ? null : "1", model?.Model.ModelVersion);
    }

    [Theory]
    [InlineData("document_editing", "code_file", "coding")]
    [InlineData("communicating", "web_page", "email")]
    public void The_predictor_ranks_the_type_its_features_were_trained_on_first(string mode, string resource, string expected)
    {
        // day_type has no likelihood entries in the model, so it must not decide the ranking.
        var best = new SharedModelPredictor(Model()).Predict(
            [new("interaction_mode", mode), new("resource_type", resource), new("day_type", "weekday")], k: 1);

        Assert.Equal(expected, Assert.Single(best).ActivityTypeName);
        // The bound pins the scale of the weight, not only which type ranks first.
        Assert.InRange(best[0].Weight, 0.25, 0.5);
    }

    [Fact]
    public async Task An_upload_that_cannot_reach_the_server_stays_queued_for_the_next_run()
    {
        using var db = new LocalDatabase(Path.Combine(_root, "ixlevel.db"));
        var cloud = new CloudSyncRepository(db);
        cloud.SaveSettings(CloudSettings.Default with
        {
            SyncEnabled = true, IdentityBaseUrl = "http://id", IngestionBaseUrl = "http://in", TenantId = Guid.NewGuid().ToString(),
            DeviceId = Guid.NewGuid().ToString(), DeviceSecretEnc = DeviceSecretProtector.Protect("secret"),
        });
        // Starts an hour ago and ends 7 minutes later, so the segment lies wholly in the past.
        var start = DateTimeOffset.UtcNow.AddHours(-1);
        var segment = new ActivitySegment
        {
            SegmentId = Guid.NewGuid(), Kind = SegmentKind.Active, EndReason = "app_change", StartedAt = start, EndedAt = start.AddMinutes(7),
            ActiveSeconds = 400, Context = new ForegroundContext { ProcessName = "outlook.exe", ApplicationFamily = "email" },
        };
        new SegmentRepository(db).InsertSegment(segment);
        var online = false;
        var api = new CloudApiClient(new HttpClient(new Server(() => online
            ? Json("""{"batchId":"00000000-0000-0000-0000-000000000001","accepted":1}""")
            : throw new HttpRequestException("offline"))));
        var coordinator = new CloudSyncCoordinator(cloud, api, new SharedModelStore(_root));
        // Queueing must succeed once sync is enabled and tenant, device and secret are set.
        Assert.NotNull(coordinator.TryQueueSegment(segment));

        var offline = await coordinator.UploadPendingAsync();
        // A transport failure is reported in Error rather than thrown, and the item stays pending.
        Assert.Equal((0, 1), (offline.Uploaded, offline.Remaining));
        Assert.NotNull(offline.Error);

        online = true;
        var retried = await coordinator.UploadPendingAsync();
        // The retry sends the same queued item, and the store records it as uploaded exactly once.
        Assert.Equal((1, 0, 1), (retried.Uploaded, retried.Remaining, cloud.UploadedCount()));
    }
}
