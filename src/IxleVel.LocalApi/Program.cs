using System.Linq;
using System.Net;
using IxleVel.Agent.Core;
using IxleVel.Agent.Core.Licensing;
using IxleVel.Agent.Core.LocalSession;
using IxleVel.Cloud.SyncClient;
using IxleVel.Integrations.Graph;
using IxleVel.Integrations.Lorrara;
using IxleVel.LocalApi.Components;
using IxleVel.LocalApi.Services;
using IxleVel.LocalStore;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

// Local API + the Blazor dashboard. One instance per user; the endpoint file tells the menu-bar
// agent how to reach it.

// Use the application directory as content root when it carries "wwwroot"; otherwise the defaults.
string contentRoot = AppContext.BaseDirectory;
bool hasStaticAssets = Directory.Exists(Path.Combine(contentRoot, "wwwroot"));
WebApplicationBuilder builder = hasStaticAssets
    ? WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = contentRoot })
    : WebApplication.CreateBuilder(args);

ProductInfo product = new();
LocalEndpoints endpoints = new(product.DataRoot);
bool launchBrowser = args.Contains("--launch-browser");

// One dashboard per user: a second launch opens the running one (when asked to) and exits.
using Mutex singleInstance = new(true, "Local\\IxleVel.Dashboard", out bool firstInstance);
if (!firstInstance)
{
    if (launchBrowser && endpoints.GetUrl("dashboard") is string url)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LocalAccessKey.DashboardUrl(url, product.DataRoot)) { UseShellExecute = true });
    }
    return;
}

// Configured port, else one chosen by LocalEndpoints starting from 5177.
int port = builder.Configuration.GetValue<int?>("IxleVel:Port") ?? LocalEndpoints.ChoosePort(5177);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
string databasePath = builder.Configuration.GetValue<string>("IxleVel:DatabasePath")
                      ?? Path.Combine(product.DataRoot, "ixlevel.db");

builder.Services.AddSingleton(product);
builder.Services.AddSingleton(endpoints);
builder.Services.AddSingleton(_ => new LocalDatabase(databasePath));
builder.Services.AddSingleton<SegmentRepository>();
builder.Services.AddSingleton<AuditRepository>();
builder.Services.AddSingleton<TimelineService>();
builder.Services.AddSingleton<FocusService>();
builder.Services.AddSingleton<AgentControlClient>();
builder.Services.AddSingleton<LabelCatalogRepository>();
builder.Services.AddSingleton<LabelAssignmentRepository>();
builder.Services.AddSingleton<RuleRepository>();
builder.Services.AddSingleton<SuggestionRepository>();
builder.Services.AddSingleton<LabellingService>();
builder.Services.AddSingleton(_ => new LicenceService(product.DataRoot));
builder.Services.AddSingleton<PackService>();
builder.Services.AddSingleton<BillableTimeService>();
builder.Services.AddSingleton<ReportService>();
builder.Services.AddSingleton(_ => new LorraraSettingsStore(product.DataRoot));
builder.Services.AddHttpClient<LorraraFeedClient>();
builder.Services.AddSingleton<LorraraCatalogueService>();
builder.Services.AddSingleton(_ => new GraphConfigStore(product.DataRoot));
// The Microsoft sign-in and Graph hosts, unless these point them elsewhere (e.g. stand-ins on this machine).
string? microsoftLoginUrl = builder.Configuration.GetValue<string>("IxleVel:MicrosoftLoginUrl");
string? microsoftGraphUrl = builder.Configuration.GetValue<string>("IxleVel:MicrosoftGraphUrl");
builder.Services.AddSingleton(sp => new GraphAuthService(sp.GetRequiredService<GraphConfigStore>(), loginUrl: microsoftLoginUrl));
builder.Services.AddSingleton(sp => new GraphMailClient(sp.GetRequiredService<GraphAuthService>(), sp.GetRequiredService<HttpClient>(), microsoftGraphUrl));
builder.Services.AddSingleton<GraphSyncService>();
// Cloud sync: shared models.
builder.Services.AddSingleton<CloudSyncRepository>();
builder.Services.AddSingleton(_ => new CloudApiClient(new HttpClient() { Timeout = TimeSpan.FromSeconds(30) }));
builder.Services.AddSingleton(_ => new SharedModelStore(product.DataRoot));
builder.Services.AddSingleton<SharedModelService>();
builder.Services.AddSingleton<CloudSyncCoordinator>();
// Companion and vault sync both go through the cloud API client.
builder.Services.AddSingleton<CompanionRepository>();
builder.Services.AddSingleton<ICompanionRelay>(sp => sp.GetRequiredService<CloudApiClient>());
builder.Services.AddSingleton<CompanionSyncService>();
builder.Services.AddSingleton<VaultRepository>();
builder.Services.AddSingleton<IVaultApi>(sp => sp.GetRequiredService<CloudApiClient>());
builder.Services.AddSingleton<VaultSyncService>();
// Interactive server render mode.
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

