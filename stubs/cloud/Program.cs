// Stands in for the IxleVel cloud: the identity service (enrolment, device tokens, licences), ingestion
// (envelope batches, the signed shared model), the companion relay and the vault, on one loopback port.
// Start:
//   dotnet run --project stubs/cloud -- --port 5080 --enrolment-code 123-456
// (--signing-key names another model-signing key than the model-signing-key.pem beside it; --training a JSON
// list of labelled envelopes other customers uploaded, e.g. stubs/cloud/sample-training.json)
// then enter http://127.0.0.1:5080 as the Server URL on the Cloud page.

using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using IxleVel.CloudStandIn;
using IxleVel.SharedContracts;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
int port = builder.Configuration.GetValue<int?>("port") ?? throw new ArgumentException("--port is required");
string enrolmentCode = builder.Configuration["enrolment-code"] ?? throw new ArgumentException("--enrolment-code is required");
string signingKeyPath = builder.Configuration["signing-key"] ?? Path.Combine(AppContext.BaseDirectory, "model-signing-key.pem");
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));

WebApplication app = builder.Build();
CloudState cloud = new(enrolmentCode);
using ECDsa signingKey = ECDsa.Create();
signingKey.ImportFromPem(File.ReadAllText(signingKeyPath));

// --- Identity ---

app.MapPost("/v1/devices/enrol", (EnrolRequest body) =>
    cloud.Enrol(body.EnrolmentCode) is { } enrolled
        ? Results.Ok(new { tenantId = enrolled.TenantId, deviceId = enrolled.DeviceId, deviceSecret = enrolled.Secret })
        : Results.Problem(title: "Unknown enrolment code.", statusCode: StatusCodes.Status403Forbidden));

app.MapPost("/v1/devices/token", (TokenRequest body) =>
    cloud.IssueToken(body.DeviceId, body.DeviceSecret) is { } token
        ? Results.Ok(new { accessToken = token, expiresInSeconds = (int)CloudState.TokenLifetime.TotalSeconds })
        : Results.Unauthorized());

// Every later call carries a bearer token this stand-in issued.
app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/v1/devices")) { await next(ctx); return; }
    if (cloud.Authenticate(ctx.Request) is not { } caller)
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    ctx.Items[typeof(Caller)] = caller;
    await next(ctx);
});

IngestionState ingestion = new(signingKey);
// Other customers' labelled uploads, which the shared model learns from beside this tenant's.
if (builder.Configuration["training"] is { } training)
    ingestion.Store(Guid.NewGuid(), Guid.NewGuid(), JsonSerializer.Deserialize<List<CloudEnvelope>>(File.ReadAllText(training),
        new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })!);
app.MapIngestion(ingestion);
app.MapRelay(cloud, new RelayState());
app.MapVault(cloud);

app.Run();

internal sealed record EnrolRequest(string? EnrolmentCode);
internal sealed record TokenRequest(Guid DeviceId, string? DeviceSecret);
