// Stands in for the capture agent (the Windows tray / macOS menu-bar program): it serves the agent's
// local control endpoint to the dashboard and records the foreground periods of a JSON file into the
// store, as the agent records what it captures; with automatic sync on, it runs the Microsoft 365 sync of
// today (IxleVel__MicrosoftLoginUrl / IxleVel__MicrosoftGraphUrl as for the dashboard). Start:
//   dotnet run --project stubs/agent -- --port 5190 --activity stubs/agent/sample-activity.json

using System.Net;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.Licensing;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.AgentStandIn;
using IxleVel.Cloud.SyncClient;
using IxleVel.Integrations.Graph;
using IxleVel.LocalStore;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // the recorded periods, not every request

ProductInfo product = new();
LocalEndpoints endpoints = new(product.DataRoot);

// The port given (--port), else the first free one from 5190; the store is the dashboard's.
int port = builder.Configuration.GetValue<int?>("port") ?? LocalEndpoints.ChoosePort(5190);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
string databasePath = builder.Configuration.GetValue<string>("IxleVel:DatabasePath")
                      ?? Path.Combine(product.DataRoot, "ixlevel.db");

WebApplication app = builder.Build();

LocalDatabase db = new(databasePath);
AuditRepository audit = new(db);
AgentControl control = new(audit);
// Built as the dashboard registers it.
CloudSyncCoordinator cloud = new(new CloudSyncRepository(db),
    new CloudApiClient(new HttpClient() { Timeout = TimeSpan.FromSeconds(30) }),
    new SharedModelStore(product.DataRoot));
SegmentRepository segments = new(db);
ActivityRecorder recorder = new(builder.Configuration["activity"], segments, audit,
    new LicenceService(product.DataRoot), cloud, control, app.Logger);
// The Microsoft 365 sync as the dashboard builds it, with the same settings for the Microsoft hosts.
GraphAuthService graphAuth = new(new GraphConfigStore(product.DataRoot), loginUrl: builder.Configuration["IxleVel:MicrosoftLoginUrl"]);
GraphSchedule graphSchedule = new(control, new GraphSyncService(graphAuth,
    new GraphMailClient(graphAuth, new HttpClient(), builder.Configuration["IxleVel:MicrosoftGraphUrl"]), segments), app.Logger);

// A control request carries the control header and, where one is required, the access key.
string? accessKey = LocalAccessKey.Required ? LocalAccessKey.GetOrCreate(product.DataRoot) : null;
app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    if (ctx.Request.Headers["X-IxleVel-Control"] != "1"
        || (accessKey is not null && !LocalAccessKey.Matches(ctx.Request.Headers["X-IxleVel-Key"], accessKey)))
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    await next(ctx);
});

app.MapGet("/control/status", () => control.Status(graphSchedule.Report()));
app.MapPost("/control/pause", (int? minutes) => control.Pause(minutes));
app.MapPost("/control/resume", () => control.Resume());
app.MapPost("/control/private", () => control.Private());
app.MapPost("/control/graph-auto-sync", (bool enabled) => control.SetGraphAutoSync(enabled));
app.MapPost("/control/address-bar", (bool enabled) => control.SetAddressBarFallback(enabled));

app.Lifetime.ApplicationStarted.Register(() => endpoints.Publish("agent", port));
app.Lifetime.ApplicationStopping.Register(() => endpoints.Withdraw("agent"));

// What has already ended is in the store before the agent is published; the rest as it ends.
recorder.RecordDue();
_ = recorder.RunAsync(app.Lifetime.ApplicationStopping);
_ = graphSchedule.RunAsync(app.Lifetime.ApplicationStopping);

app.Run();