WebApplication app = builder.Build();

// Seed activity-type labels. Once, at start.
app.Services.GetRequiredService<LabelCatalogRepository>().SeedActivityTypeLabels();
// Seed the default rules, before any pack rule: they are seeded only into an empty rule set.
DefaultRuleSeeder.SeedDefaults(app.Services.GetRequiredService<LabelCatalogRepository>(),
                               app.Services.GetRequiredService<RuleRepository>());
// Seed the entitled packs. Once, at start.
app.Services.GetRequiredService<PackService>().SeedEntitledPacks();

// Reject connections that come from another Windows session, before anything else.
app.Use(async (HttpContext ctx, RequestDelegate next) =>
{
    if (!SessionGuard.IsSameSession(ctx.Connection.RemoteIpAddress, ctx.Connection.RemotePort, ctx.Connection.LocalPort))
    {
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        await ctx.Response.WriteAsync("This IxleVel dashboard belongs to another Windows user. Open IxleVel from your own Start menu.");
        return;
    }
    await next(ctx);
});

// When an access key is required, a request carries it in the cookie, or once in the query
// string: that sets the cookie and redirects to the same path without the key.
if (LocalAccessKey.Required)
{
    string accessKey = LocalAccessKey.GetOrCreate(product.DataRoot);

    app.Use(async (HttpContext ctx, RequestDelegate next) =>
    {
        if (LocalAccessKey.Matches(ctx.Request.Cookies["ixlevel_key"], accessKey))
        {
            await next(ctx);
            return;
        }
        if (LocalAccessKey.Matches((string?)ctx.Request.Query["key"], accessKey))
        {
            ctx.Response.Cookies.Append("ixlevel_key", accessKey, new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Strict,
                Path = "/",
                IsEssential = true
            });
            ctx.Response.Redirect(ctx.Request.PathBase + ctx.Request.Path + QueryString.Create(ctx.Request.Query.Where(q => q.Key != "key")));
            return;
        }
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        await ctx.Response.WriteAsync("Open the IxleVel dashboard from the IxleVel menu-bar icon (Open dashboard).");
    });
}

if (!app.Environment.IsDevelopment())
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
app.UseAntiforgery();

RouteGroupBuilder api = app.MapGroup("/api/v1");
api.MapGet("/segments", (TimelineService timeline, DateOnly? date) => Results.Ok(timeline.GetDay(date ?? DateOnly.FromDateTime(DateTime.Now))));
api.MapGet("/summary", (TimelineService timeline, DateOnly? date) => Results.Ok(timeline.GetDaySummary(date ?? DateOnly.FromDateTime(DateTime.Now))));
api.MapGet("/status", (TimelineService timeline) => Results.Ok(timeline.GetStatus()));
api.MapGet("/focus", (FocusService focus, DateOnly? date) => Results.Ok(focus.GetReport(date ?? DateOnly.FromDateTime(DateTime.Now))));
// Downloadable CSV template for the label-import panel.
api.MapGet("/labels/import-template.csv", () => Results.File(
    System.Text.Encoding.UTF8.GetBytes(
        "type,name,code,client,project,billable\n" +
        "client,Acme Corp,ACME,,,\n" +
        "matter,Acme v Beta,ACME-001,Acme Corp,,yes\n" +
        "task,Draft complaint,,,Acme v Beta,\n" +
        "activity_type,legal_research,,,,\n"),
    "text/csv", "ixlevel-labels-template.csv"));

app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Lifetime.ApplicationStarted.Register(() =>
{
    string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    int boundPort = new Uri(address).Port;
    endpoints.Publish("dashboard", boundPort);
    if (launchBrowser)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LocalAccessKey.DashboardUrl($"http://127.0.0.1:{boundPort}", product.DataRoot)) { UseShellExecute = true });
    }
});
app.Lifetime.ApplicationStopping.Register(() => endpoints.Withdraw("dashboard"));

app.Run();
